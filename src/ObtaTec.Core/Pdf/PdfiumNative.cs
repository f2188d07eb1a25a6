using System.Runtime.InteropServices;

namespace ObtaTec.Core.Pdf;

/// <summary>
/// Chamadas ao PDFium nativo (pacotes bblanchon.PDFium.*). O PDFium não é thread-safe:
/// toda chamada passa por <see cref="Gate"/>.
/// </summary>
internal static class PdfiumNative
{
    private const string Lib = "pdfium";

    public static readonly object Gate = new();

    public const uint FPDF_ERR_FORMAT = 3;
    public const uint FPDF_ERR_PASSWORD = 4;

    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_GRAYSCALE = 0x08;
    public const int FPDF_PRINTING = 0x800;

    public const int FPDFBitmap_BGRA = 4;

    static PdfiumNative()
    {
        lock (Gate) FPDF_InitLibrary();
    }

    /// <summary>Garante que a biblioteca foi iniciada (roda o construtor estático).</summary>
    public static void Init() { }

    [DllImport(Lib)] private static extern void FPDF_InitLibrary();

    [DllImport(Lib)]
    public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Lib)] public static extern uint FPDF_GetLastError();
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
    [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Lib)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY,
        int sizeX, int sizeY, int rotate, int flags);
}
