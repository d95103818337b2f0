using System.Diagnostics;
using System.Net.Http;

namespace BrameTra;

/// <summary>Pastas, versão, HTTP e registro usados por todo o programa.</summary>
static class Util
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    public static readonly HttpClient HttpLongo = new() { Timeout = TimeSpan.FromMinutes(30) };

    public static string PastaApp => AppDomain.CurrentDomain.BaseDirectory;
    public static string Dados => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameTra");
    public static string Versao => typeof(Util).Assembly.GetName().Version!.ToString(3);

    /// <summary>true quando a versão a é mais nova que b; false se alguma não for versão.</summary>
    public static bool Maior(string a, string b)
        => Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) && va > vb;

    public static void AbrirUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log("abrir " + url + ": " + ex.Message); }
    }

    public static void Log(string texto)
    {
        try
        {
            Directory.CreateDirectory(Dados);
            File.AppendAllText(Path.Combine(Dados, "registro.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}{Environment.NewLine}");
        }
        catch { }
    }
}
