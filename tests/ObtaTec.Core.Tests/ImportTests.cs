/*
 * Builds order folders on disk under a fresh temporary root and checks what FolderScanner.Scan
 * makes of them: orders, parts, file lists and the conference of listed against found files. The
 * parsed sheets are then passed to InstructionApplier, and the resulting print settings are
 * checked. InstructionParser is also tested line by line and on a file not saved as UTF-8. Every
 * file is written through Arquivo, and xUnit disposes the instance after each test, which deletes
 * the root.
 */
using System.Drawing.Printing;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Models;
using Xunit;

namespace ObtaTec.Core.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own empty root.
/// </summary>
public class ImportTests : IDisposable
{
    readonly string _raiz = Directory.CreateTempSubdirectory("obtatec-import-").FullName;

    public void Dispose() { try { Directory.Delete(_raiz, recursive: true); } catch { } }

    /// <summary>
    /// Creates any missing parent folders, so one call can place a file several levels deep. The
    /// default content is only a short header line, not a complete PDF.
    /// </summary>
    string Arquivo(string relativo, string conteudo = "%PDF-1.4")
    {
        var caminho = Path.Combine(_raiz, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllText(caminho, conteudo);
        return caminho;
    }

    [Fact]
    public void Scan_TwoOrders_FilesPartsConferenceAndSheetsApplied()
    {
        // Pedido com partes: a raiz tem ficha e um arquivo; "Miolo" tem a sua ficha e uma subpasta sem ficha.
        Arquivo("101 Ana/ficha do pedido.txt",
            "Pedido: 101\nCliente: Ana Souza\nCópias: 2\nCor: colorido\nPapel: A4 90g Couchê\n" +
            "Acabamento: grampear\nArquivos:\n- capa.pdf - 1 página\n");
        Arquivo("101 Ana/capa.pdf");
        Arquivo("101 Ana/Miolo/ficha.txt", "Cor: preto e branco\nLado: frente e verso\n1. miolo.pdf - 48 páginas\n");
        Arquivo("101 Ana/Miolo/miolo.pdf");
        Arquivo("101 Ana/Miolo/fotos/anexo.PDF");
        // Pedido sem partes, com um arquivo que falta e um fora da lista.
        Arquivo("102 Bia/pedido.txt", "Pedido: 102\nLivreto: sim\nFrente e verso: sim, borda menor\n" +
                                      "Arquivo: apostila.pdf (20 págs)\nArquivo: gabarito.pdf - 2 páginas\n");
        Arquivo("102 Bia/Apostila.pdf");
        Arquivo("102 Bia/rascunho.pdf");
        // An empty folder with no sheet and no PDF; the first assertion expects it to produce no
        // order.
        Directory.CreateDirectory(Path.Combine(_raiz, "vazia"));

        var pedidos = FolderScanner.Scan(_raiz);

        Assert.Equal(new[] { "101 Ana", "102 Bia" }, pedidos.Select(o => o.Title));
        var (ana, bia) = (pedidos[0], pedidos[1]);

        Assert.True(ana.HasParts);
        // The order's own folder counts as the first part, named after the folder, ahead of the
        // subfolder that has its own sheet.
        Assert.Equal(new[] { "101 Ana", "Miolo" }, ana.Parts.Select(p => p.Name));
        Assert.Same(ana.Sheet, ana.Parts[0].Sheet);   // a raiz é parte com a ficha do pedido
        // fotos has no sheet, so its file is expected to join the nearest part above, Miolo, with
        // the subfolder kept as text. The upper-case extension is still picked up.
        Assert.Equal(new[] { ("capa.pdf", "", "101 Ana"), ("miolo.pdf", "", "Miolo"), ("anexo.PDF", "fotos", "Miolo") },
            ana.Files.Select(f => (f.Name, f.Subfolder, f.Part!.Name)));
        Assert.Empty(ana.Missing);
        // ExpectedCount is 2 because each sheet lists one file. anexo.PDF is on disk but in no
        // list, and that does not stop the order from being conferred.
        Assert.Equal(new[] { "anexo.PDF" }, ana.Unlisted);
        Assert.Equal(2, ana.ExpectedCount);
        Assert.True(ana.Conferred);
        // Two, not three: the root part reuses the order sheet, so that sheet is counted once.
        Assert.Equal(2, ana.AllSheets.Count());
        Assert.Equal("Pedido 101 · Ana Souza", ana.Sheet!.HeaderSubtitle());
        Assert.Equal(new[] { "grampear" }, ana.Sheet.Notes);
        Assert.Equal(48, FolderScanner.ExpectedPages(ana.Parts[1].Sheet!, "miolo.pdf"));

        Assert.False(bia.HasParts);
        // Apostila.pdf on disk matches apostila.pdf in the sheet despite the case. So only
        // gabarito.pdf is missing, only rascunho.pdf is unlisted, and the missing file leaves the
        // order not conferred.
        Assert.Equal(new[] { "Apostila.pdf", "rascunho.pdf" }, bia.Files.Select(f => f.Name));
        Assert.All(bia.Files, f => Assert.Null(f.Part));
        Assert.Equal(new[] { "gabarito.pdf" }, bia.Missing);
        Assert.Equal(new[] { "rascunho.pdf" }, bia.Unlisted);
        Assert.False(bia.Conferred);
        Assert.Equal(20, FolderScanner.ExpectedPages(bia.Sheet!, "Apostila.pdf"));
        Assert.Null(FolderScanner.ExpectedPages(bia.Sheet!, "rascunho.pdf"));

        // A ficha do pedido e, por cima, a da parte (como o AplicarFichas da tela).
        var trays = new TrayMap { Rules = { new TrayRule { PrinterName = "Laser", Weight = 90, PaperKeyword = "couche", Tray = "Bandeja 2" } } };
        var miolo = new DocumentItem(ana.Files[1].Path, new PrintProfile { PrinterName = "Laser" });
        var doPedido = InstructionApplier.Apply(miolo, ana.Sheet, trays);
        // The part sheet goes on top of the order sheet. Copies stay at 2 from the order, while
        // the part's black-and-white and both-sides lines give grayscale and a long-edge duplex.
        InstructionApplier.Apply(miolo, ana.Files[1].Part!.Sheet!, trays);
        var p = miolo.Settings;
        Assert.Empty(doPedido.Pending);
        Assert.Equal((2, ColorMode.Grayscale, Duplex.Vertical, "A4", "Bandeja 2"),
            (p.Copies, p.ColorMode, p.Duplex, p.PaperSize, p.PaperSource));

        var apostila = new DocumentItem(bia.Files[0].Path, new PrintProfile());
        InstructionApplier.Apply(apostila, bia.Sheet!, trays);
        // 'Livreto: sim' selects saddle-stitch imposition. The short-edge duplex from 'borda
        // menor' is expected in BookletDuplex rather than in Duplex.
        Assert.Equal((ImpositionMode.SaddleStitchBooklet, Duplex.Horizontal), (apostila.Settings.Imposition, apostila.Settings.BookletDuplex));
    }

    /// <summary>
    /// A sheet directly in the scanned root makes the root itself the single order. Extra has no
    /// sheet, so it is not a part, and its file is listed with that subfolder.
    /// </summary>
    [Fact]
    public void Scan_AFolderWithItsOwnFichaIsOneOrder()
    {
        Arquivo("ficha.txt", "capa.pdf\n");
        Arquivo("capa.pdf");
        Arquivo("Extra/outro.pdf");

        var pedido = Assert.Single(FolderScanner.Scan(_raiz));

        Assert.Equal(_raiz, pedido.FolderPath);
        Assert.False(pedido.HasParts);
        Assert.Equal(new[] { ("capa.pdf", ""), ("outro.pdf", "Extra") }, pedido.Files.Select(f => (f.Name, f.Subfolder)));
    }

    /// <summary>
    /// Whether the two colours come on two lines or in one line, the parser records a conflict on
    /// 'Cor' and leaves Color null. The applier then keeps the profile's colour and reports the
    /// line as pending, while still applying the copies.
    /// </summary>
    [Theory]
    [InlineData("Cor: colorido\nCor: preto e branco\n")]
    [InlineData("Cor: capa colorida, miolo em P&B\n")]
    public void Parse_TwoColoursIsAConflictLeftForTheOperator(string ficha)
    {
        var sheet = InstructionParser.ParseFile(Arquivo("ficha.txt", ficha + "Cópias: 3\n"));
        var item = new DocumentItem(Arquivo("a.pdf"), new PrintProfile { ColorMode = ColorMode.Color });

        var result = InstructionApplier.Apply(item, sheet, new TrayMap());

        Assert.Equal(new[] { "Cor" }, sheet.Conflicts);
        Assert.Null(sheet.Color);
        Assert.Equal(ColorMode.Color, item.Settings.ColorMode);
        Assert.Equal(new[] { "Cor: a ficha diz duas coisas diferentes" }, result.Pending);
        Assert.Equal(new[] { "Cópias: 3" }, result.Changed);
    }

    /// <summary>
    /// Both the 'Frente e verso' and the 'Lado' keys set Duplex. A plain yes means long edge
    /// (Vertical), 'borda menor' means short edge (Horizontal), and a value the parser cannot read
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("Frente e verso: sim", Duplex.Vertical)]
    [InlineData("Frente e verso: não", Duplex.Simplex)]
    [InlineData("Lado: frente e verso, borda menor", Duplex.Horizontal)]
    [InlineData("Lado: só frente", Duplex.Simplex)]
    [InlineData("Lado: ?", null)]
    public void Parse_Sides(string linha, Duplex? lado) =>
        Assert.Equal(lado, InstructionParser.Parse(linha).Duplex);

    /// <summary>
    /// 'Sulfite 75 g/m²' yields a weight and a paper name but no size, while 'carta' is read as the
    /// Letter size with neither.
    /// </summary>
    [Theory]
    [InlineData("Papel: Sulfite 75 g/m²", null, 75, "Sulfite")]
    [InlineData("Papel: carta", "Letter", null, null)]
    public void Parse_Paper(string linha, string? tamanho, int? gramatura, string? nome)
    {
        var s = InstructionParser.Parse(linha);
        Assert.Equal((tamanho, gramatura, nome), (s.PaperSize, s.PaperWeight, s.PaperName));
    }

    [Fact]
    public void ParseFile_ReadsAnAnsiFicha()
    {
        var caminho = Path.Combine(_raiz, "ansi.txt");
        // Latin-1 writes each accented letter as a single byte that is not valid UTF-8. The
        // expected name and copies come back only if ParseFile also reads such files.
        File.WriteAllBytes(caminho, System.Text.Encoding.Latin1.GetBytes("Cliente: João\nCópias: 4\n"));

        var s = InstructionParser.ParseFile(caminho);

        Assert.Equal(("João", 4), (s.CustomerName, s.Copies));
    }
}
