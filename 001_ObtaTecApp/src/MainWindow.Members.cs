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
    // ----- Estado da janela
    private bool _busy;                          // uma rodada de impressão em andamento
    private CancellationTokenSource? _cts;       // cancela a impressão
    private bool _bulkAdd;                       // entrando muitos de uma vez: os totais esperam o fim
    private OrderGroup? _loose;                  // "Arquivos soltos"
    private bool _montandoDivisao;
    private bool _loadingPanel;
    private int _cancelamentos;
    private CancellationTokenSource? _analiseCts;
    private ContextMenu? _rowMenu;
    private MenuItem? _rowMenuUnmark;
    private MenuItem? _rowMenuSelectPart;
    private bool _naoAbrirParte;                 // seleção feita pelo programa: não abre a parte fechada
    private bool _esperandoAnalise;
    private bool _cellCancelling;
    private bool _cellLoading;
    private List<DocumentItem>? _editTargets;    // a seleção no começo da edição de uma célula
    private bool _checandoVersao;
    private static bool _wheelGuardOn;
    private bool _restoringSelection;
    private CancellationTokenSource? _previewCts;
    private DocumentItem? _previewItem;
    private int _previewSide;
    private int _pularInicio, _pularFim;

    private static readonly CultureInfo Br = new("pt-BR");
    private const string FiltroSessao = "Trabalho do ObtaTec (*.obtatec)|*.obtatec";
    /// <summary>Largura abaixo da qual uma coluna conta como "não mexida".</summary>
    private const double LarguraMinima = 24;

    private sealed partial class ce
    {
        internal MainWindow abo = null!;
        internal List<DocumentItem> editaveis = new();
    }

    // =====================================================================
    //  Seleção e painel
    // =====================================================================

    private List<DocumentItem> SelectedItems() => Grid_Documents.SelectedItems.OfType<DocumentItem>().ToList();

    private void Grid_Documents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Os combos das células também avisam mudança de seleção: só a da lista interessa.
        if (_restoringSelection || !ReferenceEquals(e.OriginalSource, Grid_Documents)) return;
        var itens = SelectedItems();
        AtualizarPainelHabilitado();
        LoadPanel(itens);
        UpdateFilePosition();
        var item = Grid_Documents.SelectedItem as DocumentItem ?? itens.FirstOrDefault();
        ShowPreview(item, ReferenceEquals(item, _previewItem) ? _previewSide : 0);
        // Arquivo escolhido dentro de uma parte fechada: a parte abre para ele aparecer.
        if (!_naoAbrirParte && item is { Part: { IsReal: true, IsExpanded: false } parte })
            parte.IsExpanded = true;
    }

    /// <summary>Enche o painel com a configuração da seleção. O que difere entre os arquivos fica em branco.</summary>
    private void LoadPanel(List<DocumentItem> itens)
    {
        var c = new ce { abo = this };
        c.editaveis = itens.Where(c.NaoEmImpressao).ToList();
        var item = Grid_Documents.SelectedItem as DocumentItem is { } atual && itens.Contains(atual) ? atual : itens.FirstOrDefault();

        _loadingPanel = true;
        _misturados.Clear();
        try
        {
            if (item is null)
            {
                Lbl_Pages.Text = Lbl_PageSize.Text = Lbl_Sheets.Text = Lbl_Cost.Text = "-";
                Box_Finding.Visibility = Visibility.Collapsed;
                MontarDivisaoUI();
                MontarCopiasUI();
                return;
            }
            var p = item.Settings;
            Escolher(Cmb_DocPrinter, p.PrinterName);
            FillTraysAndPapers(p.PrinterName, p.PaperSource, p.PaperSize);
            Escolher(Cmb_DocColor, p.ColorMode);
            Escolher(Cmb_DocDuplex, p.Duplex);
            bool livreto = p.Imposition == ImpositionMode.SaddleStitchBooklet;
            Escolher(Cmb_DocBooklet, livreto);
            Escolher(Cmb_DocNUp, p.NUp);
            Cmb_DocNUp.IsEnabled = !livreto;
            Escolher(Cmb_DocScale, p.ScaleMode);
            Box_Zoom.Visibility = p.ScaleMode == ScaleMode.Custom ? Visibility.Visible : Visibility.Collapsed;
            Txt_DocZoom.Text = ((int)Math.Round(p.ZoomPercent)).ToString();
            Escolher(Cmb_DocDpi, p.RenderDpi);
            Txt_DocCopies.Text = (CopyPlanner.IsSplit(p) ? CopyPlanner.TotalCopies(p) : p.Copies).ToString();
            Chk_DocCollate.IsChecked = p.Collate;
            Txt_DocRange.Text = p.PageRange;
            Txt_DocWatermark.Text = p.WatermarkText ?? "";

            c.MarcarMisturado("impressora", Cmb_DocPrinter, i => i.Settings.PrinterName);
            c.MarcarMisturado("bandeja", Cmb_DocTray, i => i.Settings.PaperSource);
            c.MarcarMisturado("papel", Cmb_DocPaper, i => i.Settings.PaperSize);
            c.MarcarMisturado("cor", Cmb_DocColor, i => i.Settings.ColorMode);
            c.MarcarMisturado("lados", Cmb_DocDuplex, i => i.Settings.Duplex);
            c.MarcarMisturado("livreto", Cmb_DocBooklet, i => i.Settings.Imposition);
            c.MarcarMisturado("por folha", Cmb_DocNUp, i => i.Settings.NUp);
            c.MarcarMisturado("escala", Cmb_DocScale, i => i.Settings.ScaleMode);
            c.MarcarMisturado("qualidade", Cmb_DocDpi, i => i.Settings.RenderDpi);
            // As caixas de texto ficam vazias: o texto em branco não é gravado por cima (DocText_Changed).
            if (c.editaveis.Select(i => i.Settings.Copies).Distinct().Count() > 1) { Txt_DocCopies.Text = ""; _misturados.Add("cópias"); }
            if (c.editaveis.Select(i => i.Settings.WatermarkText ?? "").Distinct().Count() > 1) { Txt_DocWatermark.Text = ""; _misturados.Add("marca d'água"); }

            RefreshDriverBox(item);
            RefreshPanelFacts();
            AtualizarPaginasUI(abrirAvancado: true);
            MontarDivisaoUI();
            MontarCopiasUI();
        }
        finally { _loadingPanel = false; }
    }

    private static void Escolher<T>(ComboBox cmb, T valor)
        => cmb.SelectedItem = cmb.Items.OfType<ComboItem<T>>().FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, valor));

    private static T ValueOr<T>(ComboBox cmb, T padrao) => cmb.SelectedItem is ComboItem<T> item ? item.Value : padrao;

    /// <summary>Aplica a mudança aos selecionados que ainda podem mudar e refaz as contas deles.</summary>
    private void ApplyToSelected(Action<DocumentItem> mudar, bool rebuildPlan = false)
    {
        var alvos = EditaveisDaSelecao();
        if (alvos.Count == 0) return;
        MarcarMexidos(alvos);
        foreach (var item in alvos)
        {
            mudar(item);
            _preparer.Reestimate(item);
        }
        // Impressora trocada: as fichas das impressoras (rodapé) mudam junto.
        if (rebuildPlan) RefreshPrinterChips();
        RefreshPanelFacts();
        RefreshPreview();
        UpdateGroupTotals();
        UpdateTotals();
    }

    private void FillPresetCombo()
    {
        Cmb_Preset.ItemsSource = new[] { "Aplicar predefinição..." }.Concat(_settings.Profiles.Select(p => p.Name)).ToList();
        Cmb_Preset.SelectedIndex = 0;
    }

    /// <summary>As bandejas e os papéis da impressora, como o driver dela diz (só as bandejas liberadas).</summary>
    private void FillTraysAndPapers(string impressora, string bandejaSelecionada, string? papelSelecionado)
    {
        Cmb_DocTray.ItemsSource = Bandejas(impressora, bandejaSelecionada).Select(b => ComboItem.Of(b.Length == 0 ? "Automática" : b, b)).ToList();
        Escolher(Cmb_DocTray, bandejaSelecionada ?? "");
        Cmb_DocPaper.ItemsSource = Papeis(impressora, papelSelecionado).Select(p => ComboItem.Of(p, p)).ToList();
        Escolher(Cmb_DocPaper, papelSelecionado ?? "");
    }

    /// <summary>"" (automática) e as bandejas da impressora; a já escolhida entra mesmo fora da lista.</summary>
    private List<string> Bandejas(string impressora, string? atual)
    {
        var lista = new List<string> { "" };
        var det = string.IsNullOrWhiteSpace(impressora) ? null : PrinterCatalog.Describe(impressora);
        lista.AddRange((det?.Trays ?? new()).Select(t => t.Name).Where(_usuarios.Rights.AllowsTray));
        if (!string.IsNullOrWhiteSpace(atual) && !lista.Contains(atual)) lista.Add(atual);
        return lista.Distinct().ToList();
    }

    private static List<string> Papeis(string impressora, string? atual)
    {
        var det = string.IsNullOrWhiteSpace(impressora) ? null : PrinterCatalog.Describe(impressora);
        var lista = det?.PaperSizes.Select(p => p.Name).ToList() is { Count: > 0 } doDriver
            ? doDriver : new List<string> { "A4", "A3", "A5", "Carta", "Ofício" };
        if (!string.IsNullOrWhiteSpace(atual) && !lista.Contains(atual)) lista.Insert(0, atual);
        return lista.Distinct().ToList();
    }

    private void RefreshDriverBox(DocumentItem item)
    {
        Lbl_Driver.Text = item.HasDriverSettings
            ? $"Ajustes salvos para {item.DriverSettingsPrinter}: {item.DriverSummary}"
            : "Sem ajustes próprios: vale o padrão do driver.";
        Btn_DiscardDriver.IsEnabled = item.HasDriverSettings;
    }

    private PrintProfile NewDocumentSettings()
    {
        var perfil = _settings.Defaults.Clone();
        if (string.IsNullOrWhiteSpace(perfil.PrinterName)) perfil.PrinterName = _settings.LastPrinter;
        if (_usuarios.Enabled) _usuarios.Rights.Ajustar(perfil);
        return perfil;
    }

    // ----- Páginas: atalhos e "pular"

    private void PageChip_Click(object sender, RoutedEventArgs e)
    {
        var partes = ((sender as FrameworkElement)?.Tag as string ?? "0,0").Split(',');
        AplicarIntervalo(SheetPlanner.BuildSkipRange(int.Parse(partes[0]), int.Parse(partes[1])));
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        var partes = ((sender as FrameworkElement)?.Tag as string ?? "").Split(',');
        if (partes.Length != 2) return;
        int passo = int.Parse(partes[1]);
        if (partes[0] == "ini") _pularInicio = Math.Max(0, _pularInicio + passo);
        else _pularFim = Math.Max(0, _pularFim + passo);
        AplicarIntervalo(SheetPlanner.BuildSkipRange(_pularInicio, _pularFim));
    }

    private void AplicarIntervalo(string intervalo)
    {
        Txt_DocRange.Text = intervalo;
        ApplyToSelected(item => item.Settings.PageRange = intervalo);
        AtualizarPaginasUI();
    }

    // =====================================================================
    //  Divisão: páginas para impressoras e cópias para impressoras
    // =====================================================================

    /// <summary>O arquivo que o painel de divisão mostra: o da linha atual, senão o primeiro selecionado.</summary>
    private DocumentItem? AncoraDaDivisao()
        => Grid_Documents.SelectedItem as DocumentItem ?? SelectedItems().FirstOrDefault();

    /// <summary>Os trechos do arquivo âncora, numa lista que pode mudar (os trechos são os mesmos objetos).</summary>
    private List<PrintSegment> SegmentosDaAncora() => new(AncoraDaDivisao()?.Settings.Segments ?? []);

    private static string ImpressoraDo(PrintSegment seg, DocumentItem ancora)
        => string.IsNullOrWhiteSpace(seg.PrinterName) ? ancora.Settings.PrinterName : seg.PrinterName;

    private static IEnumerable<string> SystemPrinters() => PrinterCatalog.ListPrinterNames();

    /// <summary>Grava os trechos na âncora e, numa cópia, nos outros selecionados. A divisão por trechos desliga a das cópias.</summary>
    private void AplicarSegmentos(List<PrintSegment> lista, bool remontar)
    {
        var ancora = AncoraDaDivisao();
        ApplyToSelected(item =>
        {
            item.Settings.CopyTargets = null;
            item.Settings.Segments = lista.Count == 0 ? null
                : lista.Select(s => ReferenceEquals(item, ancora) ? s : CopiaDoTrecho(s)).ToList();
            item.RaiseSettingsChanged();
        }, remontar);
        if (remontar) MontarDivisaoUI();
        AtualizarResumoDivisao();
    }

    private static PrintSegment CopiaDoTrecho(PrintSegment s) => new()
    {
        Name = s.Name, PageRange = s.PageRange, Auto = s.Auto, PrinterName = s.PrinterName, ColorMode = s.ColorMode,
        Duplex = s.Duplex, PaperSource = s.PaperSource, DriverSettings = s.DriverSettings,
        DriverSummary = s.DriverSummary, DriverPrinter = s.DriverPrinter,
    };

    /// <summary>Ligar a divisão já traz as páginas com cor na impressora colorida e as outras na de P&amp;B.</summary>
    private void DivisaoCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_montandoDivisao || _loadingPanel || AncoraDaDivisao() is not { } ancora) return;
        if (DivisaoCheck.IsChecked == true)
        {
            string Ou(string escolhida) => string.IsNullOrWhiteSpace(escolhida) ? ancora.Settings.PrinterName : escolhida;
            AplicarSegmentos(new List<PrintSegment>
            {
                new() { Name = "Páginas com cor", Auto = SegmentAuto.ComCor, PrinterName = Ou(_settings.SplitColorPrinter),
                        ColorMode = ColorMode.Color, Duplex = ancora.Settings.Duplex },
                new() { Name = "Páginas sem cor", Auto = SegmentAuto.SemCor, PrinterName = Ou(_settings.SplitMonoPrinter),
                        ColorMode = ColorMode.Grayscale, Duplex = ancora.Settings.Duplex },
            }, true);
        }
        else
        {
            ApplyToSelected(i => i.Settings.Segments = null, true);
            MontarDivisaoUI();
            AtualizarResumoDivisao();
        }
    }

    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
        if (AncoraDaDivisao() is not { } ancora) return;
        var lista = SegmentosDaAncora();
        lista.Add(new PrintSegment
        {
            Name = $"Trecho {lista.Count + 1}", PrinterName = ancora.Settings.PrinterName,
            ColorMode = ancora.Settings.ColorMode, Duplex = ancora.Settings.Duplex,
        });
        AplicarSegmentos(lista, true);
    }

    private void AtualizarResumoDivisao()
    {
        if (AncoraDaDivisao() is not { } ancora) { Lbl_ResumoDivisao.Text = ""; return; }
        var p = ancora.Settings;
        var linhas = new List<string>();
        if (SegmentPlanner.IsSplit(p) && ancora.PageCount > 0)
        {
            linhas.AddRange(SegmentPlanner.Expand(ancora).Where(j => j.Pages.Count > 0)
                .Select(j => $"Páginas {SegmentPlanner.ToRange(j.Pages)} → {j.Profile.PrinterName}"));
            if (SegmentPlanner.Orphans(ancora) is > 0 and var orfas)
                linhas.Add($"{orfas} página(s) não caem em nenhum trecho e não saem.");
        }
        else if (CopyPlanner.IsSplit(p))
            linhas.Add("As cópias estão divididas entre impressoras: desligue abaixo para dividir as páginas.");
        linhas.AddRange(CopyPlanner.Problems(p));
        Lbl_ResumoDivisao.Text = string.Join("\n", linhas);
    }

    private void MostrarAbaDividir() => Tabs_Doc.SelectedItem = Tab_Dividir;

    /// <summary>Impressora escolhida na célula de um arquivo dividido em trechos: todos os trechos vão para ela.</summary>
    private void TrocarImpressoraDosTrechos(DocumentItem item, string impressora)
        => ApplyFromCell(item, i =>
        {
            i.Settings.PrinterName = impressora;
            i.ClearDriverSettings();
            foreach (var seg in i.Settings.Segments ?? [])
            {
                seg.PrinterName = impressora;
                seg.PaperSource = "";
                seg.LimparDriver();
            }
        }, printerTouched: true);

    // ----- Cópias divididas entre impressoras

    private List<CopyTarget> CopiasDaAncora() => (AncoraDaDivisao()?.Settings.CopyTargets ?? []).Select(t => new CopyTarget
    {
        PrinterName = t.PrinterName, Copies = t.Copies, PaperSource = t.PaperSource, DriverSettings = t.DriverSettings,
    }).ToList();

    private void AplicarCopias(List<CopyTarget> lista)
    {
        ApplyToSelected(item =>
        {
            item.Settings.CopyTargets = lista.Count == 0 ? null : lista.Select(t => new CopyTarget
            {
                PrinterName = t.PrinterName, Copies = t.Copies, PaperSource = t.PaperSource, DriverSettings = t.DriverSettings,
            }).ToList();
            CopyPlanner.Sync(item.Settings);
            item.RaiseSettingsChanged();
        }, rebuildPlan: true);
        LoadPanel(SelectedItems());
    }

    private void AddCopyTarget_Click(object sender, RoutedEventArgs e)
    {
        if (AncoraDaDivisao() is not { } ancora) return;
        var lista = CopiasDaAncora();
        // A primeira linha é a impressora do arquivo com as cópias que ele já tinha.
        if (lista.Count == 0) lista.Add(new CopyTarget { PrinterName = ancora.Settings.PrinterName, Copies = ancora.Settings.Copies });
        lista.Add(new CopyTarget { Copies = 1 });
        AplicarCopias(lista);
    }

    private void MontarCopiasUI()
    {
        CamposCopias.Children.Clear();
        var lista = CopiasDaAncora();
        var impressoras = SystemPrinters().Where(_usuarios.Rights.AllowsPrinter).ToList();
        for (int i = 0; i < lista.Count; i++)
        {
            var indice = i;
            var linha = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var remover = new Button { Content = "Remover", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0) };
            remover.Click += (_, _) => { var l = CopiasDaAncora(); l.RemoveAt(indice); AplicarCopias(l); };
            DockPanel.SetDock(remover, Dock.Right);
            var copias = new TextBox { Text = lista[i].Copies.ToString(), Width = 50, Margin = new Thickness(6, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            copias.LostFocus += (_, _) =>
            {
                var l = CopiasDaAncora();
                int n = int.TryParse(copias.Text.Trim(), out var v) ? Math.Clamp(v, 0, 999) : 0;
                if (indice >= l.Count || l[indice].Copies == n) return;
                l[indice].Copies = n;
                AplicarCopias(l);
            };
            DockPanel.SetDock(copias, Dock.Right);
            var impressora = new ComboBox { ItemsSource = impressoras, SelectedItem = lista[i].PrinterName };
            impressora.SelectionChanged += (_, _) =>
            {
                var l = CopiasDaAncora();
                if (impressora.SelectedItem is not string nova || indice >= l.Count || l[indice].PrinterName == nova) return;
                // Outra máquina: bandeja e driver eram da anterior.
                l[indice] = new CopyTarget { PrinterName = nova, Copies = l[indice].Copies };
                AplicarCopias(l);
            };
            linha.Children.Add(remover);
            linha.Children.Add(copias);
            linha.Children.Add(impressora);
            CamposCopias.Children.Add(linha);
        }
    }

    // =====================================================================
    //  Células da lista
    // =====================================================================

    private void Grid_Documents_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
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
            combo.ItemsSource = campo switch
            {
                "impressora" => new[] { "escolher..." }.Concat(SystemPrinters().Where(r.AllowsPrinter)).ToList(),
                "papel" => Papeis(item.Settings.PrinterName, item.Settings.PaperSize),
                "bandeja" => Bandejas(item.Settings.PrinterName, item.Settings.PaperSource).Select(b => b.Length == 0 ? "Automática" : b).ToList(),
                "lado" => new[] { Duplex.Simplex, Duplex.Vertical, Duplex.Horizontal, Duplex.Default }.Where(r.AllowsDuplex)
                    .Select(d => CellTextConverter.Lado(d)).ToList(),
                _ => new[] { ColorMode.Grayscale, ColorMode.Color }.Where(r.AllowsColor).Select(CellTextConverter.Cor).ToList(),
            };
            combo.SelectedItem = CurrentCellValue(item, campo);
        }
        finally { _cellLoading = false; }
        combo.Focus();
        combo.IsDropDownOpen = true;
    }

    private void CellCombo_Changed(object sender, SelectionChangedEventArgs e) => AplicarCelula(sender);

    private static string CellTag(ComboBox combo) => combo.Tag as string ?? "";

    private static string CurrentCellValue(DocumentItem item, string campo) => CellTextConverter.Texto(item.Settings, campo);

    /// <summary>O clique começou num botão, combo ou caixa de texto (e não na linha em si)?</summary>
    private static bool StartedOnControl(DependencyObject? origem)
    {
        for (var o = origem; o is not null and not DataGridRow; o = PaiNaArvore(o))
            if (o is ButtonBase or ComboBox or TextBoxBase) return true;
        return false;
    }

    // ----- Colunas: largura, ordem e quais aparecem

    private static string Chave(DataGridColumn coluna) => coluna.Header as string ?? "";

    private GridColumnPref Pref(DataGridColumn coluna)
    {
        var pref = _settings.GridColumns.FirstOrDefault(p => p.Key == Chave(coluna));
        if (pref is null) _settings.GridColumns.Add(pref = new GridColumnPref { Key = Chave(coluna) });
        return pref;
    }

    private void RestoreColumnWidths()
    {
        foreach (var coluna in Grid_Documents.Columns)
            if (_settings.GridColumns.FirstOrDefault(p => p.Key == Chave(coluna)) is { Width: > LarguraMinima } pref)
                coluna.Width = new DataGridLength(pref.Width);
        if (_settings.PreviewWidth > 0) Col_Preview.Width = new GridLength(_settings.PreviewWidth);
        if (_settings.PanelWidth > 0) Col_Panel.Width = new GridLength(_settings.PanelWidth);
    }

    private void RememberColumnWidths()
    {
        foreach (var coluna in Grid_Documents.Columns)
        {
            var mexida = !_larguraFabrica.TryGetValue(coluna, out var fabrica) || !fabrica.Equals(coluna.Width);
            if (ReferenceEquals(coluna, Col_Nome) && _nomeOcupaSobra) Pref(coluna).Width = 0;
            else if (mexida) Pref(coluna).Width = coluna.ActualWidth;
        }
        _settings.PreviewWidth = Col_Preview.ActualWidth;
        _settings.PanelWidth = Col_Panel.ActualWidth;
    }

    /// <summary>Esconde e ordena as colunas como ficou da última vez; o botão direito no cabeçalho escolhe quais aparecem.</summary>
    private void ApplyColumnPrefs()
    {
        foreach (var pref in _settings.GridColumns.Where(p => p.Order >= 0).OrderBy(p => p.Order))
            if (Grid_Documents.Columns.FirstOrDefault(c => Chave(c) == pref.Key) is { } coluna)
                coluna.DisplayIndex = Math.Min(pref.Order, Grid_Documents.Columns.Count - 1);

        var menu = new ContextMenu();
        foreach (var coluna in Grid_Documents.Columns.Where(c => !ReferenceEquals(c, Col_Nome)))
        {
            var pref = _settings.GridColumns.FirstOrDefault(p => p.Key == Chave(coluna));
            if (pref is { Visible: false }) coluna.Visibility = Visibility.Collapsed;
            var opcao = new MenuItem { Header = Chave(coluna), IsCheckable = true, IsChecked = coluna.Visibility == Visibility.Visible };
            opcao.Click += (_, _) =>
            {
                coluna.Visibility = opcao.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                UpdateGroupTotals();   // o que a coluna mostra sai (ou entra) no rótulo de diferenças
            };
            menu.Items.Add(opcao);
        }
        var estilo = new Style(typeof(DataGridColumnHeader));
        estilo.Setters.Add(new Setter(ContextMenuProperty, menu));
        Grid_Documents.ColumnHeaderStyle = estilo;
    }

    private void RememberColumnPrefs()
    {
        foreach (var coluna in Grid_Documents.Columns)
        {
            var pref = Pref(coluna);
            pref.Visible = coluna.Visibility == Visibility.Visible;
            pref.Order = coluna.DisplayIndex;
        }
    }

    /// <summary>Quando a pessoa alarga outra coluna, a do nome deixa de ocupar a sobra.</summary>
    private void WatchColumnWidths()
    {
        var largura = DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
        foreach (var coluna in Grid_Documents.Columns.Where(c => !ReferenceEquals(c, Col_Nome)))
            largura.AddValueChanged(coluna, (_, _) =>
            {
                if (_loading || !_nomeOcupaSobra || !_larguraFabrica.TryGetValue(coluna, out var fabrica) || fabrica.Equals(coluna.Width)) return;
                _nomeOcupaSobra = false;
                Col_Nome.Width = new DataGridLength(Col_Nome.ActualWidth);
            });
    }

    private void FitNameColumn()
    {
        if (!_nomeOcupaSobra)
        {
            // Sobrou espaço à direita da última coluna: o nome volta a ocupá-lo.
            var soma = Grid_Documents.Columns.Where(c => c.Visibility == Visibility.Visible).Sum(c => c.ActualWidth);
            if (soma < Grid_Documents.ActualWidth - 20) _nomeOcupaSobra = true;
        }
        if (_nomeOcupaSobra && !Col_Nome.Width.IsStar) Col_Nome.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
    }

    /// <summary>As chaves de configuração que o rótulo de diferenças mostra: as que não têm coluna própria à vista.</summary>
    private IReadOnlySet<string> VisibleConfigKeys()
    {
        var daColuna = new Dictionary<string, string>
        {
            ["Cópias"] = "copias", ["Impressora"] = "impressora", ["Papel"] = "papel",
            ["Bandeja"] = "bandeja", ["Lado"] = "verso", ["Cor"] = "cor",
        };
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
        Box_Preview.Visibility = _items.Count > 0 && !_settings.PreviewCollapsed ? Visibility.Visible : Visibility.Collapsed;
        Btn_PreviewToggle.Content = _settings.PreviewCollapsed ? "Mostrar" : "Recolher";
    }

    private void PreviewToggle_Click(object sender, RoutedEventArgs e)
    {
        _settings.PreviewCollapsed = !_settings.PreviewCollapsed;
        UpdatePreviewColumn();
        RefreshPreview();
    }

    private void UpdateTotals()
    {
        if (_bulkAdd) return;
        var prontos = ProntosParaFila(_items);
        var orcamento = CostEstimator.EstimateBatch(prontos, _settings.CostTable);
        Lbl_Totals.Text = _items.Count == 0 ? "" :
            $"{_items.Count} arquivo(s) · {prontos.Count} pronto(s) · {orcamento.PhysicalSheets} folhas" +
            (_usuarios.Rights.SeeCost ? " · " + orcamento.Total.ToString("C2", Br) : "") +
            (_fila.ArquivosEsperando > 0 ? $" · {_fila.ArquivosEsperando} esperando na fila" : "");
        if (!_esperandoAnalise)
            Btn_Print.Content = prontos.Count > 0 ? $"Imprimir tudo ({prontos.Count})" : "Imprimir tudo";
    }

    /// <summary>Uma ficha por impressora usada na lista: arquivos e folhas, vermelha quando a impressora não está pronta.</summary>
    private void RefreshPrinterChips()
    {
        Wrap_Printers.Children.Clear();
        foreach (var (nome, conta) in FolhasPorImpressora(_items.ToList()).OrderBy(k => k.Key))
        {
            var status = string.IsNullOrWhiteSpace(nome) ? null : PrinterCatalog.GetStatus(nome);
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
        var conta = new Dictionary<string, (int arquivos, int folhas)>(StringComparer.CurrentCultureIgnoreCase);
        void Somar(string impressora, int folhas)
        {
            conta.TryGetValue(impressora, out var atual);
            conta[impressora] = (atual.arquivos + 1, atual.folhas + folhas);
        }
        foreach (var item in itens)
        {
            var p = item.Settings;
            if (CopyPlanner.IsSplit(p))
            {
                int total = Math.Max(1, CopyPlanner.TotalCopies(p));
                foreach (var job in CopyPlanner.Expand(p)) Somar(job.Profile.PrinterName, item.SheetsEstimated * job.Profile.Copies / total);
            }
            else if (SegmentPlanner.IsSplit(p) && item.PageCount > 0)
            {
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
        ShowPreview(item, ReferenceEquals(item, _previewItem) ? _previewSide : 0);
    }

    private void PreviewSide_Click(object sender, RoutedEventArgs e)
    {
        if (_previewItem is null || (sender as FrameworkElement)?.Tag is not string passo) return;
        ShowPreview(_previewItem, Math.Max(0, _previewSide + int.Parse(passo)));
    }

    /// <summary>Desenha a face <paramref name="lado"/> do arquivo como ela vai sair, em segundo plano.</summary>
    private async void ShowPreview(DocumentItem? item, int lado = 0)
    {
        _previewCts?.Cancel();
        _previewItem = item;
        _previewSide = lado;
        PreencherResumo(item);
        Img_Preview.Source = null;
        Lbl_PreviewSide.Text = "";
        Btn_PrevSide.IsEnabled = Btn_NextSide.IsEnabled = false;
        if (item is null) { Lbl_PreviewInfo.Text = _items.Count == 0 ? "" : "Escolha um arquivo para ver como ele sai."; return; }
        if (item.PageCount <= 0) { Lbl_PreviewInfo.Text = "Lendo o arquivo..."; return; }
        if (Box_Preview.Visibility != Visibility.Visible) return;

        var cts = _previewCts = new CancellationTokenSource();
        Lbl_PreviewInfo.Text = "Desenhando...";
        try
        {
            var (imagem, face, faces) = await Task.Run(() =>
            {
                int n = _preview.SheetCount(item);
                int f = Math.Clamp(lado, 0, Math.Max(0, n - 1));
                using var bmp = n == 0 ? null : _preview.Render(item, f, 700, cts.Token);
                return (bmp is null ? null : ParaImagem(bmp), f, n);
            }, cts.Token);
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
            if (!cts.IsCancellationRequested) Lbl_PreviewInfo.Text = "Não consegui desenhar este arquivo:\n" + ex.Message;
        }
    }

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
        foreach (var achado in item.Findings.Where(f => f.Severity != PreflightSeverity.Info))
            ColumnStrip.Add(new(achado.Severity == PreflightSeverity.Blocking ? "Impede" : "Aviso", achado.Message, false));
        if (item.SheetChanges.Count > 0) ColumnStrip.Add(new("Ficha aplicada", string.Join("\n", item.SheetChanges), true));
        if (item.RoutedBy is not null) ColumnStrip.Add(new("Palavra: " + item.RoutedBy, item.Settings.PrinterName, null));
        if (item.HasDriverSettings) ColumnStrip.Add(new("Driver", item.DriverSummary ?? "", null));
        if (item.WasPrinted) ColumnStrip.Add(new("Já impresso", $"{item.PrintCount} vez(es), {item.PrintedAt:dd/MM HH:mm}", null));
    }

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
        try { return string.IsNullOrWhiteSpace(hex) ? padrao : System.Drawing.ColorTranslator.FromHtml(hex); }
        catch { return padrao; }
    }

    // =====================================================================
    //  Imprimir
    // =====================================================================

    private void SetBusy(bool busy, string mensagem)
    {
        _busy = busy;
        Btn_Cancel.IsEnabled = busy || !_analise.IsCompleted;
        Lbl_Progress.Text = mensagem;
        UpdateTotals();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        CancelarAnalise();
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!await PodeImprimirAsync()) return;
        var todos = VisibleItems();
        var prontos = ProntosParaFila(todos);
        if (prontos.Count == 0)
        {
            MessageBox.Show("Nenhum arquivo da lista está pronto para imprimir. Confira a coluna Situação.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ConfirmarEImprimir(prontos, todos.Count(i => !i.CanPrint), false,
            prontos.Count == 1 ? "Imprimir 1 arquivo da lista?" : $"Imprimir os {prontos.Count} arquivos da lista?");
    }

    private async void PrintSelected_Click(object sender, RoutedEventArgs e)
    {
        var marcados = VisibleItems().Where(SelectedItems().Contains).ToList();
        if (marcados.Count == 0 || !await PodeImprimirAsync(marcados)) return;
        var prontos = ProntosParaFila(marcados);
        if (prontos.Count == 0)
        {
            MessageBox.Show(marcados.Any(EmImpressao)
                    ? "Os selecionados já estão na fila."
                    : "Nenhum dos selecionados está pronto para imprimir. Confira a coluna Situação.",
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ConfirmarEImprimir(prontos, marcados.Count - prontos.Count, false,
            prontos.Count == 1 ? "Imprimir o arquivo selecionado?" : $"Imprimir os {prontos.Count} arquivos selecionados?");
    }

    private async void PrintSingle(DocumentItem item)
    {
        if (!await PodeImprimirAsync(new[] { item })) return;
        if (EmImpressao(item) || !item.CanPrint)
        {
            MessageBox.Show(EmImpressao(item) ? "Este arquivo já está na fila." : "Este arquivo não está pronto: " + item.Message,
                "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ConfirmarEImprimir(new List<DocumentItem> { item }, 0, false, $"Imprimir só \"{item.FileName}\"?");
    }

    /// <summary>
    /// Mostra o resumo do lote (arquivos, folhas, custo, impressoras, divisões, avisos) e, confirmado,
    /// põe o lote na fila. <paramref name="avulso"/>: o lote leva uma configuração emprestada (uma parte do arquivo).
    /// </summary>
    private bool ConfirmarEImprimir(List<DocumentItem> itens, int deFora, bool avulso, string titulo)
    {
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
        if (_usuarios.Rights.SeeCost) req.Rows.Add(("Custo estimado", orcamento.Total.ToString("C2", Br)));
        foreach (var g in FolhasPorImpressora(itens).OrderByDescending(x => x.Value.folhas))
        {
            req.Details.Add($"{(string.IsNullOrWhiteSpace(g.Key) ? "(sem impressora)" : g.Key)}: {g.Value.arquivos} arquivo(s), {g.Value.folhas} folhas");
            AddPrinterWarning(req, g.Key);
        }
        foreach (var grupo in itens.Select(i => i.Group).OfType<OrderGroup>().Distinct())
        {
            if (grupo.HasAlerts) req.Warnings.Add(grupo.Title + ": " + grupo.AlertLine);
            if (grupo.HasNotes) req.Warnings.Add(grupo.Title + ": acabamento a fazer na mão: " + grupo.NotesLine);
        }
        AdicionarDivisao(req, itens);
        if (deFora > 0) req.Warnings.Add($"{deFora} arquivo(s) ficarão de fora por não estarem prontos.");

        if (!PermissaoPermiteImprimir(itens)) return false;
        if (!ConfirmPrintDialog.Confirm(this, req)) return false;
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
            if (CopyPlanner.IsSplit(p))
                req.Details.Add($"{item.FileName}: cópias divididas — " +
                    string.Join(", ", CopyPlanner.Expand(p).Select(j => $"{j.Profile.Copies} na {j.Profile.PrinterName}")));
            else if (SegmentPlanner.IsSplit(p))
            {
                req.Details.Add($"{item.FileName}: páginas divididas — " + string.Join(", ", SegmentPlanner.Expand(item)
                    .Where(j => j.Pages.Count > 0).Select(j => $"{SegmentPlanner.ToRange(j.Pages)} na {j.Profile.PrinterName}")));
                if (SegmentPlanner.Orphans(item) is > 0 and var orfas)
                    req.Warnings.Add($"{item.FileName}: {orfas} página(s) não caem em nenhum trecho e não vão sair.");
            }
            foreach (var problema in CopyPlanner.Problems(p))
                req.Warnings.Add($"{item.FileName}: {problema}");
        }
    }

    /// <summary>Põe o lote na fila. Se nada está imprimindo, a rodada começa; senão, o lote sai na próxima volta dela.</summary>
    private async Task RunPrintAsync(List<DocumentItem> itens)
    {
        var entraram = _fila.Enfileirar(itens);
        if (entraram.Count == 0) return;
        if (_busy)
        {
            Lbl_Progress.Text = $"{entraram.Count} arquivo(s) entraram na fila e saem depois do lote atual.";
            UpdateTotals();
            return;
        }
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
        if (Directory.Exists(_settings.LastChosenFolder)) dlg.InitialDirectory = _settings.LastChosenFolder;
        if (dlg.ShowDialog(this) != true) return;
        _settings.LastChosenFolder = Path.GetDirectoryName(dlg.FileNames[0]) ?? "";
        AddFiles(dlg.FileNames.ToList());
    }

    private async void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Importar pasta de pedidos", Multiselect = true };
        if (Directory.Exists(_settings.LastImportFolder)) dlg.InitialDirectory = _settings.LastImportFolder;
        if (dlg.ShowDialog(this) != true) return;
        _settings.LastImportFolder = dlg.FolderNames[0];
        await ImportarPastasAsync(dlg.FolderNames);
    }

    /// <summary>Lê as pastas, mostra a prévia (pedidos, fichas, conferência) e põe na lista o que a pessoa confirmar.</summary>
    private async Task ImportarPastasAsync(IEnumerable<string> pastas)
    {
        List<ScannedOrder> pedidos;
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

        var rotas = pedidos.ToDictionary(o => o, MatchForOrder);
        var rotasPartes = new Dictionary<ScannedPart, KeywordMatch?>();
        foreach (var pedido in pedidos)
            foreach (var parte in pedido.Parts)
                rotasPartes[parte] = MatchForPart(pedido, parte, rotas[pedido]);

        var naLista = _items.Select(i => i.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var impressora = NewDocumentSettings().PrinterName;
        var linhas = pedidos.Select(o => BuildImportRow(o, impressora, rotas[o], o.Files.Count(f => naLista.Contains(f.Path)), rotasPartes)).ToList();
        var previa = new ImportPreviewWindow(linhas, FinishingNote(pedidos)) { Owner = this };
        if (previa.ShowDialog() != true) return;
        await AddOrdersAsync(pedidos, previa.AplicarFichas, rotas, rotasPartes);
    }

    private KeywordMatch? MatchForOrder(ScannedOrder order)
        => _settings.Keywords.EnabledCount == 0 ? null
            : _settings.Keywords.Match(_settings.Keywords.BuildHaystack(order.Sheet?.RawText, order.FolderName, ""));

    /// <summary>A parte com ficha própria pode ter a sua palavra; sem ela, vale a rota do pedido.</summary>
    private KeywordMatch? MatchForPart(ScannedOrder order, ScannedPart part, KeywordMatch? rotaDoPedido)
    {
        if (part.Sheet is null || _settings.Keywords.EnabledCount == 0) return rotaDoPedido;
        return _settings.Keywords.Match(_settings.Keywords.BuildHaystack(TextoDasFichas(order.Sheet, part.Sheet), part.Name, ""))
               ?? rotaDoPedido;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Pastas soltas na janela são pedidos (passam pela prévia); PDFs soltos entram como arquivos soltos.</summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] caminhos) return;
        if ((DateTime.Now - _ultimoArrasto).TotalMilliseconds < 500) return;   // o mesmo arrasto chegando duas vezes
        _ultimoArrasto = DateTime.Now;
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
        if (!_licenca.IsActivated)
            MostrarAtivacao(_licenca.Status == LicenseStatus.NeedsActivation ? _licenca.Message : null);
        if (!EntrarComACopiaLocal()) return;   // desistiu do login: a janela já fechou
        AtualizarFaixaLicenca();

        try { await _licenca.CheckAsync(); }
        catch (Exception ex) { App.LogQuiet(ex); }
        AtualizarFaixaLicenca();
        if (_licenca.Status == LicenseStatus.NeedsActivation)
            MostrarAtivacao(_licenca.Message);
        else if (TesteAcabou())
            new TrialOverWindow(_licenca) { Owner = this }.ShowDialog();

        try { await AtualizarUsuariosAsync(); }
        catch (Exception ex) { App.LogQuiet(ex); }
    }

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
        if (_licenca.CanPrint) return true;
        if (_licenca.Status is LicenseStatus.NotActivated or LicenseStatus.NeedsActivation)
            MostrarAtivacao(_licenca.Status == LicenseStatus.NeedsActivation ? _licenca.Message : null);
        else if (TesteAcabou())
            new TrialOverWindow(_licenca) { Owner = this }.ShowDialog();
        else
            new BlockedWindow(_licenca) { Owner = this }.ShowDialog();
        AtualizarFaixaLicenca();
        return _licenca.CanPrint;
    }
}

/// <summary>O texto das células de configuração da lista (impressora, papel, bandeja, lado, cor).</summary>
public sealed class CellTextConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is PrintProfile p ? Texto(p, parameter as string ?? "") : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public static string Texto(PrintProfile p, string campo) => campo switch
    {
        "impressora" => string.IsNullOrWhiteSpace(p.PrinterName) ? "escolher..." : p.PrinterName,
        "papel" => p.PaperSize,
        "bandeja" => string.IsNullOrWhiteSpace(p.PaperSource) ? "Automática" : p.PaperSource,
        "lado" => Lado(p.Duplex),
        "cor" => Cor(p.ColorMode),
        _ => "",
    };

    public static string Lado(Duplex d) => d switch
    {
        Duplex.Vertical => "Frente e verso - borda maior",
        Duplex.Horizontal => "Frente e verso - borda menor",
        Duplex.Default => "Padrão da impressora",
        _ => "Só frente",
    };

    public static string Cor(ColorMode c) => c == ColorMode.Grayscale ? "Preto e branco" : "Colorido";
}
