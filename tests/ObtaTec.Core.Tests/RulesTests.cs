/*
 * Unit-tests the rules around printing on items built with Make.Item: preflight findings and the
 * status they leave, the estimate for a file with no printer, receipt planning per file and per
 * order, paper-tray lookup, applying an instruction sheet (ficha) to a profile, the print queue's
 * commit and batch order, and the user-permission adjustment of a profile. Each test builds its
 * own data, so none depends on another.
 */
using System.Drawing.Printing;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Models;
using ObtaTec.Core.Preflight;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Users;
using Xunit;

namespace ObtaTec.Core.Tests;

public class RulesTests
{
    /// <summary>
    /// Every case starts from the same six-page item on a colour profile, changes one thing and
    /// expects its finding plus the resulting status; even the unchanged 'ok' case reports
    /// PAGINAS_COLORIDAS and stays Ready.
    /// </summary>
    [Theory]
    [InlineData("ok", ItemStatus.Ready, "PAGINAS_COLORIDAS")]
    [InlineData("sem impressora", ItemStatus.MissingPrinter, "SEM_IMPRESSORA")]
    [InlineData("carta em tamanho real", ItemStatus.Warning, "TAMANHO_PAGINA")]
    [InlineData("carta ajustada", ItemStatus.Ready, "TAMANHO_PAGINA")]
    [InlineData("ficha diz outra contagem", ItemStatus.Warning, "PAGINAS_FICHA")]
    [InlineData("intervalo fora", ItemStatus.Error, "INTERVALO_INVALIDO")]
    [InlineData("livreto de 6", ItemStatus.Warning, "CADERNO_PADDING")]
    [InlineData("divisão vazia", ItemStatus.Error, "COPIAS_SEM_IMPRESSORA")]
    [InlineData("driver de outra", ItemStatus.Warning, "DRIVER_OUTRA_IMPRESSORA")]
    [InlineData("cinza com cor", ItemStatus.Ready, "COR_DESCARTADA")]
    public void Preflight_FindingsAndStatus(string caso, ItemStatus status, string code)
    {
        var p = new PrintProfile { PrinterName = "Balcao", ColorMode = ColorMode.Color };
        bool letter = caso.StartsWith("carta");
        // 612 × 792 pt is US Letter and 595 × 842 pt is A4; printed at actual size the Letter page
        // is a warning, while the default scaling only notes it and stays Ready.
        var item = Make.Item(6, p, color: new[] { 2 }, widthPt: letter ? 612 : 595, heightPt: letter ? 792 : 842);
        switch (caso)
        {
            case "sem impressora": p.PrinterName = ""; break;
            case "carta em tamanho real": p.ScaleMode = ScaleMode.ActualSize; break;
            case "ficha diz outra contagem": item.ExpectedPages = 8; break;
            // A range of 7-9 on a six-page file points at pages that do not exist, which is an
            // error.
            case "intervalo fora": p.PageRange = "7-9"; break;
            // A saddle-stitch booklet rounds six pages up to eight, two blank, which is flagged as
            // a warning.
            case "livreto de 6": p.Imposition = ImpositionMode.SaddleStitchBooklet; break;
            case "divisão vazia": p.CopyTargets = new() { new CopyTarget { PrinterName = "A" } }; break;
            // The driver data was captured for 'Outra' while the profile prints to 'Balcao'.
            case "driver de outra": item.SetDriverSettings(new byte[] { 1 }, "Outra", "A3"); break;
            // Grayscale on a file with colour pages only notes that the colour will be dropped;
            // the item stays Ready.
            case "cinza com cor": p.ColorMode = ColorMode.Grayscale; break;
        }
        PreflightChecker.Check(item, new PreflightOptions());

        var finding = Assert.Single(item.Findings, f => f.Code == code);
        Assert.Equal(status, item.Status);
        Assert.False(string.IsNullOrWhiteSpace(finding.Message));
    }

    [Fact]
    public void Reestimate_WithoutPrinter_AsksForIt_AndCannotPrint()
    {
        var item = Make.Item(2, new PrintProfile());
        // Reestimate runs with a null renderer, so the missing-printer path must not need one.
        new DocumentPreparer(null!).Reestimate(item);
        Assert.Equal(ItemStatus.MissingPrinter, item.Status);
        Assert.Equal("Escolha a impressora deste arquivo", item.Message);
        Assert.False(item.CanPrint);
    }

    /// <summary>
    /// Every line counts 3 sheets; a failed line carries the 'sem papel' error.
    /// </summary>
    private static ReceiptItem Feito(string file, string? order, string? title, object? key, bool ok = true) =>
        new(file, order!, title!, key, "Ana", "Balcao", 3, 0, ok, ok ? null! : "sem papel");

    [Fact]
    public void Receipt_PerFile_UsesTheFolderLabelWhenTheFileHasNoOrder()
    {
        // With no order number the folder label is trimmed and used instead (' Pasta 77 ' → 'Pasta
        // 77'); NumeroDoPedido prefers the trimmed order number (' 123' → '123') over the label.
        var r = ReceiptPlanner.PorArquivo(Feito("a.pdf", null, " Pasta 77 ", "/p/77"));
        Assert.Equal(("Pasta 77", OrderReceiptMode.PorArquivo, 1), (r.OrderNumber, r.Mode, r.Files[0].Copies));
        Assert.Equal("123", ReceiptPlanner.NumeroDoPedido(Feito("b.pdf", " 123", "Pasta", null)));
    }

    [Fact]
    public void Receipt_PerOrder_GroupsByFolderKeyInPrintOrder()
    {
        var g1 = "/pedidos/1";
        var feitos = new[]
        {
            Feito("a.pdf", "1", "Pedido 1", g1),
            Feito("solto1.pdf", null, null, null),
            Feito("b.pdf", "1", "Outro rótulo", g1, ok: false),
            Feito("solto2.pdf", null, null, null),
        };
        // Lines with the same folder key join one receipt at the place of the first, even with a
        // different label; lines with no key get one receipt each, so the two loose files stay
        // apart.
        var recibos = ReceiptPlanner.PorPedido(feitos);
        Assert.Equal("a.pdf,b.pdf|solto1.pdf|solto2.pdf",
            string.Join("|", recibos.Select(r => string.Join(",", r.Files.Select(f => f.FileName)))));
        // The first receipt sums 3 + 3 = 6 sheets and counts as failed because b.pdf failed.
        Assert.Equal((6, true, OrderReceiptMode.PorPedido), (recibos[0].TotalSheets, recibos[0].AnyFailed, recibos[0].Mode));
        Assert.False(recibos[1].AnyFailed);
    }

    /// <summary>
    /// Xerox has a paper-specific and a generic rule at 90 g plus a weight-0 'reciclado' rule;
    /// Ricoh's only rule has an empty tray.
    /// </summary>
    private static TrayMap Trays() => new()
    {
        Rules = new()
        {
            new TrayRule { PrinterName = "Xerox", Weight = 90, PaperKeyword = "couchê", Tray = "Bandeja 3" },
            new TrayRule { PrinterName = "Xerox", Weight = 90, PaperKeyword = "", Tray = "Bandeja 2" },
            new TrayRule { PrinterName = "Xerox", Weight = 0, PaperKeyword = "reciclado", Tray = "Bandeja 4" },
            new TrayRule { PrinterName = "Ricoh", Weight = 90, PaperKeyword = "", Tray = "" },
        },
    };

    /// <summary>
    /// Printer names ignore case and paper keywords ignore accents ('Couche' finds 'couchê'); the
    /// specific rule beats the generic one, no weight reaches the weight-0 rule, 120 g has no rule,
    /// and an empty tray or printer gives null.
    /// </summary>
    [Theory]
    [InlineData("XEROX", 90, "Couche brilho", "Bandeja 3")]
    [InlineData("Xerox", 90, "Sulfite", "Bandeja 2")]
    [InlineData("Xerox", null, "Reciclado", "Bandeja 4")]
    [InlineData("Xerox", 120, "Sulfite", null)]
    [InlineData("Ricoh", 90, null, null)]
    [InlineData("", 90, null, null)]
    public void TrayMap_FindsTheMostSpecificRule(string printer, int? weight, string? paper, string? tray) =>
        Assert.Equal(tray, Trays().Find(printer, weight, paper!));

    [Theory]
    [InlineData("Xerox", "Bandeja 3", null)]
    [InlineData("", "", "Escolha a impressora para achar a bandeja de ")]
    [InlineData("Ricoh", "", "Sem bandeja cadastrada para ")]
    public void Applier_TakesTheFichaIntoTheProfile(string printer, string tray, string? pending)
    {
        var ficha = Path.Combine(Path.GetTempPath(), $"ficha-{Guid.NewGuid():N}.txt");
        // 'Cliente' appears twice with different values, which must come back as a pending
        // conflict; 'A4 90g Couchê' supplies the weight and keyword for the tray lookup.
        File.WriteAllText(ficha, "Pedido: 4521\nCliente: Ana\nCliente: Bia\nCópias: 3\nCor: colorido\n" +
                                 "Livreto: sim\nFrente e verso: sim\nPapel: A4 90g Couchê\n");
        try
        {
            var item = Make.Item(8, new PrintProfile { PrinterName = printer, PaperSize = "A4" });
            var result = InstructionApplier.Apply(item, InstructionParser.ParseFile(ficha), Trays());
            var p = item.Settings;

            Assert.Equal((3, ColorMode.Color, ImpositionMode.SaddleStitchBooklet, tray),
                (p.Copies, p.ColorMode, p.Imposition, p.PaperSource));
            Assert.NotEqual(Duplex.Simplex, p.Duplex);
            // Duplex 'sim' gives some two-sided mode, and the booklet duplex is set to match it.
            Assert.Equal(p.Duplex, p.BookletDuplex);
            Assert.DoesNotContain(result.Changed, c => c.StartsWith("Papel"));   // already A4
            // The item keeps the same list of changes that Apply returned.
            Assert.Equal(result.Changed, item.SheetChanges);
            Assert.Contains(result.Pending, x => x.EndsWith(": a ficha diz duas coisas diferentes"));
            // Xerox finds 'Bandeja 3'; with no printer, or with Ricoh's empty tray, the tray is
            // left pending with a prompt.
            if (pending is null) Assert.Contains(result.Changed, c => c.StartsWith("Bandeja: Bandeja 3"));
            else Assert.Contains(result.Pending, x => x.StartsWith(pending));
        }
        finally { File.Delete(ficha); }
    }

    [Fact]
    public void Queue_CommitsEachFileOnce_BatchesInArrivalOrder()
    {
        DocumentItem a = Make.Item(1), b = Make.Item(1), c = Make.Item(1);
        var fila = new PrintQueue();
        // A file already queued or in progress is not queued again: a and b go in, then only c,
        // then nothing, leaving 2 batches and 3 files.
        Assert.Equal(2, fila.Enfileirar(new[] { a, b }).Count);
        Assert.Equal(new[] { c }, fila.Enfileirar(new[] { b, c }));
        Assert.Empty(fila.Enfileirar(new[] { a }));
        Assert.Equal((2, 3), (fila.LotesEsperando, fila.ArquivosEsperando));

        var lote = fila.Proximo()!;
        Assert.Equal(new[] { a, b }, lote);
        // A sent batch stays committed until Concluir, so its files still count as in the queue.
        Assert.True(fila.Contains(a));         // sent, but committed until it ends

        // Esvaziar removes only the waiting batch; the queue is not Vazia until the sent batch is
        // concluded.
        Assert.Equal(new[] { c }, fila.Esvaziar());
        Assert.False(fila.Contains(c));
        Assert.Null(fila.Proximo());
        Assert.False(fila.Vazia);
        fila.Concluir(lote);
        Assert.True(fila.Vazia);
    }

    /// <summary>
    /// Ajustar replaces each disallowed choice with the first allowed one: with only short edge
    /// allowed, both Duplex and BookletDuplex become Horizontal; only gray gives Grayscale; a tray
    /// not on the list becomes empty.
    /// </summary>
    [Fact]
    public void Ajustar_SwapsForTheFirstAllowedChoice()
    {
        var r = new UserPermissions
        {
            Sides = new SideRights { Simplex = false, LongEdge = false, ShortEdge = true },
            Colors = new ColorRights { Gray = true, Color = false },
            Trays = new AllowList { All = false, List = { "Bandeja 1" } },
        };
        var p = new PrintProfile { Duplex = Duplex.Simplex, BookletDuplex = Duplex.Vertical, ColorMode = ColorMode.Color, PaperSource = "Bandeja 2" };
        r.Ajustar(p);
        Assert.Equal((Duplex.Horizontal, Duplex.Horizontal, ColorMode.Grayscale, ""), (p.Duplex, p.BookletDuplex, p.ColorMode, p.PaperSource));

        var ok = new PrintProfile { Duplex = Duplex.Default, PaperSource = "bandeja 1" };
        // Allowed values stay: Duplex.Default is kept, and 'bandeja 1' matches 'Bandeja 1' on the
        // list regardless of case.
        r.Ajustar(ok);
        Assert.Equal((Duplex.Default, "bandeja 1"), (ok.Duplex, ok.PaperSource));

        // Nothing allowed: the order stays as it came.
        var nada = new UserPermissions { Sides = new SideRights { Simplex = false, LongEdge = false, ShortEdge = false },
                                         Colors = new ColorRights { Gray = false, Color = false } };
        var q = new PrintProfile { Duplex = Duplex.Vertical, ColorMode = ColorMode.Color };
        nada.Ajustar(q);
        Assert.Equal((Duplex.Vertical, ColorMode.Color), (q.Duplex, q.ColorMode));
    }
}
