/*
 * Builds the per-segment printer rows for a split document and runs the print queue batch by
 * batch. The split panel reads the anchor item's segments and makes one row per segment with page
 * range, printer, color and side controls; each control writes its change back through
 * AplicarSegmentos. While rows are rebuilt, _montandoDivisao is set so that values assigned in
 * code are not written back as edits. Printing takes batches from _fila until none is left or the
 * run is cancelled, and runs the engine off the UI thread. Only after the loop are results logged,
 * successes marked printed and summaries shown.
 */
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using ObtaTec.Core.Models;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Reporting;

namespace ObtaTec.App;

public partial class MainWindow : Window
{
    private sealed partial class CargaDoPainel
    {
        /// <summary>
        /// Inverse of the window's EmImpressao, so it can be passed directly as a filter predicate.
        /// </summary>
        internal bool NaoEmImpressao(DocumentItem i) => !janela.EmImpressao(i);

        /// <summary>Deixa o combo em branco e marca o campo como misturado quando a seleção tem valores diferentes.</summary>
        internal void MarcarMisturado<T>(string nome, ComboBox cmb, Func<DocumentItem, T> valor)
        {
            // With zero or one distinct value the editable items agree, so the combo keeps its
            // value. For example, Color, Color, Grayscale gives two distinct values: the combo is
            // blanked and the field name is recorded in _misturados.
            if (editaveis.Select(valor).Distinct().Count() <= 1) return;
            cmb.SelectedIndex = -1;
            janela._misturados.Add(nome);
        }
    }

    #region Divisão do documento

    /// <summary>
    /// Acrescenta e remove os campos de impressora de acordo com o número de trechos.
    /// </summary>
    void MontarDivisaoUI()
    {
        // Returns before the flag is touched when the controls do not exist yet.
        if (DivisaoCheck is null) return;

        // Handlers check this flag, so assigning IsChecked, SelectedItem and similar values below
        // is not written back as a user edit. The finally block clears it on every path, including
        // the early returns.
        _montandoDivisao = true;
        try
        {
            var anchor = AncoraDaDivisao();
            if (anchor is null) { DivisaoPainel.Visibility = Visibility.Collapsed; return; }
            var segmentos = SegmentosDaAncora();
            var dividido = anchor.Settings.Dividido;

            // The panel is hidden while the anchor is being printed.
            DivisaoPainel.Visibility = !EmImpressao(anchor) ? Visibility.Visible : Visibility.Collapsed;
            DivisaoCheck.IsChecked = dividido;
            // The box can be used only when there are no segments yet or the document is already
            // split. Segments that exist while the document is not split leave it disabled.
            DivisaoCheck.IsEnabled = anchor.Settings.Segments is null || dividido;

            // Rows are rebuilt from scratch each time, so a document that is not split is left
            // with no rows.
            CamposDivisao.Children.Clear();
            if (!dividido) return;

            for (int i = 0; i < segmentos.Count; i++)
            {
                var seg = segmentos[i];
                // A per-iteration copy, because lambdas would otherwise all share the loop
                // variable. Handlers re-read the list and check indice against Count, since the
                // list may have shrunk after this row was built.
                var indice = i;

                // Column 0 holds pages, 2 the printer, 3 color, 4 side and 5 the remove button.
                // Column 1 receives no element here.
                var grade = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Rótulo e controle, empilhados por campo.
                void Campo(string rotulo, FrameworkElement controle, int linha, int coluna)
                {
                    // Only rows after the first get a top gap; every call here uses row 0.
                    var campo = new StackPanel { Margin = new Thickness(0, linha == 0 ? 0 : 6, 0, 0) };
                    campo.Children.Add(new TextBlock { Text = rotulo, FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 2) });
                    campo.Children.Add(controle);
                    Grid.SetRow(campo, linha);
                    Grid.SetColumn(campo, coluna);
                    grade.Children.Add(campo);
                }

                // Automatic segments (Auto other than Nenhum) have computed pages, so their box is
                // read-only and greyed.
                var paginas = new TextBox
                {
                    Width = double.NaN,
                    Text = seg.PageRange,
                    IsReadOnly = seg.Auto != SegmentAuto.Nenhum,
                    Background = seg.Auto != SegmentAuto.Nenhum ? Brushes.Gainsboro : Brushes.White
                };

                void GravarPaginas()
                {
                    // Automatic segments are never edited, and nothing is written during a
                    // rebuild.
                    if (_montandoDivisao || seg.Auto != SegmentAuto.Nenhum) return;

                    var lista = SegmentosDaAncora();
                    // Comparing the trimmed text to the stored range means a focus loss or an
                    // Enter with no change does not reapply the segments.
                    if (indice >= lista.Count || lista[indice].PageRange == paginas.Text.Trim()) return;
                    lista[indice].PageRange = paginas.Text.Trim();
                    // Pages, color and side edits pass false here, while a printer change and a
                    // removal pass true.
                    AplicarSegmentos(lista, false);
                }

                paginas.LostFocus += (_, _) => GravarPaginas();
                paginas.KeyUp += (_, e) =>
                {
                    if (e.Key == System.Windows.Input.Key.Enter) GravarPaginas();
                };
                // The label shows which automatic role the segment plays, if any.
                Campo(seg.Auto switch
                {
                    SegmentAuto.SemCor => "Páginas (resto)",
                    SegmentAuto.ComCor => "Páginas (rho)",
                    _ => "Páginas"
                }, paginas, 0, 0);

                var impressora = new ComboBox { MinHeight = 26 };
                foreach (var p in SystemPrinters())
                    impressora.Items.Add(p);
                // Preselects the printer that ImpressoraDo resolves for this segment with the
                // anchor.
                impressora.SelectedItem = ImpressoraDo(seg, anchor);
                impressora.SelectionChanged += (_, _) =>
                {
                    if (_montandoDivisao || impressora.SelectedItem is not string nova) return;
                    var lista = SegmentosDaAncora();
                    if (indice >= lista.Count) return;
                    // Choosing the same printer, ignoring case, returns early and keeps the
                    // segment's driver settings.
                    if (string.Equals(ImpressoraDo(lista[indice], anchor), nova, StringComparison.CurrentCultureIgnoreCase)) return;

                    // Troca de máquina descarta tudo do driver do trecho: a bandeja, o duplex e o papel eram de
                    // outro equipamento.
                    var limpas = lista[indice].DriverServePara(ImpressoraDo(lista[indice], anchor));
                    // limpas was evaluated against the previous printer, before this assignment.
                    // It therefore tells whether the discarded driver settings belonged to the old
                    // machine.
                    lista[indice].PrinterName = nova;
                    lista[indice].PaperSource = "";
                    lista[indice].LimparDriver();
                    // The new printer is remembered as the default split printer for grayscale or
                    // for color, following this segment's mode.
                    if (lista[indice].ColorMode == ColorMode.Grayscale) _settings.SplitMonoPrinter = nova;
                    else _settings.SplitColorPrinter = nova;

                    AplicarSegmentos(lista, true);
                    // The notice appears only when there were driver settings to discard.
                    if (limpas) Lbl_Progress.Text = "Os ajustes do driver deste trecho foram descartados: eles eram da máquina anterior.";
                };
                Campo("Impressora", impressora, 0, 2);

                // A segment without its own mode falls back to the anchor's color mode.
                var corDoTrecho = seg.EffectiveColorMode(anchor.Settings.ColorMode);
                // First throws unless the effective mode is Grayscale or Color.
                var corCombo = new ComboBox
                {
                    ItemsSource = ComboItem<ColorMode>.List(new[] { ColorMode.Grayscale, ColorMode.Color }),
                    SelectedItem = ComboItem<ColorMode>.List(new[] { ColorMode.Grayscale, ColorMode.Color }).First(o => o.Value == corDoTrecho)
                };
                corCombo.SelectionChanged += (_, _) =>
                {
                    if (_montandoDivisao || corCombo.SelectedItem is not ComboItem<ColorMode> escolha) return;
                    var lista = SegmentosDaAncora();
                    if (indice >= lista.Count) return;
                    lista[indice].ColorMode = escolha.Value;
                    AplicarSegmentos(lista, false);
                };
                Campo("Cor", corCombo, 0, 3);

                // First throws unless seg.Duplex is one of the four listed values.
                var ladoCombo = new ComboBox
                {
                    ItemsSource = ComboItem<Duplex>.List(new[] { Duplex.Default, Duplex.Simplex, Duplex.Vertical, Duplex.Horizontal }),
                    SelectedItem = ComboItem<Duplex>.List(new[] { Duplex.Default, Duplex.Simplex, Duplex.Vertical, Duplex.Horizontal }).First(o => o.Value == seg.Duplex)
                };
                ladoCombo.SelectionChanged += (_, _) =>
                {
                    if (_montandoDivisao || ladoCombo.SelectedItem is not ComboItem<Duplex> escolha) return;
                    var lista = SegmentosDaAncora();
                    if (indice >= lista.Count) return;
                    lista[indice].Duplex = escolha.Value;
                    AplicarSegmentos(lista, false);
                };
                Campo("Lado", ladoCombo, 0, 4);

                var remover = new System.Windows.Controls.Button
                {
                    Content = "Remover",
                    Width = 80,
                    MinHeight = 26,
                    Margin = new Thickness(6, indice == 0 ? 0 : 6, 0, 0),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    IsEnabled = segmentos.Count > 0
                };
                Grid.SetRow(remover, 0);
                Grid.SetColumn(remover, 5);
                remover.Click += (_, _) =>
                {
                    var lista = SegmentosDaAncora();
                    if (indice < lista.Count) lista.RemoveAt(indice);
                    // Removing the last segment does not pass an empty list to AplicarSegmentos.
                    // Segments becomes null on the selected items and the panel is rebuilt
                    // directly.
                    if (lista.Count == 0)
                    {
                        // Voltar ao início não é limpar as impressões: o que estava escolhido no documento
                        // fica escolhido no documento.
                        ApplyToSelected(i => i.Settings.Segments = null, false);
                        MontarDivisaoUI();
                    }
                    else
                        AplicarSegmentos(lista, true);
                };
                grade.Children.Add(remover);

                CamposDivisao.Children.Add(grade);
            }
        }
        finally
        {
            _montandoDivisao = false;
        }
    }

    #endregion

    #region Impressão

    async Task ImprimirFilaAsync()
    {
        // A second call while a run is active returns at once.
        if (_busy) return; // Uma rodada por vez.
        // Kept in _cts so cancellation can reach the running loop; it is cleared in the finally
        // block.
        var cts = _cts = new CancellationTokenSource();
        SetBusy(true, "Imprimindo...");

        Bar_Progress.Visibility = Visibility.Visible;
        Bar_Progress.Maximum = 100;
        Bar_Progress.Value = 0;

        var resultados = new List<DocumentResult>();
        var avisosDeReceita = new List<string>();
        bool cancelou = false;
        try
        {
            // A rodada se repete enquanto houver lote na fila: o que entrar durante uma impressão vai
            // na próxima volta.
            while (!cts.IsCancellationRequested)
            {
                var lote = _fila.Proximo();
                if (lote is null) break;

                Bar_Progress.Value = 0;
                // Computed once per batch, so the waiting count reflects the moment the batch
                // started.
                var sufixo = _fila.LotesEsperando switch
                {
                    0 => "",
                    1 => "   ·   mais 1 lote na fila",
                    var n => $"   ·   mais {n} lotes na fila"
                };
                var progress = new Progress<PrintProgress>(p =>
                {
                    Lbl_Progress.Text = $"[{p.DocumentIndex}/{p.DocumentCount}] {p.FileName} - {p.Message}{sufixo}";
                    // Each document gets an equal share of 100. With 4 documents, index 3 and 5 of
                    // 10 sheets done, this gives 2*25 + 0.5*25 = 62.5. Max(1) avoids dividing by
                    // zero.
                    double slot = 100.0 / Math.Max(1, p.DocumentCount);
                    double within = p.SheetTotal > 0 ? (double)p.SheetDone / p.SheetTotal : 0;
                    Bar_Progress.Value = Math.Min(100, (p.DocumentIndex - 1) * slot + within * slot);
                });
                // Recibo is null when order receipts are turned off.
                var engine = new PrintEngine(_renderer, BuildCoverBuilder()) { Recibo = _settings.PrintOrderReceipt ? _settings.OrderReceiptMode : null };

                try
                {
                    // The engine runs on a pool thread. The Progress instance was created on the
                    // UI thread, so its callback runs there and can touch the labels.
                    resultados.AddRange(await Task.Run(() => engine.Run(lote, progress, cts.Token), cts.Token));
                }
                catch (OperationCanceledException)
                {
                    cancelou = true;
                }
                catch (Exception ex)
                {
                    // Other errors are reported, and the loop moves on to the next batch.
                    MessageBox.Show("Falha ao imprimir:\n\n" + ex.Message, "ObtaTec",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Each batch taken is concluded, whether it failed or not, and its receipt
                    // warnings are still collected.
                    _fila.Concluir(lote);

                    if (engine.AvisosDoRecibo.Count > 0)
                        avisosDeReceita.AddRange(engine.AvisosDoRecibo);
                }
                // A cancel that arrives after the engine has returned normally still stops the
                // loop.
                if (cts.IsCancellationRequested) cancelou = true;
                if (cancelou) break;
            }
        }
        finally
        {
            _cts = null;
            // Items still waiting are drained. Those in Ready status are re-estimated before the
            // queue is cleared.
            var naFila = _fila!.Esvaziar();
            foreach (var pendente in naFila.Where(x => x.Status == ItemStatus.Ready))
                _preparer!.Reestimate(pendente);
            _fila!.Limpar();
            DesfazerAvulsos();

            Bar_Progress.Visibility = Visibility.Collapsed;
            SetBusy(false, "");

            // The waiting-count note appears only when items were dropped from the queue.
            if (cancelou)
                Lbl_Progress.Text = naFila.Count > 0
                    ? $"Impressão cancelada. {naFila.Count} arquivo(s) que esperavam na fila saíram dela."
                    : "Impressão cancelada.";
        }

        // This runs after cleanup, so batches finished before a cancel are still logged; only
        // successful ones are marked printed.
        foreach (var r in resultados)
        {
            ProductionLog.Append(r, r.Item.Settings.PrinterName, r.Item.CostEstimated);
            if (r.Success) r.Item.MarkPrinted();
        }

        if (resultados.Count > 0)
        {
            int ok = resultados.Count(r => r.Success);
            var falhas = resultados.Where(r => !r.Success).ToList();
            int folhas = resultados.Sum(r => r.SheetsPrinted);
            // On cancel the counts are appended to the cancel message instead of replacing it.
            Lbl_Progress.Text = cancelou
                ? Lbl_Progress.Text + $"   Antes disso: {ok} impresso(s), {folhas} folha(s)."
                : $"Concluído: {ok} impresso(s), {falhas.Count} com falha, {folhas} folha(s).";

            if (falhas.Count > 0)
            {
                MessageBox.Show(
                    $"{falhas.Count} arquivo(s) falharam:\n\n" +
                    string.Join("\n", falhas.Take(10).Select(r => "- " + r.Item.FileName + ": " + r.Error)),
                    "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Uma folha de pedido que não saiu não pode passar despercebida: o aviso vem
        // depois do resumo, para nao ser engolido por ele.
        if (avisosDeReceita.Count > 0)
        {
            // The header counts every warning, duplicates included, while the body lists at most
            // six distinct ones.
            MessageBox.Show(
                (avisosDeReceita.Count == 1
                    ? "A impressão terminou, mas uma folha de pedido não saiu:\n\n"
                    : $"A impressão terminou, mas {avisosDeReceita.Count} folhas de pedido não saíram:\n\n") +
                string.Join("\n", avisosDeReceita.Distinct().Take(6)),
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Totals are refreshed after MarkPrinted has changed item states.
        UpdateTotals();
    }

    #endregion
}
