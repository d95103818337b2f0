/*
 * Hosts the editor UI: a WebView2 control shows the page served by a local Servidor, and a
 * full-window label covers it until the first successful navigation. After the window is shown,
 * IniciarAsync makes sure the WebView2 runtime exists and offers to install it if not. It then
 * starts the server, creates the browser environment under the app data folder, navigates, and
 * starts a background update check. The menu adds reload, zoom, full screen, a dependency report
 * and a manual update check. The atualizando flag blocks closing the window and starting a second
 * update while an installer downloads.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrameTra;

/// <summary>Janela do editor: WebView2 apontando para o servidor local.</summary>
class MainForm : Form
{
    private readonly WebView2 web;
    private readonly Label aviso;
    /// <summary>
    /// Started in IniciarAsync. It is stopped on close, before an update restarts the program, and
    /// when the browser process exits.
    /// </summary>
    private readonly Servidor servidor = new();
    private bool telaCheia, atualizando;
    /// <summary>
    /// Written by the zoom menu actions. Zoom computes each step from web.ZoomFactor rather than
    /// from this field.
    /// </summary>
    private double zoom = 1.0;
    /// <summary>
    /// Saved when entering full screen, together with estadoAntes, so leaving full screen restores
    /// the exact previous border and window state.
    /// </summary>
    private FormBorderStyle bordaAntes;
    private FormWindowState estadoAntes;

    public MainForm()
    {
        Text = "NORVAVIA EDITOR DE VIDEOS";
        // Uses the icon embedded in the running executable. Any failure leaves the default form
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon; } catch { }
        Size = new Size(1400, 900);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 10, 10);

        web = new WebView2 { Dock = DockStyle.Fill };
        aviso = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(10, 10, 10),
            Font = new Font("Segoe UI", 16),
        };

        Controls.Add(web);
        Controls.Add(aviso);
        // The label is brought to the front so it hides the docked browser until
        // NavigationCompleted sets it invisible.
        aviso.BringToFront();
        aviso.Text = "Abrindo NORVAVIA EDITOR DE VIDEOS…";

        MainMenuStrip = CriarMenu();
        // Assigning MainMenuStrip does not place the strip on the form, so it is also added to
        // Controls.
        Controls.Add(MainMenuStrip);

        // Startup runs once the window is visible, so message boxes shown by IniciarAsync have a
        // visible owner.
        Shown += async (_, _) => await IniciarAsync();
        FormClosing += (_, e) =>
        {
            // Closing is refused while an update downloads. BuscarAtualizacoesAsync clears the
            // flag before it calls Close.
            if (atualizando) { e.Cancel = true; return; }
            try { web.Dispose(); } catch { }
            servidor.Parar();
        };
    }

    private MenuStrip CriarMenu()
    {
        var menu = new MenuStrip();

        var arquivo = new ToolStripMenuItem("&Arquivo");
        arquivo.DropDownItems.Add(Item("Recarregar", (_, _) => web.Reload(), Keys.F5));
        arquivo.DropDownItems.Add(Item("Abrir pasta do registro", (_, _) =>
        {
            Directory.CreateDirectory(Util.Dados);
            Process.Start("explorer.exe", Util.Dados);
        }));
        arquivo.DropDownItems.Add(new ToolStripSeparator());
        arquivo.DropDownItems.Add(Item("Sair", (_, _) => Close()));

        var exibir = new ToolStripMenuItem("&Exibir");
        exibir.DropDownItems.Add(Item("Tela cheia", (_, _) => AlternarTelaCheia(), Keys.F11));
        exibir.DropDownItems.Add(Item("Aumentar zoom", (_, _) => Zoom(0.1), Keys.Control | Keys.Oemplus));
        exibir.DropDownItems.Add(Item("Diminuir zoom", (_, _) => Zoom(-0.1), Keys.Control | Keys.OemMinus));
        // The reset always updates the field but touches the control only once its browser core
        // exists, as Zoom does.
        exibir.DropDownItems.Add(Item("Zoom padrão", (_, _) => { zoom = 1; if (web.CoreWebView2 != null) web.ZoomFactor = 1; }, Keys.Control | Keys.D0));
        exibir.DropDownItems.Add(new ToolStripSeparator());
        exibir.DropDownItems.Add(Item("Ferramentas do desenvolvedor", (_, _) => web.CoreWebView2?.OpenDevToolsWindow(), Keys.F12));

        var ajuda = new ToolStripMenuItem("A&juda");
        ajuda.DropDownItems.Add(Item("Buscar atualizações", async (_, _) => await BuscarAtualizacoesAsync(manual: true)));
        ajuda.DropDownItems.Add(Item("Verificar dependências", async (_, _) => await VerificarDependenciasAsync()));
        ajuda.DropDownItems.Add(Item("Abrir no navegador", (_, _) => Util.AbrirUrl(servidor.Url)));
        ajuda.DropDownItems.Add(new ToolStripSeparator());
        ajuda.DropDownItems.Add(Item("Desenvolvido por Norvavia", (_, _) => Util.AbrirUrl("https://instagram.com/welnovik")));
        ajuda.DropDownItems.Add(Item("Sobre", (_, _) =>
            MessageBox.Show(this, "NORVAVIA EDITOR DE VIDEOS\nVersão " + Util.Versao +
                "\n\nEditor de vídeo 100% offline.\nDesenvolvido por Norvavia (instagram.com/welnovik)", "Sobre",
                MessageBoxButtons.OK, MessageBoxIcon.Information)));

        menu.Items.AddRange([arquivo, exibir, ajuda]);
        return menu;
    }

    /// <summary>
    /// Builds a menu item from text, a click handler and an optional shortcut. Keys.None leaves the
    /// item without a shortcut.
    /// </summary>
    internal static ToolStripMenuItem Item(string t, EventHandler h, Keys atalho = Keys.None)
        => new(t, null, h) { ShortcutKeys = atalho };

    private void Zoom(double d)
    {
        if (web.CoreWebView2 == null) return;
        // The factor stays between 0.5 and 3.0. For example, 2.95 plus 0.1 gives 3.05, which is
        // clamped to 3.0.
        zoom = Math.Clamp(web.ZoomFactor + d, 0.5, 3.0);
        web.ZoomFactor = zoom;
    }

    private void AlternarTelaCheia()
    {
        telaCheia = !telaCheia;
        if (telaCheia)
        {
            bordaAntes = FormBorderStyle;
            estadoAntes = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            // The menu is hidden so the page fills the whole screen, and it is shown again when
            // full screen is left.
            MainMenuStrip!.Visible = false;
        }
        else
        {
            FormBorderStyle = bordaAntes;
            WindowState = estadoAntes;
            MainMenuStrip!.Visible = true;
        }
    }

    private async Task IniciarAsync()
    {
        Util.Log($"iniciando v{Util.Versao} {Environment.OSVersion}");
        try
        {
            // If the runtime is missing and not installed, the window closes before the server is
            // ever started.
            if (!await GarantirWebView2Async()) { Close(); return; }
            await servidor.IniciarAsync();

            // The browser profile is kept under the app's data folder. The null browser folder
            // means the installed runtime is used.
            var ambiente = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Util.Dados, "webview2"), null);
            await web.EnsureCoreWebView2Async(ambiente);
            var cw = web.CoreWebView2;
            cw.Settings.AreDefaultContextMenusEnabled = true;
            cw.Settings.IsStatusBarEnabled = false;
            cw.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                // Links to the local server's own pages open in this view, and all others go to
                // Util.AbrirUrl. Setting Handled stops WebView2 from opening its own window.
                if (e.Uri.StartsWith($"http://127.0.0.1:{servidor.Porta}/")) cw.Navigate(e.Uri);
                else Util.AbrirUrl(e.Uri);
            };
            cw.NavigationCompleted += (_, e) =>
            {
                // Only the first success matters, because it hides the startup label. Failures are
                // just logged and leave the label showing.
                if (e.IsSuccess) aviso.Visible = false;
                else Util.Log("falha de navegação: " + e.WebErrorStatus);
            };
            cw.ProcessFailed += (_, e) =>
            {
                Util.Log("processo do WebView2 caiu: " + e.ProcessFailedKind + " " + e.Reason);
                // When the browser process itself exits, the program stops the server and disposes
                // the single-instance mutex so the restarted copy is not treated as a second one.
                // It then restarts and exits. Other failure kinds only reload the page.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    MessageBox.Show(this, "O componente de vídeo do Windows (WebView2) foi encerrado. O editor vai reabrir.", "NORVAVIA EDITOR DE VIDEOS");
                    servidor.Parar();
                    Program.Unico?.Dispose();
                    Application.Restart();
                    Environment.Exit(0);
                }
                else web.Reload();
            };

            cw.Navigate(servidor.Url);
            // The task is discarded on purpose, so the check runs in the background.
            // BuscarAtualizacoesAsync catches its own errors.
            _ = BuscarAtualizacoesAsync(manual: false);
        }
        catch (Exception ex)
        {
            Util.Log("ERRO ao iniciar: " + ex);
            MessageBox.Show(this, "Não foi possível iniciar o editor:\n" + ex.Message +
                "\n\nVeja Arquivo > Abrir pasta do registro.", "NORVAVIA EDITOR DE VIDEOS",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    // ---------------------------------------------------------------- WebView2

    private static string? VersaoWebView2()
    {
        // The call throws when no runtime is found, and that is turned into null, which the
        // callers read as "missing".
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { return null; }
    }

    private async Task<bool> GarantirWebView2Async()
    {
        if (VersaoWebView2() != null) return true;
        var r = MessageBox.Show(this,
            "O editor precisa do componente \"Microsoft Edge WebView2\", que não foi encontrado neste computador.\n\n" +
            "Instalar agora? (precisa de internet, é rápido)",
            "NORVAVIA EDITOR DE VIDEOS", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return false;
        return await InstalarWebView2Async();
    }

    private async Task<bool> InstalarWebView2Async()
    {
        try
        {
            aviso.Text = "Instalando o componente WebView2…";
            aviso.Visible = true;
            var exe = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            var bytes = await Util.Http.GetByteArrayAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            File.WriteAllBytes(exe, bytes);
            // Success is judged by probing the runtime version again after the installer exits,
            // not by the installer's exit code.
            var p = Process.Start(new ProcessStartInfo(exe, "/silent /install") { UseShellExecute = true })!;
            await p.WaitForExitAsync();
            aviso.Text = "Abrindo NORVAVIA EDITOR DE VIDEOS…";
            return VersaoWebView2() != null;
        }
        catch (Exception ex)
        {
            Util.Log("instalar WebView2: " + ex.Message);
            MessageBox.Show(this, "Não foi possível instalar o WebView2 automaticamente.\n" +
                "Baixe em: https://developer.microsoft.com/microsoft-edge/webview2/", "NORVAVIA EDITOR DE VIDEOS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    private async Task VerificarDependenciasAsync()
    {
        var wv = VersaoWebView2();
        var node = File.Exists(Path.Combine(Util.PastaApp, "node", "node.exe"));
        var srv = false;
        // A port above zero means the server was started, so the health endpoint is only queried
        // then.
        if (servidor.Porta > 0)
        {
            try { using var r = await Util.Http.GetAsync($"http://127.0.0.1:{servidor.Porta}/opencut/api/health"); srv = r.IsSuccessStatusCode; } catch { }
        }
        var net = false;
        // Internet access counts as working when the update descriptor can be fetched and parsed.
        try { await Atualizador.ConsultarAsync(); net = true; } catch { }

        var texto =
            Ok(Environment.OSVersion.Version.Major >= 10) + "Windows 10 ou 11\n" +
            Ok(wv != null) + "Microsoft Edge WebView2" + (wv != null ? " (" + wv + ")" : " — não encontrado") + "\n" +
            Ok(node) + "Motor do editor (node.exe)\n" +
            Ok(srv) + "Servidor local do editor\n" +
            (net ? "✔ " : "• ") + "Internet (só para atualizações)";

        if (wv == null)
        {
            var r = MessageBox.Show(this, texto + "\n\nInstalar o WebView2 agora?", "Verificar dependências",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r == DialogResult.Yes && await InstalarWebView2Async())
                MessageBox.Show(this, "WebView2 instalado. Feche e abra o editor de novo.", "NORVAVIA EDITOR DE VIDEOS");
        }
        else
        {
            MessageBox.Show(this, texto, "Verificar dependências", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static string Ok(bool b) => b ? "✔ " : "✖ ";

    // -------------------------------------------------------- atualizações

    private async Task BuscarAtualizacoesAsync(bool manual)
    {
        // Stops a second check, manual or automatic, from starting while an update is already
        // being applied.
        if (atualizando) return;
        try
        {
            var info = await Atualizador.ConsultarAsync();
            // Nothing is done unless Util.Maior reports the published version as higher than the
            // running one. Only a manual check tells the user so.
            if (!Util.Maior(info.Versao, Util.Versao))
            {
                if (manual) MessageBox.Show(this, "Você já está na versão mais recente.\nVersão " + Util.Versao,
                    "Atualizações", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            atualizando = true;
            Util.Log("atualização encontrada: " + info.Versao);
            aviso.Visible = true;
            aviso.BringToFront();
            // The progress callback rewrites the label with the percentage. AplicarAsync throws on
            // a bad file name, a missing hash or a hash mismatch, which lands in the catch below.
            await Atualizador.AplicarAsync(info, p => aviso.Text = $"Atualizando para a versão {info.Versao}… {p}%");
            aviso.Text = "Instalando… o editor reabre sozinho.";
            // Cleared before Close, because FormClosing cancels while the flag is set.
            atualizando = false;
            servidor.Parar();
            Close();
        }
        catch (Exception ex)
        {
            atualizando = false;
            Util.Log("falha ao buscar atualização: " + ex.Message);
            // The label stays visible only if it was already showing and the browser core never
            // got created. Otherwise a failed update uncovers the page again.
            aviso.Visible = aviso.Visible && web.CoreWebView2 == null;
            if (manual) MessageBox.Show(this, "Não foi possível buscar atualizações.\nConfira a conexão com a internet.",
                "Atualizações", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
