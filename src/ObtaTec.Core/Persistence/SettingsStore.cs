using System.IO;
using System.Text.Json;

namespace ObtaTec.Core.Persistence;

/// <summary>Lê e grava as configurações do app em `settings.json`, na pasta do usuário.</summary>
public static class SettingsStore
{
    // Indentado: o operador pode abrir o settings.json e pôr, por exemplo, o "UpdateFeedUrl".
    static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaTec", "settings.json");

    /// <summary>As configurações gravadas; sem arquivo, ou com um arquivo que não se lê, as de fábrica.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath)
                && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Opcoes) is { } lidas)
                return lidas;
        }
        catch
        {
        }
        return AppSettings.CreateDefault();
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Opcoes));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
