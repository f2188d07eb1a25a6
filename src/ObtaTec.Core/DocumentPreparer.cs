using ObtaTec.Core.Costing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Preflight;

namespace ObtaTec.Core;

/// <summary>
/// Abre cada arquivo da lista, lê as páginas e roda a análise de risco.
/// </summary>
public sealed class DocumentPreparer
{
    private readonly IPdfRenderer _renderer;
    private readonly ColorAnalyzer _colorAnalyzer;

    public PreflightOptions PreflightOptions { get; set; } = new();
    public CostTable CostTable { get; set; } = new();
    /// <summary>Analisa a cor das páginas ao preparar o arquivo.</summary>
    public bool AnalyzeColor { get; set; } = true;

    public DocumentPreparer(IPdfRenderer renderer, ColorAnalyzer? colorAnalyzer = null)
    {
        _renderer = renderer;
        _colorAnalyzer = colorAnalyzer ?? new ColorAnalyzer();
    }

    /// <summary>
    /// Runs the full analysis under the item's lock, then repeats Reestimate while the flag is up,
    /// so changes made during the analysis are applied.
    /// </summary>
    public void Prepare(DocumentItem item, CancellationToken ct = default)
    {
        lock (item.SyncRoot)
        {
            PrepareCore(item, ct);
        }

        // As preferências podem ter mudado enquanto isso rodava; refaz no mesmo intervalo.
        while (item.ReestimarDepois)
        {
            item.ReestimarDepois = false;
            // Reestimate raises the flag itself and clears it only once it gets the lock, so the
            // loop ends only after a pass that actually ran.
            Reestimate(item);
        }
    }

    private void PrepareCore(DocumentItem item, CancellationToken ct)
    {
        item.Status = ItemStatus.Analyzing;

        try
        {
            using var document = _renderer.Open(item.FilePath, item.Password);
            var pages = new List<PdfPageInfo>(document.Pages);

            if (AnalyzeColor)
                _colorAnalyzer.Analyze(document, pages, ct);

            item.SetPages(pages);
            ReestimateCore(item);

            // Still Analyzing means nothing set a status. With zero pages, ReestimateCore returns
            // before the checker runs.
            if (item.Status == ItemStatus.Analyzing)
            {
                item.Status = ItemStatus.Error;
                item.Message = "O PDF não tem páginas legíveis.";
                item.SetFindings(new[]
                {
                    new PreflightFinding(PreflightSeverity.Blocking, "SEM_PAGINAS", item.Message),
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Parou no meio. Volta ao estado inicial, sem prometer análise que não aconteceu.
            item.Status = ItemStatus.Pending;
            item.Message = "";
            item.SetPages(Array.Empty<PdfPageInfo>());
            item.SetFindings(Array.Empty<PreflightFinding>());
            // Rethrown so PrepareAll stops the rest of the list too.
            throw;
        }
        catch (PdfPasswordRequiredException ex)
        {
            item.Status = ItemStatus.Error;
            item.Message = ex.Message;
            item.SetFindings(new[]
            {
                new PreflightFinding(PreflightSeverity.Blocking, "SENHA", ex.Message),
            });
        }
        catch (Exception ex)
        {
            item.Status = ItemStatus.Error;
            item.Message = ex.Message;
            item.SetFindings(new[]
            {
                new PreflightFinding(PreflightSeverity.Blocking, "FALHA_ABERTURA", ex.Message),
            });
        }
        finally
        {
            // Runs on every path, cancellation included, so the screen shows the reset state.
            item.Refresh();
        }
    }

    /// <summary>
    /// Refaz a análise a partir das configurações ATUAIS do item, sem reler o PDF.
    /// É o caminho rápido para o usuário mexer em lado, cor, bandeja e ver o preço mudar na hora.
    /// </summary>
    public void Reestimate(DocumentItem item)
    {
        // Raised before trying the lock, so a Prepare that holds it sees the change when it
        // releases.
        item.ReestimarDepois = true;

        if (!Monitor.TryEnter(item.SyncRoot))
        {
            // Tem uma análise completa rodando. Ela refaz o cálculo antes de soltar o item, e
            // refaz de novo ao final porque a marca foi levantada. Aqui só avisa que houve mudança.
            item.RaiseSettingsChanged();
            return;
        }

        try
        {
            // This pass covers the pending change.
            item.ReestimarDepois = false;
            ReestimateCore(item);
        }
        finally
        {
            Monitor.Exit(item.SyncRoot);
        }
    }

    private void ReestimateCore(DocumentItem item)
    {
        item.RaiseSettingsChanged();

        // With no pages, findings, sheets and cost keep their previous values.
        if (item.PageCount == 0)
            return;

        PreflightChecker.Check(item, PreflightOptions);

        var breakdown = CostEstimator.Estimate(item, CostTable);
        item.SheetsEstimated = breakdown.PhysicalSheets;
        item.CostEstimated = breakdown.Total;

        // A Warning status needs at least one Warning finding, because First throws otherwise. An
        // Error status without a Blocking finding keeps the current message.
        item.Message = item.Status switch
        {
            ItemStatus.MissingPrinter => "Escolha a impressora deste arquivo",
            ItemStatus.Warning => item.Findings.First(f => f.Severity == PreflightSeverity.Warning).Message,
            ItemStatus.Error => item.Findings.FirstOrDefault(f => f.Severity == PreflightSeverity.Blocking)?.Message ?? item.Message,
            _ => "",
        };

        item.Refresh();
    }

    public void PrepareAll(IEnumerable<DocumentItem> items, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        foreach (var item in items)
        {
            // Checked between files. Inside a file, only the color analysis receives the token.
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Analisando {item.FileName}...");
            Prepare(item, ct);
        }
    }

    /// <summary>Lista os PDFs de uma pasta em ordem alfabética de nome.</summary>
    public static List<string> ScanFolder(string folder, bool includeSubfolders)
    {
        if (!Directory.Exists(folder))
            return new List<string>();

        var options = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return Directory.EnumerateFiles(folder, "*.pdf", options)
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
