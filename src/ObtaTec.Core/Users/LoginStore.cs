using System.IO;
using System.Text.Json;
using ObtaTec.Core.Persistence;

namespace ObtaTec.Core.Users;

/// <summary>A última entrada lembrada: o login e a senha transformada que valia naquela hora.</summary>
public sealed class RememberedLogin
{
    public DateTime SavedUtc { get; set; }
    public string Login { get; set; } = "";
    public string Hash { get; set; } = "";
}

/// <summary>Lembrança da última entrada. Separada da lista de usuários de propósito.</summary>
/// <remarks>
/// Usa uma finalidade diferente da lista de usuários: se um arquivo for posto no lugar do outro,
/// a cifra não abre.
/// </remarks>
public static class LoginStore
{
    /// <summary>
    /// Passed to SegredoDoWindows. If it changes, existing files no longer open and Load returns
    /// null.
    /// </summary>
    const string Finalidade = "ObtaTec.Entrada.v1";

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaTec", "entrada.dat");

    /// <summary>
    /// Any failure (missing file, cipher that won't open, bad JSON) gives null, which means nothing
    /// is remembered.
    /// </summary>
    public static RememberedLogin? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            return JsonSerializer.Deserialize<RememberedLogin>(
                SegredoDoWindows.Abrir(File.ReadAllBytes(FilePath), Finalidade));
        }
        catch
        {
            return null;
        }
    }

    public static void Save(RememberedLogin entrada)
    {
        // Failures are swallowed, because remembering the login is optional.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var cifrado = SegredoDoWindows.Proteger(JsonSerializer.SerializeToUtf8Bytes(entrada), Finalidade);
            // Written to a temp file and then moved over the real one, so an interrupted write
            // leaves the previous file intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, cifrado);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch
        {
        }
    }

    public static void Delete()
    {
        try { File.Delete(FilePath); }
        catch { }
    }
}
