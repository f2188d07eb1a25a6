/*
 * Renders one planned sheet onto a print Graphics whose units are hundredths of an inch. Cover
 * sheets go to the cover builder, blank sheets stay empty, and content sheets are split into a
 * row-major grid of cells, each filled with a rasterized source page. For each page, rotation and
 * auto-orientation are settled first. The scale mode then sets the drawn size, the page is centred
 * in its cell, and it is rasterized at the profile's DPI under a pixel-area cap. The optional
 * watermark is drawn last, over cover and content sheets.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;

namespace ObtaTec.Core.Printing
{
    /// <summary>
    /// Desenha folhas no Graphics do spooler. Layout por linha com vão fixo (NUpGapMm):
    /// cada página fica em uma célula da grade; ScaleMode define se cabe (Fit ajusta à célula,
    /// Shrink só encolhe e nunca amplia), em tamanho real (1pt = 1/72") ou em zoom personalizado.
    /// </summary>
    public sealed class SheetComposer
    {
        private readonly CoverPageBuilder _coverBuilder;

        /// <summary>
        /// Without an injected builder a default one is created, so _coverBuilder is never null
        /// when Draw runs.
        /// </summary>
        public SheetComposer(CoverPageBuilder? coverBuilder = null)
        {
            _coverBuilder = coverBuilder ?? new CoverPageBuilder();
        }

        public void Draw(Graphics g, RectangleF canvas, SheetPlan plan, IPdfDocument doc,
            DocumentItem item, PrintProfile profile)
        {
            // High-quality interpolation matters because every page arrives as a bitmap that
            // DrawImage rescales into its destination rectangle.
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;

            switch (plan.Kind)
            {
                case SheetKind.Cover:
                    _coverBuilder.Draw(g, canvas, item, profile, item.SheetsEstimated);
                    DrawWatermark(g, canvas, profile);
                    break;
                // Blank sheets are separators and padding; they stay fully empty and get no
                // watermark either.
                case SheetKind.Blank:
                    break;
                default:
                    // Converts millimetres to hundredths of an inch: a 5 mm gap gives 5 / 25.4 *
                    // 100 ≈ 19.7 units.
                    float gap = (float)(profile.NUpGapMm / 25.4 * 100.0);
                    // Gaps sit only between cells, so Columns − 1 of them are removed before
                    // dividing. An 827-unit canvas with 2 columns and a 19.7 gap gives cells (827
                    // − 19.7) / 2 ≈ 403.7 wide.
                    float cellW = (canvas.Width - gap * (plan.Columns - 1)) / plan.Columns;
                    float cellH = (canvas.Height - gap * (plan.Rows - 1)) / plan.Rows;
                    for (int i = 0; i < plan.Slots.Count; i++)
                    {
                        Slot slot = plan.Slots[i];
                        // A negative index marks padding: the cell stays empty and, because of the
                        // continue, gets no border.
                        if (slot.PageIndex < 0) continue;
                        // Slots fill the grid row by row: with 3 columns, slot 4 lands in column 1
                        // of row 1.
                        int col = i % plan.Columns;
                        int row = i / plan.Columns;
                        RectangleF cell = new(canvas.X + col * (cellW + gap),
                                              canvas.Y + row * (cellH + gap), cellW, cellH);
                        DrawPageInCell(g, doc, slot, cell, profile);
                        if (profile.NUpDrawBorder && plan.Slots.Count > 1)
                        {
                            using Pen pen = new(Color.FromArgb(200, 200, 200), 0.5f);
                            g.DrawRectangle(pen, cell.X, cell.Y, cell.Width, cell.Height);
                        }
                    }
                    DrawWatermark(g, canvas, profile);
                    break;
            }
        }

        private static void DrawPageInCell(Graphics g, IPdfDocument doc, Slot slot, RectangleF cell, PrintProfile profile)
        {
            PdfPageInfo info = doc.Pages[slot.PageIndex];
            double srcW = info.WidthPt;
            double srcH = info.HeightPt;

            // Rotação: 90/180/270 (e extra do slot) antes de calcular o encaixe.
            int quarters = ((profile.RotateDegrees / 90) + slot.RotateQuarters) & 3;
            // The & 3 keeps the sum in 0..3 even when it is negative (−1 becomes 3). An odd number
            // of quarter turns swaps width and height, so the fit below sees the page as it will
            // appear.
            if ((quarters & 1) == 1) (srcW, srcH) = (srcH, srcW);

            // Fit to page + orientação automática: se a página cabe melhor (mais ampliada) na
            // célula deitada, entra deitada.
            if (profile.ScaleMode is ScaleMode.FitToPage or ScaleMode.ShrinkToFit)
            {
                double sFit = Math.Min(cell.Width / srcW, cell.Height / srcH);
                double sRot = Math.Min(cell.Width / srcH, cell.Height / srcW);
                // The 2% margin avoids switching when both orientations fit almost equally. A
                // 595×842 pt page in a 570×403 cell gives sFit ≈ 0.479 and sRot ≈ 0.677, so one
                // more quarter turn is added and the sizes swap again.
                if (sRot > sFit * 1.02)
                {
                    quarters = (quarters + 1) & 3;
                    (srcW, srcH) = (srcH, srcW);
                }
            }

            // Base: 1pt = 1/72" e o spooler trabalha a 100 unidades por polegada.
            const double pxPerPtAt100 = 100.0 / 72.0;
            // The scale maps points to canvas units. ShrinkToFit caps the fit value at actual size
            // (100/72 ≈ 1.389 units per point). Custom multiplies actual size by ZoomPercent, so
            // 50% gives ≈ 0.694.
            double drawScale = profile.ScaleMode switch
            {
                ScaleMode.FitToPage => Math.Min(cell.Width / srcW, cell.Height / srcH),
                ScaleMode.ShrinkToFit => Math.Min(pxPerPtAt100, Math.Min(cell.Width / srcW, cell.Height / srcH)),
                ScaleMode.ActualSize => pxPerPtAt100,
                ScaleMode.Custom => pxPerPtAt100 * (profile.ZoomPercent / 100.0),
                _ => Math.Min(cell.Width / srcW, cell.Height / srcH),
            };

            float drawW = (float)(srcW * drawScale);
            float drawH = (float)(srcH * drawScale);
            // The page is centred in its cell. When the drawn page is larger than the cell, which
            // ActualSize or Custom allow, the offsets go negative and the page spills equally over
            // both sides.
            RectangleF dest = new(
                cell.X + (cell.Width - drawW) / 2f,
                cell.Y + (cell.Height - drawH) / 2f,
                drawW, drawH);

            // Raster à resolução-alvo da célula (não ao tamanho do papel), com tecto por área.
            int pixW = Math.Max(1, (int)Math.Round(drawW / 100.0 * profile.RenderDpi));
            int pixH = Math.Max(1, (int)Math.Round(drawH / 100.0 * profile.RenderDpi));
            const long maxPixels = 50_000_000;
            // Above 50 million pixels, both sides shrink by the square root of the ratio, which
            // keeps the aspect: 10000×8000 scales by ≈ 0.79 to 7905×6324. The long cast keeps the
            // product from overflowing int.
            if ((long)pixW * pixH > maxPixels)
            {
                double shrink = Math.Sqrt(maxPixels / ((double)pixW * pixH));
                pixW = Math.Max(1, (int)(pixW * shrink));
                pixH = Math.Max(1, (int)(pixH * shrink));
            }
            bool gray = profile.ColorMode == ColorMode.Grayscale;
            using Bitmap rendered = doc.RenderPage(slot.PageIndex, pixW, pixH, quarters, gray, true);
            g.DrawImage(rendered, dest);
        }

        private static void DrawWatermark(Graphics g, RectangleF canvas, PrintProfile profile)
        {
            if (string.IsNullOrWhiteSpace(profile.WatermarkText)) return;
            // Percent maps to alpha 0–255 with clamping: 30% gives 76.5, truncated to 76, and
            // anything above 100% stays 255.
            int alpha = (int)Math.Clamp(profile.WatermarkOpacityPercent * 255.0 / 100.0, 0, 255);
            using var brush = new SolidBrush(Color.FromArgb(alpha, 120, 120, 120));
            // Size falls as the text grows, but texts shorter than 6 characters are sized as if 6
            // long: on an 827-wide canvas a 4-character text gets 827 / 6 * 1.6 ≈ 220.5.
            float fontSize = canvas.Width / Math.Max(6, profile.WatermarkText.Length) * 1.6f;
            using Font font = new("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Point);
            // Saving the state lets the finally undo the translate and rotate, so later drawing on
            // the same Graphics keeps its original transform.
            GraphicsState state = g.Save();
            try
            {
                g.TranslateTransform(canvas.X + canvas.Width / 2f, canvas.Y + canvas.Height / 2f);
                g.RotateTransform((float)profile.WatermarkAngle);
                // With the origin at the canvas centre and rotated, offsetting by half the
                // measured size puts the text's own centre on that point.
                SizeF size = g.MeasureString(profile.WatermarkText, font);
                g.DrawString(profile.WatermarkText, font, brush, -size.Width / 2f, -size.Height / 2f);
            }
            finally
            {
                g.Restore(state);
            }
        }
    }
}
