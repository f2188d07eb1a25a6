using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObtaTec.Core.Licensing;

/// <summary>Quem é este computador: o nome que aparece na conta e o código que a licença amarra.</summary>
public static class MachineIdentity
{
    /// <summary>
    /// Shown on the account only. The license is bound to Code, not to this name.
    /// </summary>
    public static string Name => Environment.MachineName;

    /// <summary>
    /// Código desta máquina, como o site pede ("ABCD-EFGH-JKMN-PQRS"): resumo da identidade que o
    /// sistema dá à instalação (MachineGuid no Windows), que não muda com o nome do computador.
    /// </summary>
    internal static string Code { get; } = Calcular();

    static string Calcular()
    {
        // With no system id, the upper-case computer name is used, so renaming the computer then
        // changes the code.
        var resumo = SHA256.HashData(Encoding.UTF8.GetBytes(IdDoSistema() ?? Name.ToUpperInvariant()));
        // 10 bytes are 80 bits, exactly 16 characters of 5 bits, with no padding.
        var texto = Base32.Codificar(resumo.AsSpan(0, 10));
        // 16 characters split into 4 groups of 4, joined by dashes.
        return string.Join("-", Enumerable.Range(0, 4).Select(i => texto.Substring(i * 4, 4)));
    }

    static string? IdDoSistema()
    {
        // Any failure reading the system id falls back to the computer name.
        try
        {
            if (OperatingSystem.IsWindows())
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;

            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Base32 sem letras que se confundem ao digitar (I, L, O, U): códigos de máquina e de liberação.</summary>
internal static class Base32
{
    const string Letras = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Codificar(ReadOnlySpan<byte> dados)
    {
        var sb = new StringBuilder();
        int acumulado = 0, bits = 0;
        foreach (var b in dados)
        {
            // At most 12 bits are ever pending (4 left over plus 8 new), so keeping 16 loses
            // nothing.
            acumulado = ((acumulado << 8) | b) & 0xFFFF;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Letras[(acumulado >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0)
            sb.Append(Letras[(acumulado << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>Ignora traços e espaços; null se tiver letra fora do alfabeto.</summary>
    public static byte[]? Decodificar(string texto)
    {
        var saida = new List<byte>();
        int acumulado = 0, bits = 0;
        foreach (var c in texto.ToUpperInvariant())
        {
            if (c is '-' or ' ')
                continue;
            int v = Letras.IndexOf(c);
            if (v < 0)
                return null;
            // At most 12 bits are pending (7 plus 5), so the 12-bit mask keeps everything still
            // needed.
            acumulado = ((acumulado << 5) | v) & 0xFFF;
            bits += 5;
            if (bits >= 8)
            {
                saida.Add((byte)(acumulado >> (bits - 8)));
                bits -= 8;
            }
        }
        // Leftover bits short of a byte are dropped. No length is checked here.
        return saida.ToArray();
    }
}
