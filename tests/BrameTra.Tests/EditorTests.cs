/*
 * Drives a real MainForm on a WinForms synchronization context. It waits for the startup notice to
 * hide, pushes zoom past both limits and toggles full screen through the menu. After closing the
 * form, it checks the editor server no longer answers. A second test checks Util.Maior on ordered,
 * equal and non-numeric versions.
 */
using System.Net.Http;
using System.Reflection;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace BrameTra.Tests;

public class EditorTests
{
    [Fact]
    public void AbreOEditorUsaExibirEFechaOServidor()
    {
        // This lets awaits inside MainForm resume on this thread, which the DoEvents loop below
        // pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm();
        var aviso = form.Controls.OfType<Label>().Single();
        // The private field is read by reflection so its Url can still be tried after the form is
        // closed.
        var servidor = (Servidor)typeof(MainForm).GetField("servidor", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        // uma falha mostra uma mensagem modal: o prazo fecha as janelas abertas em vez de travar o teste
        using var prazo = new System.Windows.Forms.Timer { Interval = 45000 };
        prazo.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); };
        try
        {
            prazo.Start();
            form.Show();
            // Messages are pumped until the notice hides or the form closes; the 20 ms sleep keeps
            // the loop from spinning.
            while (aviso.Visible && form.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.False(aviso.Visible, aviso.Text);

            // Exibir: o zoom fica entre 0.5 e 3.0; tela cheia tira a borda e o menu, e volta
            var web = form.Controls.OfType<WebView2>().Single();
            // Thirty clicks go well past the range, so the zoom must clamp at exactly 3.0, and
            // later at 0.5.
            for (var i = 0; i < 30; i++) Item(form, "Aumentar zoom").PerformClick();
            Assert.Equal(3.0, web.ZoomFactor);
            for (var i = 0; i < 30; i++) Item(form, "Diminuir zoom").PerformClick();
            Assert.Equal(0.5, web.ZoomFactor);
            Item(form, "Tela cheia").PerformClick();
            Assert.Equal((FormBorderStyle.None, false), (form.FormBorderStyle, form.MainMenuStrip!.Visible));
            Item(form, "Tela cheia").PerformClick();
            Assert.Equal((FormBorderStyle.Sizable, true), (form.FormBorderStyle, form.MainMenuStrip.Visible));
        }
        finally { form.Close(); }

        using var http = new HttpClient();
        // Closing the form must have stopped the node process, so the health request has to fail.
        Assert.ThrowsAny<Exception>(() => http.GetAsync(servidor.Url + "api/health").GetAwaiter().GetResult());
    }

    private static ToolStripMenuItem Item(Form form, string texto) => form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
        .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).Single(i => i.Text == texto);

    [Fact]
    public void MaiorComparaVersoes()
    {
        Assert.True(Util.Maior("1.0.1", "1.0.0"));
        Assert.False(Util.Maior("1.0.0", "1.0.0"));
        Assert.False(Util.Maior("1.0.0", "1.2.0"));
        // This is true because Version compares each part as a number: 10 > 9, although "1.10"
        // sorts before "1.9" as text.
        Assert.True(Util.Maior("1.10.0", "1.9.0"));
        Assert.False(Util.Maior("nova", "1.0.0"));
    }
}
