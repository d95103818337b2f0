using System.Net.Http;
using System.Reflection;
using Xunit;

namespace BrameTra.Tests;

public class EditorTests
{
    [Fact]
    public void AbreOEditorEFechaOServidor()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm();
        var aviso = form.Controls.OfType<Label>().Single();
        var servidor = (Servidor)typeof(MainForm).GetField("servidor", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        // uma falha mostra uma mensagem modal: o prazo fecha as janelas abertas em vez de travar o teste
        using var prazo = new System.Windows.Forms.Timer { Interval = 45000 };
        prazo.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); };
        try
        {
            prazo.Start();
            form.Show();
            while (aviso.Visible && form.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.False(aviso.Visible, aviso.Text);
        }
        finally { form.Close(); }

        using var http = new HttpClient();
        Assert.ThrowsAny<Exception>(() => http.GetAsync(servidor.Url + "api/health").GetAwaiter().GetResult());
    }

    [Fact]
    public void MaiorComparaVersoes()
    {
        Assert.True(Util.Maior("1.0.1", "1.0.0"));
        Assert.False(Util.Maior("1.0.0", "1.0.0"));
        Assert.False(Util.Maior("1.0.0", "1.2.0"));
        Assert.True(Util.Maior("1.10.0", "1.9.0"));
        Assert.False(Util.Maior("nova", "1.0.0"));
    }
}
