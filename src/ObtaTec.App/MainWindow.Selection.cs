/*
 * Holds the main window's state and links the grid selection to the settings panel, the page-range
 * shortcuts and the split tab. A selection change reloads the panel from the selected items,
 * blanks values that differ among them, and refreshes the file position and the preview. Panel
 * edits go through ApplyToSelected, which changes each editable selected item, re-estimates it,
 * and refreshes the preview and the totals. The split tab works from an anchor item: segments and
 * copy targets are read from it as a new list, edited, and written back to every editable selected
 * item, with items other than the anchor getting their own copies. Turning on a segment split
 * clears the copy targets.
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
    // ----- Estado da janela
    private bool _busy;                          // uma rodada de impressão em andamento
    private CancellationTokenSource? _cts;       // cancela a impressão
    private bool _bulkAdd;                       // entrando muitos de uma vez: os totais esperam o fim
    private OrderGroup? _loose;                  // "Arquivos soltos"
    /// <summary>
    /// DivisaoCheck_Changed ignores the checkbox while this is true.
    /// </summary>
    private bool _montandoDivisao;
    /// <summary>
    /// True during LoadPanel so handlers that check it (DivisaoCheck_Changed) do not write the
    /// loaded values back to the items.
    /// </summary>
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
    /// <summary>
    /// The preview side is kept only while the same item stays previewed; otherwise the preview
    /// starts at side 0.
    /// </summary>
    private int _previewSide;
    /// <summary>
    /// Skip counts for the start and end of the page range, changed by Skip_Click and never below
    /// zero.
    /// </summary>
    private int _pularInicio, _pularFim;

    /// <summary>
    /// Brazilian culture used to format the cost estimate as currency in the print summary.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    private const string FiltroSessao = "Trabalho do ObtaTec (*.obtatec)|*.obtatec";
    /// <summary>Largura abaixo da qual uma coluna conta como "não mexida".</summary>
    private const double LarguraMinima = 24;

    private sealed partial class CargaDoPainel
    {
        /// <summary>
        /// Holds one panel load: the window and the selected items that can still be edited, which
        /// LoadPanel compares through MarcarMisturado.
        /// </summary>
        internal MainWindow janela = null!;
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
        // The panel, the file position and the preview all follow the list's selection.
        var itens = SelectedItems();
        AtualizarPainelHabilitado();
        LoadPanel(itens);
        UpdateFilePosition();
        // The focused row is preferred; without one, the first selected item is used.
        var item = Grid_Documents.SelectedItem as DocumentItem ?? itens.FirstOrDefault();
        ShowPreview(item, ReferenceEquals(item, _previewItem) ? _previewSide : 0);
        // Arquivo escolhido dentro de uma parte fechada: a parte abre para ele aparecer.
        if (!_naoAbrirParte && item is { Part: { IsReal: true, IsExpanded: false } parte })
            parte.IsExpanded = true;
    }

    /// <summary>Enche o painel com a configuração da seleção. O que difere entre os arquivos fica em branco.</summary>
    private void LoadPanel(List<DocumentItem> itens)
    {
        // Only items not being printed are editable, and only they are compared when looking for
        // mixed values.
        var c = new CargaDoPainel { janela = this };
        c.editaveis = itens.Where(c.NaoEmImpressao).ToList();
        // The panel shows the focused row when it is part of the selection, otherwise the first
        // selected item.
        var item = Grid_Documents.SelectedItem as DocumentItem is { } atual && itens.Contains(atual) ? atual : itens.FirstOrDefault();

        // The flag covers the whole load and is reset in finally, including the early return when
        // nothing is selected.
        _loadingPanel = true;
        // The list of mixed fields is rebuilt from scratch on each load.
        _misturados.Clear();
        try
        {
            if (item is null)
            {
                // With nothing selected, the labels show "-" and the split and copy panels are
                // rebuilt from a missing anchor.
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
            // A saddle-stitch booklet sets its own imposition, so N-up is disabled while it is
            // chosen.
            bool livreto = p.Imposition == ImpositionMode.SaddleStitchBooklet;
            Escolher(Cmb_DocBooklet, livreto);
            Escolher(Cmb_DocNUp, p.NUp);
            Cmb_DocNUp.IsEnabled = !livreto;
            Escolher(Cmb_DocScale, p.ScaleMode);
            Box_Zoom.Visibility = p.ScaleMode == ScaleMode.Custom ? Visibility.Visible : Visibility.Collapsed;
            // The zoom is shown as a whole number, so 99.6 becomes 100.
            Txt_DocZoom.Text = ((int)Math.Round(p.ZoomPercent)).ToString();
            Escolher(Cmb_DocDpi, p.RenderDpi);
            // With a copy split, the copies box shows the total across targets; for example,
            // targets of 3 and 2 show 5.
            Txt_DocCopies.Text = (CopyPlanner.IsSplit(p) ? CopyPlanner.TotalCopies(p) : p.Copies).ToString();
            Chk_DocCollate.IsChecked = p.Collate;
            Txt_DocRange.Text = p.PageRange;
            Txt_DocWatermark.Text = p.WatermarkText ?? "";

            // Each combo is blanked and its label added to the mixed list when the editable items
            // disagree on that setting.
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
            // A null watermark and an empty one count as the same value.
            if (c.editaveis.Select(i => i.Settings.WatermarkText ?? "").Distinct().Count() > 1) { Txt_DocWatermark.Text = ""; _misturados.Add("marca d'água"); }

            RefreshDriverBox(item);
            RefreshPanelFacts();
            AtualizarPaginasUI(abrirAvancado: true);
            MontarDivisaoUI();
            MontarCopiasUI();
        }
        finally { _loadingPanel = false; }
    }

    /// <summary>
    /// Matches on ComboItem&lt;T&gt;.Value; when no item matches, the selection becomes null and
    /// the combo shows blank.
    /// </summary>
    private static void Escolher<T>(ComboBox cmb, T valor)
        => cmb.SelectedItem = cmb.Items.OfType<ComboItem<T>>().FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, valor));

    /// <summary>
    /// A blank or foreign selection, such as a combo blanked as mixed, yields the fallback.
    /// </summary>
    private static T ValueOr<T>(ComboBox cmb, T padrao) => cmb.SelectedItem is ComboItem<T> item ? item.Value : padrao;

    /// <summary>Aplica a mudança aos selecionados que ainda podem mudar e refaz as contas deles.</summary>
    private void ApplyToSelected(Action<DocumentItem> mudar, bool rebuildPlan = false)
    {
        var alvos = EditaveisDaSelecao();
        if (alvos.Count == 0) return;
        // The items are marked before the change is made.
        MarcarMexidos(alvos);
        foreach (var item in alvos)
        {
            mudar(item);
            // Each item is re-estimated right after its own change, so the totals refreshed below
            // see the new values.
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
        // Index 0 is a prompt placeholder, not a preset, and the combo is reset to it.
        Cmb_Preset.ItemsSource = new[] { "Aplicar predefinição..." }.Concat(_settings.Profiles.Select(p => p.Name)).ToList();
        Cmb_Preset.SelectedIndex = 0;
    }

    /// <summary>As bandejas e os papéis da impressora, como o driver dela diz (só as bandejas liberadas).</summary>
    private void FillTraysAndPapers(string impressora, string bandejaSelecionada, string? papelSelecionado)
    {
        // The empty tray name is shown as "Automática" but stored as "".
        Cmb_DocTray.ItemsSource = Bandejas(impressora, bandejaSelecionada).Select(b => ComboItem.Of(b.Length == 0 ? "Automática" : b, b)).ToList();
        Escolher(Cmb_DocTray, bandejaSelecionada ?? "");
        Cmb_DocPaper.ItemsSource = Papeis(impressora, papelSelecionado).Select(p => ComboItem.Of(p, p)).ToList();
        Escolher(Cmb_DocPaper, papelSelecionado ?? "");
    }

    /// <summary>"" (automática) e as bandejas da impressora; a já escolhida entra mesmo fora da lista.</summary>
    private List<string> Bandejas(string impressora, string? atual)
    {
        // The empty entry always comes first, so automatic is available even for a printer with no
        // driver data.
        var lista = new List<string> { "" };
        var det = string.IsNullOrWhiteSpace(impressora) ? null : PrinterCatalog.Describe(impressora);
        // Only trays the user's rights allow are offered, and a blank or unknown printer yields
        // none.
        lista.AddRange((det?.Trays ?? new()).Select(t => t.Name).Where(_usuarios.Rights.AllowsTray));
        // The current tray is added even when it is not listed or not allowed, so the existing
        // setting still shows.
        if (!string.IsNullOrWhiteSpace(atual) && !lista.Contains(atual)) lista.Add(atual);
        return lista.Distinct().ToList();
    }

    private static List<string> Papeis(string impressora, string? atual)
    {
        var det = string.IsNullOrWhiteSpace(impressora) ? null : PrinterCatalog.Describe(impressora);
        // Driver paper sizes are used when there are any, otherwise a fixed list; a missing
        // current size is put at the front.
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
        // The defaults are cloned so later edits to this profile do not change them; a blank
        // printer falls back to the last one used.
        var perfil = _settings.Defaults.Clone();
        if (string.IsNullOrWhiteSpace(perfil.PrinterName)) perfil.PrinterName = _settings.LastPrinter;
        // With users enabled, the profile is adjusted to the current user's rights.
        if (_usuarios.Enabled) _usuarios.Rights.Ajustar(perfil);
        return perfil;
    }

    // ----- Páginas: atalhos e "pular"

    private void PageChip_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds "start,end" skip counts, and a missing Tag becomes "0,0", which skips
        // nothing.
        var partes = ((sender as FrameworkElement)?.Tag as string ?? "0,0").Split(',');
        AplicarIntervalo(SheetPlanner.BuildSkipRange(int.Parse(partes[0]), int.Parse(partes[1])));
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // The Tag's first part picks the side ("ini" for the start, anything else for the end) and
        // the second is the step; for example, a start count of 1 with a step of -2 becomes 0, not
        // -1.
        var partes = ((sender as FrameworkElement)?.Tag as string ?? "").Split(',');
        if (partes.Length != 2) return;
        int passo = int.Parse(partes[1]);
        if (partes[0] == "ini") _pularInicio = Math.Max(0, _pularInicio + passo);
        else _pularFim = Math.Max(0, _pularFim + passo);
        AplicarIntervalo(SheetPlanner.BuildSkipRange(_pularInicio, _pularFim));
    }

    private void AplicarIntervalo(string intervalo)
    {
        // The text box is updated first so the panel shows the range being applied.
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

    /// <summary>
    /// A segment with no printer of its own prints on the anchor file's printer.
    /// </summary>
    private static string ImpressoraDo(PrintSegment seg, DocumentItem ancora)
        => string.IsNullOrWhiteSpace(seg.PrinterName) ? ancora.Settings.PrinterName : seg.PrinterName;

    private static IEnumerable<string> SystemPrinters() => PrinterCatalog.ListPrinterNames();

    /// <summary>Grava os trechos na âncora e, numa cópia, nos outros selecionados. A divisão por trechos desliga a das cópias.</summary>
    private void AplicarSegmentos(List<PrintSegment> lista, bool remontar)
    {
        // The anchor keeps the very segment objects in the list, while other items get copies, so
        // editing one item's segment never changes another's.
        var ancora = AncoraDaDivisao();
        ApplyToSelected(item =>
        {
            // A segment split turns off the copy split on every changed item.
            item.Settings.CopyTargets = null;
            item.Settings.Segments = lista.Count == 0 ? null
                : lista.Select(s => ReferenceEquals(item, ancora) ? s : CopiaDoTrecho(s)).ToList();
            item.RaiseSettingsChanged();
        }, remontar);
        if (remontar) { MontarDivisaoUI(); MontarCopiasUI(); }   // as cópias divididas acabaram de ser desligadas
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
        // Ignored while the split panel is being built, while the panel loads, or when there is no
        // anchor.
        if (_montandoDivisao || _loadingPanel || AncoraDaDivisao() is not { } ancora) return;
        if (DivisaoCheck.IsChecked == true)
        {
            // A blank configured split printer falls back to the anchor's own printer.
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
            // Unchecking removes the segments from every editable selected item, not just the
            // anchor.
            ApplyToSelected(i => i.Settings.Segments = null, true);
            MontarDivisaoUI();
            AtualizarResumoDivisao();
        }
    }

    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
        if (AncoraDaDivisao() is not { } ancora) return;
        // The new segment is named by position, so with two existing it becomes "Trecho 3", and it
        // inherits the anchor's printer, colour and duplex.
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
        // Page lines need a known page count; a file with none gets only the copy-split note or
        // the problems.
        if (SegmentPlanner.IsSplit(p) && ancora.PageCount > 0)
        {
            linhas.AddRange(SegmentPlanner.Expand(ancora).Where(j => j.Pages.Count > 0)
                .Select(j => $"Páginas {SegmentPlanner.ToRange(j.Pages)} → {j.Profile.PrinterName}"));
            if (SegmentPlanner.Orphans(ancora) is > 0 and var orfas)
                linhas.Add($"{orfas} página(s) não caem em nenhum trecho e não saem.");
        }
        else if (CopyPlanner.IsSplit(p))
            linhas.Add("As cópias estão divididas entre impressoras: desligue abaixo para dividir as páginas.");
        // Copy-target problems are listed in every case.
        linhas.AddRange(CopyPlanner.Problems(p));
        Lbl_ResumoDivisao.Text = string.Join("\n", linhas);
    }

    private void MostrarAbaDividir() => Tabs_Doc.SelectedItem = Tab_Dividir;

    /// <summary>Impressora escolhida na célula de um arquivo dividido em trechos: todos os trechos vão para ela.</summary>
    private void TrocarImpressoraDosTrechos(DocumentItem item, string impressora)
        => ApplyFromCell(item, i =>
        {
            // A new printer makes the saved driver settings stale, so they are cleared on the file
            // and on each segment, along with each segment's tray.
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
            // Each item gets its own target objects, and an empty list stores null, which turns
            // the copy split off.
            item.Settings.CopyTargets = lista.Count == 0 ? null : lista.Select(t => new CopyTarget
            {
                PrinterName = t.PrinterName, Copies = t.Copies, PaperSource = t.PaperSource, DriverSettings = t.DriverSettings,
            }).ToList();
            // Sync runs after the targets are stored.
            CopyPlanner.Sync(item.Settings);
            item.RaiseSettingsChanged();
        }, rebuildPlan: true);
        // The panel is reloaded because the copies box shows the new total across targets.
        LoadPanel(SelectedItems());
    }

    private void AddCopyTarget_Click(object sender, RoutedEventArgs e)
    {
        if (AncoraDaDivisao() is not { } ancora) return;
        var lista = CopiasDaAncora();
        // A primeira linha é a impressora do arquivo com as cópias que ele já tinha.
        if (lista.Count == 0) lista.Add(new CopyTarget { PrinterName = ancora.Settings.PrinterName, Copies = ancora.Settings.Copies });
        // The added target starts with 1 copy and no printer until one is picked in its row.
        lista.Add(new CopyTarget { Copies = 1 });
        AplicarCopias(lista);
    }

    private void MontarCopiasUI()
    {
        CamposCopias.Children.Clear();
        var lista = CopiasDaAncora();
        // Only printers the user's rights allow are offered.
        var impressoras = SystemPrinters().Where(_usuarios.Rights.AllowsPrinter).ToList();
        for (int i = 0; i < lista.Count; i++)
        {
            // The row index is captured for the handlers, which re-read the anchor's current
            // targets and check the index is still in range before changing anything.
            var indice = i;
            var linha = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var remover = new Button { Content = "Remover", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0) };
            remover.Click += (_, _) => { var l = CopiasDaAncora(); if (indice < l.Count) l.RemoveAt(indice); AplicarCopias(l); };
            DockPanel.SetDock(remover, Dock.Right);
            var copias = new TextBox { Text = lista[i].Copies.ToString(), Width = 50, Margin = new Thickness(6, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            copias.LostFocus += (_, _) =>
            {
                var l = CopiasDaAncora();
                // Unparsable text counts as 0 and values are clamped to 0–999, so "1500" becomes
                // 999; an unchanged count applies nothing.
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
}
