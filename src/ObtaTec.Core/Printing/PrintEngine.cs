using System.Drawing.Printing;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;

namespace ObtaTec.Core.Printing;

/// <summary>
/// Prints the items in order. A failing item is recorded and the batch goes on, while cancelling
/// stops it.
/// </summary>
public sealed class PrintEngine
{
    private readonly IPdfRenderer _renderer;
    private readonly SheetComposer _composer;

    /// <summary>Did the receipt NOT go through? This list does not stop the batch — job printed
    /// is job printed — but it is said at the end instead of vanishing in silence.</summary>
    public List<string> AvisosDoRecibo { get; } = new();

    private readonly ReceiptPrinter? _recibos;

    public PrintEngine(IPdfRenderer renderer, CoverPageBuilder? coverBuilder = null)
    {
        _renderer = renderer;
        _composer = new SheetComposer(coverBuilder);
        // Without a cover builder no receipt is ever printed, whatever Recibo says.
        if (coverBuilder is not null)
            _recibos = new ReceiptPrinter(coverBuilder);
    }

    /// <summary>Is the slip sent by itself? PER FILE means one per job, when it comes out; BY ORDER
    /// means one per pile of files that is the same order — and it can only be something that comes
    /// after the job, which is why this is a different moment.</summary>
    public OrderReceiptMode? Recibo { get; init; }

    private void SoltarReciboDoArquivo(DocumentResult r)
    {
        if (_recibos is null || Recibo != OrderReceiptMode.PorArquivo) return;
        Mandar(ReceiptPlanner.PorArquivo(Descrever(r)));
    }

    /// <summary>BY ORDER: the receipts of the orders, once EVERYTHING is done.</summary>
    private void SoltarRecibosDosPedidos(List<DocumentResult> results)
    {
        if (_recibos is null || Recibo != OrderReceiptMode.PorPedido || results.Count == 0) return;

        foreach (var data in ReceiptPlanner.PorPedido(results.Select(Descrever)))
            Mandar(data);
    }

    private static ReceiptItem Descrever(DocumentResult r) => new(
        r.Item.FileName, r.Item.OrderNumber, r.Item.Group?.Title, string.IsNullOrEmpty(r.Item.Group?.FolderPath) ? null : r.Item.Group,
        r.Item.CustomerName, ImpressoraDoRecibo(r.Item), r.SheetsPrinted, r.Item.Settings.Copies,
        r.Success, r.Error);

    private void Mandar(ReceiptData data)
    {
        var aviso = _recibos!.Print(data);
        if (aviso is not null) AvisosDoRecibo.Add(aviso);
    }

    private static string ImpressoraDoRecibo(DocumentItem item)
    {
        // For split copies the receipt names the first printer of the split.
        var nomes = CopyPlanner.PrintersOf(item);
        return nomes.Count > 0 ? nomes[0] : item.Settings.PrinterName;
    }

    public List<DocumentResult> Run(IList<DocumentItem> items, IProgress<PrintProgress>? progress = null,
        CancellationToken ct = default)
    {
        var results = new List<DocumentResult>();

        for (int i = 0; i < items.Count; i++)
        {
            // Items after a cancel get no result and no receipt.
            if (ct.IsCancellationRequested) break;
            var item = items[i];
            var started = DateTime.UtcNow;
            try
            {
                item.Status = ItemStatus.Printing;
                // Checked before the split test, so an all-zero split fails with its own message.
                if (CopyPlanner.IsEmpty(item.Settings))
                    throw new InvalidOperationException(
                        "As cópias estão divididas, mas nenhuma impressora ficou com cópias. Confira o painel da direita.");

                int total;
                // A copy split takes precedence; a segment split is only looked at when copies are
                // not split.
                if (CopyPlanner.IsSplit(item.Settings))
                {
                    // Each batch of copies goes to its own printer, with its own profile and,
                    // when the row has one, its own driver settings.
                    var lotes = CopyPlanner.Expand(item.Settings);
                    if (lotes.Count == 0)
                        throw new InvalidOperationException(
                            "Nenhuma impressora da divisão tem cópias para imprimir.");

                    total = 0;
                    foreach (var lote in lotes)
                    {
                        ct.ThrowIfCancellationRequested();
                        total += PrintOne(item, lote.Profile, i, items.Count, progress, ct,
                            etiqueta: $"{lote.Profile.Copies} cópia(s) → {lote.Profile.PrinterName}",
                            driverDaLinha: lote.Target.HasDriver ? lote.Target.DriverSettings : null);
                    }
                }
                else if (SegmentPlanner.IsSplit(item.Settings))
                {
                    // Each strip is its own document; its driver settings only go along when they
                    // serve this printer.
                    var jobs = SegmentPlanner.Expand(item)
                        .Where(j => j.Pages.Count > 0).ToList();

                    if (jobs.Count == 0)
                        throw new InvalidOperationException(
                            "Nenhum trecho da divisão tem página para imprimir.");

                    total = 0;
                    foreach (var job in jobs)
                    {
                        ct.ThrowIfCancellationRequested();
                        total += PrintOne(item, job.Profile, i, items.Count, progress, ct,
                            etiqueta: job.Segment.Name + " → " + job.Profile.PrinterName,
                            driverDaLinha: job.Segment.DriverServePara(job.Profile.PrinterName)
                                ? job.Segment.DriverSettings : null);
                    }
                }
                else
                {
                    total = PrintOne(item, item.Settings, i, items.Count, progress, ct);
                }

                item.Status = ItemStatus.Printed;
                item.Message = $"{total} folha(s) enviadas";
                var feito = new DocumentResult(item, true, total, DateTime.UtcNow - started, null);
                results.Add(feito);
                SoltarReciboDoArquivo(feito);
            }
            catch (OperationCanceledException)
            {
                // A cancelled item is not added to results and gets no receipt.
                item.Status = ItemStatus.Cancelled;
                item.Message = "Cancelado pelo operador";
                break;
            }
            catch (Exception ex)
            {
                item.Status = ItemStatus.Error;
                item.Message = ex.Message;
                var falhou = new DocumentResult(item, false, 0, DateTime.UtcNow - started, ex.Message);
                results.Add(falhou);
                SoltarReciboDoArquivo(falhou);
            }
        }

        // After a cancel, the order receipts are not sent at all.
        if (!ct.IsCancellationRequested)
            SoltarRecibosDosPedidos(results);

        return results;
    }

    private int PrintOne(DocumentItem item, PrintProfile profile, int docIndex, int docCount,
                         IProgress<PrintProgress>? progress, CancellationToken ct,
                         string? etiqueta = null, byte[]? driverDaLinha = null)
    {
        if (string.IsNullOrWhiteSpace(profile.PrinterName))
            throw new InvalidOperationException("Nenhuma impressora definida para este arquivo.");

        // The file is opened anew for every batch or segment of a split.
        using var doc = _renderer.Open(item.FilePath, item.Password);

        // Asking for a page that does not exist is a mistake of whoever prints — so the
        // operator is told; sent blank pages, no.
        if (!SheetPlanner.TryParsePageRange(profile.PageRange, doc.PageCount, out var chosenPages))
            throw new InvalidOperationException(
                $"\"{SheetPlanner.DescribeRange(profile.PageRange)}\" não deixa nenhuma página " +
                $"para imprimir neste arquivo (ele tem {doc.PageCount}).");

        // Parity is filtered before the sheets are planned.
        chosenPages = SheetPlanner.ApplyParity(chosenPages, profile.Parity);
        if (chosenPages.Count == 0)
            throw new InvalidOperationException("Nenhuma página sobrou após o filtro de pares/ímpares.");

        bool duplex = IsDuplexActive(profile);
        var sheets = SheetPlanner.Plan(chosenPages, profile, profile.InsertSeparatorSheet, duplex);
        var firstContent = sheets.FirstOrDefault(s => s.Kind == SheetKind.Content);

        // The orientation of the first content sheet goes in the job's `DEVMODE`; switching
        // it mid-job is left for the sheets that differ. Without content sheets, landscape
        // is used only when portrait is explicitly not forced.
        bool landscape = firstContent is not null
            ? SheetPlanner.WantsLandscape(firstContent, profile)
            : profile.ForcePortrait == false;

        // The row's driver settings win. The item's count only when saved for this same printer,
        // ignoring case.
        var lineDevMode = driverDaLinha is { Length: > 0 } vivo ? vivo : null;
        var driverDoItem = item.DriverSettings is { Length: > 0 }
            && string.Equals(item.DriverSettingsPrinter, profile.PrinterName,
                             StringComparison.CurrentCultureIgnoreCase)
                ? item.DriverSettings : null;
        var driverSettings = lineDevMode ?? driverDoItem;
        byte[] devMode = DevModeManager.BuildJobDevMode(profile.PrinterName, profile, driverSettings,
                                                        landscape);
        using var job = PrintJobDevice.Create(profile.PrinterName, devMode);

        // The name of the job in the spool queue: it is what the printer shows on its panel.
        // With the order number in front, the operator identifies the order from afar.
        job.StartDocument(string.IsNullOrWhiteSpace(item.OrderNumber)
            ? item.FileName
            : $"[{item.OrderNumber}] {item.FileName}");

        try
        {
            for (int i = 0; i < sheets.Count; i++)
            {
                ct.ThrowIfCancellationRequested();

                var sheet = sheets[i];
                bool wantsLandscape = SheetPlanner.WantsLandscape(sheet, profile);
                // When ResetDC fails, the sheet prints in the current orientation, and the next
                // differing sheet tries again.
                if (wantsLandscape != landscape && job.SetOrientation(devMode, wantsLandscape))
                    landscape = wantsLandscape;

                var g = job.BeginPage();
                // FinishPage runs even when drawing throws, so the Graphics is disposed before the
                // job is aborted.
                try { _composer.Draw(g, job.Canvas, sheet, doc, item, profile); }
                finally { job.FinishPage(g); }

                progress?.Report(new PrintProgress(docIndex + 1, docCount, item.FileName,
                    i + 1, sheets.Count,
                    etiqueta is null
                        ? $"Folha {i + 1} de {sheets.Count}"
                        : $"{etiqueta}: folha {i + 1} de {sheets.Count}"));
            }

            job.EndDocument();
        }
        catch
        {
            // Cancellation lands here too. The job is aborted and the exception rethrown for Run
            // to sort out.
            job.Abort();
            throw;
        }

        // Each copy repeats the whole set of sheets — and in duplex two sides are one sheet
        // of physical paper, so the count is halved.
        int physicalSheets = duplex ? (sheets.Count + 1) / 2 : sheets.Count;
        // Example: 5 sides in duplex make (5+1)/2 = 3 sheets, times the copies. Zero or negative
        // copies count as 1.
        return physicalSheets * Math.Max(1, profile.Copies);
    }

    /// <summary>The real duplex, on paper: the printer can and the profile does not refuse it.
    /// Used in the plan and in the count of printed matter.</summary>
    public static bool IsDuplexActive(PrintProfile profile) =>
        (profile.Imposition == ImpositionMode.SaddleStitchBooklet
            ? profile.BookletDuplex
            : profile.Duplex) is not (Duplex.Simplex or Duplex.Default)
        && PrinterCatalog.SupportsDuplex(profile.PrinterName);
}
