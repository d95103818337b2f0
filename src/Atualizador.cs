/*
 * Checks a JSON version descriptor and installs the newer build it names. ConsultarAsync reads the
 * descriptor into an Info record. AplicarAsync takes that record, downloads the installer into the
 * temp folder and checks its SHA-256. If the hash matches, it launches the installer silently.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrameTra;

/// <summary>Busca e instala atualizações a partir do site de download do editor.</summary>
static class Atualizador
{
    /// <summary>
    /// An environment variable can replace this URL. AplicarAsync builds the installer URL by
    /// swapping the descriptor's file name in this string, so the installer must sit in the same
    /// folder.
    /// </summary>
    private static string UrlVersao => Environment.GetEnvironmentVariable("BRAMETRA_URL_VERSAO") ?? "https://welnovik.example/opencut/download/versao.json";

    /// <summary>
    /// Sha256 may be null here, but AplicarAsync refuses to install when it is null or empty.
    /// </summary>
    public record Info(string Versao, string Arquivo, string? Sha256);

    public static async Task<Info> ConsultarAsync()
    {
        // The current tick count is appended as a query value, so each request URL differs and a
        // cache cannot return an old descriptor.
        var json = await Util.Http.GetStringAsync(UrlVersao + "?t=" + DateTime.UtcNow.Ticks);
        using var doc = JsonDocument.Parse(json);
        string? sha = doc.RootElement.TryGetProperty("sha256", out var s) ? s.GetString() : null;
        // Path.GetFileName keeps only the last path segment of "arquivo", so "a/b/setup.exe"
        // becomes "setup.exe" and the later Path.Combine stays inside the temp folder.
        return new Info(
            doc.RootElement.GetProperty("versao").GetString()!,
            Path.GetFileName(doc.RootElement.GetProperty("arquivo").GetString()!),
            sha);
    }

    /// <summary>Baixa o instalador, valida o SHA-256 e instala em silêncio.</summary>
    public static async Task<bool> AplicarAsync(Info info, Action<int> progresso)
    {
        if (!info.Arquivo.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new Exception("arquivo de atualização inválido");
        if (string.IsNullOrEmpty(info.Sha256))
            throw new Exception("a atualização não informa o SHA-256 do instalador");

        var destino = Path.Combine(Path.GetTempPath(), info.Arquivo);
        // The download is written to a ".parcial" file and only renamed after the hash matches, so
        // a partial or mismatched file never reaches the final path.
        var parcial = destino + ".parcial";
        var url = UrlVersao.Replace("versao.json", info.Arquivo);

        Util.Log("baixando atualização " + info.Versao);
        using (var resp = await Util.HttpLongo.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length header, total is -1 and no progress is reported.
            var total = resp.Content.Headers.ContentLength ?? -1;
            using var entrada = await resp.Content.ReadAsStreamAsync();
            using var saida = File.Create(parcial);
            var buf = new byte[81920];
            long lido = 0; int ultimo = -1, n;
            while ((n = await entrada.ReadAsync(buf)) > 0)
            {
                await saida.WriteAsync(buf.AsMemory(0, n));
                lido += n;
                if (total > 0)
                {
                    // For example, 40 MB read of 80 MB gives 50. The callback fires only when this
                    // integer changes, so it runs at most 101 times.
                    var p = (int)(lido * 100 / total);
                    if (p != ultimo) { ultimo = p; progresso(p); }
                }
            }
        }

        string hash;
        using (var stream = File.OpenRead(parcial))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
        if (hash != info.Sha256.ToLowerInvariant())
        {
            File.Delete(parcial);
            throw new Exception("o arquivo baixado não confere (SHA-256)");
        }

        File.Move(parcial, destino, true);
        Util.Log("instalando atualização " + info.Versao);
        // The installer is started and not awaited. The method returns true at once, and the
        // caller closes the window so the installer can replace the program.
        Process.Start(new ProcessStartInfo(destino, "/S --force-run") { UseShellExecute = true });
        return true;
    }
}
