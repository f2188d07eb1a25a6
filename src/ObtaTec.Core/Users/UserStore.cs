/*
 * Keeps the last downloaded user set on disk, encrypted by SegredoDoWindows under its own purpose
 * string. Load turns any failure into null; Save lets exceptions propagate.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaTec.Core.Persistence;

namespace ObtaTec.Core.Users;

/// <summary>Onde a última baixada fica guardada, para a Régua habilitada não começar cega.</summary>
public static class UserStore
{
    const string Finalidade = "ObtaTec.Usuarios.v1";

    /// <summary>
    /// Null properties, such as an unset DownloadedUtc, are left out of the written JSON.
    /// </summary>
    static readonly JsonSerializerOptions Opcoes = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaTec", "usuarios.dat");

    public static UserSet? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            return JsonSerializer.Deserialize<UserSet>(SegredoDoWindows.Abrir(File.ReadAllBytes(FilePath), Finalidade), Opcoes);
        }
        catch
        {
            // Missing, unreadable or malformed files all give null.
            return null;
        }
    }

    public static void Save(UserSet conjunto)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var cifrado = SegredoDoWindows.Proteger(JsonSerializer.SerializeToUtf8Bytes(conjunto, Opcoes), Finalidade);
        var tmp = FilePath + ".tmp";
        // Writing a temporary file and then moving it over the target keeps a partial write from
        // replacing the previous copy.
        File.WriteAllBytes(tmp, cifrado);
        File.Move(tmp, FilePath, overwrite: true);
    }

    public static void Delete()
    {
        try { File.Delete(FilePath); }
        catch { }
    }
}
