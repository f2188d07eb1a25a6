using ObtaTec.Core.Models;
using ObtaTec.Core.Printing;

namespace ObtaTec.Core.Costing;

/// <summary>
/// Orçamento do que o PrintEngine vai mandar: as mesmas divisões (CopyPlanner, SegmentPlanner),
/// o mesmo intervalo, paridade e plano de folhas (SheetPlanner), o mesmo frente-e-verso.
/// </summary>
public static class CostEstimator
{
    /// <summary>
    /// Runs every job through the same range, parity and sheet plan that printing uses. sides
    /// counts printed faces including copies; sheets counts physical paper.
    /// </summary>
    public static CostBreakdown Estimate(DocumentItem item, CostTable table)
    {
        var p = item.Settings;
        // Sem análise de cor, a página conta como sai: colorida, se o perfil é colorido.
        var comCor = item.Pages.Where(pg => pg.Color != PageColor.Mono).Select(pg => pg.Index).ToHashSet();
        int sides = 0, sheets = 0, colorSides = 0;

        foreach (var job in Jobs(item))
        {
            // An unreadable range adds nothing to the total, and neither does an empty result
            // after parity.
            if (!SheetPlanner.TryParsePageRange(job.PageRange, item.PageCount, out var pages)) continue;
            pages = SheetPlanner.ApplyParity(pages, job.Parity);
            if (pages.Count == 0) continue;

            bool duplex = PrintEngine.IsDuplexActive(job);
            var plan = SheetPlanner.Plan(pages, job, job.InsertSeparatorSheet, duplex);
            // Zero or negative copies count as one.
            int copies = Math.Max(1, job.Copies);
            sides += plan.Count * copies;
            // Duplex rounds up: 5 faces need 3 sheets.
            sheets += (duplex ? (plan.Count + 1) / 2 : plan.Count) * copies;
            // A grayscale job counts no color faces, even for colored pages. Only content sheets
            // with at least one colored page count; separator sheets stay mono.
            if (job.ColorMode != ColorMode.Grayscale)
                colorSides += plan.Count(s => s.Kind == SheetKind.Content
                                              && s.Slots.Any(sl => sl.PageIndex >= 0 && comCor.Contains(sl.PageIndex))) * copies;
        }

        int monoSides = sides - colorSides;
        // O acabamento é por documento pronto: cada cópia do arquivo é um documento.
        int documentos = sides == 0 ? 0 : CopyPlanner.IsSplit(p) ? CopyPlanner.TotalCopies(p) : Math.Max(1, p.Copies);
        return new CostBreakdown(
            sides, sheets, colorSides, monoSides,
            PaperCost: sheets * table.SheetPaper,
            ClickCost: monoSides * table.ClickMono + colorSides * table.ClickColor,
            FinishingCost: documentos * table.FinishingPerDocument,
            EstimatedTime: TimeSpan.FromMinutes(sides / (double)Math.Max(1, table.PagesPerMinute)));
    }

    public static CostBreakdown EstimateBatch(IEnumerable<DocumentItem> items, CostTable table)
    {
        // Starts from zero, so an empty batch returns all zeros.
        var total = new CostBreakdown(0, 0, 0, 0, 0m, 0m, 0m, TimeSpan.Zero);
        foreach (var item in items)
        {
            var c = Estimate(item, table);
            total = new CostBreakdown(total.Sides + c.Sides, total.PhysicalSheets + c.PhysicalSheets,
                total.ColorSides + c.ColorSides, total.MonoSides + c.MonoSides,
                total.PaperCost + c.PaperCost, total.ClickCost + c.ClickCost,
                total.FinishingCost + c.FinishingCost, total.EstimatedTime + c.EstimatedTime);
        }
        return total;
    }

    /// <summary>Os perfis dos trabalhos que o PrintEngine manda para este arquivo.</summary>
    private static IEnumerable<PrintProfile> Jobs(DocumentItem item)
    {
        var p = item.Settings;
        // An empty profile yields no jobs and therefore costs nothing.
        if (CopyPlanner.IsEmpty(p)) return Enumerable.Empty<PrintProfile>();
        if (CopyPlanner.IsSplit(p)) return CopyPlanner.Expand(p).Select(j => j.Profile);
        if (SegmentPlanner.IsSplit(p))
            return SegmentPlanner.Expand(item).Where(j => j.Pages.Count > 0).Select(j => j.Profile);
        return new[] { p };
    }
}
