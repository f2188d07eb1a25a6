/*
 * Runs DocumentPreparer with PdfiumRenderer on sample PDFs from the Data folder next to the test
 * binaries. It checks the page sizes, colour, findings, status, sheets and cost that
 * DocumentPreparer fills in, and what a password, a broken file or a cancelled token does. The
 * renderer and SheetPreviewService are checked by reading pixels of rendered bitmaps. Metades
 * counts dark and blue pixels in each half of a sheet, and Contador counts how often a file is
 * opened.
 */
using System.Drawing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Printing;
using Xunit;

namespace ObtaTec.Core.Tests;

public class PdfTests
{
    static string Dados(string nome) => Path.Combine(AppContext.BaseDirectory, "Data", nome);

    /// <summary>
    /// A bare file name is looked up in the Data folder, and a path with a separator is used as
    /// given.
    /// </summary>
    static DocumentItem Item(string caminho, ColorMode cor = ColorMode.Color) =>
        new(caminho.Contains('/') || caminho.Contains('\\') ? caminho : Dados(caminho),
            new PrintProfile { PrinterName = "Teste", ColorMode = cor });

    static DocumentPreparer Preparador() => new(new PdfiumRenderer());

    [Fact]
    public void Prepare_ReadsPagesColourSheetsAndCost()
    {
        var item = Item("tres-paginas.pdf");

        Preparador().Prepare(item);

        Assert.Equal(ItemStatus.Ready, item.Status);
        Assert.All(item.Pages, p =>
        {
            // Precision 0 rounds to whole millimetres, so A4's 595 × 842 pt, about 209.9 × 297.0
            // mm, passes.
            Assert.Equal(210, p.WidthMm, 0);
            Assert.Equal(297, p.HeightMm, 0);
            Assert.False(p.IsLandscape);
        });
        Assert.Equal(new[] { PageColor.Mono, PageColor.Color, PageColor.Mono }, item.Pages.Select(p => p.Color));
        // Three pages printed one per side give three sheets. The cost below works out to 0.135 +
        // 0.12 + 0.42 = 0.675.
        Assert.Equal(3, item.SheetsEstimated);
        // 3 folhas de papel, 2 cliques P&B e 1 colorido (tabela padrão).
        Assert.Equal(3 * 0.045m + 2 * 0.06m + 0.42m, item.CostEstimated);
    }

    [Theory]
    [InlineData("carta-paisagem.pdf", "TAMANHO_PAGINA", ItemStatus.Ready)]
    [InlineData("misto.pdf", "ORIENTACAO_MISTA", ItemStatus.Ready)]
    [InlineData("senha.pdf", "SENHA", ItemStatus.Error)]
    public void Prepare_ReportsWhatTheFileHas(string arquivo, string codigo, ItemStatus status)
    {
        // A letter-size landscape page and mixed orientations are reported, but the file stays
        // ready. A password the item does not supply sets Error.
        var item = Item(arquivo);

        Preparador().Prepare(item);

        Assert.Equal(status, item.Status);
        Assert.Contains(item.Findings, f => f.Code == codigo);
    }

    [Fact]
    public void Prepare_PasswordOpensTheFile_AndABrokenFileSaysWhy()
    {
        var comSenha = Item("senha.pdf");
        comSenha.Password = "1234";
        string falso = Path.Combine(Directory.CreateTempSubdirectory("obtatec-pdf-").FullName, "falso.pdf");
        File.WriteAllText(falso, "isto não é um PDF");
        var quebrado = Item(falso);

        // The given password opens the first file, as one page. The text file ends in Error with a
        // single finding and a message saying it is not a PDF.
        Preparador().PrepareAll(new[] { comSenha, quebrado });

        Assert.Equal(ItemStatus.Ready, comSenha.Status);
        Assert.Equal(1, comSenha.PageCount);
        Assert.Equal(ItemStatus.Error, quebrado.Status);
        Assert.Equal("FALHA_ABERTURA", Assert.Single(quebrado.Findings).Code);
        Assert.Contains("não é um PDF", quebrado.Message);
    }

    [Fact]
    public void Reestimate_GrayscaleDropsTheColourAndItsPrice()
    {
        var item = Item("cor-a4.pdf");
        var preparador = Preparador();
        preparador.Prepare(item);
        // One colour page: 0.045 for the sheet plus 0.42 for a colour click, 0.465 in all.
        Assert.Equal(0.045m + 0.42m, item.CostEstimated);

        item.Settings.ColorMode = ColorMode.Grayscale;
        // Reestimate runs after the mode changes, with no new Prepare, and turns the colour click
        // into a mono one: 0.045 + 0.06 = 0.105.
        preparador.Reestimate(item);

        Assert.Contains(item.Findings, f => f.Code == "COR_DESCARTADA");
        Assert.Equal(0.045m + 0.06m, item.CostEstimated);
    }

    [Fact]
    public void Prepare_Cancelled_PutsTheItemBackToPending()
    {
        var item = Item("tres-paginas.pdf");
        var preparador = Preparador();
        preparador.Prepare(item);
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        // The token is cancelled before the call, so Prepare throws. The item is expected back in
        // Pending, with the pages and findings of the earlier run cleared.
        Assert.Throws<OperationCanceledException>(() => preparador.Prepare(item, cts.Token));

        Assert.Equal(ItemStatus.Pending, item.Status);
        Assert.Equal(0, item.PageCount);
        Assert.Empty(item.Findings);
    }

    [Fact]
    public void ScanFolder_ListsThePdfsByName()
    {
        string pasta = Directory.CreateTempSubdirectory("obtatec-pasta-").FullName;
        Directory.CreateDirectory(Path.Combine(pasta, "sub"));
        File.Copy(Dados("mono-a4.pdf"), Path.Combine(pasta, "b.pdf"));
        File.Copy(Dados("mono-a4.pdf"), Path.Combine(pasta, "A.pdf"));
        File.Copy(Dados("mono-a4.pdf"), Path.Combine(pasta, "sub", "c.pdf"));
        File.WriteAllText(Path.Combine(pasta, "ficha.txt"), "Pedido: 1");

        // Without recursion only the two top-level PDFs come back and the text file is ignored.
        // With recursion sub/c.pdf is added. A missing folder gives an empty list instead of an
        // exception.
        Assert.Equal(new[] { "A.pdf", "b.pdf" }, DocumentPreparer.ScanFolder(pasta, false).Select(Path.GetFileName));
        Assert.Equal(3, DocumentPreparer.ScanFolder(pasta, true).Count);
        Assert.Empty(DocumentPreparer.ScanFolder(Path.Combine(pasta, "nao-existe"), true));
    }

    [Fact]
    public void RenderPage_GrayscaleTakesTheColourOut()
    {
        using var doc = new PdfiumRenderer().Open(Dados("cor-a4.pdf"), null);

        // O retângulo vermelho ocupa (100..400, 400..600) pt; a 0,5 px/pt o centro fica em (125, 171).
        using var cor = doc.RenderPage(0, 298, 421, 0, false, true);
        // The centre is at (250, 500) pt. PDF measures y from the bottom, so that point lies 842 −
        // 500 = 342 pt from the top, which is row 171 at half scale. The two calls differ only in
        // the fifth argument, which the test expects to switch grayscale on.
        using var cinza = doc.RenderPage(0, 298, 421, 0, true, true);

        Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), cor.GetPixel(125, 171).ToArgb());
        Color c = cinza.GetPixel(125, 171);
        // Equal channels mean grey. Below 200 means the red area became a darker grey rather than
        // white.
        Assert.True(c.R == c.G && c.G == c.B && c.R < 200, c.ToString());
    }

    [Fact]
    public void Preview_TwoUpSheet_DrawsBothPagesInTheirHalves()
    {
        var item = Item("tres-paginas.pdf");
        item.Settings.NUp = NUpLayout.Two;
        var preview = new SheetPreviewService(new PdfiumRenderer(), null);

        Assert.Equal(2, preview.SheetCount(item));
        using var frente = preview.Render(item, 0, 400)!;
        using var verso = preview.Render(item, 1, 400)!;

        // A4 turned sideways at 400 px wide is 400 × 210 / 297 ≈ 283 px high. Three pages at two
        // per sheet leave the back with only page 3, so its right half is empty.
        Assert.Equal((400, 283), (frente.Width, frente.Height));   // A4 deitado
        var (esq, dir) = Metades(frente);
        Assert.True(esq.Escuros > 100 && dir.Escuros > 100, $"{esq} {dir}");
        // A página 2 (com o retângulo azul) fica à direita.
        Assert.True(esq.Azuis == 0 && dir.Azuis > 100, $"{esq} {dir}");
        var (esq2, dir2) = Metades(verso);
        Assert.True(esq2.Escuros > 100 && dir2.Escuros == 0, $"{esq2} {dir2}");
        preview.Clear();
    }

    [Fact]
    public void Preview_KeepsEachFileOpenUntilInvalidated()
    {
        var contador = new Contador();
        var preview = new SheetPreviewService(contador, null);
        var item = Item("mono-a4.pdf");

        preview.Render(item, 0, 100)!.Dispose();
        preview.Render(item, 0, 100)!.Dispose();
        // The second render reuses the open document. Invalidate drops it, so the next render
        // opens the file again.
        Assert.Equal(1, contador.Aberturas);

        preview.Invalidate(item.FilePath);
        preview.Render(item, 0, 100)!.Dispose();
        Assert.Equal(2, contador.Aberturas);
        preview.Clear();
    }

    sealed class Contador : IPdfRenderer
    {
        public int Aberturas;
        public IPdfDocument Open(string path, string? password)
        {
            Aberturas++;
            return new PdfiumRenderer().Open(path, password);
        }
    }

    record struct Contagem(int Escuros, int Azuis);

    /// <summary>
    /// Samples every second pixel in both directions, so the thresholds in the tests count samples.
    /// A pixel is dark when all channels are below 80, and blue when blue is above 150 with red and
    /// green below 80, so a blue pixel is never also dark.
    /// </summary>
    static (Contagem Esq, Contagem Dir) Metades(Bitmap bmp)
    {
        var c = new Contagem[2];
        for (int y = 0; y < bmp.Height; y += 2)
            for (int x = 0; x < bmp.Width; x += 2)
            {
                Color p = bmp.GetPixel(x, y);
                int lado = x < bmp.Width / 2 ? 0 : 1;
                if (p.R < 80 && p.G < 80 && p.B < 80) c[lado].Escuros++;
                if (p.B > 150 && p.R < 80 && p.G < 80) c[lado].Azuis++;
            }
        return (c[0], c[1]);
    }
}
