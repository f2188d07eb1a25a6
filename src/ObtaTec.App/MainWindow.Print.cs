/*
 * Runs the main window's print commands, its intake of files and folders, and its license checks.
 * The three print entry points (whole list, selection, single row) each pass PodeImprimirAsync,
 * keep the items that are ready, and hand them to ConfirmarEImprimir. ConfirmarEImprimir builds a
 * summary of sheets, cost, printers, splits and warnings, checks permission, shows the confirm
 * dialog, and starts RunPrintAsync without awaiting it. RunPrintAsync queues the batch in _fila
 * and starts a print round only when _busy is false. Dropped PDFs are added directly, while
 * folders are scanned into orders, routed by keyword and shown in a preview before being added.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ObtaTec.Core.Costing;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Licensing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Routing;
using DrawingColor = System.Drawing.Color;
using LicenseManager = ObtaTec.Core.Licensing.LicenseManager;
using MessageBox = System.Windows.MessageBox;

namespace ObtaTec.App;

public partial class MainWindow
{
    // =====================================================================
    //  Imprimir
    // =====================================================================

    private void SetBusy(bool busy, string mensagem)
    {
        // RunPrintAsync also reads _busy to decide whether a new batch waits for the current round
        // instead of starting one.
        _busy = busy;
        // Cancel stays enabled while a round prints or the background analysis is unfinished,
        // because Cancel_Click stops both.
        Btn_Cancel.IsEnabled = busy || !_analise.IsCompleted;
        Lbl_Progress.Text = mensagem;
        UpdateTotals();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The analysis is cancelled even when there is no print token to cancel.
        _cts?.Cancel();
        CancelarAnalise();
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        // Considers every visible item, so items that are not ready are counted as left out and
        // reported as a warning in the summary.
        if (!await PodeImprimirAsync()) return;
        var todos = VisibleItems();
        var prontos = ProntosParaFila(todos);
        if (prontos.Count == 0)
        {
            MessageBox.Show("Nenhum arquivo da lista está pronto para imprimir. Confira a coluna Situação.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The left-out count here is the items whose CanPrint is false, taken from the whole
        // visible list rather than from the difference with prontos.
        ConfirmarEImprimir(prontos, todos.Count(i => !i.CanPrint), false,
            prontos.Count == 1 ? "Imprimir 1 arquivo da lista?" : $"Imprimir os {prontos.Count} arquivos da lista?");
    }

    private async void PrintSelected_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the grid's visible order and drops selected items that are currently filtered out
        // of view.
        var marcados = VisibleItems().Where(SelectedItems().Contains).ToList();
        if (marcados.Count == 0 || !await PodeImprimirAsync(marcados)) return;
        var prontos = ProntosParaFila(marcados);
        if (prontos.Count == 0)
        {
            // When nothing is ready, the message tells a selection that is already queued apart
            // from one that is simply not ready.
            MessageBox.Show(marcados.Any(EmImpressao)
                    ? "Os selecionados já estão na fila."
                    : "Nenhum dos selecionados está pronto para imprimir. Confira a coluna Situação.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Here the left-out count is the difference, so selected items that are already queued
        // also count as left out.
        ConfirmarEImprimir(prontos, marcados.Count - prontos.Count, false,
            prontos.Count == 1 ? "Imprimir o arquivo selecionado?" : $"Imprimir os {prontos.Count} arquivos selecionados?");
    }

    private async void PrintSingle(DocumentItem item)
    {
        if (!await PodeImprimirAsync(new[] { item })) return;
        // The queue check comes first, so a queued item gets the queue message even if it also
        // cannot print.
        if (EmImpressao(item) || !item.CanPrint)
        {
            MessageBox.Show(EmImpressao(item) ? "Este arquivo já está na fila." : "Este arquivo não está pronto: " + item.Message,
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A single-file batch has nothing left out, hence 0.
        ConfirmarEImprimir(new List<DocumentItem> { item }, 0, false, $"Imprimir só \"{item.FileName}\"?");
    }

    /// <summary>
    /// Mostra o resumo do lote (arquivos, folhas, custo, impressoras, divisões, avisos) e, confirmado,
    /// põe o lote na fila. <paramref name="avulso"/>: o lote leva uma configuração emprestada (uma parte do arquivo).
    /// </summary>
    private bool ConfirmarEImprimir(List<DocumentItem> itens, int deFora, bool avulso, string titulo)
    {
        // The batch estimate supplies the sheet count, the number of sides and the cost total used
        // in the rows below.
        var orcamento = CostEstimator.EstimateBatch(itens, _settings.CostTable);
        var req = new ConfirmPrintRequest
        {
            Headline = titulo,
            Acknowledgement = avulso
                ? "Confirmo a escolha. Depois desta impressão, cada arquivo volta à configuração que tinha na lista."
                : "Confirmo que conferi a configuração destes arquivos.",
        };
        req.Rows.Add(("Arquivos", itens.Count.ToString()));
        req.Rows.Add(("Folhas", $"{orcamento.PhysicalSheets}   (lados: {orcamento.Sides})"));
        // The cost row appears only when the current user's rights allow seeing cost.
        if (_usuarios.Rights.SeeCost) req.Rows.Add(("Custo estimado", orcamento.Total.ToString("C2", Br)));
        // Printers are listed by sheet count, largest first, and each one also gets a live status
        // check from AddPrinterWarning.
        foreach (var g in FolhasPorImpressora(itens).OrderByDescending(x => x.Value.folhas))
        {
            req.Details.Add($"{(string.IsNullOrWhiteSpace(g.Key) ? "(sem impressora)" : g.Key)}: {g.Value.arquivos} arquivo(s), {g.Value.folhas} folhas");
            AddPrinterWarning(req, g.Key);
        }
        // Distinct stops a group with several files in the batch from repeating its alerts and
        // notes, and items whose Group is not an OrderGroup are skipped.
        foreach (var grupo in itens.Select(i => i.Group).OfType<OrderGroup>().Distinct())
        {
            if (grupo.HasAlerts) req.Warnings.Add(grupo.Title + ": " + grupo.AlertLine);
            if (grupo.HasNotes) req.Warnings.Add(grupo.Title + ": acabamento a fazer na mão: " + grupo.NotesLine);
        }
        AdicionarDivisao(req, itens);
        if (deFora > 0) req.Warnings.Add($"{deFora} arquivo(s) ficarão de fora por não estarem prontos.");

        // The permission check comes after the summary is built but before the dialog, and a
        // refusal leaves nothing queued.
        if (!PermissaoPermiteImprimir(itens)) return false;
        if (!ConfirmPrintDialog.Confirm(this, req)) return false;
        // The task is not awaited because RunPrintAsync logs and reports its own failures, so the
        // caller gets true as soon as the batch is handed over.
        _ = RunPrintAsync(itens);
        return true;
    }

    private static void AddPrinterWarning(ConfirmPrintRequest req, string impressora)
    {
        if (string.IsNullOrWhiteSpace(impressora))
        {
            req.Warnings.Add("Há arquivo sem impressora escolhida.");
            return;
        }
        // Status is read when the dialog is built: an offline printer adds a warning, while an
        // online one with Windows jobs waiting only adds a detail.
        var status = PrinterCatalog.GetStatus(impressora);
        if (!status.Online)
            req.Warnings.Add($"{impressora} não está pronta: {status.State}" + (string.IsNullOrWhiteSpace(status.Detail) ? "" : $" ({status.Detail})"));
        else if (status.JobsQueued > 0)
            req.Details.Add($"{impressora} já tem {status.JobsQueued} trabalho(s) na fila do Windows.");
    }

    private static void AdicionarDivisao(ConfirmPrintRequest req, List<DocumentItem> itens)
    {
        foreach (var item in itens)
        {
            var p = item.Settings;
            // A copy split is checked before a segment split, so an item with both is described
            // only as a copy split.
            if (CopyPlanner.IsSplit(p))
                req.Details.Add($"{item.FileName}: cópias divididas — " +
                    string.Join(", ", CopyPlanner.Expand(p).Select(j => $"{j.Profile.Copies} na {j.Profile.PrinterName}")));
            else if (SegmentPlanner.IsSplit(p))
            {
                // Segments that got no pages are left out of the line; for example, a colour and a
                // mono segment on a file with no colour pages show only the mono range.
                req.Details.Add($"{item.FileName}: páginas divididas — " + string.Join(", ", SegmentPlanner.Expand(item)
                    .Where(j => j.Pages.Count > 0).Select(j => $"{SegmentPlanner.ToRange(j.Pages)} na {j.Profile.PrinterName}")));
                // The pattern binds the orphan count only when it is positive.
                if (SegmentPlanner.Orphans(item) is > 0 and var orfas)
                    req.Warnings.Add($"{item.FileName}: {orfas} página(s) não caem em nenhum trecho e não vão sair.");
            }
            // Copy-target problems are listed for every item, split or not.
            foreach (var problema in CopyPlanner.Problems(p))
                req.Warnings.Add($"{item.FileName}: {problema}");
        }
    }

    /// <summary>Põe o lote na fila. Se nada está imprimindo, a rodada começa; senão, o lote sai na próxima volta dela.</summary>
    private async Task RunPrintAsync(List<DocumentItem> itens)
    {
        // Only the items that actually entered the queue count, and when none did, nothing
        // changes.
        var entraram = _fila.Enfileirar(itens);
        if (entraram.Count == 0) return;
        // While a round is running it picks up the new items, so no second round is started
        // alongside it.
        if (_busy)
        {
            Lbl_Progress.Text = $"{entraram.Count} arquivo(s) entraram na fila e saem depois do lote atual.";
            UpdateTotals();
            return;
        }
        // Failures are caught here because ConfirmarEImprimir discards this task and nobody else
        // would see them.
        try { await ImprimirFilaAsync(); }
        catch (Exception ex)
        {
            App.LogQuiet(ex);
            MessageBox.Show("Falha ao imprimir:\n\n" + ex.Message, "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static bool ItemAindaNaoAnalisado(DocumentItem i) => i.Status is ItemStatus.Pending or ItemStatus.Analyzing;

    // =====================================================================
    //  Entrada de arquivos e pedidos
    // =====================================================================

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Adicionar arquivos", Filter = "PDF (*.pdf)|*.pdf", Multiselect = true };
        // The last folder is reused only while it still exists.
        if (Directory.Exists(_settings.LastChosenFolder)) dlg.InitialDirectory = _settings.LastChosenFolder;
        if (dlg.ShowDialog(this) != true) return;
        // The folder of the first chosen file is remembered, and a null directory (such as a root
        // path) is stored as an empty string.
        _settings.LastChosenFolder = Path.GetDirectoryName(dlg.FileNames[0]) ?? "";
        AddFiles(dlg.FileNames.ToList());
    }

    private async void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Importar pasta de pedidos", Multiselect = true };
        if (Directory.Exists(_settings.LastImportFolder)) dlg.InitialDirectory = _settings.LastImportFolder;
        if (dlg.ShowDialog(this) != true) return;
        // Only the first of several chosen folders is remembered.
        _settings.LastImportFolder = dlg.FolderNames[0];
        await ImportarPastasAsync(dlg.FolderNames);
    }

    /// <summary>Lê as pastas, mostra a prévia (pedidos, fichas, conferência) e põe na lista o que a pessoa confirmar.</summary>
    private async Task ImportarPastasAsync(IEnumerable<string> pastas)
    {
        List<ScannedOrder> pedidos;
        // An error while scanning any one folder aborts the whole import, and orders without files
        // are dropped.
        try { pedidos = pastas.SelectMany(FolderScanner.Scan).Where(o => o.Files.Count > 0).ToList(); }
        catch (Exception ex)
        {
            MessageBox.Show("Não consegui ler a pasta:\n\n" + ex.Message, "Importar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (pedidos.Count == 0)
        {
            MessageBox.Show("Nenhum PDF foi encontrado na pasta.", "Importar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Each order gets its keyword route first, and each part then gets its own route, falling
        // back to the order's route.
        var rotas = pedidos.ToDictionary(o => o, MatchForOrder);
        var rotasPartes = new Dictionary<ScannedPart, KeywordMatch?>();
        foreach (var pedido in pedidos)
            foreach (var parte in pedido.Parts)
                rotasPartes[parte] = MatchForPart(pedido, parte, rotas[pedido]);

        // A case-insensitive set of listed paths, so each preview row can show how many of its
        // files are already in the list.
        var naLista = _items.Select(i => i.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var impressora = NewDocumentSettings().PrinterName;
        var linhas = pedidos.Select(o => BuildImportRow(o, impressora, rotas[o], o.Files.Count(f => naLista.Contains(f.Path)), rotasPartes)).ToList();
        var previa = new ImportPreviewWindow(linhas, FinishingNote(pedidos), _settings.ReadSheetsOnImport) { Owner = this };
        // Closing the preview without confirming adds nothing.
        if (previa.ShowDialog() != true) return;
        await AddOrdersAsync(pedidos, previa.AplicarFichas, rotas, rotasPartes);
    }

    /// <summary>
    /// With no enabled keywords, routing is skipped; otherwise the text searched is the order
    /// sheet's raw text plus the folder name.
    /// </summary>
    private KeywordMatch? MatchForOrder(ScannedOrder order)
        => _settings.Keywords.EnabledCount == 0 ? null
            : _settings.Keywords.Match(_settings.Keywords.BuildHaystack(order.Sheet?.RawText, order.FolderName, ""));

    /// <summary>A parte com ficha própria pode ter a sua palavra; sem ela, vale a rota do pedido.</summary>
    private KeywordMatch? MatchForPart(ScannedOrder order, ScannedPart part, KeywordMatch? rotaDoPedido)
    {
        // A part without its own sheet inherits the order route; otherwise both sheets' text and
        // the part name are matched, and no match falls back to the order route.
        if (part.Sheet is null || _settings.Keywords.EnabledCount == 0) return rotaDoPedido;
        return _settings.Keywords.Match(_settings.Keywords.BuildHaystack(TextoDasFichas(order.Sheet, part.Sheet), part.Name, ""))
               ?? rotaDoPedido;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and marking the event handled keeps other elements from
        // overriding the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Pastas soltas na janela são pedidos (passam pela prévia); PDFs soltos entram como arquivos soltos.</summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] caminhos) return;
        // Drops arriving within 500 ms of the previous one are ignored.
        if ((DateTime.Now - _ultimoArrasto).TotalMilliseconds < 500) return;   // o mesmo arrasto chegando duas vezes
        _ultimoArrasto = DateTime.Now;
        // Only existing files ending in .pdf are added directly, other files are ignored, and
        // folders go through the import preview.
        var pdfs = caminhos.Where(c => File.Exists(c) && c.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        if (pdfs.Count > 0) AddFiles(pdfs);
        var pastas = caminhos.Where(Directory.Exists).ToList();
        if (pastas.Count > 0) await ImportarPastasAsync(pastas);
    }

    // =====================================================================
    //  Licença
    // =====================================================================

    /// <summary>
    /// Na abertura: sem licença nesta máquina, as boas-vindas; depois, quem usa (usuários); a faixa do topo;
    /// e, em segundo plano, a conferência com o servidor e a lista de usuários da assinatura.
    /// </summary>
    private async void IniciarLicenca()
    {
        // The welcome window is shown before login only when this machine has no activated
        // license.
        if (!_licenca.IsActivated)
            MostrarAtivacao(_licenca.Status == LicenseStatus.NeedsActivation ? _licenca.Message : null);
        if (!EntrarComACopiaLocal()) return;   // desistiu do login: a janela já fechou
        AtualizarFaixaLicenca();

        // A failed server check is only logged, and the program continues with the local license
        // state.
        try { await _licenca.CheckAsync(); }
        catch (Exception ex) { App.LogQuiet(ex); }
        AtualizarFaixaLicenca();
        // After the check, NeedsActivation reopens the welcome window, and an ended trial shows
        // the trial-over window.
        if (_licenca.Status == LicenseStatus.NeedsActivation)
            MostrarAtivacao(_licenca.Message);
        else if (TesteAcabou())
            new TrialOverWindow(_licenca) { Owner = this }.ShowDialog();

        try { await AtualizarUsuariosAsync(); }
        catch (Exception ex) { App.LogQuiet(ex); }
    }

    /// <summary>
    /// A trial counts as over only when the license is suspended and its payload status is "teste";
    /// any other suspension gets BlockedWindow when printing.
    /// </summary>
    private bool TesteAcabou() => _licenca.Status == LicenseStatus.Suspended && _licenca.Payload?.Status == "teste";

    /// <summary>A tela de entrar (teste grátis ou assinatura). Fechada sem ativar, o programa abre só para consulta.</summary>
    private void MostrarAtivacao(string? aviso)
    {
        new WelcomeWindow(_licenca, aviso) { Owner = this }.ShowDialog();
        AtualizarFaixaLicenca();
    }

    /// <summary>Antes de imprimir: sem licença que imprime, a janela que resolve o caso. Nunca libera sem a licença.</summary>
    private bool LicencaPermiteImprimir()
    {
        _licenca.Avaliar();   // o programa pode ter ficado aberto além do prazo
        if (_licenca.CanPrint) return true;
        // The window shown depends on the status: activation for not or no-longer activated,
        // trial-over for an ended trial, and blocked for any other case.
        if (_licenca.Status is LicenseStatus.NotActivated or LicenseStatus.NeedsActivation)
            MostrarAtivacao(_licenca.Status == LicenseStatus.NeedsActivation ? _licenca.Message : null);
        else if (TesteAcabou())
            new TrialOverWindow(_licenca) { Owner = this }.ShowDialog();
        else
            new BlockedWindow(_licenca) { Owner = this }.ShowDialog();
        AtualizarFaixaLicenca();
        // CanPrint is read again after the window closes, so activating there lets this same print
        // go ahead.
        return _licenca.CanPrint;
    }
}
