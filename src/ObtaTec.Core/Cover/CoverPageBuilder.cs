/*
 * Renders two branded full-page layouts onto a GDI+ Graphics surface: a separator cover that goes
 * in front of one document, and a receipt listing what a batch printed. Both methods derive every
 * size from one unit, pad, which is one hundredth of the target area's width, and move a running y
 * cursor down the page. They draw the same header band, order number, Code39 barcode and optional
 * customer block. The receipt adds a failure banner and a file table that is cut off before the
 * bottom of the page.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Cover;

/// <summary>Identidade visual da capa: nome, frase e logo.</summary>
public sealed class CoverBranding
{
    public string CompanyName { get; set; } = "Velbefen Galmetec";
    public string Subtitle { get; set; } = "Ordem de produção";
    public string? LogoPath { get; set; }

    /// <summary>
    /// Primary fills the header band and colors the large order number. Accent fills the thin
    /// stripe directly under the header.
    /// </summary>
    public Color Primary { get; set; } = ColorTranslator.FromHtml("#0D47A1");
    public Color Accent { get; set; } = ColorTranslator.FromHtml("#FF6B00");
}

/// <summary>
/// Desenha a capa e o recibo.
/// </summary>
public sealed class CoverPageBuilder
{
    /// <summary>
    /// Read on every Draw and DrawReceipt call for the header text, the colors and the logo path.
    /// </summary>
    public CoverBranding Branding { get; init; } = new();

    /// <summary>
    /// Capa de SEPARAÇÃO, na frente do pedido: identifica o lote e dispensa
    /// escrever o número em cada arquivo.
    /// </summary>
    public void Draw(Graphics g, RectangleF area, DocumentItem item, PrintProfile profile, int sheets)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Every size scales with the area, fonts included, because they are in pixels. Example:
        // with an area 2480 wide, pad is 24.8, margin is 198.4 and the usable width w is 2083.2.
        var pad = area.Width / 100f;
        var margin = pad * 8;
        float x = area.X + margin, y = area.Y + margin;
        var w = area.Width - margin * 2;

        using var barPrimary = new SolidBrush(Branding.Primary);
        using var barAccent = new SolidBrush(Branding.Accent);
        using var dark = new SolidBrush(Color.FromArgb(33, 33, 33));
        using var muted = new SolidBrush(Color.FromArgb(110, 110, 110));
        using var rule = new Pen(Color.FromArgb(220, 220, 220), pad * 0.15f);

        float headerH = pad * 9;
        g.FillRectangle(barPrimary, x, y, w, headerH);
        g.FillRectangle(barAccent, x, y + headerH, w, pad * 1.2f);

        using (var brandFont = new Font("Segoe UI", pad * 3.6f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var subFont = new Font("Segoe UI", pad * 1.9f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var white = new SolidBrush(Color.White))
        {
            g.DrawString(Branding.CompanyName, brandFont, white, x + pad * 3, y + pad * 1.3f);
            g.DrawString(Branding.Subtitle, subFont, white, x + pad * 3, y + pad * 5.6f);
        }
        // Logo dentro da faixa escura, à direita, com ar em volta.
        DrawLogo(g, new RectangleF(x + w - pad * 20, y + pad * 1.5f, pad * 17, headerH - pad * 3));

        // Moves past the header and the stripe, then leaves a 6 pad gap before the order block.
        y += headerH + pad * 1.2f + pad * 6;

        // A blank or whitespace order number is replaced, so the big label and the barcode always
        // have text to draw.
        var orderNo = string.IsNullOrWhiteSpace(item.OrderNumber) ? "SEM-PEDIDO" : item.OrderNumber;

        using (var caption = new Font("Segoe UI", pad * 1.7f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var big = new Font("Segoe UI", pad * 7.5f, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            g.DrawString("PEDIDO", caption, muted, x, y);
            y += pad * 3;
            g.DrawString(orderNo, big, barPrimary, x - pad * 0.6f, y);
        }
        // Leaves room below the 7.5 pad bold order number before the barcode starts.
        y += pad * 10.5f;

        // The barcode box takes 72% of the usable width and is 12 pad tall. Code39 draws inside
        // it, and y then moves past its full height.
        var barcodeArea = new RectangleF(x, y, w * 0.72f, pad * 12);
        Code39.Draw(g, orderNo, barcodeArea, narrow: 2.8);
        y += barcodeArea.Height + pad * 1.2f;
        // The human-readable line prints Code39.Sanitize of the order number between asterisks.
        // That is what the bars encode, which may differ from the raw order number.
        using (var small = new Font("Consolas", pad * 2.2f, FontStyle.Regular, GraphicsUnit.Pixel))
            g.DrawString("*" + Code39.Sanitize(orderNo) + "*", small, dark, x, y);
        y += pad * 6;

        // Drawn only when there is a customer name. Otherwise y does not move and the divider
        // follows the barcode text directly.
        if (!string.IsNullOrWhiteSpace(item.CustomerName))
        {
            using var caption = new Font("Segoe UI", pad * 1.7f, FontStyle.Regular, GraphicsUnit.Pixel);
            using var cust = new Font("Segoe UI", pad * 3, FontStyle.Bold, GraphicsUnit.Pixel);
            g.DrawString("CLIENTE", caption, muted, x, y);
            g.DrawString(item.CustomerName, cust, dark, x, y + pad * 2.4f);
            y += pad * 8;
        }

        g.DrawLine(rule, x, y, x + w, y);
        y += pad * 4;

        // Label and value pairs for the details table. Any Duplex other than Simplex shows "Sim",
        // Default included. The booklet imposition takes priority over NUp, and otherwise the
        // numeric value of NUp is printed. "Gerado em" uses the local clock at the time of
        // drawing.
        var rows = new[]
        {
            ("Arquivo", item.FileName),
            ("Páginas", $"{item.PageCount}   (cor: {item.ColorPageCount} | P&B: {item.MonoPageCount})"),
            ("Folhas", sheets.ToString()),
            ("Cópias", profile.Copies.ToString()),
            ("Frente/verso", profile.Duplex == System.Drawing.Printing.Duplex.Simplex ? "Não" : "Sim"),
            ("Imposição", profile.Imposition == ImpositionMode.SaddleStitchBooklet
                ? "Caderno grampeado a cavalo"
                : profile.NUp == NUpLayout.One ? "1 página por folha" : $"{(int)profile.NUp} páginas por folha"),
            ("Papel", string.IsNullOrWhiteSpace(profile.PaperSize) ? "Padrão" : profile.PaperSize),
            ("Bandeja", string.IsNullOrWhiteSpace(profile.PaperSource) ? "Automática" : profile.PaperSource),
            ("Impressora", profile.PrinterName),
            ("Gerado em", DateTime.Now.ToString("dd/MM/yyyy HH:mm")),
        };

        using (var label = new Font("Segoe UI", pad * 1.9f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var value = new Font("Segoe UI", pad * 1.9f, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            // Labels sit at x and values start 30% of w to the right. Each row moves y down by 3.4
            // pad.
            float labelW = w * 0.30f;
            foreach (var (k, v) in rows)
            {
                g.DrawString(k, label, muted, x, y);
                g.DrawString(v, value, dark, x + labelW, y);
                y += pad * 3.4f;
            }
        }

        // The footer is anchored to the bottom of the area, not to y, so it stays in the same
        // place however many rows were drawn.
        using (var foot = new Font("Segoe UI", pad * 1.5f, FontStyle.Italic, GraphicsUnit.Pixel))
            g.DrawString("Folha de separação - não entregar ao cliente", foot, muted,
                x, area.Bottom - margin - pad * 2.5f);
    }

    /// <summary>
    /// Imprime o recibo quando o lote termina, lista os documentos que saíram e quantas folhas
    /// cada um gastou.
    /// </summary>
    public void DrawReceipt(Graphics g, RectangleF area, ReceiptData data)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Uses the same pad, margin and header geometry as Draw, so the two pages line up when
        // stacked.
        var pad = area.Width / 100f;
        var margin = pad * 8;
        float x = area.X + margin, y = area.Y + margin;
        var w = area.Width - margin * 2;

        using var barPrimary = new SolidBrush(Branding.Primary);
        using var barAccent = new SolidBrush(Branding.Accent);
        using var dark = new SolidBrush(Color.FromArgb(33, 33, 33));
        using var muted = new SolidBrush(Color.FromArgb(110, 110, 110));
        using var warnBack = new SolidBrush(Color.FromArgb(254, 226, 226));
        using var warn = new SolidBrush(Color.FromArgb(153, 27, 27));
        using var rule = new Pen(Color.FromArgb(220, 220, 220), pad * 0.15f);

        float headerH = pad * 9;
        g.FillRectangle(barPrimary, x, y, w, headerH);
        g.FillRectangle(barAccent, x, y + headerH, w, pad * 1.2f);

        using (var brandFont = new Font("Segoe UI", pad * 3.6f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var subFont = new Font("Segoe UI", pad * 1.9f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var white = new SolidBrush(Color.White))
        {
            g.DrawString(Branding.CompanyName, brandFont, white, x + pad * 3, y + pad * 1.3f);
            g.DrawString(Branding.Subtitle, subFont, white, x + pad * 3, y + pad * 5.6f);
        }
        DrawLogo(g, new RectangleF(x + w - pad * 20, y + pad * 1.5f, pad * 17, headerH - pad * 3));

        // The gap after the header is 4 pad here instead of 6, which leaves more height for the
        // file list.
        y += headerH + pad * 1.2f + pad * 4;

        // Faixa de aviso, só aparece quando algum arquivo falhou.
        if (data.AnyFailed)
        {
            // Counts the failed lines to choose between the singular and plural warning. The
            // banner itself is shown only when data.AnyFailed is true.
            int falhas = data.Files.Count(f => !f.Ok);
            var bannerH = pad * 6;
            g.FillRectangle(warnBack, x, y, w, bannerH);
            using (var bf = new Font("Segoe UI", pad * 2.2f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.DrawString(falhas == 1
                        ? "  1 ARQUIVO NÃO TERMINOU - CONFIRA ANTES DE ENTREGAR"
                        : $"  {falhas} ARQUIVOS NÃO TERMINARAM - CONFIRA ANTES DE ENTREGAR",
                    bf, warn, x, y + pad * 1.6f);
                // y advances only when the banner is drawn, pushing everything below it down by 8
                // pad.
                y += bannerH + pad * 2;
            }
        }

        var orderNo = string.IsNullOrWhiteSpace(data.OrderNumber) ? "SEM-PEDIDO" : data.OrderNumber;

        using (var caption = new Font("Segoe UI", pad * 1.7f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var big = new Font("Segoe UI", pad * 7.5f, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            g.DrawString("PEDIDO", caption, muted, x, y);
            y += pad * 3;
            g.DrawString(orderNo, big, barPrimary, x - pad * 0.6f, y);
        }
        y += pad * 10.5f;

        var barcodeArea = new RectangleF(x, y, w * 0.72f, pad * 12);
        Code39.Draw(g, orderNo, barcodeArea, narrow: 2.8);
        y += barcodeArea.Height + pad * 1.2f;
        using (var small = new Font("Consolas", pad * 2.2f, FontStyle.Regular, GraphicsUnit.Pixel))
            g.DrawString("*" + Code39.Sanitize(orderNo) + "*", small, dark, x, y);
        y += pad * 6;

        if (!string.IsNullOrWhiteSpace(data.CustomerName))
        {
            using var caption = new Font("Segoe UI", pad * 1.7f, FontStyle.Regular, GraphicsUnit.Pixel);
            using var cust = new Font("Segoe UI", pad * 3, FontStyle.Bold, GraphicsUnit.Pixel);
            g.DrawString("CLIENTE", caption, muted, x, y);
            g.DrawString(data.CustomerName, cust, dark, x, y + pad * 2.4f);
            y += pad * 8;
        }

        g.DrawLine(rule, x, y, x + w, y);
        y += pad * 3;

        // O que saiu, um por linha. O nome do arquivo é longo, então fica na
        // esquerda com folgada margem, e as folhas numa coluna à direita.
        using (var listCaption = new Font("Segoe UI", pad * 1.7f, FontStyle.Regular, GraphicsUnit.Pixel))
            g.DrawString(data.Files.Count == 1 ? "ARQUIVO IMPRESSO" : $"ARQUIVOS IMPRESSOS ({data.Files.Count})",
                listCaption, muted, x, y);
        y += pad * 4;

        // The table has to end 8 pad above the bottom margin, which keeps space for the total line
        // and the footer.
        float tableBottom = area.Bottom - margin - pad * 8;
        float rowH = pad * 3.4f;
        using (var nameF = new Font("Segoe UI", pad * 1.9f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var sheetF = new Font("Segoe UI", pad * 1.7f, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            int impressos = 0;
            foreach (var f in data.Files)
            {
                // Stops at the first row that would cross tableBottom. The rows already drawn are
                // counted in impressos for the overflow line.
                if (y + rowH > tableBottom && impressos < data.Files.Count) break;

                // A positive sheet count shows the sheets and adds the copies only when there are
                // more than one. Zero or negative shows "não saiu". Example: Sheets 12, Copies 3,
                // Ok false gives "12 folha(s)  ·  3 cópias  ·  FALHOU", drawn with the warn brush.
                var sheetText = f.Sheets > 0
                    ? $"{f.Sheets} folha(s)" + (f.Copies > 1 ? $"  ·  {f.Copies} cópias" : "")
                    : "não saiu";
                if (!f.Ok) sheetText += "  ·  FALHOU";

                // The file name is cut to 58 characters so it does not run into the sheet column,
                // which starts at 66% of w.
                g.DrawString(Encurtar(f.FileName, 58), nameF, f.Ok ? dark : warn, x, y);
                g.DrawString(sheetText, sheetF, f.Ok ? muted : warn, x + w * 0.66f, y + pad * 0.2f);
                y += rowH;
                impressos++;
            }
            // Reports the files that did not fit. Example: with 30 files and 22 drawn, it prints
            // "e mais 8 arquivo(s)".
            if (impressos < data.Files.Count)
            {
                g.DrawString($"e mais {data.Files.Count - impressos} arquivo(s)", sheetF, muted, x, y);
                y += rowH;
            }
        }

        y += pad * 1.5f;
        g.DrawLine(rule, x, y, x + w, y);
        y += pad * 2.5f;

        // Prints data.TotalSheets as given; it is not summed from the lines above.
        using (var totalF = new Font("Segoe UI", pad * 2.1f, FontStyle.Bold, GraphicsUnit.Pixel))
            g.DrawString($"Total: {data.TotalSheets} folha(s)   ·   {data.PrinterName}", totalF, dark, x, y);

        using (var foot = new Font("Segoe UI", pad * 1.5f, FontStyle.Italic, GraphicsUnit.Pixel))
            g.DrawString("Folha de separação - não entregar ao cliente   ·   " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                foot, muted, x, area.Bottom - margin - pad * 2.5f);
    }

    /// <summary>Encurta no meio para a extensão aparecer, que é o que identifica o tipo.</summary>
    private static string Encurtar(string texto, int limite)
    {
        // Null, empty or short-enough text comes back unchanged.
        if (string.IsNullOrEmpty(texto) || texto.Length <= limite) return texto;
        // Keeps two thirds of the room at the front and the rest at the end, so the file extension
        // survives. Example: with limite 58, head is 55*2/3 = 36 and tail is 19, giving 36 + 3 +
        // 19 = 58 characters.
        var head = (limite - 3) * 2 / 3;
        var tail = limite - 3 - head;
        return texto[..head] + "..." + texto[^tail..];
    }

    private void DrawLogo(Graphics g, RectangleF box)
    {
        // A blank or missing logo path skips the logo without error, and the header still draws.
        if (string.IsNullOrWhiteSpace(Branding.LogoPath) || !File.Exists(Branding.LogoPath)) return;
        try
        {
            // The image is disposed as soon as it has been drawn, so the file is loaded again on
            // every page.
            using var img = Image.FromFile(Branding.LogoPath);
            // Takes the smaller of the two scale factors so the whole image fits in the box while
            // keeping its aspect ratio.
            var ratio = Math.Min(box.Width / img.Width, box.Height / img.Height);
            var w = img.Width * ratio;
            var h = img.Height * ratio;
            // Aligns the scaled image to the right edge of the box and centers it vertically.
            g.DrawImage(img, box.X + (box.Width - w), box.Y + (box.Height - h) / 2, w, h);
        }
        catch { /* logo inválido nunca impede a capa */ }
    }
}

/// <summary>Uma linha do recibo: um arquivo do lote e quantas folhas gastou.</summary>
public sealed record ReceiptLine(string FileName, int Sheets, int Copies, bool Ok, string Error);
