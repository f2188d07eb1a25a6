using System.Text.Json.Serialization;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Routing;

/// <summary>
/// Regra de roteamento depois da análise: o documento que tem o que a regra pede vai para a
/// impressora dela. Condição nula = tanto faz.
/// </summary>
public sealed class PrinterRule
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string PrinterName { get; set; } = "";
    /// <summary>true = tem página colorida; false = nenhuma página colorida.</summary>
    public bool? ColorPages { get; set; }
    /// <summary>Tem página deste tamanho ("A3", "A4", "A5", "Letter", "Legal").</summary>
    public string? PageSize { get; set; }
    /// <summary>true = sai como livreto; false = não sai como livreto.</summary>
    public bool? Booklet { get; set; }

    public bool Fits(DocumentItem item)
    {
        // `>` binds tighter than `!=`, so this compares ColorPages with (ColorPageCount > 0).
        if (ColorPages.HasValue && ColorPages.Value != item.ColorPageCount > 0) return false;
        if (Booklet.HasValue && Booklet.Value != (item.Settings.Imposition == ImpositionMode.SaddleStitchBooklet)) return false;
        if (!string.IsNullOrWhiteSpace(PageSize))
        {
            // A size name missing from Tamanhos makes the rule never match. The condition is not
            // skipped.
            if (!Tamanhos.TryGetValue(InstructionParser.Norm(PageSize.Trim()), out var mm)) return false;
            // The check ignores orientation: the shorter side is compared with Menor and the
            // longer side with Maior, each within 3 mm. A 420×297 landscape page counts as A3, and
            // 216×279 counts as Letter.
            if (!item.Pages.Any(p => Math.Abs(Math.Min(p.WidthMm, p.HeightMm) - mm.Menor) <= 3
                                     && Math.Abs(Math.Max(p.WidthMm, p.HeightMm) - mm.Maior) <= 3)) return false;
        }
        return true;
    }

    /// <summary>
    /// Keys must be in the form Norm gives. "carta" is an alias with the same measures as "letter".
    /// </summary>
    private static readonly Dictionary<string, (double Menor, double Maior)> Tamanhos = new()
    {
        ["a3"] = (297, 420), ["a4"] = (210, 297), ["a5"] = (148, 210),
        ["letter"] = (215.9, 279.4), ["carta"] = (215.9, 279.4), ["legal"] = (215.9, 355.6),
    };
}

/// <summary>
/// Regras de impressora aplicadas depois da análise aos trabalhos que nenhuma palavra
/// encaminhou: cada um vai para a impressora da primeira regra ligada que ele satisfaz.
/// </summary>
public sealed class PrinterRouter
{
    public List<PrinterRule> Rules { get; set; } = new();

    [JsonIgnore]
    public int EnabledCount => Rules.Count(Usavel);

    /// <summary>Modelos de regra, desligados até o atendente escolher a impressora de cada um.</summary>
    public static PrinterRouter CreateDefault() => new()
    {
        Rules =
        {
            new PrinterRule { Name = "Páginas coloridas", Enabled = false, ColorPages = true },
            new PrinterRule { Name = "Formato A3", Enabled = false, PageSize = "A3" },
            new PrinterRule { Name = "Livreto", Enabled = false, Booklet = true },
        }
    };

    public void RouteAll(IEnumerable<DocumentItem> items)
    {
        foreach (var item in items)
        {
            if (item.PageCount == 0) continue;   // não foi lido: nada a comparar
            // Rules are tried in list order, so their position in Rules is their priority.
            var regra = Rules.Where(Usavel).FirstOrDefault(r => r.Fits(item));
            if (regra is null) continue;
            // The names are compared case-insensitively, so the same printer written in another
            // case keeps its driver data and tray.
            if (!string.Equals(item.Settings.PrinterName, regra.PrinterName, StringComparison.CurrentCultureIgnoreCase))
            {
                item.Settings.PrinterName = regra.PrinterName;
                item.ClearDriverSettings();   // os dados do outro driver não servem mais
                item.Settings.PaperSource = "";
            }
            // RoutedBy and the change notice are set even when the item was already on the rule's
            // printer.
            item.RoutedBy = regra.Name;
            item.RaiseSettingsChanged();
        }
    }

    private static bool Usavel(PrinterRule r) => r.Enabled && !string.IsNullOrWhiteSpace(r.PrinterName);
}
