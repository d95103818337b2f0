/*
 * Starts node/node.exe with server.js from the editor folder, on a free loopback port passed
 * through PORT and HOSTNAME, and returns only once the server's api/health endpoint answers. Parar
 * later kills that process. Porta stays 0 until IniciarAsync runs, so Url is only meaningful after
 * it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BrameTra;

/// <summary>Servidor local do editor: node/node.exe rodando editor/server.js em 127.0.0.1.</summary>
class Servidor
{
    private Process? node;

    public int Porta { get; private set; }
    public string Url => $"http://127.0.0.1:{Porta}/opencut/";

    public async Task IniciarAsync()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped right away so
        // node can bind that same port.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();

        var psi = new ProcessStartInfo(Path.Combine(Util.PastaApp, "node", "node.exe"), "server.js")
        {
            WorkingDirectory = Path.Combine(Util.PastaApp, "editor"),
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.EnvironmentVariables["PORT"] = Porta.ToString();
        psi.EnvironmentVariables["HOSTNAME"] = "127.0.0.1";
        node = Process.Start(psi)!;
        Util.Log("servidor iniciado na porta " + Porta);

        // Polls health every 250 ms for up to 30 s. It fails early if node has exited, and it
        // ignores request errors while the server is still starting.
        for (var fim = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < fim; await Task.Delay(250))
        {
            if (node.HasExited) throw new Exception("o servidor do editor parou (código " + node.ExitCode + ")");
            try { using var r = await Util.Http.GetAsync(Url + "api/health"); if (r.IsSuccessStatusCode) return; } catch { }
        }
        throw new Exception("o servidor do editor não respondeu em 30 segundos");
    }

    public void Parar()
    {
        try
        {
            if (node is { HasExited: false }) { node.Kill(); node.WaitForExit(5000); }
        }
        catch (Exception ex) { Util.Log("parar servidor: " + ex.Message); }
    }
}
