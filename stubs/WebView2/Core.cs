// Substituto do Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core), que não tem runtime no Linux/Mono.
// Só os membros que o MainForm usa: baixa a página por HTTP e mostra o texto dela no controle.
// No Windows o projeto usa o pacote de verdade e este arquivo não é compilado.
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    /// <summary>
    /// This stub always returns this fixed string, whereas WebView2 reports the version of the
    /// installed runtime.
    /// </summary>
    public static string GetAvailableBrowserVersionString() => "0.0.0.0 (substituto)";

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder, object? options)
    {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2
{
    private static readonly HttpClient http = new();
    private readonly Control controle;

    internal CoreWebView2(Control controle) => this.controle = controle;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public async void Navigate(string uri)
    {
        Source = uri;
        var fim = new CoreWebView2NavigationCompletedEventArgs();
        try
        {
            using var r = await http.GetAsync(uri);
            controle.Text = Regex.Replace(await r.Content.ReadAsStringAsync(), "<[^>]*>", " ").Trim();
            fim.IsSuccess = r.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            controle.Text = ex.Message;
            fim.WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect;
        }
        NavigationCompleted?.Invoke(this, fim);
    }

    /// <summary>
    /// This does nothing in this stub, whereas WebView2 opens a DevTools window.
    /// </summary>
    public void OpenDevToolsWindow() { }
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect }

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    public string Reason { get; } = "";
}
