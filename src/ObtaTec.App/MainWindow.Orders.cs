/*
 * Order and part actions of the main window: showing alerts and sheets, applying an order's sheet
 * and a part's sheet to a file, printing a whole order or one part, removing an order from the
 * list, and recomputing each visible order's totals, configuration line and part chips. Both print
 * paths first wait on PodeImprimirAsync, keep only the ready files, build a confirmation and then
 * start the print. Deleting an order ends by calling UpdateGroupTotals and UpdateTotals so the
 * summaries match the shortened _items list. The rest handles the version window, update checks
 * guarded by _checandoVersao and _busy, and saving the settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;
using ObtaTec.Core.Instructions;
using ObtaTec.Core.Users;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Updating;
using ObtaTec.Core.Costing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Persistence;

namespace ObtaTec.App;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------------
    //  Fichas
    // ---------------------------------------------------------------------

    /// <summary>
    /// Mostra os alertas do pedido, o acabamento a fazer na mão e o detalhe da conferência.
    /// </summary>
    private void Alerts_Click(object sender, RoutedEventArgs e)
    {
        // GroupOf yields null when the clicked element is not bound to an order, and then nothing
        // is shown.
        var group = GroupOf(sender);
        if (group is null) return;

        // Alerts come first as bullets; the hand-finishing heading gets a blank line before it
        // only when alerts were already written, so an order with notes alone does not open with
        // an empty line.
        var texto = new System.Text.StringBuilder();
        foreach (var alerta in group.Alerts)
            texto.AppendLine("•  " + alerta);
        if (group.Notes.Count > 0)
        {
            if (texto.Length > 0) texto.AppendLine();
            texto.AppendLine("Acabamento a fazer na mão:");
            foreach (var nota in group.Notes)
                texto.AppendLine("•  " + nota);
        }
        // The conference detail always goes after a blank line, as its own paragraph.
        if (!string.IsNullOrWhiteSpace(group.ConferenceDetail))
        {
            texto.AppendLine();
            texto.AppendLine(group.ConferenceDetail);
        }
        // TrimEnd drops the newline that the last AppendLine leaves behind.
        MessageBox.Show(texto.ToString().TrimEnd(), group.Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ViewSheet_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupOf(sender);
        // Only orders that carry a sheet open the viewer; the order's hand-finishing notes go with
        // it.
        if (group?.Sheet is not { } ficha) return;
        var janela = new SheetViewWindow(ficha, ficha.DescribeSettings(), group.Notes) { Owner = this };
        janela.ShowDialog();
    }

    /// <summary>
    /// Aplica ao arquivo a ficha do pedido e, por cima, a da parte. Devolve false
    /// quando não há ficha nenhuma.
    /// </summary>
    private bool AplicarFichas(DocumentItem item, OrderSheet? doPedido, OrderSheet? daParte,
        OrderGroup? alertas)
    {
        // With neither sheet present the item is left untouched and false tells the caller nothing
        // was applied.
        if (doPedido is null && daParte is null) return false;
        var fichas = new List<OrderSheet>();
        if (doPedido is not null) fichas.Add(doPedido);
        // The part sheet is skipped when it is the same as the order sheet, so one sheet is never
        // applied twice.
        if (daParte is not null && daParte != doPedido) fichas.Add(daParte);

        var mudancas = new List<string>();
        foreach (var f in fichas)
        {
            // Sheets are applied in list order, order sheet first, so anything the part sheet sets
            // overrides the order's value on the item.
            var resultado = InstructionApplier.Apply(item, f, _settings.Trays);
            // O que a última ficha mandou em cada campo é o que vale.
            foreach (var mudanca in resultado.Changed)
            {
                // Changes are keyed by the text before the first colon; if the order sheet gives
                // "papel: A4" and the part sheet later gives "papel: A3", only "papel: A3" is
                // kept.
                var campo = mudanca.Split(':')[0];
                mudancas.RemoveAll(x => x.Split(':')[0] == campo);
                mudancas.Add(mudanca);
            }
            // O que ficou pendente vira alerta do pedido.
            if (alertas is not null)
                foreach (var pendente in resultado.Pending) alertas.AddAlert(pendente);
        }

        // The item's change list is replaced, not extended, and the settings-changed notice is
        // raised once after all sheets are applied.
        item.SheetChanges.Clear();
        item.SheetChanges.AddRange(mudancas);
        item.RaiseSettingsChanged();
        return true;
    }

    private static OrderPart? PartOf(object sender)
        => (sender as FrameworkElement)?.DataContext is CollectionViewGroup { Name: OrderPart p } ? p : null;

    private void PartSheet_Click(object sender, RoutedEventArgs e)
    {
        if (PartOf(sender) is not { } parte || parte.Sheet is null) return;
        var ficha = parte.Sheet;
        // The notes come from the order of the first file in this part; with no such file or no
        // order, an empty list is passed.
        var notes = _items.FirstOrDefault(i => i.Part == parte)?.Group?.Notes
                    ?? Array.Empty<string>();
        var janela = new SheetViewWindow(ficha, ficha.DescribeSettings(), notes) { Owner = this };
        janela.ShowDialog();
    }

    private async void PrintPart_Click(object sender, RoutedEventArgs e)
    {
        if (PartOf(sender) is not { } parte) return;
        // Page sizes come from reading the files, so printing waits for that reading and stops if
        // it reports the files cannot be printed yet.
        if (!await PodeImprimirAsync()) return;   // os tamanhos vêm da leitura dos arquivos

        var todosArquivos = VisibleItems().Where(i => i.Part == parte).ToList();
        var arquivos = todosArquivos.Where(i => i.CanPrint).ToList();
        if (arquivos.Count == 0)
        {
            MessageBox.Show("Nenhum arquivo desta parte está pronto. Confira a coluna Situação.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var pedido = todosArquivos[0].Group;
        var titulo = pedido is null
            ? $"Imprimir a parte {parte.Number} ({parte.Title})?"
            : $"Imprimir a parte {parte.Number} ({parte.Title}) do pedido {pedido.Title}?";
        // The second argument is how many files of the part were left out because they are not
        // ready.
        ConfirmarEImprimir(arquivos, todosArquivos.Count - arquivos.Count, false, titulo);
    }

    /// <summary>
    /// Remove da lista os arquivos deste pedido. Nada é apagado da pasta.
    /// </summary>
    private void DeleteOrder_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupOf(sender);
        if (group is null) return;

        var mine = _items.Where(i => i.Group == group).ToList();
        if (mine.Count == 0) return;

        // Files being printed cannot leave the list, so deletion stops before even asking.
        if (mine.Any(EmImpressao))
        {
            MessageBox.Show(
                "Este pedido está sendo impresso agora.\n\n" +
                "Espere a impressão terminar para excluir o pedido.",
                "Excluir pedido", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var nome = string.IsNullOrWhiteSpace(group.Title) ? "este pedido" : $"o pedido \"{group.Title}\"";
        var consequencia = mine.Count == 1 ? "O arquivo sai" : $"Os {mine.Count} arquivos saem";
        var resposta = MessageBox.Show(
            $"Excluir {nome} da lista?\n\n{consequencia} do ObtaTec. Nada é apagado da pasta.",
            "Excluir pedido", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        // The dialog defaults to No, so only an explicit Yes continues.
        if (resposta != MessageBoxResult.Yes) return;

        // Revisão na janela que decide: o arquivo pode ter entrado na impressão enquanto
        // a resposta estava na tela.
        if (mine.Any(EmImpressao))
        {
            MessageBox.Show(
                "A impressão deste pedido começou enquanto você confirmava.\n\n" +
                "Espere terminar para excluir o pedido.",
                "Excluir pedido", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (var item in mine)
        {
            // Files still pending or under analysis are recorded in _removidosNaAnalise with value
            // 0 before they leave the list.
            if (item.Status is ItemStatus.Pending or ItemStatus.Analyzing)
                _removidosNaAnalise[item] = 0;
            _preview.Invalidate(item.FilePath);          // o esboço sai junto
            _items.Remove(item);
        }
        // If the deleted order was the _loose group, the field is cleared along with it.
        if (group == _loose) _loose = null;

        // While a print is running the progress label is left alone, so this message does not
        // replace the progress text.
        if (!_busy) Lbl_Progress.Text = "Pedido " + group.Title + " excluído da lista.";
        ShowPreview(null);
        RefreshPrinterChips();
        UpdateGroupTotals();
        UpdateTotals();
    }

    private async void PrintOrder_Click(object sender, RoutedEventArgs e)
    {
        var group = GroupOf(sender);
        if (group is null) return;

        // Os tamanhos vêm de ler os arquivos.
        group.Reading = true;
        try
        {
            if (!await PodeImprimirAsync(ItemsOf(group))) return;
        }
        finally { group.Reading = false; }

        var todos = ItemsOf(group);

        // Pedido parcialmente impresso (mais de uma parte e ao menos uma já impressa):
        // só entram as partes que ainda não saíram.
        var parcial = group.HasParts && group.PartsPrinted > 0 && group.PartsPrinted < group.PartCount;
        if (parcial) todos = todos.Where(i => !i.Part.IsReal || !i.Part.Printed).ToList();

        // ProntosParaFila narrows the list to the files that may enter the queue; when none are
        // left, the message shows whether the order is already printing or simply not ready.
        var arquivos = ProntosParaFila(todos);

        if (arquivos.Count == 0)
        {
            MessageBox.Show(
                todos.Any(EmImpressao)
                    ? "Este pedido já está na fila. Ele sai assim que chegar a vez dele."
                    : "Nenhum arquivo deste pedido está pronto. Confira a coluna Situação.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Sheets, sides and cost are estimated only for the files that will actually be printed.
        var orcamento = CostEstimator.EstimateBatch(arquivos, _settings.CostTable);

        var req = new ConfirmPrintRequest
        {
            Headline = parcial
                ? $"Imprimir as partes que faltam do pedido {group.Title}?"
                : $"Imprimir o pedido {group.Title}?",
            Acknowledgement = "Confirmo que conferi a configuração dos arquivos deste pedido.",
        };
        req.Rows.Add(("Arquivos", arquivos.Count.ToString()));
        req.Rows.Add(("Folhas", $"{orcamento.PhysicalSheets}   (lados: {orcamento.Sides})"));
        // The estimated cost row appears only for users whose rights allow seeing cost.
        if (_usuarios.Rights.SeeCost) req.Rows.Add(("Custo estimado", orcamento.Total.ToString("C2", Br)));
        // Printers are listed with the most sheets first; a blank printer name is shown as "(sem
        // impressora)" and each printer may add its own warning.
        foreach (var g in FolhasPorImpressora(arquivos).OrderByDescending(x => x.Value.folhas))
        {
            var nome = string.IsNullOrWhiteSpace(g.Key) ? "(sem impressora)" : g.Key;
            req.Details.Add($"{nome}: {g.Value.arquivos} arquivo(s), {g.Value.folhas} folhas");
            AddPrinterWarning(req, g.Key);
        }
        if (group.ConferenceWarning)
            req.Warnings.Add(group.ConferenceBadge + " da ficha. " + group.ConferenceDetail);
        if (group.HasAlerts)
            req.Warnings.Add(group.AlertLine);
        if (group.HasNotes)
            req.Warnings.Add("Acabamento a fazer na mão: " + group.NotesLine);
        if (parcial) req.Details.Add($"{group.PartsPrinted} de {group.PartCount} partes já foram impressas e ficam de fora.");
        AdicionarDivisao(req, arquivos);
        // Files left out are counted after the partial filter, so parts already printed are not
        // counted as not ready.
        int fora = todos.Count - arquivos.Count;
        if (fora > 0)
            req.Warnings.Add($"{fora} arquivo(s) deste pedido ficarão de fora por não estarem prontos.");

        // The permission check runs after the request is built but before the dialog, and on
        // refusal nothing further is shown here.
        if (!PermissaoPermiteImprimir(arquivos)) return;   // a nota já falou o que precisa

        if (!ConfirmPrintDialog.Confirm(this, req)) return;
        RunPrintAsync(arquivos);
    }

    /// <summary>
    /// Recalcula os totais e a linha de configuração de cada pedido visível, e os
    /// dados de cada uma das suas partes.
    /// </summary>
    private void UpdateGroupTotals()
    {
        // Only visible files that belong to an order take part; files without an order are
        // skipped.
        var grupos = VisibleItems().Where(i => i.Group is not null).GroupBy(i => i.Group!).ToList();
        var mostrar = VisibleConfigKeys();
        foreach (var grupo in grupos)
        {
            var pedido = grupo.Key;
            var mine = grupo.ToList();
            // Cost and sheets count only files that can print, while FileCount and Pages count
            // every visible file of the order.
            var orcamento = CostEstimator.EstimateBatch(mine.Where(i => i.CanPrint).ToList(), _settings.CostTable);
            pedido.FileCount = mine.Count;
            pedido.Pages = mine.Sum(i => i.PageCount);
            pedido.Sheets = orcamento.PhysicalSheets;
            pedido.Cost = orcamento.Total;

            if (mine.Count == 0)
            {
                pedido.ConfigLine = "";
            }
            else
            {
            // The facets of each file are compared with what all of the order's files share, so
            // each file's label shows only where it differs from the rest.
            var facetas = mine.Select(SettingsFacets.Of).ToList();
            var comum = SettingsFacets.Common(facetas);

            // Pedido com partes: cada arquivo passa a contrastar com a SUA parte, não
            // com o pedido.
            var partes = mine.Select(i => i.Part).Where(p => p.IsReal).Distinct().ToList();
            // With no real parts each file is compared with the whole order, and the order line is
            // built from the common facets with the first file as reference.
            if (partes.Count < 1)
            {
                pedido.SetParts(0, 0);
                pedido.ConfigLine = SettingsFacets.Line(comum, facetas[0]);
                for (int k = 0; k < mine.Count; k++)
                {
                    mine[k].DiffLabel = SettingsFacets.Diff(mine[k], facetas[k], comum, mostrar);
                    mine[k].SetDiffKeys(SettingsFacets.DiffKeys(facetas[k], comum));
                }
            }
            else
            {
                // With several parts the order line only gives the number of parts, since each
                // part keeps its own configuration.
                pedido.ConfigLine = partes.Count > 1
                    ? $"{partes.Count} partes, cada uma com a sua configuração"
                    : SettingsFacets.Line(comum, facetas[0]);

                foreach (var parte in partes)
                {
                    // idx holds the positions in mine of this part's files, so facetas[k] and
                    // mine[k] stay paired.
                    var idx = Enumerable.Range(0, mine.Count).Where(k => mine[k].Part == parte).ToList();
                    var comumDaParte = SettingsFacets.Common(idx.Select(k => facetas[k]));
                    foreach (var k in idx)
                    {
                        mine[k].DiffLabel = SettingsFacets.Diff(mine[k], facetas[k], comumDaParte, mostrar);
                        mine[k].SetDiffKeys(SettingsFacets.DiffKeys(facetas[k], comumDaParte));
                    }
                    int paginas = idx.Sum(k => mine[k].PageCount);
                    // For 2 files with 10 pages the meta reads "2 arquivos  ·  10 páginas"; the
                    // page count is left out when it is zero.
                    parte.Meta = (idx.Count == 1 ? "1 arquivo" : $"{idx.Count} arquivos")
                                + (paginas > 0 ? $"  ·  {paginas} páginas" : "");
                    // O que diferencia uma parte da outra, em etiqueta, sem precisar abrir.
                    parte.Chips = ChipsDaParte(comumDaParte);
                    // A part counts as printed only when every one of its files has a print count
                    // above zero.
                    parte.Printed = idx.All(k => mine[k].PrintCount > 0);
                }
                // Parte única já abre aberta.
                if (partes.Count == 1) partes[0].IsExpanded = true;
                // The order receives the number of parts and how many of them are printed, which
                // the partial print check in PrintOrder_Click relies on.
                pedido.SetParts(partes.Count, partes.Count(p => p.Printed));
            }
            } // mine.Count != 0
        }
    }

    /// <summary>
    /// Monta as etiquetas de uma parte a partir do que é comum aos seus arquivos:
    /// cor, frente e verso, cópias, papel, bandeja e páginas.
    /// </summary>
    private static List<PartChip> ChipsDaParte(Dictionary<string, Facet> comum)
    {
        var chips = new List<PartChip>();

        // Any colour text other than the two known values gets the "Cor original" chip.
        if (comum.TryGetValue("cor", out var cor))
            chips.Add(cor.Text switch
            {
                "colorido" => new PartChip("Colorido", "#FFE8D6", "#9A3412"),
                "preto e branco" => new PartChip("Preto e branco", "#E5E7EB", "#111827"),
                _ => new PartChip("Cor original", "#EEF1F5", "#374151"),
            });

        if (comum.TryGetValue("verso", out var verso) && !string.IsNullOrWhiteSpace(verso.Text))
        {
            // Text starting with "Frente e verso" or "F/V", in any case, gets a different colour
            // pair from one-sided text; the chip keeps the facet's own wording.
            var fv = verso.Text.StartsWith("Frente e verso", StringComparison.OrdinalIgnoreCase)
                  || verso.Text.StartsWith("F/V", StringComparison.OrdinalIgnoreCase);
            chips.Add(fv ? new PartChip(verso.Text, "#DBEAFE", "#1E40AF")
                         : new PartChip(verso.Text, "#EEF1F5", "#374151"));
        }

        // Quiet or blank facets give no chip; the others get their first letter upper-cased, so
        // "papel a4" becomes "Papel a4".
        foreach (var chave in new[] { "copias", "papel", "bandeja", "paginas" })
            if (comum.TryGetValue(chave, out var f) && !f.Quiet && !string.IsNullOrWhiteSpace(f.Text))
                chips.Add(new PartChip(char.ToUpper(f.Text[0]) + f.Text[1..], "#EEF1F5", "#374151"));

        return chips;
    }

    // ---------- versão / atualização ----------

    private static Version AppVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>
    /// A blank UpdateFeedUrl in the settings falls back to the built-in feed address.
    /// </summary>
    private string UpdateFeed =>
        string.IsNullOrWhiteSpace(_settings.UpdateFeedUrl) ? "https://updates.example/versao.json" : _settings.UpdateFeedUrl;

    private void Version_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AbrirJanelaDeVersao();
    }

    private void AbrirJanelaDeVersao()
    {
        var janela = new VersionWindow(AppVersion, UpdateFeed) { Owner = this };
        // The update window opens only when the version window returned true, the user asked to
        // update and release information is present.
        var respondeu = janela.ShowDialog() == true;
        if (!(respondeu && janela.QuerAtualizar && janela.Novidade is not null)) return;
        // No update starts while a print is running.
        if (_busy)
        {
            MessageBox.Show("Há uma impressão em andamento. Termine antes de atualizar.",
                "Atualização", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var janelaDeAtualizacao = new UpdateWindow(janela.Novidade, AppVersion) { Owner = this };
        janelaDeAtualizacao.ShowDialog();
        // When the update window reports that the update is running, the application shuts down.
        if (janelaDeAtualizacao.Atualizando) Application.Current.Shutdown();
    }

    /// <summary>
    /// Procura se há atualização.
    /// - <paramref name="avisarSempre"/> = clique manual: sempre responde (atualizado, atualização encontrada, ou
    ///   por que não consegue procurar).
    /// - no fundo, na abertura: <c>false</c>, e fica em silêncio. Abrir o programa não pode virar aviso nenhum.
    /// </summary>
    private async Task CheckUpdatesAsync(bool avisarSempre)
    {
        // Um acesso de cada vez.
        if (_checandoVersao) return;
        try
        {
            // The flag is checked and set before the first await, so a second call that arrives
            // while the first is waiting returns at once; the finally clears the flag even after
            // an error.
            _checandoVersao = true;
            await CheckUpdatesCoreAsync(avisarSempre);
        }
        catch (Exception ex) { App.LogQuiet(ex); }   // tarefa "solta" não pode derrubar o programa
        finally { _checandoVersao = false; }
    }

    private async Task CheckUpdatesCoreAsync(bool avisarSempre)
    {
        // Either reason to stop is reported only on a manual check; a check at start-up stays
        // silent.
        if (string.IsNullOrWhiteSpace(UpdateFeed))
        {
            if (avisarSempre)
                MessageBox.Show(
                    "Este programa não está configurado para procurar atualizações.\n\n" +
                    "Para ligar, coloque o endereço do versao.json em \"UpdateFeedUrl\", no arquivo settings.json.",
                    "Atualização", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_busy)
        {
            if (avisarSempre)
                MessageBox.Show("Há uma impressão em andamento. Termine antes de atualizar.",
                    "Atualização", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        FeedResult consulta;
        // A failure of the query becomes a NaoConsegui result carrying the exception message, so
        // the manual path can show it as detail.
        try { consulta = await UpdateChecker.ConsultarAsync(UpdateFeed, AppVersion); }
        catch (Exception ex) { consulta = new FeedResult(FeedStatus.NaoConsegui, null, null, ex.Message); }

        // Any outcome other than a newer version with its information is silent unless the check
        // was manual.
        if (consulta.Status != FeedStatus.TemNova || consulta.Info is null)
        {
            if (avisarSempre) AvisarDesfecho(consulta);
            return;
        }

        var janela = new UpdateWindow(consulta.Info, AppVersion) { Owner = this };
        janela.ShowDialog();
        if (janela.Atualizando) Application.Current.Shutdown();
    }

    /// <summary>
    /// Conta por que não há o que instalar.
    /// </summary>
    private void AvisarDesfecho(FeedResult consulta)
    {
        string texto;
        var icone = MessageBoxImage.Information;
        switch (consulta.Status)
        {
            case FeedStatus.Atualizado:
                // Versions are shown with three fields, such as 2.4.1, leaving out the revision.
                texto = "Você já está na versão mais nova (" + AppVersion.ToString(3) + ").";
                if (consulta.Publicada is not null)
                    texto += "\n\nO servidor está publicando a versão " + consulta.Publicada.ToString(3) + ".";
                break;

            case FeedStatus.NaoConsegui:
                icone = MessageBoxImage.Warning;
                // The feed address is always shown, and the detail is added in parentheses only
                // when it is not blank.
                texto = "Não consegui consultar o endereço de atualização:\n\n" + UpdateFeed
                      + (string.IsNullOrWhiteSpace(consulta.Detalhe) ? "" : "\n\n(" + consulta.Detalhe + ")")
                      + "\n\nPode ser internet fora, servidor fora do ar ou o arquivo ainda não publicado. "
                      + "O programa continua funcionando normalmente.";
                break;

            case FeedStatus.ArquivoInvalido:
                icone = MessageBoxImage.Warning;
                texto = "Encontrei o arquivo de atualização, mas não consegui entender o que ele diz:\n\n"
                      + UpdateFeed + (string.IsNullOrWhiteSpace(consulta.Detalhe) ? "" : "\n\n(" + consulta.Detalhe + ")");
                break;

            default:   // SemFonte
                texto = "Este programa não está configurado para procurar atualizações.\n\n" +
                        "Para ligar, coloque o endereço do versao.json em \"UpdateFeedUrl\", no arquivo settings.json.";
                break;
        }
        MessageBox.Show(texto, "Atualização", MessageBoxButton.OK, icone);
    }

    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(u => u.Update, "Instalar atualização")) return;
        // The task is not awaited; CheckUpdatesAsync catches and logs its own exceptions.
        CheckUpdatesAsync(avisarSempre: true);   // clique manual: sempre responde
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(u => u.Settings, "Opções > Configurações")) return;
        var win = new SettingsWindow(_settings) { Owner = this };
        if (win.ShowDialog() != true) return;
        // Settings are written to disk only when the settings window returns true.
        SettingsStore.Save(_settings);
        // The status line describes the current order receipt setting: off, once per file or once
        // per order.
        Lbl_Progress.Text = _settings.PrintOrderReceipt
            ? (_settings.OrderReceiptMode == OrderReceiptMode.PorArquivo
                ? "A folha do pedido vai sair a cada arquivo que terminar."
                : "A folha do pedido vai sair a cada pedido que terminar.")
            : "A folha do pedido está desligada.";
    }
}
