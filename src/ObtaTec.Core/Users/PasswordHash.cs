using System.Security.Cryptography;
using System.Text;

namespace ObtaTec.Core.Users;

/// <summary>
/// Guarda a senha de cada pessoa transformada, nunca como digitada. O credenciamento viaja pela rede
/// e a lista entra no arquivo do usuário: o que ficar aqui precisa ser difícil de converter em senha.
/// </summary>
public static class PasswordHash
{
    /// <summary>
    /// Expected format is "pbkdf2$sha256$iterations$salt$hash", with the last two in base64. Any
    /// malformed value returns false instead of throwing.
    /// </summary>
    public static bool Verify(string senha, string guardado)
    {
        if (string.IsNullOrEmpty(guardado) || senha is null)
            return false;

        var partes = guardado.Split('$');
        if (partes.Length != 5 || partes[0] != "pbkdf2" || partes[1] != "sha256")
            return false;

        // Bounds the work a single check can cost.
        if (!int.TryParse(partes[2], out var iteracoes) || iteracoes is < 1000 or > 5_000_000)
            return false;

        byte[] sal, esperado;
        try { sal = Convert.FromBase64String(partes[3]); esperado = Convert.FromBase64String(partes[4]); }
        catch (FormatException) { return false; }

        if (sal.Length == 0 || esperado.Length is < 16 or > 128)
            return false;

        // The output length follows the stored hash, so both arrays compare at the same length.
        var obtido = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(senha), sal, iteracoes, HashAlgorithmName.SHA256, esperado.Length);

        // Constant-time compare, so the timing does not reveal how many bytes matched.
        return CryptographicOperations.FixedTimeEquals(obtido, esperado);
    }
}
