/*
 * Encrypts and decrypts byte arrays with the Windows DPAPI under the current user, using a purpose
 * string encoded as UTF-8 as extra entropy. Proteger and Abrir both go through Rodar. Rodar copies
 * the inputs into unmanaged buffers, calls the matching crypt32 function, copies the result back
 * and frees the buffers in its finally block. Bytes protected with one purpose string open only
 * with that same string.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ObtaTec.Core.Persistence;

/// <summary>Cifra com o DPAPI do Windows, vinculado ao usuário. Não exige certificado.</summary>
/// <remarks>
/// DPAPI com escopo de usuário: quem copia o arquivo para outra máquina não abre o conteúdo.
/// </remarks>
public static class SegredoDoWindows
{
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn, string szDataDescr, ref DataBlob pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn, nint ppszDataDescr, ref DataBlob pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Makes the call fail instead of showing a prompt, so it works without anyone at the screen.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>Protege os bytes para o usuário logado no Windows. O texto de apoio amarra a finalidade.</summary>
    public static byte[] Proteger(byte[] dados, string finalidade)
        => Rodar(dados, Encoding.UTF8.GetBytes(finalidade), proteger: true);

    public static byte[] Abrir(byte[] dados, string finalidade)
        => Rodar(dados, Encoding.UTF8.GetBytes(finalidade), proteger: false);

    /// <summary>
    /// Rodar owns all three buffers. The two that Fixar allocates are freed with FreeHGlobal, and
    /// the output buffer allocated by DPAPI is freed with LocalFree.
    /// </summary>
    private static byte[] Rodar(byte[] dados, byte[] tempero, bool proteger)
    {
        DataBlob entrada = Fixar(dados);
        DataBlob apoio = Fixar(tempero);
        DataBlob saida = default;
        try
        {
            bool ok = proteger
                ? CryptProtectData(ref entrada, "ObtaTec", ref apoio, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref saida)
                : CryptUnprotectData(ref entrada, 0, ref apoio, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref saida);
            if (!ok)
            {
                // SetLastError on the imports keeps the DPAPI error code readable here. The
                // buffers are still released by the finally block.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            byte[] saidaBytes = new byte[saida.cbData];
            Marshal.Copy(saida.pbData, saidaBytes, 0, saida.cbData);
            return saidaBytes;
        }
        finally
        {
            Marshal.FreeHGlobal(entrada.pbData);
            Marshal.FreeHGlobal(apoio.pbData);
            // saida starts as default, so its pointer stays zero unless DPAPI filled it, and only
            // a filled pointer is freed.
            if (saida.pbData != 0)
            {
                LocalFree(saida.pbData);
            }
        }
    }

    private static DataBlob Fixar(byte[] dados)
    {
        // Allocates at least one byte, so an empty array still gets a real buffer while cbData
        // keeps the true length of zero.
        nint ptr = Marshal.AllocHGlobal(Math.Max(1, dados.Length));
        Marshal.Copy(dados, 0, ptr, dados.Length);
        return new DataBlob { cbData = dados.Length, pbData = ptr };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }
}
