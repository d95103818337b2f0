/*
 * Main enforces a single running copy with a session-local named mutex. A second launch finds the
 * existing window by its title, brings it forward and exits. The first copy sets up exception
 * logging and runs MainForm.
 */
using System.Runtime.InteropServices;

namespace BrameTra;

static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? cls, string title);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int c);

    /// <summary>Trava de instância única; o MainForm a fecha antes de reiniciar o programa.</summary>
    internal static Mutex? Unico;

    [STAThread]
    static void Main()
    {
        // The mutex is also stored in Unico, so MainForm can dispose it before a restart. primeira
        // is true only when this call created the mutex.
        using var unico = Unico = new Mutex(true, "Local\\BrameTraDeVideos", out bool primeira);
        if (!primeira)
        {
            // já está aberto: traz a janela existente para frente
            var h = FindWindow(null, "NORVAVIA EDITOR DE VIDEOS");
            if (h != IntPtr.Zero)
            {
                // A minimized window is shown again before it is focused.
                if (IsIconic(h)) ShowWindow(h, 9);
                SetForegroundWindow(h);
            }
            return;
        }

        // UI-thread exceptions go to ThreadException, where they are logged and the app keeps
        // running. Exceptions on other threads are only logged before the process ends.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Util.Log("ERRO: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Util.Log("ERRO fatal: " + e.ExceptionObject);

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
