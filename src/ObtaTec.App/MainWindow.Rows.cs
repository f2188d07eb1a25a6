/*
 * Handles the document grid's rows: inline cell editors, a shared row context menu, previous/next
 * file navigation, and removing or clearing items. Every cell edit (printer, paper, tray, duplex,
 * colour, copies) goes through ApplyFromCell. It spreads the change to the current edit targets,
 * skips items that are printing, re-estimates each changed item, refreshes totals and the preview,
 * and then queues a selection restore on the dispatcher. The flags _cellLoading, _cellCancelling
 * and _restoringSelection are shared state that mark when an event comes from code rather than
 * from a user edit. The context menu is built lazily, cached in _rowMenu, and finds its target
 * from the row it was opened on.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ObtaTec.Core;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Printing;

namespace ObtaTec.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs when a cell combo box's selection changes. While _cellLoading or _cellCancelling is
    /// set, the change is not treated as an edit.
    /// </summary>
    private void AplicarCelula(object sender)
    {
        if (_cellLoading || _cellCancelling)
        {
            return;
        }

        if (sender is not ComboBox combo
            || combo.DataContext is not DocumentItem item)
        {
            return;
        }

        if (combo.SelectedItem is not string escolha)
        {
            return;
        }

        // If the chosen value is already the current one, the editor just closes. Nothing is
        // re-estimated and no progress message is written.
        var campo = CellTag(combo);
        if (escolha == CurrentCellValue(item, campo))
        {
            FecharEdicao();
            return;
        }

        // Binds the edited row as the origin, so each case below only supplies the setter and the
        // optional printer flags.
        void AplicarNosAlvos(Action<DocumentItem> mudar, bool mudaImpressora = false,
            DocumentItem? mesmaImpressoraQue = null)
            => ApplyFromCell(item, mudar, mudaImpressora, mesmaImpressoraQue);

        switch (campo)
        {
            case "impressora":
                // A single printer cell cannot show copies split across printers. The user is sent
                // to the split panel and the settings are left unchanged.
                if (CopyPlanner.IsSplit(item.Settings))
                {
                    Lbl_Progress.Text = "As cópias deste arquivo estão divididas entre impressoras: escolha no painel da direita.";
                    MostrarAbaDividir();
                    FecharEdicao();
                    return;
                }

                // The "escolher..." entry is stored as an empty printer name.
                var nome = escolha == "escolher..." ? "" : escolha;
                // When the file's page ranges are split, only this row's ranges get the new
                // printer. Other edit targets are not touched on this path.
                if (SegmentPlanner.IsSplit(item.Settings))
                {
                    TrocarImpressoraDosTrechos(item, nome);
                    FecharEdicao();
                    return;
                }

                AplicarNosAlvos(i => i.Settings.PrinterName = nome, mudaImpressora: true);
                break;
            case "papel":
                // Paper and tray changes only reach targets whose printer matches the edited row's
                // printer. ApplyFromCell counts the others as left out.
                AplicarNosAlvos(i => i.Settings.PaperSize = escolha, mesmaImpressoraQue: item);
                break;
            case "bandeja":
                // "Automática" is stored as an empty paper source.
                AplicarNosAlvos(i => i.Settings.PaperSource = escolha == "Automática" ? "" : escolha, mesmaImpressoraQue: item);
                break;
            case "lado":
                // Any label not listed here, including unexpected text, falls through to Simplex.
                var lado = escolha switch
                {
                    "Frente e verso - borda maior" => System.Drawing.Printing.Duplex.Vertical,
                    "Frente e verso - borda menor" => System.Drawing.Printing.Duplex.Horizontal,
                    "Padrão da impressora" => System.Drawing.Printing.Duplex.Default,
                    _ => System.Drawing.Printing.Duplex.Simplex,
                };
                AplicarNosAlvos(i => i.Settings.Duplex = lado);
                break;
            case "cor":
                // Every choice other than "Preto e branco" means colour.
                var cor = escolha == "Preto e branco" ? ColorMode.Grayscale : ColorMode.Color;
                AplicarNosAlvos(i => i.Settings.ColorMode = cor);
                break;
        }

        FecharEdicao();
    }

    private void FecharEdicao()
    {
        // The commit is best effort; an exception from the grid is swallowed and the editor may
        // stay open.
        try { Grid_Documents.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true); }
        catch { }
    }

    /// <summary>
    /// On Enter the typed value is applied before the grid commit, because the commit alone would
    /// not run Cell_Copies_Commit's rules. On Escape, _cellCancelling is raised around CancelEdit
    /// so any commit handler fired during the cancel returns early. The finally block clears the
    /// flag even if CancelEdit throws.
    /// </summary>
    private void Cell_Copies_Key(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Cell_Copies_Commit(sender, e);
            Grid_Documents.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _cellCancelling = true;
            try { Grid_Documents.CancelEdit(DataGridEditingUnit.Cell); }
            finally { _cellCancelling = false; }
            e.Handled = true;
        }
    }

    private void Cell_Copies_Commit(object? sender, RoutedEventArgs e)
    {
        if (_cellCancelling)
        {
            return;
        }

        if (sender is not TextBox box
            || box.DataContext is not DocumentItem item)
        {
            return;
        }

        // Split copies cannot be edited here, so the text box is reset to the row's displayed
        // copies.
        if (CopyPlanner.IsSplit(item.Settings))
        {
            box.Text = item.CellCopies;
            Lbl_Progress.Text = "As cópias deste arquivo estão divididas entre impressoras: mexa no painel da direita.";
            return;
        }

        // Non-numeric text changes no settings.
        if (!int.TryParse(box.Text, out var copias))
        {
            return;
        }

        // Input is clamped to 1..999, so "0" becomes 1 and "1500" becomes 999. If the clamped
        // value equals the current copies, nothing is applied.
        copias = Math.Clamp(copias, 1, 999);
        if (copias == item.Settings.Copies)
        {
            return;
        }

        ApplyFromCell(item, i => i.Settings.Copies = copias);
    }

    /// <summary>
    /// Chooses which items a cell edit reaches, applies the setter to each, and refreshes the
    /// dependent UI. If the origin belongs to _editTargets, every target still in _items is edited;
    /// otherwise only the origin is.
    /// </summary>
    private void ApplyFromCell(DocumentItem origem, Action<DocumentItem> setter,
        bool printerTouched = false, DocumentItem? mesmaImpressoraQue = null)
    {
        var alvos = _editTargets is { Count: > 0 } && _editTargets.Contains(origem)
            ? _editTargets.Where(i => _items.Contains(i)).ToList()
            : new List<DocumentItem> { origem };

        // The origin is added back if it was in _editTargets but no longer in _items.
        if (!alvos.Contains(origem))
        {
            alvos.Add(origem);
        }

        // Items being printed are dropped, the origin included. If none remain, the edit is
        // discarded silently.
        alvos = alvos.Where(i => !EmImpressao(i)).ToList();
        if (alvos.Count == 0)
        {
            return;
        }

        var deFora = 0;
        // Keeps only targets whose printer name matches, ignoring case. Example: 5 targets, 2 on
        // another printer, gives antes 5, a filtered count of 3, and deFora 2, which appear in the
        // message below.
        if (mesmaImpressoraQue is not null)
        {
            var maquina = mesmaImpressoraQue.Settings.PrinterName;
            var antes = alvos.Count;
            alvos = alvos.Where(i => string.Equals(i.Settings.PrinterName, maquina,
                StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (!alvos.Contains(origem))
            {
                alvos.Add(origem);
            }

            deFora = antes - alvos.Count;
        }

        MarcarMexidos(alvos);
        foreach (var item in alvos)
        {
            setter(item);
            // Each item is re-estimated right after its own setter runs, so estimates reflect the
            // new settings.
            _preparer.Reestimate(item);
        }

        RefreshPreview();
        if (printerTouched)
        {
            RefreshPrinterChips();
        }

        UpdateTotals();
        // The summary only appears for multi-file edits; a single-file edit clears the progress
        // text.
        Lbl_Progress.Text = alvos.Count > 1
            ? $"Alterado em {alvos.Count} arquivos." + (deFora > 0 ? $"  {deFora} ficaram de fora por estarem em outra impressora." : "")
            : "";
        RestaurarSelecao(alvos, origem);
    }

    /// <summary>
    /// Rebuilds the grid selection after an edit. It is queued at Background priority so it runs
    /// after pending higher-priority dispatcher work, such as the grid's own commit and refresh.
    /// </summary>
    private void RestaurarSelecao(List<DocumentItem> alvos, DocumentItem ancora)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Items removed from the list in the meantime are ignored. If none survive, the
            // selection is left as it is.
            var ainda = alvos.Where(_items.Contains).ToList();
            if (ainda.Count == 0)
            {
                return;
            }

            // Raised while the selection is rebuilt and cleared in finally, even if the grid
            // throws.
            _restoringSelection = true;
            try
            {
                Grid_Documents.SelectedItems.Clear();
                // The anchor is added first so it becomes the first entry of the selection.
                if (ainda.Contains(ancora))
                {
                    Grid_Documents.SelectedItems.Add(ancora);
                }

                foreach (var item in ainda)
                {
                    if (!ReferenceEquals(item, ancora))
                    {
                        Grid_Documents.SelectedItems.Add(item);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _restoringSelection = false;
            }

            // The panel, enabled state and file position are refreshed once, after the whole
            // selection is rebuilt.
            var marcados = SelectedItems();
            AtualizarPainelHabilitado();
            LoadPanel(marcados);
            UpdateFilePosition();

            // The preview shows the anchor, or else the first surviving item. The current side is
            // kept only when that item is already being previewed.
            var ponta = ainda.Contains(ancora) ? ancora : ainda[0];
            ShowPreview(ponta, ReferenceEquals(ponta, _previewItem) ? _previewSide : 0);
        }, DispatcherPriority.Background);
    }
    /// <summary>
    /// A closed combo box would otherwise change its value on mouse wheel. The event is marked
    /// handled and re-raised on the nearest UIElement ancestor, so the surrounding content scrolls
    /// instead. When the drop-down is open, the event is left alone so the list scrolls.
    /// </summary>
    private static void Combo_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ComboBox combo || combo.IsDropDownOpen)
        {
            return;
        }

        e.Handled = true;

        DependencyObject? pai = VisualTreeHelper.GetParent(combo);
        while (pai is not null && pai is not UIElement)
        {
            pai = PaiNaArvore(pai);
        }

        if (pai is not UIElement destino)
        {
            return;
        }

        destino.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = combo,
        });
    }
    /// <summary>
    /// Walks up from the event source to the containing row and returns its bound item, or null.
    /// </summary>
    private static DocumentItem? RowUnder(DependencyObject? origem)
        => RowElement(origem)?.Item as DocumentItem;

    private static DataGridRow? RowElement(DependencyObject? origem)
    {
        while (origem is not null and not DataGridRow)
        {
            origem = PaiNaArvore(origem);
        }

        return origem as DataGridRow;
    }

    /// <summary>
    /// Stops at a row as well, so a click on the row outside any cell returns null.
    /// </summary>
    private static DataGridCell? CellUnder(DependencyObject? origem)
    {
        while (origem is not null and not DataGridCell and not DataGridRow)
        {
            origem = PaiNaArvore(origem);
        }

        return origem as DataGridCell;
    }

    /// <summary>
    /// A double-click on an editable cell is left to the grid so it can start editing.
    /// Double-clicks that start on an embedded control are also ignored. Anywhere else on a row,
    /// the file is opened.
    /// </summary>
    private void Grid_Documents_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (CellUnder(e.OriginalSource as DependencyObject) is { Column.IsReadOnly: false })
        {
            return;
        }

        if (StartedOnControl(e.OriginalSource as DependencyObject))
        {
            return;
        }

        var item = RowUnder(e.OriginalSource as DependencyObject);
        if (item is null)
        {
            return;
        }

        AbrirArquivo(item);
        e.Handled = true;
    }

    private void AbrirArquivo(DocumentItem item)
    {
        // A missing file is reported with its path instead of letting the shell fail.
        if (!File.Exists(item.FilePath))
        {
            MessageBox.Show("O arquivo não está mais no lugar:\n\n" + item.FilePath,
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute opens the file with its associated application.
            Process.Start(new ProcessStartInfo
            {
                FileName = item.FilePath,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não consegui abrir o arquivo:\n\n" + ex.Message,
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// VisualTreeHelper.GetParent only accepts Visual or Visual3D objects. Others, such as text
    /// elements inside a cell, are walked through their logical parent.
    /// </summary>
    private static DependencyObject? PaiNaArvore(DependencyObject origem)
        => origem is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(origem)
            : LogicalTreeHelper.GetParent(origem);

    /// <summary>
    /// Returns the cached menu when there is one. Every row gets the same instance, so per-row
    /// state is set in the Opened handler.
    /// </summary>
    private ContextMenu MontarMenuDaLinha()
    {
        if (_rowMenu is not null)
        {
            return _rowMenu;
        }

        var menu = new ContextMenu();

        var abrir = new MenuItem
        {
            Header = "Abrir o arquivo",
            FontWeight = FontWeights.SemiBold,
        };
        abrir.Click += CtxOpen_Click;
        menu.Items.Add(abrir);

        menu.Items.Add(new Separator());

        var imprimirEste = new MenuItem { Header = "Imprimir só este arquivo" };
        imprimirEste.Click += CtxPrint_Click;
        menu.Items.Add(imprimirEste);

        var soCapa = new MenuItem
        {
            Header = "Imprimir somente a capa...",
            ToolTip = "Só a primeira página, na máquina que você escolher. Não mexe na configuração do arquivo",
        };
        soCapa.Click += CtxOnlyCover_Click;
        menu.Items.Add(soCapa);

        var soMiolo = new MenuItem
        {
            Header = "Imprimir somente o miolo...",
            ToolTip = "Tudo menos a capa, na máquina que você escolher. Não mexe na configuração do arquivo",
        };
        soMiolo.Click += CtxOnlyBody_Click;
        menu.Items.Add(soMiolo);

        var soPaginas = new MenuItem
        {
            Header = "Imprimir páginas escolhidas...",
            ToolTip = "Da página 3 à 45, por exemplo, na máquina e no driver que você escolher",
        };
        soPaginas.Click += CtxChosenPages_Click;
        menu.Items.Add(soPaginas);

        menu.Items.Add(new Separator());

        var pasta = new MenuItem { Header = "Abrir a pasta do arquivo" };
        pasta.Click += CtxOpenFolder_Click;
        menu.Items.Add(pasta);

        _rowMenuUnmark = new MenuItem { Header = "Marcar como não impresso" };
        _rowMenuUnmark.Click += CtxUnmark_Click;
        menu.Items.Add(_rowMenuUnmark);

        menu.Items.Add(new Separator());

        var mesmoPedido = new MenuItem { Header = "Selecionar todos deste pedido" };
        mesmoPedido.Click += CtxSelectOrder_Click;
        menu.Items.Add(mesmoPedido);

        _rowMenuSelectPart = new MenuItem { Header = "Selecionar todos desta parte" };
        _rowMenuSelectPart.Click += CtxSelectPart_Click;
        menu.Items.Add(_rowMenuSelectPart);

        menu.Items.Add(new Separator());

        var remover = new MenuItem { Header = "Remover da lista" };
        remover.Click += CtxRemove_Click;
        menu.Items.Add(remover);

        // Runs each time the menu opens, for the row it was opened on. "Marcar como não impresso"
        // is enabled only for printed items, and the part entry is shown only when the item's part
        // is real.
        menu.Opened += (_, _) =>
        {
            var alvo = (menu.PlacementTarget as DataGridRow)?.Item as DocumentItem;
            if (_rowMenuUnmark is not null)
            {
                _rowMenuUnmark.IsEnabled = alvo?.WasPrinted == true;
            }

            if (_rowMenuSelectPart is not null)
            {
                _rowMenuSelectPart.Visibility = alvo?.Part.IsReal == true
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        };

        _rowMenu = menu;
        return menu;
    }
    private void Grid_Documents_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        e.Row.ContextMenu = MontarMenuDaLinha();
    }

    /// <summary>
    /// Finds the menu owning the clicked item, then its PlacementTarget row and that row's item.
    /// Returns null when any link is missing.
    /// </summary>
    private static DocumentItem? MenuItemTarget(object sender)
    {
        if (sender is not MenuItem mi)
        {
            return null;
        }

        var menu = ItemsControl.ItemsControlFromItemContainer(mi) as ContextMenu
            ?? mi.Parent as ContextMenu;

        return (menu?.PlacementTarget as DataGridRow)?.Item as DocumentItem;
    }

    /// <summary>
    /// An empty list leaves the current selection untouched instead of clearing it.
    /// </summary>
    private void SelecionarTodos(List<DocumentItem> itens)
    {
        if (itens.Count == 0)
        {
            return;
        }

        Grid_Documents.SelectedItems.Clear();
        foreach (var item in itens)
        {
            Grid_Documents.SelectedItems.Add(item);
        }
    }

    private void CtxSelectOrder_Click(object sender, RoutedEventArgs e)
    {
        if (MenuItemTarget(sender) is not { Group: { } grupo })
        {
            return;
        }

        SelecionarTodos(ItemsOf(grupo));
    }

    /// <summary>
    /// Matches the part by reference among visible rows only.
    /// </summary>
    private void CtxSelectPart_Click(object sender, RoutedEventArgs e)
    {
        if (MenuItemTarget(sender) is not { Part.IsReal: true } alvo)
        {
            return;
        }

        SelecionarTodos(VisibleItems().Where(i => ReferenceEquals(i.Part, alvo.Part)).ToList());
    }

    private void CtxOpen_Click(object sender, RoutedEventArgs e)
    {
        if (MenuItemTarget(sender) is { } item)
        {
            AbrirArquivo(item);
        }
    }

    private void CtxPrint_Click(object sender, RoutedEventArgs e)
    {
        if (MenuItemTarget(sender) is { } item)
        {
            PrintSingle(item);
        }
    }

    /// <summary>
    /// If the clicked row is outside the selection, it becomes the only selected row, so just that
    /// row is removed. If it is inside the selection, the whole selection is removed.
    /// </summary>
    private void CtxRemove_Click(object sender, RoutedEventArgs e)
    {
        if (MenuItemTarget(sender) is not { } item)
        {
            return;
        }

        if (!SelectedItems().Contains(item))
        {
            Grid_Documents.SelectedItem = item;
        }

        Remove_Click(sender, e);
    }

    /// <summary>
    /// Clears the printed state of an item that is not printing. It is re-estimated only when its
    /// status is Printed.
    /// </summary>
    private void CtxUnmark_Click(object sender, RoutedEventArgs e)
    {
        if (MenuItemTarget(sender) is not { } item || EmImpressao(item))
        {
            return;
        }

        item.PrintedAt = null;
        item.PrintCount = 0;
        if (item.Status == ItemStatus.Printed)
        {
            _preparer.Reestimate(item);
        }

        UpdateTotals();
    }

    /// <summary>
    /// Explorer's /select switch opens the containing folder with the file highlighted.
    /// </summary>
    private void CtxOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (MenuItemTarget(sender) is not { } item)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{item.FilePath}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não consegui abrir a pasta:\n\n" + ex.Message,
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void PrevFile_Click(object sender, RoutedEventArgs e) => StepFile(-1);
    private void NextFile_Click(object sender, RoutedEventArgs e) => StepFile(1);

    /// <summary>
    /// Moves the selection by passo over the visible rows. Example: with 10 rows and row 9
    /// selected, +1 clamps back to 9 and nothing happens. With no selection, or a selection outside
    /// the visible list, +1 goes to the first row and -1 to the last.
    /// </summary>
    private void StepFile(int passo)
    {
        var linhas = VisibleItems();
        if (linhas.Count == 0)
        {
            return;
        }

        var atual = Grid_Documents.SelectedItem is DocumentItem d ? linhas.IndexOf(d) : -1;
        var proximo = Math.Clamp(atual + passo, 0, linhas.Count - 1);
        if (atual < 0)
        {
            proximo = passo > 0 ? 0 : linhas.Count - 1;
        }

        if (proximo == atual)
        {
            return;
        }

        Grid_Documents.SelectedItem = linhas[proximo];
        Grid_Documents.CurrentItem = linhas[proximo];
        Grid_Documents.ScrollIntoView(linhas[proximo]);
    }

    /// <summary>
    /// Uses the collection view's order, which reflects its sorting and filtering, and falls back
    /// to _items when there is no view.
    /// </summary>
    private List<DocumentItem> VisibleItems()
        => _view.View?.Cast<DocumentItem>().ToList() ?? _items.ToList();

    /// <summary>
    /// Skipped while loading or adding in bulk. The position shown is 1-based, and with no
    /// selection both buttons stay enabled.
    /// </summary>
    private void UpdateFilePosition()
    {
        if (_loading || _bulkAdd)
        {
            return;
        }

        var linhas = VisibleItems();
        var atual = Grid_Documents.SelectedItem is DocumentItem d
            ? linhas.IndexOf(d) : -1;

        Lbl_FilePosition.Text = atual >= 0 ? $"({atual + 1} de {linhas.Count})" : "";
        Btn_PrevFile.IsEnabled = linhas.Count > 0 && atual != 0;
        Btn_NextFile.IsEnabled = linhas.Count > 0 && atual != linhas.Count - 1;
    }
    /// <summary>
    /// Rows being printed stay in the list and are counted in the message. Every other selected row
    /// is removed and its preview cache entry invalidated.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var marcados = SelectedItems();
        var ficaram = marcados.Count(EmImpressao);
        if (ficaram > 0)
        {
            Lbl_Progress.Text = ficaram == 1
                ? "1 arquivo está sendo impresso e ficou na lista."
                : $"{ficaram} arquivos estão sendo impressos e ficaram na lista.";
        }

        foreach (var item in marcados.Where(i => !EmImpressao(i)))
        {
            // Only Ready or Warning items are recorded in _removidosNaAnalise.
            if (item.Status is ItemStatus.Ready or ItemStatus.Warning)
            {
                _removidosNaAnalise[item] = 0;
            }

            _preview.Invalidate(item.FilePath);
            _items.Remove(item);
        }

        ShowPreview(null);
        RefreshPrinterChips();
        UpdateGroupTotals();
    }

    /// <summary>
    /// Refuses while _busy. Otherwise it cancels analysis before emptying the list, then resets
    /// _loose, the preview cache and the printer chips.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            MessageBox.Show("Há uma impressão em andamento. Espere terminar para limpar a lista.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        CancelarAnalise();
        _items.Clear();
        _loose = null;
        _preview.Clear();
        ShowPreview(null);
        RefreshPrinterChips();
    }

    /// <summary>
    /// Group header elements carry a CollectionViewGroup whose Name holds the OrderGroup. Anything
    /// else yields null.
    /// </summary>
    private static OrderGroup? GroupOf(object sender)
    {
        if (sender is FrameworkElement fe
            && fe.DataContext is CollectionViewGroup grupo)
        {
            return grupo.Name as OrderGroup;
        }

        return null;
    }

    /// <summary>
    /// Matches the group by reference, among visible rows only.
    /// </summary>
    private List<DocumentItem> ItemsOf(OrderGroup group)
        => VisibleItems().Where(i => ReferenceEquals(i.Group, group)).ToList();
}
