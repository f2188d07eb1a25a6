/*
 * Runs the document list's cell editing, the saving of column layout, the totals and printer
 * chips, and the page preview of MainWindow. Cell combos are filled when they load, from the
 * user's rights and the item's printer, with _cellLoading raised while the list and selection are
 * set. Column width, order and visibility are written into _settings.GridColumns and read back
 * later. The preview renders on a worker thread, and each new call cancels the previous render
 * through _previewCts. CellTextConverter gives bindings and combos the same texts, so a combo can
 * select the current value by string.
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
    //  Células da lista
    // =====================================================================

    private void Grid_Documents_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Rows without a DocumentItem, or whose item EmImpressao reports as busy, are not
        // editable. _editTargets holds the whole selection only when more than one row is selected
        // and the edited row is one of them. Otherwise it is null.
        if (e.Row.Item is not DocumentItem item || EmImpressao(item)) { e.Cancel = true; return; }
        var marcados = SelectedItems();
        _editTargets = marcados.Count > 1 && marcados.Contains(item) ? marcados : null;
    }

    /// <summary>O combo da célula abre com as opções do arquivo e já aberto.</summary>
    private void CellCombo_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox combo || combo.DataContext is not DocumentItem item) return;
        var campo = CellTag(combo);
        _cellLoading = true;
        try
        {
            var r = _usuarios.Rights;
            // Any tag other than the four named ones, including an empty tag, gets the color list.
            combo.ItemsSource = campo switch
            {
                "impressora" => new[] { "escolher..." }.Concat(SystemPrinters().Where(r.AllowsPrinter)).ToList(),
                "papel" => Papeis(item.Settings.PrinterName, item.Settings.PaperSize),
                "bandeja" => Bandejas(item.Settings.PrinterName, item.Settings.PaperSource).Select(b => b.Length == 0 ? "Automática" : b).ToList(),
                "lado" => new[] { Duplex.Simplex, Duplex.Vertical, Duplex.Horizontal, Duplex.Default }.Where(r.AllowsDuplex)
                    .Select(d => CellTextConverter.Lado(d)).ToList(),
                _ => new[] { ColorMode.Grayscale, ColorMode.Color }.Where(r.AllowsColor).Select(CellTextConverter.Cor).ToList(),
            };
            // Selection matches by text from CellTextConverter.Texto. A current value missing from
            // the list, such as a color the user may not choose, leaves nothing selected.
            combo.SelectedItem = CurrentCellValue(item, campo);
        }
        finally { _cellLoading = false; }
        // Focusing and opening the list at once lets one click both start the edit and show the
        // choices.
        combo.Focus();
        combo.IsDropDownOpen = true;
    }

    private void CellCombo_Changed(object sender, SelectionChangedEventArgs e) => AplicarCelula(sender);

    private static string CellTag(ComboBox combo) => combo.Tag as string ?? "";

    private static string CurrentCellValue(DocumentItem item, string campo) => CellTextConverter.Texto(item.Settings, campo);

    /// <summary>O clique começou num botão, combo ou caixa de texto (e não na linha em si)?</summary>
    private static bool StartedOnControl(DependencyObject? origem)
    {
        // Walks up through PaiNaArvore from the click origin and stops at the row. Reaching the
        // row, or running out of parents, without meeting a button, combo or text box means the
        // click was on the row itself.
        for (var o = origem; o is not null and not DataGridRow; o = PaiNaArvore(o))
            if (o is ButtonBase or ComboBox or TextBoxBase) return true;
        return false;
    }

    // ----- Colunas: largura, ordem e quais aparecem

    private static string Chave(DataGridColumn coluna) => coluna.Header as string ?? "";

    /// <summary>
    /// Columns are keyed by header text. A missing pref is created and added at once, so callers
    /// can write to the returned object directly.
    /// </summary>
    private GridColumnPref Pref(DataGridColumn coluna)
    {
        var pref = _settings.GridColumns.FirstOrDefault(p => p.Key == Chave(coluna));
        if (pref is null) _settings.GridColumns.Add(pref = new GridColumnPref { Key = Chave(coluna) });
        return pref;
    }

    private void RestoreColumnWidths()
    {
        // Only stored widths above LarguraMinima are applied. The 0 stored for the name column
        // while it fills the leftover space is therefore skipped, and that column keeps its star
        // width.
        foreach (var coluna in Grid_Documents.Columns)
            if (_settings.GridColumns.FirstOrDefault(p => p.Key == Chave(coluna)) is { Width: > LarguraMinima } pref)
                coluna.Width = new DataGridLength(pref.Width);
        // A width of 0 or less means no panel width was stored yet, so the layout default stays.
        if (_settings.PreviewWidth > 0) Col_Preview.Width = new GridLength(_settings.PreviewWidth);
        if (_settings.PanelWidth > 0) Col_Panel.Width = new GridLength(_settings.PanelWidth);
    }

    private void RememberColumnWidths()
    {
        foreach (var coluna in Grid_Documents.Columns)
        {
            // A column counts as resized when it has no recorded factory width or its Width
            // differs from it. Untouched columns leave their stored pref as it was.
            var mexida = !_larguraFabrica.TryGetValue(coluna, out var fabrica) || !fabrica.Equals(coluna.Width);
            // The name column stores 0 while it fills the leftover space, so on the next start
            // RestoreColumnWidths leaves it filling.
            if (ReferenceEquals(coluna, Col_Nome) && _nomeOcupaSobra) Pref(coluna).Width = 0;
            else if (mexida) Pref(coluna).Width = coluna.ActualWidth;
        }
        _settings.PreviewWidth = Col_Preview.ActualWidth;
        _settings.PanelWidth = Col_Panel.ActualWidth;
    }

    /// <summary>Esconde e ordena as colunas como ficou da última vez; o botão direito no cabeçalho escolhe quais aparecem.</summary>
    private void ApplyColumnPrefs()
    {
        // Prefs are applied in ascending Order, and negative orders are skipped. An order past the
        // last index is clamped. For example, Order 12 with 9 columns becomes 8.
        foreach (var pref in _settings.GridColumns.Where(p => p.Order >= 0).OrderBy(p => p.Order))
            if (Grid_Documents.Columns.FirstOrDefault(c => Chave(c) == pref.Key) is { } coluna)
                coluna.DisplayIndex = Math.Min(pref.Order, Grid_Documents.Columns.Count - 1);

        var menu = new ContextMenu();
        // The name column gets no menu entry, so it cannot be hidden.
        foreach (var coluna in Grid_Documents.Columns.Where(c => !ReferenceEquals(c, Col_Nome)))
        {
            var pref = _settings.GridColumns.FirstOrDefault(p => p.Key == Chave(coluna));
            if (pref is { Visible: false }) coluna.Visibility = Visibility.Collapsed;
            var opcao = new MenuItem { Header = Chave(coluna), IsCheckable = true, IsChecked = coluna.Visibility == Visibility.Visible };
            opcao.Click += (_, _) =>
            {
                // IsCheckable has already flipped IsChecked by the time Click runs. Without
                // SeeCost, the cost column stays collapsed whatever the tick says.
                var pode = !ReferenceEquals(coluna, Col_Custo) || _usuarios.Rights.SeeCost;   // custo só para quem pode ver
                coluna.Visibility = opcao.IsChecked && pode ? Visibility.Visible : Visibility.Collapsed;
                UpdateGroupTotals();   // o que a coluna mostra sai (ou entra) no rótulo de diferenças
            };
            menu.Items.Add(opcao);
        }
        // The menu is set through the header style, so right-clicking any column header opens the
        // same list.
        var estilo = new Style(typeof(DataGridColumnHeader));
        estilo.Setters.Add(new Setter(ContextMenuProperty, menu));
        Grid_Documents.ColumnHeaderStyle = estilo;
    }

    private void RememberColumnPrefs()
    {
        foreach (var coluna in Grid_Documents.Columns)
        {
            var pref = Pref(coluna);
            // The cost column's visibility is stored only for users who may see cost. A user
            // without that right, whose cost column is kept hidden, therefore does not overwrite
            // the stored choice.
            if (!ReferenceEquals(coluna, Col_Custo) || _usuarios.Rights.SeeCost)
                pref.Visible = coluna.Visibility == Visibility.Visible;
            pref.Order = coluna.DisplayIndex;
        }
    }

    /// <summary>Quando a pessoa alarga outra coluna, a do nome deixa de ocupar a sobra.</summary>
    private void WatchColumnWidths()
    {
        // The descriptor lets a handler run whenever the Width property of a column changes.
        var largura = DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
        foreach (var coluna in Grid_Documents.Columns.Where(c => !ReferenceEquals(c, Col_Nome)))
            largura.AddValueChanged(coluna, (_, _) =>
            {
                // The change is ignored while loading, once the name column has stopped filling,
                // and when the width equals the recorded factory width. That way initial layout
                // and restores do not trigger it.
                if (_loading || !_nomeOcupaSobra || !_larguraFabrica.TryGetValue(coluna, out var fabrica) || fabrica.Equals(coluna.Width)) return;
                _nomeOcupaSobra = false;
                // The name column is frozen at its current pixel width, so widening another column
                // no longer squeezes it.
                Col_Nome.Width = new DataGridLength(Col_Nome.ActualWidth);
            });
    }

    private void FitNameColumn()
    {
        if (!_nomeOcupaSobra)
        {
            // Sobrou espaço à direita da última coluna: o nome volta a ocupá-lo.
            var soma = Grid_Documents.Columns.Where(c => c.Visibility == Visibility.Visible).Sum(c => c.ActualWidth);
            // If the visible columns fall more than 20 short of the grid width, the name column
            // takes the space back. For example, columns summing to 880 in a 920-wide grid: 880 <
            // 900, so it fills again.
            if (soma < Grid_Documents.ActualWidth - 20) _nomeOcupaSobra = true;
        }
        if (_nomeOcupaSobra && !Col_Nome.Width.IsStar) Col_Nome.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
    }

    /// <summary>As chaves de configuração que o rótulo de diferenças mostra: as que não têm coluna própria à vista.</summary>
    private IReadOnlySet<string> VisibleConfigKeys()
    {
        // Maps header text to config key. Headers absent from this map never remove a key.
        var daColuna = new Dictionary<string, string>
        {
            ["Cópias"] = "copias", ["Impressora"] = "impressora", ["Papel"] = "papel",
            ["Bandeja"] = "bandeja", ["Lado"] = "verso", ["Cor"] = "cor",
        };
        // Starts from every key, including folha and paginas, which no column maps, and removes
        // those whose column is visible. For example, with Cor and Lado visible the result lacks
        // cor and verso.
        var chaves = new HashSet<string> { "impressora", "cor", "verso", "copias", "papel", "bandeja", "folha", "paginas" };
        foreach (var coluna in Grid_Documents.Columns.Where(c => c.Visibility == Visibility.Visible))
            if (daColuna.TryGetValue(Chave(coluna), out var chave)) chaves.Remove(chave);
        return chaves;
    }

    // =====================================================================
    //  Vista: lista vazia, totais, impressoras, pré-visualização
    // =====================================================================

    private void UpdateEmptyState() => Box_Empty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void UpdatePreviewColumn()
    {
        // The preview shows only when the list has items and the person has not collapsed it.
        Box_Preview.Visibility = _items.Count > 0 && !_settings.PreviewCollapsed ? Visibility.Visible : Visibility.Collapsed;
        Btn_PreviewToggle.Content = _settings.PreviewCollapsed ? "Mostrar" : "Recolher";
    }

    private void PreviewToggle_Click(object sender, RoutedEventArgs e)
    {
        _settings.PreviewCollapsed = !_settings.PreviewCollapsed;
        UpdatePreviewColumn();
        // The redraw is needed because ShowPreview returns without drawing while the box is
        // hidden.
        RefreshPreview();
    }

    private void UpdateTotals()
    {
        // During a bulk add the totals are skipped. The caller recomputes them once afterwards.
        if (_bulkAdd) return;
        UpdateGroupTotals();   // cabeçalhos do pedido e da parte (folhas, linha, "impressa") acompanham cada mudança
        var prontos = ProntosParaFila(_items);
        var orcamento = CostEstimator.EstimateBatch(prontos, _settings.CostTable);
        // The cost is shown only with SeeCost, and the queue count only when files are waiting.
        Lbl_Totals.Text = _items.Count == 0 ? "" :
            $"{_items.Count} arquivo(s) · {prontos.Count} pronto(s) · {orcamento.PhysicalSheets} folhas" +
            (_usuarios.Rights.SeeCost ? " · " + orcamento.Total.ToString("C2", Br) : "") +
            (_fila.ArquivosEsperando > 0 ? $" · {_fila.ArquivosEsperando} esperando na fila" : "");
        // While _esperandoAnalise is set, the print button's text is left as it is.
        if (!_esperandoAnalise)
            Btn_Print.Content = prontos.Count > 0 ? $"Imprimir tudo ({prontos.Count})" : "Imprimir tudo";
    }

    /// <summary>Uma ficha por impressora usada na lista: arquivos e folhas, vermelha quando a impressora não está pronta.</summary>
    private void RefreshPrinterChips()
    {
        Wrap_Printers.Children.Clear();
        // Chips are ordered by printer name. An empty name skips the status lookup and reads "sem
        // impressora".
        foreach (var (nome, conta) in FolhasPorImpressora(_items.ToList()).OrderBy(k => k.Key))
        {
            var status = string.IsNullOrWhiteSpace(nome) ? null : PrinterCatalog.GetStatus(nome);
            // No status, or a status that is not online, counts as a problem, so items without a
            // printer also get a red chip.
            bool problema = status is not { Online: true };
            Wrap_Printers.Children.Add(new Border
            {
                Background = problema ? Lic.FundoVermelho : Lic.FundoAzul,
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 6, 0),
                ToolTip = status is null ? "Escolha a impressora destes arquivos" : $"{status.State} {status.Detail}".Trim(),
                Child = new TextBlock
                {
                    FontSize = 11.5, Foreground = problema ? Lic.Vermelho : Lic.AzulEscuro,
                    Text = $"{(status is null ? "sem impressora" : nome)}: {conta.arquivos} arq. · {conta.folhas} folhas",
                },
            });
        }
    }

    /// <summary>Arquivos e folhas que cada impressora vai receber, contando cópias e trechos divididos.</summary>
    private static Dictionary<string, (int arquivos, int folhas)> FolhasPorImpressora(List<DocumentItem> itens)
    {
        // Keys ignore case, so printer names differing only in case share one chip.
        var conta = new Dictionary<string, (int arquivos, int folhas)>(StringComparer.CurrentCultureIgnoreCase);
        void Somar(string impressora, int folhas)
        {
            // For a new printer, TryGetValue leaves the default (0, 0), so the first call stores
            // (1, folhas).
            conta.TryGetValue(impressora, out var atual);
            conta[impressora] = (atual.arquivos + 1, atual.folhas + folhas);
        }
        foreach (var item in itens)
        {
            var p = item.Settings;
            // Each expanded job counts as one file for its printer. Sheets are shared in
            // proportion to copies, using integer division. For example, 10 sheets with 3 copies
            // on A and 2 on B (total 5) give 6 and 4. 10 sheets over three single copies give 3
            // each, 9 in all.
            if (CopyPlanner.IsSplit(p))
            {
                int total = Math.Max(1, CopyPlanner.TotalCopies(p));
                foreach (var job in CopyPlanner.Expand(p)) Somar(job.Profile.PrinterName, item.SheetsEstimated * job.Profile.Copies / total);
            }
            else if (SegmentPlanner.IsSplit(p) && item.PageCount > 0)
            {
                // Jobs without pages are dropped, and sheets are shared by page count. For
                // example, 20 sheets over segments of 30 and 10 pages give 15 and 5.
                var jobs = SegmentPlanner.Expand(item).Where(j => j.Pages.Count > 0).ToList();
                int paginas = Math.Max(1, jobs.Sum(j => j.Pages.Count));
                foreach (var job in jobs) Somar(job.Profile.PrinterName, item.SheetsEstimated * job.Pages.Count / paginas);
            }
            else Somar(p.PrinterName, item.SheetsEstimated);
        }
        return conta;
    }

    private void RefreshPreview()
    {
        var item = Grid_Documents.SelectedItem as DocumentItem ?? SelectedItems().FirstOrDefault();
        // The same item keeps its current face. A different item starts at face 0.
        ShowPreview(item, ReferenceEquals(item, _previewItem) ? _previewSide : 0);
    }

    private void PreviewSide_Click(object sender, RoutedEventArgs e)
    {
        if (_previewItem is null || (sender as FrameworkElement)?.Tag is not string passo) return;
        // The Tag's number is added to the current face, and the result is kept at 0 or above.
        // ShowPreview clamps the upper end to the last face.
        ShowPreview(_previewItem, Math.Max(0, _previewSide + int.Parse(passo)));
    }

    /// <summary>Desenha a face <paramref name="lado"/> do arquivo como ela vai sair, em segundo plano.</summary>
    private async void ShowPreview(DocumentItem? item, int lado = 0)
    {
        // Cancelling first means an older render that finishes late sees its token cancelled and
        // does not overwrite this one.
        _previewCts?.Cancel();
        _previewItem = item;
        _previewSide = lado;
        PreencherResumo(item);
        Img_Preview.Source = null;
        Lbl_PreviewSide.Text = "";
        Btn_PrevSide.IsEnabled = Btn_NextSide.IsEnabled = false;
        if (item is null) { Lbl_PreviewInfo.Text = _items.Count == 0 ? "" : "Escolha um arquivo para ver como ele sai."; return; }
        // An item not yet read, with no pages, shows its error message when it failed and a
        // reading notice otherwise.
        if (item.PageCount <= 0) { Lbl_PreviewInfo.Text = item.Status == ItemStatus.Error ? item.Message : "Lendo o arquivo..."; return; }
        if (Box_Preview.Visibility != Visibility.Visible) return;

        var cts = _previewCts = new CancellationTokenSource();
        Lbl_PreviewInfo.Text = "Desenhando...";
        try
        {
            var (imagem, face, faces) = await Task.Run(() =>
            {
                int n = _preview.SheetCount(item);
                // The face is clamped to 0..n-1. For example, asking for face 5 of 3 shows face
                // index 2, labelled "Face 3 de 3". With n 0 nothing is rendered and the image is
                // null.
                int f = Math.Clamp(lado, 0, Math.Max(0, n - 1));
                using var bmp = n == 0 ? null : _preview.Render(item, f, 700, cts.Token);
                return (bmp is null ? null : ParaImagem(bmp), f, n);
            }, cts.Token);
            // A newer call has replaced this one, so its result is discarded.
            if (cts.IsCancellationRequested) return;
            _previewSide = face;
            Img_Preview.Source = imagem;
            Lbl_PreviewInfo.Text = imagem is null ? "Nenhuma página sobra com este intervalo." : "";
            Lbl_PreviewSide.Text = faces > 0 ? $"Face {face + 1} de {faces}" : "";
            Btn_PrevSide.IsEnabled = face > 0;
            Btn_NextSide.IsEnabled = face + 1 < faces;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are shown only when this render is still the current one.
            if (!cts.IsCancellationRequested) Lbl_PreviewInfo.Text = "Não consegui desenhar este arquivo:\n" + ex.Message;
        }
    }

    /// <summary>
    /// Copies the GDI bitmap through a PNG stream. OnLoad reads the stream fully before it is
    /// disposed. Freeze lets the image, built on the worker thread, be used on the UI thread.
    /// </summary>
    private static BitmapSource ParaImagem(System.Drawing.Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>As etiquetas debaixo da pré-visualização: o que já foi lido, conferido e mudado no arquivo.</summary>
    private void PreencherResumo(DocumentItem? item)
    {
        ColumnStrip.Clear();
        if (item is null) return;
        if (item.PageCount > 0) ColumnStrip.Add(new("Lido", $"{item.PageCount} página(s), {item.ColorPageCount} com cor", true));
        // Findings of Info severity are left out. Blocking ones read "Impede" and the rest read
        // "Aviso".
        foreach (var achado in item.Findings.Where(f => f.Severity != PreflightSeverity.Info))
            ColumnStrip.Add(new(achado.Severity == PreflightSeverity.Blocking ? "Impede" : "Aviso", achado.Message, false));
        if (item.SheetChanges.Count > 0) ColumnStrip.Add(new("Ficha aplicada", string.Join("\n", item.SheetChanges), true));
        if (item.RoutedBy is not null) ColumnStrip.Add(new("Palavra: " + item.RoutedBy, item.Settings.PrinterName, null));
        if (item.HasDriverSettings) ColumnStrip.Add(new("Driver", item.DriverSummary ?? "", null));
        if (item.WasPrinted) ColumnStrip.Add(new("Já impresso", $"{item.PrintCount} vez(es), {item.PrintedAt:dd/MM HH:mm}", null));
    }

    /// <summary>
    /// An empty or unreadable hex color falls back to the fixed default.
    /// </summary>
    private CoverPageBuilder? BuildCoverBuilder() => new()
    {
        Branding = new CoverBranding
        {
            CompanyName = _settings.CompanyName,
            LogoPath = _settings.LogoPath,
            Primary = CorOu(_settings.PrimaryColorHex, DrawingColor.FromArgb(0x0D, 0x47, 0xA1)),
            Accent = CorOu(_settings.AccentColorHex, DrawingColor.FromArgb(0xFF, 0x6B, 0x00)),
        },
    };

    private static DrawingColor CorOu(string hex, DrawingColor padrao)
    {
        // ColorTranslator.FromHtml throws on malformed text, and the catch turns that into the
        // default color.
        try { return string.IsNullOrWhiteSpace(hex) ? padrao : System.Drawing.ColorTranslator.FromHtml(hex); }
        catch { return padrao; }
    }
}

/// <summary>O texto das células de configuração da lista (impressora, papel, bandeja, lado, cor).</summary>
public sealed class CellTextConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// The binding's ConverterParameter names the field. Anything that is not a PrintProfile shows
    /// as empty text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is PrintProfile p ? Texto(p, parameter as string ?? "") : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// These strings match the lists CellCombo_Loaded builds, which lets a combo select the current
    /// value by text.
    /// </summary>
    public static string Texto(PrintProfile p, string campo) => campo switch
    {
        "impressora" => string.IsNullOrWhiteSpace(p.PrinterName) ? "escolher..." : p.PrinterName,
        "papel" => p.PaperSize,
        "bandeja" => string.IsNullOrWhiteSpace(p.PaperSource) ? "Automática" : p.PaperSource,
        "lado" => Lado(p.Duplex),
        "cor" => Cor(p.ColorMode),
        _ => "",
    };

    /// <summary>
    /// Simplex and any value not listed read "Só frente".
    /// </summary>
    public static string Lado(Duplex d) => d switch
    {
        Duplex.Vertical => "Frente e verso - borda maior",
        Duplex.Horizontal => "Frente e verso - borda menor",
        Duplex.Default => "Padrão da impressora",
        _ => "Só frente",
    };

    /// <summary>
    /// Any mode other than Grayscale reads "Colorido".
    /// </summary>
    public static string Cor(ColorMode c) => c == ColorMode.Grayscale ? "Preto e branco" : "Colorido";
}
