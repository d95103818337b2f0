// Substituto do controle Microsoft Edge WebView2 (Microsoft.Web.WebView2.WinForms), que não tem runtime
// no Linux/Mono: uma caixa de texto que mostra o texto da página. No Windows o projeto usa o pacote de verdade.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : TextBox
{
    public WebView2()
    {
        Multiline = true;
        ReadOnly = true;
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public double ZoomFactor { get; set; } = 1.0;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    public void Reload()
    {
        if (CoreWebView2 != null) CoreWebView2.Navigate(CoreWebView2.Source);
    }
}
