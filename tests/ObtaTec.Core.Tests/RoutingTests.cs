/*
 * Checks the two printer-picking routers. KeywordRouter matches whole words from the order text,
 * folder and file name against enabled rules and prefers a printer that is ready. PrinterRouter
 * applies the first enabled rule whose page size, colour or booklet condition fits the document.
 * Offline printers are faked by writing into PrinterCatalog's private status cache through
 * reflection, and Dispose clears that cache after every test so no entry reaches the next one.
 */
using System.Drawing.Printing;
using System.Reflection;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Routing;
using Xunit;

namespace ObtaTec.Core.Tests;

public class RoutingTests : IDisposable
{
    public void Dispose() => PrinterCatalog.InvalidateStatusCache();

    /// <summary>
    /// Sem WMI (Linux) o catálogo dá toda impressora como pronta; para o teste, o estado
    /// "offline" entra no cache de estado do catálogo, como se o WMI o tivesse lido.
    /// </summary>
    static void Offline(params string[] nomes)
    {
        // Depends on the private static field StatusCache keeping this exact name and dictionary
        // type; otherwise the null-forgiving access or the cast throws here.
        var cache = (Dictionary<string, (PrinterStatus, DateTime)>)typeof(PrinterCatalog)
            .GetField("StatusCache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Each entry is stamped with the current time, as a fresh status read would be.
        foreach (var nome in nomes)
            cache[nome] = (new PrinterStatus(false, "Offline", 0, ""), DateTime.UtcNow);
    }

    /// <summary>
    /// A disabled 'banner' rule and an enabled 'Cor' rule listing two printers in preference order,
    /// with a setup that forces colour and simplex.
    /// </summary>
    static KeywordRouter Palavras() => new()
    {
        Rules =
        {
            new KeywordRule { Keyword = "banner", Printers = { "Plotter" }, Enabled = false },
            new KeywordRule { Keyword = "Cor", Printers = { "Laser Cor 1", "Laser Cor 2" },
                              Setup = new RouteSetup { ColorMode = ColorMode.Color, Duplex = Duplex.Simplex } },
        }
    };

    /// <summary>
    /// With printer 1 offline, printer 2 is chosen with no fallback; with both offline the first
    /// printer is kept and UsedFallback is set.
    /// </summary>
    [Theory]
    [InlineData(new[] { "Laser Cor 1" }, "Laser Cor 2", false)]
    [InlineData(new[] { "Laser Cor 1", "Laser Cor 2" }, "Laser Cor 1", true)]
    public void Keyword_PicksTheFirstReadyPrinter_ElseWaitsOnTheFirst(string[] offline, string impressora, bool fallback)
    {
        Offline(offline);
        var router = Palavras();

        // 'CÔR' in the order text still matches the keyword 'Cor', so the match ignores case and
        // the circumflex.
        var m = router.Match(router.BuildHaystack("Pedido: 7\nObs: capa em CÔR", "Pedido 7", "capa.pdf"));

        Assert.NotNull(m);
        Assert.Equal(("Cor", impressora, fallback), (m.Keyword, m.Printer, m.UsedFallback));
        Assert.Equal(ColorMode.Color, m.Setup!.ColorMode);
    }

    /// <summary>
    /// 'cor' inside 'Decoração' does not count as a word, the underscore in 'folder_cor.pdf' does
    /// separate words, and 'banner' would match but its rule is off.
    /// </summary>
    [Theory]
    [InlineData("Decoração", "cartaz.pdf", null)]   // "cor" dentro de outra palavra
    [InlineData("Festa", "folder_cor.pdf", "Cor")]
    [InlineData("Festa", "banner.pdf", null)]       // regra desligada
    public void Keyword_MatchesWholeWordsOfEnabledRules(string pasta, string arquivo, string? palavra)
    {
        var router = Palavras();

        // Only the 'Cor' rule is enabled.
        Assert.Equal(1, router.EnabledCount);
        Assert.Equal(palavra, router.Match(router.BuildHaystack(null, pasta, arquivo))?.Keyword);
    }

    [Fact]
    public void RouteAll_SendsTheColourDocumentToTheColourPrinter()
    {
        var preparer = new DocumentPreparer(new PdfiumRenderer());
        DocumentItem Lido(string nome)
        {
            var item = new DocumentItem(Path.Combine(AppContext.BaseDirectory, "Data", nome), new PrintProfile { PrinterName = "Padrão" });
            preparer.Prepare(item);
            return item;
        }
        var cor = Lido("cor-a4.pdf");
        var mono = Lido("mono-a4.pdf");
        cor.SetDriverSettings(new byte[] { 1 }, "Padrão", "do driver da Padrão");
        cor.Settings.PaperSource = "Bandeja 2";
        // The first default rule is the one the item reports as 'Páginas coloridas'; here it is
        // switched on and given a printer.
        var router = PrinterRouter.CreateDefault();
        router.Rules[0].PrinterName = "Laser Cor";
        router.Rules[0].Enabled = true;

        router.RouteAll(new List<DocumentItem> { cor, mono });

        Assert.Equal(("Laser Cor", "Páginas coloridas"), (cor.Settings.PrinterName, cor.RoutedBy));
        Assert.Null(cor.DriverSettings);   // os dados eram do driver da outra impressora
        Assert.Equal("", cor.Settings.PaperSource);   // a bandeja também
        // The mono file matches no rule, so it keeps its printer and has no RoutedBy.
        Assert.Equal(("Padrão", null), (mono.Settings.PrinterName, mono.RoutedBy));
    }

    /// <summary>
    /// Rules are tried from the top and the first enabled one that fits wins: a colour A3 page fits
    /// both 'a3' and 'cor' but gets A3, and the rule without a printer is passed over, so mono
    /// pages reach 'Mono'.
    /// </summary>
    [Theory]
    [InlineData(210, 297, false, false, "Mono")]
    [InlineData(210, 297, true, false, "Cor")]
    [InlineData(297, 420, true, false, "A3")]       // a primeira regra que serve decide
    [InlineData(210, 297, false, true, "Livretos")]
    public void RouteAll_FirstEnabledRuleThatFits(double larguraMm, double alturaMm, bool colorida, bool livreto, string impressora)
    {
        var item = new DocumentItem("x.pdf", new PrintProfile
            { Imposition = livreto ? ImpositionMode.SaddleStitchBooklet : ImpositionMode.None });
        item.SetPages(new[] { new PdfPageInfo
        {
            // Millimetres become PDF points at 72 per inch: 210 × 72 / 25.4 ≈ 595.3 pt and 297 mm
            // ≈ 841.9 pt.
            WidthPt = larguraMm * 72 / 25.4, HeightPt = alturaMm * 72 / 25.4,
            Color = colorida ? PageColor.Color : PageColor.Mono
        } });
        var router = new PrinterRouter
        {
            Rules =
            {
                new PrinterRule { Name = "desligada", Enabled = false, PrinterName = "Nunca" },
                new PrinterRule { Name = "livreto", Booklet = true, PrinterName = "Livretos" },
                new PrinterRule { Name = "a3", PageSize = "A3", PrinterName = "A3" },
                new PrinterRule { Name = "cor", ColorPages = true, PrinterName = "Cor" },
                new PrinterRule { Name = "sem impressora", ColorPages = false },
                new PrinterRule { Name = "mono", ColorPages = false, PrinterName = "Mono" },
            }
        };

        router.RouteAll(new[] { item });

        // Six rules but only four count as enabled: the switched-off rule and the rule without a
        // printer are left out.
        Assert.Equal(4, router.EnabledCount);
        Assert.Equal(impressora, item.Settings.PrinterName);
    }
}
