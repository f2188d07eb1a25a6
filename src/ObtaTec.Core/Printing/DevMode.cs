using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace ObtaTec.Core.Printing;

/// <summary>
/// O <c>DEVMODEW</c> como bytes: a parte pública (220 bytes) seguida do que é do driver
/// (<c>dmDriverExtra</c>). Deslocamentos da estrutura do wingdi.h.
/// </summary>
public static class DevMode
{
    /// <summary>
    /// Byte offsets inside DEVMODEW. dmDeviceName is 32 UTF-16 characters, so 64 bytes, which is
    /// why dmSpecVersion sits at 64.
    /// </summary>
    internal const int DeviceName = 0, SpecVersion = 64, Size = 68, DriverExtra = 70, Fields = 72;
    internal const int Orientation = 76, PaperSize = 78, PaperLength = 80, PaperWidth = 82;
    internal const int Copies = 86, DefaultSource = 88, Color = 92, DuplexOffset = 94, Collate = 100;
    internal const int FormName = 102;
    internal const int PublicSize = 220;

    internal const uint DM_ORIENTATION = 0x1, DM_PAPERSIZE = 0x2, DM_PAPERLENGTH = 0x4, DM_PAPERWIDTH = 0x8;
    internal const uint DM_COPIES = 0x100, DM_DEFAULTSOURCE = 0x200, DM_COLOR = 0x800, DM_DUPLEX = 0x1000;
    internal const uint DM_COLLATE = 0x8000, DM_FORMNAME = 0x10000;

    /// <summary>DEVMODE público, sem dados do driver: o que vai quando não há DEVMODE gravado.</summary>
    internal static byte[] Plain()
    {
        var dm = new byte[PublicSize];
        // Only the version and dmSize are set. dmFields stays zero, so the driver honours no
        // public field until SetField marks it.
        WriteShort(dm, SpecVersion, 0x0401);
        WriteShort(dm, Size, PublicSize);
        return dm;
    }

    /// <summary>Tem cara de DEVMODE: tamanho declarado cobre até <c>dmFormName</c> e cabe no buffer.</summary>
    public static bool LooksValid(byte[]? devMode)
    {
        if (devMode is null || devMode.Length < FormName) return false;
        int size = ReadUShort(devMode, Size);
        // Both sizes are read unsigned. Example: dmSize 220 plus dmDriverExtra 1000 needs a buffer
        // of at least 1220 bytes.
        return size >= FormName && size + ReadUShort(devMode, DriverExtra) <= devMode.Length;
    }

    /// <summary>Grava o nome da impressora em <c>dmDeviceName</c> (32 caracteres, o último é o zero).</summary>
    public static void WriteDeviceName(byte[] devMode, string printerName)
    {
        // All 64 bytes are cleared so a shorter name leaves nothing of the previous one behind.
        Array.Clear(devMode, DeviceName, 64);
        // At most 31 characters, so the cleared last slot keeps the name zero-terminated.
        var nome = printerName.Length > 31 ? printerName[..31] : printerName;
        Encoding.Unicode.GetBytes(nome, 0, nome.Length, devMode, DeviceName);
    }

    /// <summary>Cópia em memória global; quem chama libera com <see cref="Marshal.FreeHGlobal"/>.</summary>
    public static nint ToUnmanaged(byte[] devMode)
    {
        // The caller owns the block and must free it on every path.
        var ptr = Marshal.AllocHGlobal(devMode.Length);
        Marshal.Copy(devMode, 0, ptr, devMode.Length);
        return ptr;
    }

    public static void WriteUInt(byte[] devMode, int offset, uint value) =>
        BinaryPrimitives.WriteUInt32LittleEndian(devMode.AsSpan(offset), value);

    public static void WriteShort(byte[] devMode, int offset, short value) =>
        BinaryPrimitives.WriteInt16LittleEndian(devMode.AsSpan(offset), value);

    /// <summary>Marca o campo em <c>dmFields</c>.</summary>
    public static void SetField(byte[] devMode, uint field) =>
        WriteUInt(devMode, Fields, ReadUInt(devMode, Fields) | field);

    internal static uint ReadUInt(byte[] devMode, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(devMode.AsSpan(offset));

    internal static short ReadShort(byte[] devMode, int offset) =>
        BinaryPrimitives.ReadInt16LittleEndian(devMode.AsSpan(offset));

    private static ushort ReadUShort(byte[] devMode, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(devMode.AsSpan(offset));

    internal static bool Has(byte[] devMode, uint field) => (ReadUInt(devMode, Fields) & field) != 0;

    /// <summary>
    /// Reads 32 characters and cuts at the first NUL. With no NUL, all 32 come back.
    /// </summary>
    internal static string ReadText(byte[] devMode, int offset) =>
        Encoding.Unicode.GetString(devMode, offset, 64).Split('\0')[0];
}
