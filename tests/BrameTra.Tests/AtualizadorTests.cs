/*
 * Tests the updater against a local HttpListener site that serves a version manifest and a freshly
 * compiled fake installer, with BRAMETRA_URL_VERSAO pointing at that site while each test body
 * runs. One test expects a download whose SHA-256 matches to land in the temp folder, report 100
 * as its last progress value and be started with "/S --force-run". The other expects a wrong or
 * missing hash, and a file name that is not .exe, to throw and leave no file behind. Both tests
 * rewrite the same environment variable, which is why parallel runs are disabled.
 */
using System.CodeDom.Compiler;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CSharp;
using Xunit;

// o endereço das atualizações vem do ambiente: os testes não podem correr ao mesmo tempo
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameTra.Tests;

public class AtualizadorTests
{
    // instalador de mentira: um .exe gerenciado que grava os argumentos em "<ele mesmo>.args"
    private static readonly Lazy<byte[]> instalador = new(() =>
    {
        var exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        // Lazy compiles the fake only once per run and keeps just its bytes. The temp exe is
        // deleted, so the only copy that runs is the one the updater writes.
        var r = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
            "class I { static void Main(string[] a) { System.IO.File.WriteAllText(typeof(I).Assembly.Location + \".args\", string.Join(\" \", a)); } }");
        Assert.Empty(r.Errors);
        var bytes = File.ReadAllBytes(exe);
        File.Delete(exe);
        return bytes;
    });

    [Fact]
    public async Task BaixaConfereEIniciaOInstalador()
    {
        var nome = "BrameTra-" + Guid.NewGuid().ToString("N") + ".exe";
        var destino = Path.Combine(Path.GetTempPath(), nome);
        var progresso = new List<int>();
        // The hash is uppercase hex with the dashes removed; the manifest carries it so the
        // downloaded bytes match.
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(instalador.Value)).Replace("-", "");
        await ComSite(nome, sha, async () =>
        {
            var info = await Atualizador.ConsultarAsync();
            Assert.True(Util.Maior(info.Versao, Util.Versao));
            Assert.True(await Atualizador.AplicarAsync(info, progresso.Add));
        });
        try
        {
            // The installer runs as a separate process, so this waits up to 300 × 100 ms = 30 s.
            // The file must also be non-empty, because it can exist before its contents are
            // written.
            for (var i = 0; i < 300 && !(File.Exists(destino + ".args") && new FileInfo(destino + ".args").Length > 0); i++) await Task.Delay(100);
            Assert.Equal("/S --force-run", File.ReadAllText(destino + ".args"));
            Assert.Equal(100, progresso.Last());
            Assert.Equal(instalador.Value, File.ReadAllBytes(destino));
        }
        finally
        {
            File.Delete(destino);
            File.Delete(destino + ".args");
        }
    }

    [Fact]
    public async Task RecusaShaErradoOuAusenteEArquivoQueNaoEExe()
    {
        var nome = "BrameTra-" + Guid.NewGuid().ToString("N") + ".exe";
        var destino = Path.Combine(Path.GetTempPath(), nome);
        var pedidos = await ComSite(nome, new string('0', 64), async () =>
        {
            var info = await Atualizador.ConsultarAsync();
            var sha = await Assert.ThrowsAsync<Exception>(() => Atualizador.AplicarAsync(info, _ => { }));
            Assert.Contains("SHA-256", sha.Message);
            // Renaming to .zip must be refused by name alone; the final check confirms no .zip
            // path was ever requested from the site.
            var zip = await Assert.ThrowsAsync<Exception>(() => Atualizador.AplicarAsync(info with { Arquivo = "BrameTra.zip" }, _ => { }));
            Assert.Contains("inválido", zip.Message);
            var semSha = await Assert.ThrowsAsync<Exception>(() => Atualizador.AplicarAsync(info with { Sha256 = null }, _ => { }));
            Assert.Contains("SHA-256", semSha.Message);
        });
        // A refusal must leave neither the .parcial download nor the final file in the temp
        // folder.
        Assert.False(File.Exists(destino + ".parcial"));
        Assert.False(File.Exists(destino));
        Assert.DoesNotContain(pedidos, p => p.EndsWith(".zip"));
    }

    /// <summary>Serve versao.json e o instalador em 127.0.0.1 e aponta o programa para lá enquanto o corpo roda.</summary>
    private static async Task<List<string>> ComSite(string nome, string sha, Func<Task> corpo)
    {
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        // Same free-port trick as the server: bind port 0, read the port, release it for
        // HttpListener.
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();

        // Version 9.9.9 is what makes the first test see an update as newer than the built
        // version.
        var json = Encoding.UTF8.GetBytes($"{{\"versao\":\"9.9.9\",\"arquivo\":\"{nome}\",\"sha256\":\"{sha}\"}}");
        var pedidos = new List<string>();
        using var site = new HttpListener();
        site.Prefixes.Add($"http://127.0.0.1:{porta}/");
        site.Start();
        // The background loop serves one request at a time until the listener stops. Each path is
        // recorded under a lock because the list is read by the test after the body.
        _ = Task.Run(async () =>
        {
            while (site.IsListening)
            {
                var c = await site.GetContextAsync();
                var caminho = c.Request.Url.AbsolutePath;
                lock (pedidos) pedidos.Add(caminho);
                // Only the manifest and the named installer get content; every other path gets a
                // 404.
                var dados = caminho == "/opencut/download/versao.json" ? json : caminho == "/opencut/download/" + nome ? instalador.Value : null;
                if (dados == null) c.Response.StatusCode = 404;
                else
                {
                    c.Response.ContentLength64 = dados.Length;
                    c.Response.OutputStream.Write(dados, 0, dados.Length);
                }
                c.Response.Close();
            }
        });

        // Clearing the variable in finally keeps a failing body from leaving it set for the next
        // test.
        Environment.SetEnvironmentVariable("BRAMETRA_URL_VERSAO", $"http://127.0.0.1:{porta}/opencut/download/versao.json");
        try { await corpo(); }
        finally { Environment.SetEnvironmentVariable("BRAMETRA_URL_VERSAO", null); }
        return pedidos;
    }
}
