using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ObtaTec.Core.Models;
using static ObtaTec.Core.Pdf.PdfiumNative;

namespace ObtaTec.Core.Pdf;

/// <summary>
/// Lê e desenha PDFs com o PDFium. O arquivo é lido para a memória: não fica preso em disco
/// enquanto a lista o mostra, e caminhos com acento abrem em qualquer sistema.
/// </summary>
public sealed class PdfiumRenderer : IPdfRenderer
{
    public IPdfDocument Open(string path, string? password)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"Arquivo não encontrado: {path}", path);

        byte[] bytes = File.ReadAllBytes(path);
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            Init();
            lock (Gate)
            {
                IntPtr handle = FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (UIntPtr)bytes.Length,
                    string.IsNullOrEmpty(password) ? null : password);
                if (handle == IntPtr.Zero)
                    throw LoadError(FPDF_GetLastError(), Path.GetFileName(path), password);

                var pages = new List<PdfPageInfo>();
                int count = FPDF_GetPageCount(handle);
                for (int i = 0; i < count; i++)
                {
                    FPDF_GetPageSizeByIndex(handle, i, out double w, out double h);
                    pages.Add(new PdfPageInfo { Index = i, WidthPt = w, HeightPt = h });
                }
                return new PdfiumDocument(handle, pin, pages);
            }
        }
        catch
        {
            pin.Free();
            throw;
        }
    }

    private static Exception LoadError(uint code, string name, string? password) => code switch
    {
        FPDF_ERR_PASSWORD => new PdfPasswordRequiredException(string.IsNullOrEmpty(password)
            ? $"\"{name}\" está protegido por senha. Informe a senha para abrir."
            : $"A senha informada para \"{name}\" não confere."),
        FPDF_ERR_FORMAT => new InvalidDataException($"\"{name}\" não é um PDF válido ou está corrompido."),
        _ => new InvalidDataException($"Não foi possível abrir \"{name}\" (erro {code} do PDFium)."),
    };

    private sealed class PdfiumDocument : IPdfDocument
    {
        private IntPtr _handle;
        private GCHandle _pin;

        public PdfiumDocument(IntPtr handle, GCHandle pin, List<PdfPageInfo> pages)
        {
            _handle = handle;
            _pin = pin;
            Pages = pages;
        }

        public int PageCount => Pages.Count;
        public IReadOnlyList<PdfPageInfo> Pages { get; }

        public Bitmap RenderPage(int pageIndex, int widthPx, int heightPx, int rotateQuarters, bool grayscale, bool forPrinting)
        {
            var bmp = new Bitmap(widthPx, heightPx, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, widthPx, heightPx), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                lock (Gate)
                {
                    IntPtr page = FPDF_LoadPage(_handle, pageIndex);
                    if (page == IntPtr.Zero)
                        throw new InvalidDataException($"Não foi possível ler a página {pageIndex + 1}.");
                    IntPtr target = FPDFBitmap_CreateEx(widthPx, heightPx, FPDFBitmap_BGRA, data.Scan0, data.Stride);
                    try
                    {
                        FPDFBitmap_FillRect(target, 0, 0, widthPx, heightPx, 0xFFFFFFFF);
                        int flags = FPDF_ANNOT | (grayscale ? FPDF_GRAYSCALE : 0) | (forPrinting ? FPDF_PRINTING : 0);
                        FPDF_RenderPageBitmap(target, page, 0, 0, widthPx, heightPx, rotateQuarters & 3, flags);
                    }
                    finally
                    {
                        FPDFBitmap_Destroy(target);
                        FPDF_ClosePage(page);
                    }
                }
            }
            catch
            {
                bmp.UnlockBits(data);
                bmp.Dispose();
                throw;
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        public void Dispose()
        {
            lock (Gate)
            {
                if (_handle == IntPtr.Zero) return;
                FPDF_CloseDocument(_handle);
                _handle = IntPtr.Zero;
            }
            _pin.Free();
        }
    }
}
