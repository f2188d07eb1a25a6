/*
 * Tests the code that turns a prepared file and its print profile into sides, sheets, jobs and
 * cost. SheetPlanner handles page ranges, parity, pages per sheet, booklets and separators.
 * CopyPlanner splits copies across printers, SegmentPlanner sends page groups to different
 * printers, and CostEstimator totals it all. Make.Item sets pages directly, so no PDF is opened.
 * The last test prints a real file through PrintEngine into the spooler folder and compares the
 * estimate with what was sent. Ranges are written 1-based; page lists hold 0-based indexes.
 */
using System.Drawing.Printing;
using ObtaTec.Core.Costing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Printing;
using Xunit;

namespace ObtaTec.Core.Tests;

/// <summary>Arquivos A4 já "lidos", como o DocumentPreparer os deixa.</summary>
internal static class Make
{
    public static DocumentItem Item(int pages, PrintProfile? profile = null, int[]? color = null,
        PageColor rest = PageColor.Mono, double widthPt = 595, double heightPt = 842)
    {
        var item = new DocumentItem("/tmp/pedido.pdf", profile ?? new PrintProfile { PrinterName = "Balcao" });
        // Pages default to A4, 595 × 842 pt. Indexes listed in color become colour pages, and
        // every other page takes rest. The == true check turns a null array into false.
        item.SetPages(Enumerable.Range(0, pages).Select(i => new PdfPageInfo
        {
            Index = i, WidthPt = widthPt, HeightPt = heightPt,
            Color = color?.Contains(i) == true ? PageColor.Color : rest,
        }).ToList());
        return item;
    }

    public static string Join(IEnumerable<int> xs) => string.Join(",", xs);
}

public class PlanningTests
{
    /// <summary>
    /// '2-fim-1' on 6 pages runs from page 2 to one before the last (page 5), giving indexes 1 to
    /// 4. '1-2; 5, 2' accepts both separators and drops the repeated 2. '5-3' is read as 3-5, and
    /// '4-9' on 5 pages is cut to pages 4 and 5.
    /// </summary>
    [Theory]
    [InlineData("", 4, "0,1,2,3")]
    [InlineData("2-fim-1", 6, "1,2,3,4")]
    [InlineData("penúltima", 5, "3")]
    [InlineData("Última", 5, "4")]
    [InlineData("2last", 5, "2")]
    [InlineData("1-2; 5, 2", 6, "0,1,4")]
    [InlineData("5-3", 6, "2,3,4")]
    [InlineData("4-9", 5, "3,4")]
    public void PageRange_Resolves(string range, int count, string expected)
    {
        Assert.True(SheetPlanner.TryParsePageRange(range, count, out var pages));
        Assert.Equal(expected, Make.Join(pages));
    }

    [Theory]
    [InlineData("9", 5)]
    [InlineData("3-fim", 2)]      // the end comes before the start: no page
    [InlineData("capa", 5)]
    public void PageRange_WithoutPages_IsRefused(string range, int count)
    {
        // A refused range makes TryParsePageRange return false and ParsePageRange return an empty
        // list, not every page.
        Assert.False(SheetPlanner.TryParsePageRange(range, count, out _));
        Assert.Empty(SheetPlanner.ParsePageRange(range, count));
    }

    [Theory]
    [InlineData(1, 1, "2-fim-1", "sem a primeira e a última página")]
    [InlineData(0, 1, "1-fim-1", "sem a última página")]
    [InlineData(2, 3, "3-fim-3", "pulando 2 do começo e 3 do fim")]
    [InlineData(0, 0, "", "todas as páginas")]
    public void SkipRange_RoundTrips(int start, int end, string range, string description)
    {
        // BuildSkipRange turns the counts to skip at the start and end into a range: 2 and 3 give
        // '3-fim-3', and nothing skipped gives the empty range. TryReadSkipRange must return the
        // same counts.
        Assert.Equal(range, SheetPlanner.BuildSkipRange(start, end));
        Assert.True(SheetPlanner.TryReadSkipRange(range, out int s, out int e));
        Assert.Equal((start, end), (s, e));
        Assert.Equal(description, SheetPlanner.DescribeRange(range));
    }

    [Fact]
    public void Parity_KeepsOddOrEvenPageNumbers()
    {
        var pages = Enumerable.Range(0, 6).ToList();
        // Parity counts page numbers, not indexes: odd pages 1, 3 and 5 are indexes 0, 2 and 4.
        Assert.Equal("0,2,4", Make.Join(SheetPlanner.ApplyParity(pages, PageParity.OddOnly)));
        Assert.Equal("1,3,5", Make.Join(SheetPlanner.ApplyParity(pages, PageParity.EvenOnly)));
    }

    /// <summary>
    /// Slots fill in order, and -1 marks an empty one. Six per sheet with 7 pages needs two sheets
    /// of 3 × 2; the second sheet holds index 6 and five empties.
    /// </summary>
    [Theory]
    [InlineData(NUpLayout.One, 3, 3, 1, 1, false, "2")]
    [InlineData(NUpLayout.Two, 3, 2, 2, 1, true, "2,-1")]
    [InlineData(NUpLayout.Four, 5, 2, 2, 2, false, "4,-1,-1,-1")]
    [InlineData(NUpLayout.Six, 7, 2, 3, 2, true, "6,-1,-1,-1,-1,-1")]
    [InlineData(NUpLayout.Nine, 9, 1, 3, 3, false, "0,1,2,3,4,5,6,7,8")]
    public void NUp_FillsTheGrid(NUpLayout nup, int pages, int sheets, int cols, int rows, bool landscape, string lastSlots)
    {
        var plan = SheetPlanner.Plan(Enumerable.Range(0, pages).ToList(), new PrintProfile { NUp = nup }, false, false);
        Assert.Equal(sheets, plan.Count);
        Assert.All(plan, s => Assert.Equal((cols, rows, landscape, SheetKind.Content), (s.Columns, s.Rows, s.Landscape, s.Kind)));
        Assert.Equal(lastSlots, Make.Join(plan[^1].Slots.Select(s => s.PageIndex)));
    }

    [Theory]
    [InlineData(8, "7,0|1,6|5,2|3,4")]
    [InlineData(6, "-1,0|1,-1|5,2|3,4")]
    public void Booklet_PairsOutsideIn(int pages, string expected)
    {
        var profile = new PrintProfile { Imposition = ImpositionMode.SaddleStitchBooklet, NUp = NUpLayout.Four };
        var plan = SheetPlanner.Plan(Enumerable.Range(0, pages).ToList(), profile, false, true);
        // For 8 pages, the outer sheet pairs the last page with the first on its front, and page 2
        // with page 7 on its back, working inward. Six pages are padded to eight, and the blanks
        // take the places of pages 7 and 8.
        Assert.Equal(expected, string.Join("|", plan.Select(s => Make.Join(s.Slots.Select(x => x.PageIndex)))));
        Assert.All(plan, s => Assert.True(s.Landscape && s.Columns == 2));
    }

    [Theory]
    [InlineData(3, true, false, 3)]
    [InlineData(3, true, true, 6)]   // odd count: the back is filled, then a blank sheet front and back
    [InlineData(4, true, true, 6)]
    [InlineData(3, false, true, 4)]
    public void Separator_AddsBlankSides(int pages, bool duplex, bool separator, int sides)
    {
        // Simplex with a separator adds one blank side, so 3 pages give 4 sides. Duplex adds a
        // blank sheet with two sides after the content, so 4 pages give 6 sides.
        var plan = SheetPlanner.Plan(Enumerable.Range(0, pages).ToList(), new PrintProfile(), separator, duplex);
        Assert.Equal(sides, plan.Count);
        Assert.All(plan.Skip(pages), s => Assert.Equal(SheetKind.Blank, s.Kind));
    }

    [Fact]
    public void CopySplit_OneJobPerPrinter_SeparatorOnlyOnTheFirst()
    {
        var p = new PrintProfile
        {
            PrinterName = "P1", PaperSource = "Bandeja 2", InsertSeparatorSheet = true,
            Segments = new() { new PrintSegment { PageRange = "1" } },
            CopyTargets = new()
            {
                new CopyTarget { PrinterName = "P1", Copies = 2 },
                new CopyTarget { PrinterName = "P2", Copies = 3, PaperSource = "Bandeja 1" },
                new CopyTarget { PrinterName = "P3", Copies = 0 },
                new CopyTarget { PrinterName = "", Copies = 4 },
                new CopyTarget { PrinterName = "P4", Copies = 1 },
            },
        };
        // Rows with zero copies or no printer are dropped. The first job keeps the base tray and
        // the separator. Later jobs take their row's tray, empty when the row has none, and no
        // separator.
        var jobs = CopyPlanner.Expand(p);
        Assert.Equal("P1 2 Bandeja 2 True|P2 3 Bandeja 1 False|P4 1  False", string.Join("|",
            jobs.Select(j => $"{j.Profile.PrinterName} {j.Profile.Copies} {j.Profile.PaperSource} {j.Profile.InsertSeparatorSheet}")));
        Assert.Equal("P1", p.PrinterName);   // the base profile is not touched

        // Sync clears the segments and sets Copies to the copies of the kept rows: 2 + 3 + 1 = 6.
        CopyPlanner.Sync(p);
        Assert.Null(p.Segments);
        Assert.Equal(6, p.Copies);
    }

    [Theory]
    [InlineData("P1:2,p1:1", "P1 aparece em duas linhas")]
    [InlineData("P1:2,:1", "1 linha(s) sem impressora")]
    [InlineData("P1:0", "Nenhuma impressora ficou com cópias")]
    [InlineData("P1:2", "Com uma impressora só")]
    [InlineData("P1:2,P2:1", "")]
    public void CopySplit_Problems(string rows, string problem)
    {
        var p = new PrintProfile
        {
            CopyTargets = rows.Split(',').Select(r => r.Split(':'))
                .Select(r => new CopyTarget { PrinterName = r[0], Copies = int.Parse(r[1]) }).ToList(),
        };
        // Names are compared ignoring case, and a single printer is also reported. IsEmpty is true
        // here only for the all-zero row.
        var problems = CopyPlanner.Problems(p);
        if (problem == "") Assert.Empty(problems);
        else Assert.Contains(problems, x => x.StartsWith(problem));
        Assert.Equal(rows == "P1:0", CopyPlanner.IsEmpty(p));
    }

    [Fact]
    public void Segments_PageGoesToTheFirstSegmentThatTakesIt()
    {
        var p = new PrintProfile
        {
            PrinterName = "Base", PaperSource = "Bandeja 2", PageRange = "1-5", InsertSeparatorSheet = true,
            Segments = new()
            {
                new PrintSegment { Name = "vazio", PageRange = "" },
                new PrintSegment { Name = "capa", PageRange = "1-2", PrinterName = "Cor", ColorMode = ColorMode.Color },
                new PrintSegment { Name = "cor", Auto = SegmentAuto.ComCor, PrinterName = "Cor", ColorMode = ColorMode.Color },
                new PrintSegment { Name = "resto", Auto = SegmentAuto.SemCor, Duplex = Duplex.Vertical },
            },
        };
        // Pages outside the base range 1-5, here page 6, never reach a segment.
        var item = Make.Item(6, p, color: new[] { 1, 4, 5 });

        var jobs = SegmentPlanner.Expand(item);
        // 'vazio' has an empty range and takes nothing, shown as '0'. 'capa' takes pages 1 and 2,
        // and with its own printer loses the base tray. 'cor' takes the colour pages still free,
        // which is only page 5. 'resto' takes mono pages 3 and 4 and keeps the base printer and
        // tray.
        Assert.Equal("vazio 0 Base Bandeja 2 False|capa 1-2 Cor  True|cor 5 Cor  False|resto 3-4 Base Bandeja 2 False",
            string.Join("|", jobs.Select(j =>
                $"{j.Segment.Name} {j.Profile.PageRange} {j.Profile.PrinterName} {j.Profile.PaperSource} {j.Profile.InsertSeparatorSheet}")));
        Assert.Equal(Duplex.Vertical, jobs[3].Profile.Duplex);
        Assert.All(jobs, j => Assert.Equal(PageParity.All, j.Profile.Parity));
        Assert.Equal(0, SegmentPlanner.Orphans(item));
    }

    [Theory]
    [InlineData("1-2", PageParity.All, 3)]
    [InlineData("1-4", PageParity.EvenOnly, 0)]
    public void Segments_Orphans(string segmentRange, PageParity parity, int orphans)
    {
        var p = new PrintProfile { Parity = parity, Segments = new() { new PrintSegment { PageRange = segmentRange } } };
        // With segment 1-2 over 5 pages, pages 3 to 5 are orphans. With even pages only, pages 2
        // and 4 both fall inside 1-4, so there are none.
        Assert.Equal(orphans, SegmentPlanner.Orphans(Make.Item(5, p)));
    }

    [Theory]
    [InlineData("", "0")]
    [InlineData("0,1,2,4", "1-3,5")]
    public void ToRange_JoinsRuns(string pages, string expected)
    {
        var list = pages == "" ? new List<int>() : pages.Split(',').Select(int.Parse).ToList();
        // An empty list is written as '0', which reads back as no pages. A run such as 0,1,2
        // becomes the span 1-3.
        Assert.Equal(expected, SegmentPlanner.ToRange(list));
        Assert.Equal(list, SheetPlanner.ParsePageRange(expected, 10));
    }

    /// <summary>
    /// 5 pages, with indexes 1 and 4 in colour. Two per sheet holds 0-1, 2-3 and 4, so 3 sides, 2
    /// of them in colour. A booklet pads to 8 pages over 4 sides, and indexes 1 and 4 fall on sides
    /// 2 and 4. Duplex with a separator gives 6 content sides plus 2 blank ones. The split gives 3
    /// copies of 5 sides plus 2 blanks. Colour segments give 2 colour sides plus 3 mono pages on 2
    /// duplex sheets, per copy.
    /// </summary>
    public static TheoryData<string, PrintProfile, int, int, int> CostCases => new()
    {
        // case, profile, sides, sheets, colour sides (5 pages; pages 1 and 4 in colour)
        { "cinza ignora a cor", new PrintProfile { ColorMode = ColorMode.Grayscale }, 5, 5, 0 },
        { "2 por folha", new PrintProfile { ColorMode = ColorMode.Color, NUp = NUpLayout.Two }, 3, 3, 2 },
        { "separador em duplex", new PrintProfile { Duplex = Duplex.Horizontal, InsertSeparatorSheet = true }, 8, 4, 0 },
        { "livreto", new PrintProfile { Imposition = ImpositionMode.SaddleStitchBooklet, ColorMode = ColorMode.Color }, 4, 2, 2 },
        { "intervalo vazio", new PrintProfile { PageRange = "9" }, 0, 0, 0 },
        {
            "divisão por impressora", new PrintProfile
            {
                ColorMode = ColorMode.Color, InsertSeparatorSheet = true,
                CopyTargets = new() { new CopyTarget { PrinterName = "A", Copies = 2 }, new CopyTarget { PrinterName = "B", Copies = 1 } },
            }, 17, 17, 6
        },
        {
            "divisão vazia", new PrintProfile { CopyTargets = new() { new CopyTarget { PrinterName = "A" } } }, 0, 0, 0
        },
        {
            "trechos por cor", new PrintProfile
            {
                Copies = 2,
                Segments = new()
                {
                    new PrintSegment { Auto = SegmentAuto.ComCor, ColorMode = ColorMode.Color },
                    new PrintSegment { Auto = SegmentAuto.SemCor, Duplex = Duplex.Vertical },
                    new PrintSegment { PageRange = "1" },
                },
            }, 10, 8, 4
        },
    };

    [Theory]
    [MemberData(nameof(CostCases))]
    public void Estimate_CountsWhatTheEngineSends(string name, PrintProfile profile, int sides, int sheets, int colorSides)
    {
        profile.PrinterName = "Balcao";
        // A finishing cost of 1 per document puts the number of documents into the total.
        var table = new CostTable { FinishingPerDocument = 1m };
        var c = CostEstimator.Estimate(Make.Item(5, profile, color: new[] { 1, 4 }), table);

        Assert.True((sides, sheets, colorSides) == (c.Sides, c.PhysicalSheets, c.ColorSides), name);
        Assert.Equal(sides - colorSides, c.MonoSides);
        // Paper per sheet, one click per side at its colour's price, and 1 per document. The split
        // counts 3 documents (2 + 1); otherwise the profile's copies count. Nothing is charged
        // when no side prints.
        Assert.Equal(sheets * table.SheetPaper + c.MonoSides * table.ClickMono + colorSides * table.ClickColor
                     + (sides == 0 ? 0 : CopyPlanner.IsSplit(profile) ? 3 : profile.Copies), c.Total);
        // Assumes 30 sides a minute, so 8 sides take 16 seconds.
        Assert.Equal(TimeSpan.FromMinutes(sides / 30.0), c.EstimatedTime);
    }

    [Fact]
    public void EstimateBatch_SumsTheFiles_UnanalysedColourCountsAsColour()
    {
        var color = new PrintProfile { PrinterName = "Balcao", ColorMode = ColorMode.Color };
        // The first file's pages were never classified, and in colour mode they are charged as
        // colour.
        var items = new List<DocumentItem> { Make.Item(3, color, rest: PageColor.Unknown), Make.Item(2, color) };
        var c = CostEstimator.EstimateBatch(items, new CostTable());
        Assert.Equal((5, 5, 3, 2), (c.Sides, c.PhysicalSheets, c.ColorSides, c.MonoSides));
        // 0.225 + 0.12 + 1.26 = 1.605 with the default table.
        Assert.Equal(5 * 0.045m + 2 * 0.06m + 3 * 0.42m, c.Total);
    }
    [Theory]
    [InlineData("2 por folha, frente e verso, separador")]
    [InlineData("livreto")]
    [InlineData("divisão por impressora")]
    [InlineData("trechos por cor")]
    public void Estimate_EqualsWhatTheEngineSendsToTheSpooler(string caso)
    {
        // The spooler stand-in (stubs/win32): a printer is a folder, each side sent a PNG in it.
        var spool = Environment.GetEnvironmentVariable("OBTATEC_SPOOL") ?? "/tmp/obtatec-spool";
        // A random suffix gives each run its own printer folders, so files from an earlier run are
        // not counted.
        string a = "Estimativa-A-" + Guid.NewGuid().ToString("N")[..8], b = "Estimativa-B-" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(spool, a));
        Directory.CreateDirectory(Path.Combine(spool, b));
        try
        {
            var p = new PrintProfile { PrinterName = a, ColorMode = ColorMode.Color, RenderDpi = 100 };
            switch (caso)
            {
                case "livreto": p.Imposition = ImpositionMode.SaddleStitchBooklet; break;
                case "divisão por impressora":
                    p.InsertSeparatorSheet = true;
                    p.CopyTargets = new() { new CopyTarget { PrinterName = a, Copies = 1 }, new CopyTarget { PrinterName = b, Copies = 1 } };
                    break;
                case "trechos por cor":
                    p.Segments = new()
                    {
                        new PrintSegment { Name = "cor", Auto = SegmentAuto.ComCor, PrinterName = b, ColorMode = ColorMode.Color },
                        new PrintSegment { Name = "pb", Auto = SegmentAuto.SemCor, Duplex = Duplex.Vertical },
                    };
                    break;
                default: (p.NUp, p.Duplex, p.InsertSeparatorSheet) = (NUpLayout.Two, Duplex.Vertical, true); break;
            }
            var item = new DocumentItem(Path.Combine(AppContext.BaseDirectory, "Data", "tres-paginas.pdf"), p);
            // Prepare fills in the pages from the real file, which the estimate and the engine
            // both need.
            new DocumentPreparer(new PdfiumRenderer()).Prepare(item);
            var estimate = CostEstimator.Estimate(item, new CostTable());

            var r = Assert.Single(new PrintEngine(new PdfiumRenderer()).Run(new[] { item }));

            Assert.True(r.Success, r.Error);
            int sent = Directory.GetFiles(Path.Combine(spool, a)).Length + Directory.GetFiles(Path.Combine(spool, b)).Length;
            // The engine's reported sheets must match the preparer's estimate, and the files found
            // in both folders, one per side, must match the estimated sides.
            Assert.Equal((r.SheetsPrinted, sent), (item.SheetsEstimated, estimate.Sides));
        }
        finally
        {
            // Runs even when an assertion fails, so the printer folders are always removed.
            Directory.Delete(Path.Combine(spool, a), true);
            Directory.Delete(Path.Combine(spool, b), true);
        }
    }
}
