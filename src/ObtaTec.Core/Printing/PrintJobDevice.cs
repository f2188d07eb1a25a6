using System.Drawing;
using System.Runtime.InteropServices;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing;

/// <summary>
/// Contexto de impressão Win32 aberto direto com o DEVMODE do arquivo
/// (<c>CreateDC</c>). A orientação por arquivo é trocada por <c>ResetDC</c> entre
/// páginas.
/// </summary>
public sealed class PrintJobDevice : IDisposable
{
    private const int HORZRES = 8, VERTRES = 10;
    private const int LOGPIXELSX = 88, LOGPIXELSY = 90;

    private IntPtr _hdc;
    private bool _docStarted;
    private bool _pageStarted;
    private bool _disposed;

    public string PrinterName { get; }

    /// <summary>Área desenhável da página atual, em centésimos de polegada — mesma
    /// unidade do <c>e.PageBounds</c> do <see cref="System.Drawing.Printing.PrintDocument"/>.</summary>
    public RectangleF Canvas { get; private set; }

    /// <summary>
    /// Canvas is measured once here, and again after every successful orientation change.
    /// </summary>
    private PrintJobDevice(IntPtr hdc, string printerName)
    {
        _hdc = hdc;
        PrinterName = printerName;
        MeasureCanvas();
    }

    /// <summary>
    /// Abre a impressora com o DEVMODE que o Windows gravou no arquivo.
    /// Lança <see cref="InvalidOperationException"/> se a impressora não existe — o
    /// erro vira a mensagem contextual em português no log, não uma exceção crua do GDI.
    /// </summary>
    public static PrintJobDevice Create(string printerName, byte[]? devMode)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("Nenhuma impressora definida para este arquivo.");

        IntPtr pInitData = IntPtr.Zero;
        try
        {
            // Without a valid DEVMODE, CreateDC gets no init data and the driver's defaults apply.
            if (DevMode.LooksValid(devMode))
            {
                // O nome gravado no DEVMODE pode vir com acentos corrompidos: o nome da
                // fila trazido do spooler é autoritativo.
                var fixedDM = (byte[])devMode!.Clone();
                DevMode.WriteDeviceName(fixedDM, printerName);
                pInitData = DevMode.ToUnmanaged(fixedDM);
            }

            var hdc = CreateDC(null, printerName, null, pInitData);
            if (hdc == IntPtr.Zero)
                throw new InvalidOperationException(
                    $"Não foi possível abrir a impressora '{printerName}'. Confira se ela ainda existe e se o driver está instalado.");

            // If the constructor throws, the DC is deleted so its handle does not leak.
            try { return new PrintJobDevice(hdc, printerName); }
            catch { DeleteDC(hdc); throw; }
        }
        finally
        {
            // The init block is freed on both paths once CreateDC has returned.
            if (pInitData != IntPtr.Zero) Marshal.FreeHGlobal(pInitData);
        }
    }

    private void MeasureCanvas()
    {
        int pxW = GetDeviceCaps(_hdc, HORZRES);
        int pxH = GetDeviceCaps(_hdc, VERTRES);
        int dpiX = GetDeviceCaps(_hdc, LOGPIXELSX);
        int dpiY = GetDeviceCaps(_hdc, LOGPIXELSY);

        // Falling back to 600 avoids dividing by zero.
        if (dpiX <= 0) dpiX = 600;   // driver que não informa resolução
        if (dpiY <= 0) dpiY = 600;

        // Example: 4960 px at 600 dpi gives 826.67 hundredths of an inch.
        Canvas = new RectangleF(0, 0, (float)(pxW * 100d / dpiX), (float)(pxH * 100d / dpiY));
    }

    /// <summary>
    /// Orientação por arquivo, sobre um DEVMODE DESSA impressora.
    /// Só funciona entre páginas — chamar com página aberta devolve <c>false</c>.
    /// </summary>
    public bool SetOrientation(byte[]? jobDevMode, bool landscape)
    {
        if (_pageStarted) return false;
        if (!DevMode.LooksValid(jobDevMode)) return false;

        var dm = (byte[])jobDevMode!.Clone();
        // dmFields (offset 72) zerado e só a orientação (dmOrientation, offset 76) marcada.
        DevMode.WriteUInt(dm, DevMode.Fields, 0u);
        DevMode.WriteShort(dm, DevMode.Orientation, landscape ? (short)2 : (short)1);
        DevMode.SetField(dm, DevMode.DM_ORIENTATION);

        IntPtr pInitData = IntPtr.Zero;
        try
        {
            pInitData = DevMode.ToUnmanaged(dm);          // sem nome: ResetDC não pode trocar o device
            var newHdc = ResetDC(_hdc, pInitData);        // vale para a PRÓXIMA página
            // On failure the old DC stays in use.
            if (newHdc == IntPtr.Zero) return false;

            _hdc = newHdc;
            // Width and height swap with orientation, so the canvas must be measured again.
            MeasureCanvas();
            return true;
        }
        catch { return false; }
        finally
        {
            if (pInitData != IntPtr.Zero) Marshal.FreeHGlobal(pInitData);
        }
    }

    public void StartDocument(string documentName)
    {
        var di = new DOCINFO
        {
            cbSize = Marshal.SizeOf<DOCINFO>(),
            lpszDocName = string.IsNullOrWhiteSpace(documentName) ? "ObtaTec" : documentName,
            lpszOutput = null,
            lpszDatatype = null,
            fwType = 0,
        };

        // StartDoc returns a positive job id, and anything else is a refusal.
        if (StartDoc(_hdc, ref di) <= 0)
            throw new InvalidOperationException(
                $"O spooler recusou o trabalho em '{PrinterName}'. Verifique se a fila está ativa.");
        _docStarted = true;
    }

    /// <summary>
    /// Abre uma página e devolve o Graphics em centésimos de polegada (mesma unidade de
    /// <see cref="Canvas"/>). O chamador renderiza e chama <see cref="FinishPage"/>.
    /// </summary>
    public Graphics BeginPage()
    {
        if (StartPage(_hdc) <= 0)
            throw new InvalidOperationException("Falha ao iniciar a página na impressora.");
        _pageStarted = true;

        var g = Graphics.FromHdc(_hdc);
        // On a printer DC, Display means hundredths of an inch, which matches Canvas.
        g.PageUnit = GraphicsUnit.Display;
        return g;
    }

    /// <summary>Fecha a página e descarta o Graphics.</summary>
    public void FinishPage(Graphics g)
    {
        // The Graphics is disposed even when no page is open.
        g.Dispose();
        if (!_pageStarted) return;

        int result = EndPage(_hdc);
        // The flag is cleared before throwing so Abort or Dispose never end the page twice.
        _pageStarted = false;
        if (result <= 0)
            throw new InvalidOperationException(
                $"O spooler interrompeu o trabalho em '{PrinterName}'. Verifique a fila de impressão.");
    }

    public void EndDocument()
    {
        if (!_docStarted) return;
        int result = EndDoc(_hdc);
        _docStarted = false;
        if (result <= 0)
            throw new InvalidOperationException(
                $"O spooler recusou o fechamento do trabalho em '{PrinterName}'.");
    }

    /// <summary>Aborta o documento — usado quando uma página não renderiza, para não
    /// mandar um trabalho pela metade para a impressora.</summary>
    public void Abort()
    {
        if (!_docStarted) return;
        try { AbortDoc(_hdc); } catch { /* ignore */ }
        _docStarted = false;
        _pageStarted = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // A document still open at disposal is aborted before the DC is deleted.
            if (_docStarted) Abort();
            if (_hdc != IntPtr.Zero) DeleteDC(_hdc);
        }
        catch { /* ignore */ }
        finally { _hdc = IntPtr.Zero; }
        GC.SuppressFinalize(this);
    }

    // ------------------------------------------------------------------ P/Invoke

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string? lpszDriver, string lpszDevice, string? lpszOutput, IntPtr lpInitData);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr ResetDC(IntPtr hdc, IntPtr lpInitData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        public int cbSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszOutput;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszDatatype;
        public int fwType;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(IntPtr hdc, ref DOCINFO lpdi);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int AbortDoc(IntPtr hdc);
}
