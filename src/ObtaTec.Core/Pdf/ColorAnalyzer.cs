using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Pdf;

/// <summary>
/// Descobre quais páginas têm cor: desenha cada uma pequena e procura pixels em que os canais
/// R, G e B se afastam. Antisserrilhado de texto preto dá cinza, não cor, e não conta.
/// </summary>
public sealed class ColorAnalyzer
{
    /// <summary>Resolução do desenho de análise: 1 pixel a cada 2 pontos (36 dpi).</summary>
    private const double PixelsPerPoint = 0.5;
    /// <summary>Diferença mínima entre canais para um pixel contar como colorido.</summary>
    private const int Chroma = 40;

    public void Analyze(IPdfDocument document, List<PdfPageInfo> pages, CancellationToken ct)
    {
        foreach (var page in pages)
        {
            ct.ThrowIfCancellationRequested();
            int w = Math.Max(1, (int)Math.Round(page.WidthPt * PixelsPerPoint));
            int h = Math.Max(1, (int)Math.Round(page.HeightPt * PixelsPerPoint));
            using Bitmap bmp = document.RenderPage(page.Index, w, h, 0, false, false);
            page.Color = HasColor(bmp) ? PageColor.Color : PageColor.Mono;
        }
    }

    private static bool HasColor(Bitmap bmp)
    {
        // Poucos pixels coloridos soltos são ruído de imagem escaneada; um logo pequeno já passa disso.
        int limit = Math.Max(2, bmp.Width * bmp.Height / 10_000);
        int found = 0;
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[bmp.Width * 4];
            for (int y = 0; y < bmp.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < row.Length; x += 4)
                {
                    int b = row[x], g = row[x + 1], r = row[x + 2];
                    if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) >= Chroma && ++found > limit)
                        return true;
                }
            }
            return false;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }
}
