/*
 * Turns scanned orders and dropped files into document-list items, routes each one by keyword
 * rules and queues it for background analysis. AddOrdersAsync and AddFiles both raise _bulkAdd
 * while they add items, refresh the window once in finally, select the first new row if nothing is
 * selected, and pass the new items to AnalyzeAsync. Analyses are chained: each run awaits the
 * previous _analise task and shares _analiseCts until CancelarAnalise cancels it and bumps
 * _cancelamentos. Items edited or removed during a run are tracked so routing skips them, and
 * PodeImprimirAsync holds printing until the analysis it needs has finished.
 */
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Routing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Persistence;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ObtaTec.App;

public partial class MainWindow : Window
{
    /// <summary>Texto das fichas e fichas-partes, para o nome do arquivo ser buscado no contexto certo.</summary>
    private static string TextoDasFichas(OrderSheet? doPedido, OrderSheet? daParte)
    {
        // A part sheet that is a separate object from the order sheet comes first, then the order
        // text after a newline. Otherwise only the order text is used, or an empty string when
        // there is no sheet.
        return daParte is not null && !ReferenceEquals(daParte, doPedido)
            ? daParte.RawText + "\n" + doPedido?.RawText
            : (doPedido?.RawText ?? "");
    }

    /// <summary>
    /// Builds the preview row for one scanned order. jaNaLista counts this order's files that are
    /// already in the list, and rotasPartes holds routes precomputed per part.
    /// </summary>
    private ImportRow BuildImportRow(
        ScannedOrder order, string printer, KeywordMatch? rota, int jaNaLista = 0,
        Dictionary<ScannedPart, KeywordMatch?>? rotasPartes = null)
    {
        // A keyword route replaces the given printer, and the tray rule lookup below then uses the
        // route's printer.
        if (rota is not null)
            printer = rota.Printer;
        string config;
        if (order.HasParts)
        {
            // For example, two parts give "2 partes, cada uma com a sua ficha:" followed by one
            // indented line per part.
            config = $"{order.Parts.Count} partes, cada uma com a sua ficha:";
            foreach (var part in order.Parts)
            {
                // A part without its own sheet is described with the order's sheet.
                var sheet = part.Sheet ?? order.Sheet;
                config += "\n  " + part.Name + ": " + (sheet is null ? "sem ficha" : sheet.DescribeSettings());
                // A part's printer is shown only when its route is a different object with a
                // different printer from the order route. With no order route, rota?.Printer is
                // null, so any part route printer is shown.
                if (rotasPartes is not null && rotasPartes.TryGetValue(part, out var rotaDaParte) && rotaDaParte is not null
                    && !ReferenceEquals(rotaDaParte, rota) && rotaDaParte.Printer != rota?.Printer)
                    config += "  → " + rotaDaParte.Printer;
            }
        }
        else if (order.Sheet is null)
        {
            config = "sem ficha: configurar na mão";
        }
        else
        {
            config = order.Sheet.DescribeSettings();
            // Tray rules are looked up only for single-sheet orders, by effective printer, paper
            // weight and paper name.
            var regra = _settings.Trays.Find(printer, order.Sheet.PaperWeight, order.Sheet.PaperName);
            if (regra is not null)
                config += " → " + regra;
        }

        // The route line is appended whichever of the three config branches ran.
        if (rota is not null)
            config += $"\n→ {rota.Printer}   (palavra \"{rota.Keyword}\")";

        var conference = "";
        var detail = "";
        var warning = false;
        // Missing files take precedence over Conferred. For example, 3 missing files give "faltam
        // 3 arquivos" with detail "a ficha lista N", where N is ExpectedCount.
        if (order.Missing.Count > 0)
        {
            warning = true;
            conference = order.Missing.Count == 1 ? "falta 1 arquivo" : $"faltam {order.Missing.Count} arquivos";
            detail = (order.HasParts ? "as fichas listam " : "a ficha lista ") + order.ExpectedCount;
        }
        else if (order.Conferred)
        {
            conference = "ficha confere";
        }
        // The count of files already listed is joined to any earlier detail with " · ", e.g. "a
        // ficha lista 5 · 2 já estão na lista".
        if (jaNaLista > 0)
            detail = (detail.Length > 0 ? detail + " · " : "") +
                     (jaNaLista == 1 ? "1 já está na lista" : $"{jaNaLista} já estão na lista");

        return new ImportRow
        {
            Title = order.Title,
            Config = config,
            HasSheet = order.HasSheet,
            Files = order.Files.Count,
            FileNames = order.Files.Select(f =>
            {
                // The part name is shown only when the file's part sits in a folder other than the
                // order's. The subfolder and file name follow, joined by "  \  ", e.g. "Capa  \
                // pdf  \  a.pdf".
                var q = order.HasParts && f.Part is not null && f.Part.FolderPath != order.FolderPath ? f.Part.Name : "";
                if (!string.IsNullOrWhiteSpace(f.Subfolder))
                    q = q.Length > 0 ? q + "  \\  " + f.Subfolder : f.Subfolder;
                return q.Length > 0 ? q + "  \\  " + f.Name : f.Name;
            }).ToList(),
            MissingNames = order.Missing.ToList(),
            Conference = conference,
            ConferenceDetail = detail,
            Warning = warning,
        };
    }

    /// <summary>Observações de acabamento das fichas (até três), que o programa não configura.</summary>
    private static string FinishingNote(List<ScannedOrder> orders)
    {
        // Gathers notes from every sheet of every order, trims them and drops blanks. Duplicates
        // are removed case-insensitively in the current culture, and the first three are kept in
        // encounter order.
        var notas = orders
            .SelectMany(o => o.AllSheets)
            .SelectMany(s => s.Notes)
            .Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(3)
            .ToList();
        // No notes means no message at all.
        if (notas.Count == 0)
            return "";
        return "Acabamento não é configurado pelo programa: " + string.Join(" · ", notas) +
               ". Isso entra como observação do pedido.";
    }

    /// <summary>
    /// Adds every file of every order as a DocumentItem under one OrderGroup per order. applySheets
    /// decides whether sheet settings are written into the items. rotas and rotasPartes hold routes
    /// chosen beforehand, and these take precedence over fresh matching.
    /// </summary>
    private async Task AddOrdersAsync(
        List<ScannedOrder> orders, bool applySheets,
        Dictionary<ScannedOrder, KeywordMatch?>? rotas = null,
        Dictionary<ScannedPart, KeywordMatch?>? rotasPartes = null)
    {
        // Collects the new items so the first one can be selected and all of them analyzed after
        // the loop.
        var added = new List<DocumentItem>();
        // _bulkAdd stays true only during the loop. The finally block resets it and refreshes the
        // window once, even if an item fails.
        _bulkAdd = true;
        try
        {
            foreach (var order in orders)
            {
                var group = new OrderGroup(order.Title, order.FolderPath, order.Sheet);
                if (order.HasSheet)
                {
                    group.Subtitle = order.Sheet?.HeaderSubtitle() ?? order.FolderPath;
                    // When sheets are read but not applied, the group says so instead of
                    // describing the sheet's settings.
                    group.SettingsLine = applySheets ? order.Sheet?.DescribeSettings() ?? "" : "ficha lida, não aplicada";
                    if (order.Sheet != null)
                        group.AddNotes(order.Sheet.Notes);

                    // Uses the same badge wording as BuildImportRow, and also raises a group alert
                    // listing the missing names.
                    if (order.Missing.Count > 0)
                    {
                        group.ConferenceWarning = true;
                        group.ConferenceBadge = order.Missing.Count == 1
                            ? "falta 1 arquivo"
                            : $"faltam {order.Missing.Count} arquivos";
                        group.ConferenceDetail = "Não estão na pasta: " + string.Join(", ", order.Missing);
                        group.AddAlert(group.ConferenceBadge + " da ficha");
                    }
                    else if (order.Conferred)
                    {
                        group.ConferenceBadge = "ficha confere";
                        group.ConferenceDetail = $"Os {order.ExpectedCount} arquivos da ficha foram encontrados na pasta.";
                    }
                    // Files not listed on the sheet raise their own alert, whether or not files
                    // are missing.
                    if (order.Unlisted.Count > 0)
                        group.AddAlert($"{order.Unlisted.Count} arquivo(s) fora da ficha");
                }
                else
                {
                    group.Subtitle = order.FolderPath;
                }

                // Maps each scanned part to an OrderPart numbered from 1 in order.Parts order, so
                // files can find their part.
                var parteDoGrupo = new Dictionary<ScannedPart, OrderPart>();
                var posicao = 0;
                foreach (var part in order.Parts)
                {
                    parteDoGrupo[part] = new OrderPart(++posicao, part.Name, part.FolderPath, part.Sheet);
                    if (part.Sheet != null)
                        group.AddNotes(part.Sheet.Notes);
                }
                // For multipart orders, a summary replaces the single sheet's settings line.
                if (order.HasParts && applySheets)
                    group.SettingsLine = $"{order.Parts.Count} partes, cada uma com a sua ficha";

                foreach (var file in order.Files)
                {
                    // A file with no part, or with a part not in the map, gets OrderPart.Nenhuma.
                    var part = file.Part is not null && parteDoGrupo.TryGetValue(file.Part, out var p) ? p : OrderPart.Nenhuma;
                    var sheet = part.Sheet;
                    var item = new DocumentItem(file.Path, NewDocumentSettings())
                    {
                        Group = group,
                        Part = part,
                        Subfolder = file.Subfolder,
                        OrderNumber = order.Sheet?.OrderNumber ?? sheet?.OrderNumber ?? GuessOrderNumber(file.Path),
                        CustomerName = order.Sheet?.CustomerName ?? sheet?.CustomerName,
                    };
                    // An entry in rotas wins even when its value is null; in that case the item
                    // has no route and MatchForOrder is not called.
                    var rota = rotas != null && rotas.TryGetValue(order, out var rt) ? rt : MatchForOrder(order);
                    var rotaDoArquivo = rota;
                    // Part files take their part's precomputed route or, failing that,
                    // MatchForPart, which is given the order route.
                    if (file.Part is not null)
                        rotaDoArquivo = rotasPartes != null && rotasPartes.TryGetValue(file.Part, out var rp)
                            ? rp
                            : MatchForPart(order, file.Part, rota);
                    // With file-name search on, the route is recomputed from the sheet texts,
                    // folder name and file name, and the order and part routes are not used for
                    // this file.
                    var rotaPeloArquivo = _settings.Keywords.SearchFileName
                        ? MatchForFile(item, TextoDasFichas(order.Sheet, sheet), order.FolderName)
                        : rotaDoArquivo;
                    ApplyRoute(item, rotaPeloArquivo, group);
                    var fichaDoArquivo = sheet ?? order.Sheet;
                    // Pages expected by the file's sheet, falling back to the order sheet when the
                    // first lookup gives null.
                    if (fichaDoArquivo is not null)
                        item.ExpectedPages = FolderScanner.ExpectedPages(fichaDoArquivo, item.FileName)
                                             ?? (order.Sheet is null ? null : FolderScanner.ExpectedPages(order.Sheet, item.FileName));

                    if (applySheets)
                        AplicarFichas(item, order.Sheet, sheet, group);
                    // Runs after AplicarFichas, so the profile's driver data and paper apply
                    // again, while color and duplex stay as the sheet left them.
                    if (rotaPeloArquivo?.Setup is not null)
                    {
                        AplicarPerfil(item, rotaPeloArquivo, soFisico: true);
                        item.RaiseSettingsChanged();
                    }

                    _items.Add(item);
                    added.Add(item);
                }
            }
        }
        finally
        {
            _bulkAdd = false;
            UpdateEmptyState();
            UpdateTotals();
            UpdatePreviewColumn();
            UpdateFilePosition();
        }

        // A selection the user already made is kept. _naoAbrirParte is raised only around this
        // assignment and reset in finally, and the row is scrolled into view only when its part
        // shows items.
        if (added.Count > 0 && Grid_Documents.SelectedItems.Count == 0)
        {
            _naoAbrirParte = true;
            try { Grid_Documents.SelectedItem = added[0]; }
            finally { _naoAbrirParte = false; }
            if (added[0].Part.ShowItems)
                Grid_Documents.ScrollIntoView(added[0]);
        }
        // Waits for the analysis before the page check, because CheckExpectedPages needs
        // PageCount.
        await AnalyzeAsync(added);
        CheckExpectedPages(added);
        UpdateGroupTotals();
    }

    private KeywordMatch? MatchForFile(DocumentItem item, string? sheetText, string folderName)
    {
        // With no enabled keywords, it returns null without building the haystack.
        if (_settings.Keywords.EnabledCount == 0)
            return null;
        return _settings.Keywords.Match(_settings.Keywords.BuildHaystack(sheetText, folderName, item.FileName));
    }

    /// <summary>
    /// Aplica a impressora e a configuração de uma regra em um trabalho.
    /// Devolve true quando a impressora do trabalho mudou — quem chama é que
    /// sabe se a análise do arquivo precisa rodar de novo, e só ele repete.
    /// </summary>
    private static bool ApplyRoute(DocumentItem item, KeywordMatch? match, OrderGroup? group)
    {
        // A null match leaves the item untouched and reports no printer change.
        if (match is null) return false;
        item.RoutedBy = match.Keyword;
        // Printer names are compared ignoring case in the current culture. Driver data is cleared
        // only when the printer really changes.
        var printerChanged = !string.Equals(item.Settings.PrinterName, match.Printer, StringComparison.CurrentCultureIgnoreCase);
        if (printerChanged)
        {
            item.Settings.PrinterName = match.Printer;
            item.ClearDriverSettings();   // os dados de impressora do outro driver não servem mais
        }
        // A regra aplica também os dados do driver, cor, duplex e papel quando estão salvos.
        AplicarPerfil(item, match);
        item.RaiseSettingsChanged();
        // The fallback alert goes to the group when there is one, otherwise to the item's own
        // message.
        if (match.UsedFallback)
        {
            var msg = $"Nenhuma impressora de \"{match.Keyword}\" está pronta; " +
                      $"o trabalho vai esperar na fila da {match.Printer}";
            if (group is not null) group.AddAlert(msg);
            else item.Message = msg;
        }
        return printerChanged;
    }

    /// <summary>
    /// Copies a keyword profile into the item. With soFisico, only driver, paper size and paper
    /// source apply, and color and duplex keep their current values.
    /// </summary>
    private static void AplicarPerfil(DocumentItem item, KeywordMatch match, bool soFisico = false)
    {
        var perfil = match.Setup;
        if (perfil is null) return;

        // The stored driver blob is set on the item, then read back through DevModeManager for
        // that printer so the item's settings reflect it.
        if (perfil.HasDriver)
        {
            item.SetDriverSettings(perfil.DriverSettings!, match.Printer, perfil.DriverSummary ?? "");
            try
            {
                var lido = DevModeManager.ReadSettings(match.Printer, perfil.DriverSettings!);
                if (soFisico)
                {
                    // O nome do arquivo não diz preto ou colorido: a ficha que
                    // mandou. Os dados do driver valem para o formato e o papel;
                    // cor e frente e verso continuam o que a ficha pediu.
                    var cor = item.Settings.ColorMode;
                    var duplex = item.Settings.Duplex;
                    DevModeManager.ApplyToProfile(item.Settings, lido);
                    item.Settings.ColorMode = cor;
                    item.Settings.Duplex = duplex;
                }
                else
                {
                    DevModeManager.ApplyToProfile(item.Settings, lido);
                }
            }
            catch
            {
                // Sem driver local o perfil pode não trazer os dados exatos; o trabalho
                // segue com o que o perfil tem salvo.
            }
        }
        // Profile color and duplex apply only outside soFisico. Paper size and source apply in
        // both modes whenever they are not blank.
        if (!soFisico)
        {
            if (perfil.ColorMode is { } cor) item.Settings.ColorMode = cor;
            if (perfil.Duplex is { } dup) item.Settings.Duplex = dup;
        }
        if (!string.IsNullOrWhiteSpace(perfil.PaperSize)) item.Settings.PaperSize = perfil.PaperSize!;
        if (!string.IsNullOrWhiteSpace(perfil.PaperSource)) item.Settings.PaperSource = perfil.PaperSource!;
    }

    /// <summary>Rota por palavra de um trabalho já na lista, pelas fichas
    /// e pelo nome da pasta do pedido.</summary>
    private KeywordMatch? RotaDoItem(DocumentItem item)
    {
        // Trailing separators are trimmed so GetFileName returns the folder's own name, e.g.
        // "C:\Pedidos\123\" gives "123". Without a group folder, the file's parent folder is used.
        var pasta = !string.IsNullOrEmpty(item.Group?.FolderPath)
            ? Path.GetFileName(item.Group!.FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : Path.GetFileName(Path.GetDirectoryName(item.FilePath)!);
        return MatchForFile(item, TextoDasFichas(item.Group?.Sheet, item.Part.Sheet), pasta);
    }

    /// <summary>Refaz a estimativa dos trabalhos já lidos cuja ficha diz
    /// quantas páginas o arquivo tem.</summary>
    private void CheckExpectedPages(List<DocumentItem> items)
    {
        foreach (var it in items)
        {
            // Re-estimates only items whose sheet states a positive page count and whose page
            // count is not zero.
            if (it.ExpectedPages is > 0 && it.PageCount != 0)
                _preparer.Reestimate(it);
        }
    }

    private async void AddFiles(List<string> paths)
    {
        // Paths already in the list are compared ignoring case, so a path that differs only in
        // case is not added again.
        var existing = _items.Select(i => i.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var toAdd = paths.Where(p => !existing.Contains(p)).ToList();
        if (toAdd.Count == 0) return;

        // The loose-files group is created on first use and reused by later drops.
        _loose ??= new OrderGroup("Arquivos soltos", "", null) { Subtitle = "arrastados para a lista, configure pelo painel ao lado" };

        var added = new List<DocumentItem>();
        _bulkAdd = true;
        try
        {
            foreach (var path in toAdd)
            {
                var item = new DocumentItem(path, NewDocumentSettings())
                {
                    Group = _loose,
                    OrderNumber = GuessOrderNumber(path),
                };
                // Loose files have no sheet text, so only the parent folder name and the file name
                // feed the keyword match.
                ApplyRoute(item, MatchForFile(item, null, Path.GetFileName(Path.GetDirectoryName(path)!)), _loose);
                _items.Add(item);
                added.Add(item);
            }
        }
        finally
        {
            _bulkAdd = false;
            UpdateEmptyState();
            UpdateTotals();
            UpdatePreviewColumn();
            UpdateFilePosition();
        }

        // Só escolhe a primeira linha se o usuário não já selecionou algo.
        if (added.Count > 0 && Grid_Documents.SelectedItems.Count == 0)
        {
            Grid_Documents.SelectedItem = added[0];
            Grid_Documents.ScrollIntoView(added[0]);
        }
        await AnalyzeAsync(added);
        UpdateGroupTotals();
    }

    /// <summary>
    /// Tries "pedido", "ped", "pi" or "#" followed by optional spaces, underscores or dashes and 3
    /// to 10 digits, e.g. "Pedido_12345_capa" gives "12345".
    /// </summary>
    private static string? GuessOrderNumber(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var m = System.Text.RegularExpressions.Regex.Match(name, @"(?:pedido|ped|pi|#)[\s_\-]*(\d{3,10})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value;
        // Otherwise it takes 3 to 10 leading digits ending at a word boundary, e.g. "4521 cartao"
        // gives "4521", while "12 cartao" gives null.
        m = System.Text.RegularExpressions.Regex.Match(name, @"^(\d{3,10})\b");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Corta a análise em curso e conta o cancelamento.
    /// </summary>
    private void CancelarAnalise()
    {
        // Does nothing when no run holds a token source.
        if (_analiseCts is null) return;
        _analiseCts.Cancel();
        // Clearing the source makes the next AnalyzeAsync create a fresh one. The counter lets
        // waiters see that a cancel happened.
        _analiseCts = null;
        _cancelamentos++;
    }

    /// <summary>
    /// Marca os trabalhos editados enquanto a análise corre: no fim dela a
    /// regra de roteamento não passa por cima dessas edições.
    /// </summary>
    private void MarcarMexidos(IEnumerable<DocumentItem> itens)
    {
        // Edits are recorded only while an analysis is still running.
        if (_analise.IsCompleted) return;
        foreach (var item in itens)
            _mexidosNaAnalise.Add(item);
    }

    private Task AnalyzeAsync(IList<DocumentItem> items)
    {
        // An empty list returns at once and leaves _analise unchanged.
        if (items.Count == 0) return Task.CompletedTask;
        // Reuses the existing source, so every chained run shares one token until CancelarAnalise
        // clears it.
        _analiseCts ??= new CancellationTokenSource();
        // Passes a copy of the list and the previous task, so this run starts only after the
        // earlier one ends.
        _analise = AnalisarAsync(items.ToList(), _analise, _analiseCts.Token);
        return _analise;
    }

    /// <summary>
    /// Roda depois da anterior terminar.
    /// </summary>
    private async Task AnalisarAsync(List<DocumentItem> items, Task anterior, CancellationToken token)
    {
        // Failures or a cancel of the earlier run are ignored here. If the shared token is already
        // canceled, this run stops at its own cancellation check instead.
        try { await anterior; } catch { }

        _preparer.CostTable = _settings.CostTable;
        Btn_Cancel.IsEnabled = true;
        // The progress bar is used only if nothing else held it when this run started.
        var usaBarra = !_busy;
        if (usaBarra)
        {
            Bar_Progress.Visibility = Visibility.Visible;
            Bar_Progress.IsIndeterminate = false;
            Bar_Progress.Minimum = 0;
            Bar_Progress.Maximum = items.Count;
            Bar_Progress.Value = 0;
        }

        try
        {
            await Task.Run(() =>
            {
                for (var ii = 0; ii < items.Count; ii++)
                {
                    // Cancellation is checked before each item, so the current Prepare call
                    // finishes first unless it observes the token itself.
                    token.ThrowIfCancellationRequested();
                    var item = items[ii];
                    var numero = ii + 1;
                    if (_removidosNaAnalise.ContainsKey(item)) continue;   // foi tirado da fila enquanto a análise corria
                    // The loop runs on a worker thread, so UI updates are posted to the
                    // Dispatcher.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (usaBarra && !_busy) Lbl_Progress.Text = $"Analisando {numero} de {items.Count}: {item.FileName}";
                    });
                    _preparer.Prepare(item, token);
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (usaBarra && !_busy) Bar_Progress.Value = numero;
                        // Totals are refreshed every tenth item and after the last one, e.g. at
                        // 10, 20 and 25 for 25 items.
                        if (numero % 10 == 0 || numero == items.Count) UpdateTotals();
                        // Só o painel do trabalho selecionado é redesenhado.
                        if (Grid_Documents.SelectedItems.Contains(item))
                        {
                            RefreshPanelFacts();
                            RefreshPreview();           // contagem e formato entram assim
                        }
                    });
                }
            }, token);

            // Regras de roteamento para os trabalhos que nenhuma palavra
            // encaminhou e que ninguém editou durante a análise.
            if (_settings.ApplyRoutingOnImport && _settings.Router.EnabledCount > 0)
            {
                // Back on the UI context after the loop. Routing rules go only to items with no
                // keyword route that nobody edited during the run.
                var ficaram = items.Where(i => i.RoutedBy is null && !_mexidosNaAnalise.Contains(i)).ToList();
                _settings.Router.RouteAll(ficaram);
                foreach (var i in ficaram)
                    _preparer.Reestimate(i);   // o perfil pode ser um formato que o arquivo não casa
            }
        }
        catch (OperationCanceledException) { if (!_busy) Lbl_Progress.Text = "Análise cancelada."; }
        catch (Exception ex)
        {
            if (!_busy) Lbl_Progress.Text = "Falha ao analisar.";
            MessageBox.Show("Falha ao analisar os arquivos:\n\n" + ex.Message, "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Se nada mais mexe na barra, limpa.
            if (!_busy)
            {
                Bar_Progress.Visibility = Visibility.Collapsed;
                Bar_Progress.Maximum = 100;
                Bar_Progress.Value = 0;
            }
            // The cancel button stays enabled only while another operation holds the window busy.
            Btn_Cancel.IsEnabled = _busy;
            if (!_busy && Lbl_Progress.Text.StartsWith("Analisando", StringComparison.Ordinal))
                Lbl_Progress.Text = "";
            // Clears this run's items from both tracking sets, whether the run ended normally,
            // failed or was canceled.
            foreach (var item in items)
            {
                _removidosNaAnalise.TryRemove(item, out _);
                _mexidosNaAnalise.Remove(item);
            }
            RefreshPrinterChips();
            UpdateTotals();
        }
    }

    /// <summary>Espera a análise atual terminar, sem engolir a dos outros.</summary>
    private async Task EsperarAnaliseAsync()
    {
        // Loops because a newer run may replace _analise while it is awaited, and it returns only
        // when the latest one is complete.
        if (_analise.IsCompleted) return;
        Lbl_Progress.Text = "Terminando a análise antes de imprimir...";
        while (!_analise.IsCompleted)
        {
            try { await _analise; } catch { /* a análise se cancelou: quem cancelou já disse o porquê */ }
        }
    }

    /// <summary>
    /// Confere se a análise terminou antes de mandar imprimir. Se não terminou,
    /// espera por ela com os botões de impressão desligados e analisa o que
    /// ainda estiver pendente. Devolve false se a análise foi cancelada.
    /// </summary>
    private async Task<bool> PodeImprimirAsync(IReadOnlyList<DocumentItem>? alvo = null)
    {
        // A second call while one is already waiting returns false instead of waiting twice.
        if (_esperandoAnalise) return false;
        if (!LicencaPermiteImprimir()) return false;
        // With no target list, any pending item means a wait; with a target list, only its items
        // still needing analysis count.
        var precisaEsperar = alvo is null
            ? _items.Any(i => i.Status == ItemStatus.Pending)
            : alvo.Any(ItemAindaNaoAnalisado);
        if (_analise.IsCompleted && !precisaEsperar) return true;

        _esperandoAnalise = true;
        Btn_Print.IsEnabled = false;
        Btn_PrintSelected.IsEnabled = false;
        Btn_Print.Content = "Lendo os arquivos...";
        // A snapshot of the counter lets the code tell whether a cancel happened during the wait.
        var cancelamentosAntesDaAnalise = _cancelamentos;
        try
        {
            // Só os que ainda não foram analisados: arquivo já lido espera
            // na fila sem barrar a impressão inteira.
            if (alvo is null)
                await EsperarAnaliseAsync();
            else
                while (!_analise.IsCompleted && alvo.Any(ItemAindaNaoAnalisado)
                       && _cancelamentos == cancelamentosAntesDaAnalise)
                    await Task.WhenAny(_analise, Task.Delay(120));
            if (_cancelamentos != cancelamentosAntesDaAnalise)
            {
                Lbl_Progress.Text = "Impressão não iniciada: a análise foi cancelada.";
                return false;
            }
            // Items still pending, for example ones skipped by a cancelled run, are analyzed
            // again. The task is not awaited directly; the wait below covers it.
            var paraAnalisar = (alvo ?? _items).Where(i => i.Status == ItemStatus.Pending).ToList();
            if (paraAnalisar.Count > 0)
            {
                AnalyzeAsync(paraAnalisar);
                if (alvo is null)
                    await EsperarAnaliseAsync();
                else
                    while (!_analise.IsCompleted && alvo.Any(ItemAindaNaoAnalisado)
                           && _cancelamentos == cancelamentosAntesDaAnalise)
                        await Task.WhenAny(_analise, Task.Delay(120));
                if (_cancelamentos != cancelamentosAntesDaAnalise)
                {
                    Lbl_Progress.Text = "Impressão não iniciada: a análise foi cancelada.";
                    return false;
                }
            }
        }
        finally
        {
            // Print buttons are re-enabled and the waiting flag cleared on every exit path,
            // including the early false returns.
            _esperandoAnalise = false;
            Btn_Print.IsEnabled = true;
            Btn_PrintSelected.IsEnabled = true;
            UpdateTotals();
            if (Lbl_Progress.Text.StartsWith("Terminando", StringComparison.Ordinal)) Lbl_Progress.Text = "";
        }
        return true;
    }
}
