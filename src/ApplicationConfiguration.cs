namespace BrameTra;

/// <summary>O que o .NET 6+ gera para o Windows Forms, escrito para o net48.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
