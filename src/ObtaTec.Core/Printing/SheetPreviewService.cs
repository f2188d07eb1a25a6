using System.Drawing;
using System.Drawing.Imaging;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;

namespace ObtaTec.Core.Printing;

/// <summary>
/// Esboço de uma face impressa do arquivo: as folhas são planejadas pelo <see cref="SheetPlanner"/>
/// e desenhadas pelo <see cref="SheetComposer"/> como o <see cref="PrintEngine"/> faz, só que num
/// bitmap do tamanho do papel. Cada PDF fica aberto até <see cref="Invalidate"/> ou <see cref="Clear"/>.
/// </summary>
public sealed class SheetPreviewService
{
    private readonly IPdfRenderer _renderer;
    private readonly SheetComposer _composer;
    /// <summary>
    /// Paths compare case-insensitively. An entry stays open, with the password used at first open,
    /// until Invalidate or Clear.
    /// </summary>
    private readonly Dictionary<string, IPdfDocument> _abertos = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public SheetPreviewService(IPdfRenderer renderer, CoverPageBuilder? coverBuilder)
    {
        _renderer = renderer;
        _composer = new SheetComposer(coverBuilder);
    }

    /// <summary>Quantas faces o item vai imprimir (uma cópia); 0 quando nenhuma página sobra.</summary>
    public int SheetCount(DocumentItem item)
    {
        // Opening, planning and drawing all run under _sync, so Invalidate never disposes a
        // document while another call is reading it.
        lock (_sync)
            return Plan(item.Settings, Documento(item)).Count;
    }

    /// <summary>
    /// Desenha a face <paramref name="side"/> (0 = primeira) com <paramref name="widthPx"/> de largura
    /// e a altura que o papel pede. Null quando não há face a mostrar. Erros de abertura sobem.
    /// </summary>
    public Bitmap? Render(DocumentItem item, int side, int widthPx, CancellationToken ct = default)
    {
        lock (_sync)
        {
            ct.ThrowIfCancellationRequested();
            var doc = Documento(item);
            var profile = item.Settings;
            var sheets = Plan(profile, doc);
            if (sheets.Count == 0) return null;
            // An out-of-range side shows the nearest face instead of returning null.
            var sheet = sheets[Math.Clamp(side, 0, sheets.Count - 1)];

            var (wMm, hMm) = PapelMm(profile);
            // Swaps width and height when the wanted orientation differs from the paper's own.
            if (SheetPlanner.WantsLandscape(sheet, profile) != wMm > hMm) (wMm, hMm) = (hMm, wMm);
            // The canvas is in hundredths of an inch: A4, 210 × 297 mm, is about 826.8 × 1169.3.
            var canvas = new RectangleF(0, 0, (float)(wMm / 25.4 * 100), (float)(hMm / 25.4 * 100));
            float scale = Math.Max(1, widthPx) / canvas.Width;

            // Mesmo desenho da impressão, rasterizado na resolução do esboço.
            var job = profile.CloneForJob();
            // Set on the job returned by CloneForJob, not on item.Settings. For example, widthPx
            // 400 on A4 gives scale ≈ 0.484, RenderDpi 49 and a 400 × 566 bitmap.
            job.RenderDpi = Math.Max(1, (int)Math.Ceiling(scale * 100));

            ct.ThrowIfCancellationRequested();
            // The caller owns the returned bitmap. On any drawing error it is disposed here before
            // the rethrow.
            var bmp = new Bitmap(Math.Max(1, widthPx), Math.Max(1, (int)Math.Round(canvas.Height * scale)), PixelFormat.Format32bppArgb);
            try
            {
                using var g = Graphics.FromImage(bmp);
                g.Clear(Color.White);
                g.ScaleTransform(scale, scale);
                _composer.Draw(g, canvas, sheet, doc, item, job);
                return bmp;
            }
            catch
            {
                bmp.Dispose();
                throw;
            }
        }
    }

    /// <summary>Fecha o PDF guardado deste arquivo (saiu da lista ou mudou).</summary>
    public void Invalidate(string filePath)
    {
        lock (_sync)
        {
            if (_abertos.Remove(filePath, out var doc))
                doc.Dispose();
        }
    }

    /// <summary>Fecha todos os PDFs guardados.</summary>
    public void Clear()
    {
        lock (_sync)
        {
            foreach (var doc in _abertos.Values)
                doc.Dispose();
            _abertos.Clear();
        }
    }

    private IPdfDocument Documento(DocumentItem item)
    {
        // Callers hold _sync. An Open failure propagates, and nothing is cached.
        if (!_abertos.TryGetValue(item.FilePath, out var doc))
        {
            doc = _renderer.Open(item.FilePath, item.Password);
            _abertos[item.FilePath] = doc;
        }
        return doc;
    }

    /// <summary>As faces na ordem de <see cref="PrintEngine"/>: intervalo, pares/ímpares, plano.</summary>
    private static List<SheetPlan> Plan(PrintProfile profile, IPdfDocument doc)
    {
        // A range or parity that selects nothing returns zero faces before SheetPlanner.Plan, so a
        // plan with only the separator is never shown.
        if (!SheetPlanner.TryParsePageRange(profile.PageRange, doc.PageCount, out var pages))
            return new List<SheetPlan>();
        pages = SheetPlanner.ApplyParity(pages, profile.Parity);
        if (pages.Count == 0)
            return new List<SheetPlan>();
        return SheetPlanner.Plan(pages, profile, profile.InsertSeparatorSheet, PrintEngine.IsDuplexActive(profile));
    }

    /// <summary>O papel escolhido, como o driver da impressora o descreve; sem ele, A4.</summary>
    private static (double W, double H) PapelMm(PrintProfile profile)
    {
        PaperInfo? papel = string.IsNullOrWhiteSpace(profile.PrinterName) ? null
            : PrinterCatalog.Describe(profile.PrinterName)?.PaperSizes.FirstOrDefault(p =>
                string.Equals(p.Name, profile.PaperSize, StringComparison.CurrentCultureIgnoreCase));
        // Falls back to A4 when no printer is set, Describe fails, the paper name is not listed,
        // or a dimension is 1 or less.
        return papel is { WidthMm: > 1, HeightMm: > 1 } ? (papel.WidthMm, papel.HeightMm) : (210, 297);
    }
}
