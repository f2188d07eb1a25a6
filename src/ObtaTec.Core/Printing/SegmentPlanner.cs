using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing;

/// <summary>
/// Um trecho do documento a imprimir com o próprio perfil (impressora, cor,
/// frente-e-verso, bandeja). <paramref name="Pages"/> já sai aplicado sobre o
/// intervalo e a paridade do perfil-base.
/// </summary>
public sealed record SegmentJob(PrintSegment Segment, PrintProfile Profile, List<int> Pages);

/// <summary>
/// Planejador dos <see cref="PrintSegment"/> de um documento: puro, sem fila e sem
/// spooler. Um documento sem segmentos não é dividido: <see cref="IsSplit"/> decide.
/// </summary>
public static class SegmentPlanner
{
    /// <summary>O perfil tem segmentos por página?</summary>
    public static bool IsSplit(PrintProfile p) => p.Segments is { Count: > 0 };

    /// <summary>
    /// Distribui páginas do perfil-base entre os segmentos, na ordem em que cada um
    /// aparece. Página só fica com o PRIMEIRO segmento que a pegar — casar mais de um
    /// não duplica. Segmentos automáticos pegam as páginas com cor ou sem cor.
    /// </summary>
    public static List<SegmentJob> Expand(DocumentItem item)
    {
        var jobs = new List<SegmentJob>();
        var p = item.Settings;
        if (!IsSplit(p)) return jobs;

        int total = Math.Max(0, item.PageCount);
        var permitidas = SheetPlanner.ApplyParity(SheetPlanner.ParsePageRange(p.PageRange, total),
            p.Parity).ToHashSet();
        var comCor = item.Pages.Where(pg => pg.Color == PageColor.Color).Select(pg => pg.Index).ToHashSet();
        var usadas = new HashSet<int>();

        bool primeiro = true;
        foreach (var seg in p.Segments!)
        {
            var candidatas = seg.Auto switch
            {
                SegmentAuto.ComCor => Enumerable.Range(0, total).Where(comCor.Contains),
                SegmentAuto.SemCor => Enumerable.Range(0, total).Where(i => !comCor.Contains(i)),
                _ => SheetPlanner.ParsePageRange(string.IsNullOrWhiteSpace(seg.PageRange) ? "0" : seg.PageRange, total),
            };
            // permitidas is tested first, so a page outside the base range or parity is never
            // marked used. usadas.Add then gives each page to the first segment only. Sorting is
            // needed because ToRange merges only ascending consecutive runs.
            var paginas = candidatas.Where(i => permitidas.Contains(i) && usadas.Add(i))
                .OrderBy(i => i).ToList();

            var jobProfile = p.CloneForJob();
            // paginas already has the base parity applied and PageRange now lists those exact
            // pages, so the job profile carries no parity of its own.
            jobProfile.Parity = PageParity.All;
            jobProfile.PageRange = ToRange(paginas);
            if (!string.IsNullOrWhiteSpace(seg.PrinterName)) jobProfile.PrinterName = seg.PrinterName;
            jobProfile.ColorMode = seg.ColorMode;
            jobProfile.Duplex = seg.Duplex;
            // The base tray is kept only when the segment keeps the base printer
            // (case-insensitive); otherwise it is cleared.
            if (!string.IsNullOrWhiteSpace(seg.PaperSource)) jobProfile.PaperSource = seg.PaperSource;
            else if (!string.Equals(jobProfile.PrinterName, p.PrinterName,
                StringComparison.CurrentCultureIgnoreCase)) jobProfile.PaperSource = "";

            // Folha separadora só no primeiro segmento com página.
            if (!primeiro || paginas.Count == 0) jobProfile.InsertSeparatorSheet = false;
            // Only a segment with pages uses up the separator, so it goes to the first non-empty
            // segment.
            if (paginas.Count > 0) primeiro = false;

            // A segment with no pages still yields a job, with range "0".
            jobs.Add(new SegmentJob(seg, jobProfile, paginas));
        }
        return jobs;
    }

    /// <summary>
    /// Páginas do documento que nenhum segmento pegou. 0 sem split.
    /// </summary>
    public static int Orphans(DocumentItem item)
    {
        if (!IsSplit(item.Settings) || item.PageCount <= 0) return 0;
        var alvo = SheetPlanner.ApplyParity(SheetPlanner.ParsePageRange(
            item.Settings.PageRange, item.PageCount), item.Settings.Parity).Count;
        // Expand only returns allowed pages, each at most once, so the difference counts pages no
        // segment took.
        var cobertas = Expand(item).Sum(j => j.Pages.Count);
        return Math.Max(0, alvo - cobertas);
    }

    /// <summary>Índices 0-based ordenados em intervalo 1-based, juntando os contíguos
    /// ("0" se vazio).</summary>
    public static string ToRange(List<int> paginas)
    {
        if (paginas.Count == 0) return "0";
        var partes = new List<string>();
        int ini = paginas[0], fim = paginas[0];
        // int.MinValue acts as a sentinel that never extends a run, flushing the last one.
        // Example: [0,1,2,5] gives "1-3,6".
        foreach (var i in paginas.Skip(1).Append(int.MinValue))
        {
            if (i == fim + 1) { fim = i; continue; }
            partes.Add(ini == fim ? $"{ini + 1}" : $"{ini + 1}-{fim + 1}");
            ini = fim = i;
        }
        return string.Join(",", partes);
    }
}
