using System.IO;
using System.Windows;

namespace ObtaTec.App;

public partial class App : Application
{
    /// <summary>Onde ficam os erros que o programa engole para não cair (ApplicationData/ObtaTec/erros.log).</summary>
    private static readonly string ErrosLog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaTec", "erros.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }

    /// <summary>Anota o erro no log, sem aviso na tela: tarefa "solta" não pode derrubar o programa.</summary>
    public static void LogQuiet(Exception ex)
    {
        // Any failure while writing the log is swallowed as well, so logging itself can never
        // throw back into the caller.
        try
        {
            // AppendAllText does not create folders, so the ObtaTec folder is created on first
            // use.
            Directory.CreateDirectory(Path.GetDirectoryName(ErrosLog)!);
            File.AppendAllText(ErrosLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
