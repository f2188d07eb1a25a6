using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing;

/// <summary>Uma impressão já pronta: uma impressora da divisão, com suas cópias.</summary>
public sealed record CopyJob(CopyTarget Target, PrintProfile Profile);

/// <summary>
/// A divisão por impressora, irmã da divisão por trechos: o documento inteiro sai em
/// mais de uma impressora, com cópias diferentes em cada uma.
///
/// O campo <c>CopyTargets == null</c> quer dizer "deixar a divisão desligada", e qualquer
/// impressora escolhida ali liga a divisão sozinha.
///
/// Quando a divisão está ligada, a impressora PRINCIPAL do arquivo não recebe uma cópia à parte:
/// só saem as impressões de cada linha da divisão.
/// </summary>
public static class CopyPlanner
{
    /// <summary>Quantas divisões de fato entram na conta: linhas com cópias e impressora escolhida.</summary>
    public static int UsefulTargets(PrintProfile p) =>
        p.CopyTargets?.Count(t => t.Copies > 0 && !string.IsNullOrWhiteSpace(t.PrinterName)) ?? 0;

    /// <summary>A divisão vale quando há ao menos uma impressora escolhida com cópias.</summary>
    public static bool IsSplit(PrintProfile p) => UsefulTargets(p) > 0;

    /// <summary>Total de impressões que a divisão manda embora.</summary>
    public static int TotalCopies(PrintProfile p) =>
        p.CopyTargets?.Where(t => t.Copies > 0 && !string.IsNullOrWhiteSpace(t.PrinterName))
                      .Sum(t => t.Copies) ?? 0;

    /// <summary>
    /// A divisão está armada mas vazia: a lista de copiar existe e nenhuma linha conta. Sem este
    /// aviso o arquivo só desaparece da fila e o usuário não tem por onde entender.
    /// </summary>
    public static bool IsEmpty(PrintProfile p) =>
        p.CopyTargets is { Count: > 0 } && UsefulTargets(p) == 0;

    /// <summary>
    /// Quando a divisão manda, os campos da cópia única acompanham: os trechos são desligados
    /// e as cópias do perfil passam a ser o total da divisão (no mínimo uma).
    /// </summary>
    public static void Sync(PrintProfile p)
    {
        if (!IsSplit(p)) return;
        // Splitting by printer and splitting by segments exclude each other, so segments are
        // dropped.
        p.Segments = null;
        // Targets with 2 and 3 copies give Copies = 5.
        p.Copies = Math.Max(1, TotalCopies(p));
    }

    /// <summary>Transforma o documento em impressões únicas, uma para cada impressora da divisão.</summary>
    public static List<CopyJob> Expand(PrintProfile profile)
    {
        var jobs = new List<CopyJob>();
        if (!IsSplit(profile)) return jobs;

        // A folha de abertura não se repete: só a primeira impressora da divisão fica com ela.
        var separatorOwner = true;

        foreach (var target in profile.CopyTargets!)
        {
            // This must stay the same filter as UsefulTargets, so the number of jobs always equals
            // UsefulTargets and the sum of their copies equals TotalCopies.
            if (target.Copies <= 0 || string.IsNullOrWhiteSpace(target.PrinterName)) continue;

            // Each job gets its own clone, so changing the job never touches the source profile.
            var job = profile.CloneForJob();
            job.PrinterName = target.PrinterName;
            job.Copies = target.Copies;

            // A bandeja da linha manda; sem ela, a do perfil só vale se a impressora for a mesma.
            if (!string.IsNullOrWhiteSpace(target.PaperSource))
                job.PaperSource = target.PaperSource;
            else if (!string.Equals(job.PrinterName, profile.PrinterName, StringComparison.CurrentCultureIgnoreCase))
                job.PaperSource = ""; // impressora nova: a bandeja de outra nunca se aplica

            // Only the first target that passes the filter keeps the opening sheet; skipped rows
            // never use it up, so a blank first row still leaves the sheet with the next real
            // printer.
            if (!separatorOwner) job.InsertSeparatorSheet = false;

            separatorOwner = false;
            jobs.Add(new CopyJob(target, job));
        }

        return jobs;
    }

    /// <summary>O texto curto para o selo do perfil na lista de arquivos.</summary>
    public static string Badge(PrintProfile p)
    {
        var n = Expand(p).Select(j => j.Profile.PrinterName)
                         .Distinct(StringComparer.CurrentCultureIgnoreCase).Count();
        // Two rows on the same printer count once, so one printer or none gives an empty badge.
        return n > 1 ? $"{n} impressoras" : "";
    }

    /// <summary>
    /// Quais impressoras este item vai usar de fato: a da divisão por impressora, senão a dos
    /// trechos, senão o perfil único. Uma divisão armada mas vazia não usa nenhuma. Mantém a ordem
    /// em que cada uma aparece, sem repetição.
    /// </summary>
    public static List<string> PrintersOf(DocumentItem item)
    {
        var list = new List<string>();
        if (IsSplit(item.Settings))
            list.AddRange(Expand(item.Settings).Select(j => j.Profile.PrinterName));
        else if (!IsEmpty(item.Settings))
        {
            // Reached only when the split is off or null, because an armed but empty split returns
            // nothing here even if segments exist.
            if (SegmentPlanner.IsSplit(item.Settings))
                list.AddRange(SegmentPlanner.Expand(item).Select(j => j.Profile.PrinterName));
            else
                list.Add(item.Settings.PrinterName);
        }
        return list.Where(n => !string.IsNullOrWhiteSpace(n))
                   .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>O que impede a divisão de rodar, em texto pronto para a tela. Vazio quando não tem nada.</summary>
    public static List<string> Problems(PrintProfile p)
    {
        var list = new List<string>();
        var targets = p.CopyTargets ?? new List<CopyTarget>();

        var usable = targets.Where(t => t.Copies > 0 && !string.IsNullOrWhiteSpace(t.PrinterName)).ToList();
        foreach (var d in usable.Select(t => t.PrinterName)
                                .GroupBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                                .Where(g => g.Count() > 1).Select(g => g.Key))
            list.Add($"{d} aparece em duas linhas: junte as cópias numa linha só.");

        // Rows with zero copies are ignored here, even without a printer.
        var stray = targets.Count(t => t.Copies > 0 && string.IsNullOrWhiteSpace(t.PrinterName));
        if (stray > 0) list.Add($"{stray} linha(s) sem impressora escolhida.");

        if (IsEmpty(p)) list.Add("Nenhuma impressora ficou com cópias: o arquivo não vai imprimir assim.");
        // This counts every row, not only useful ones: one useful row next to a blank row does not
        // trigger this message.
        if (UsefulTargets(p) == 1 && targets.Count == 1)
            list.Add("Com uma impressora só não há divisão: adicione outra, ou desligue a divisão.");

        return list;
    }
}
