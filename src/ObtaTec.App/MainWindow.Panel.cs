/*
 * Keeps the per-document settings panel in step with the selected documents and writes the user's
 * edits back to them. Display methods read the focused or first selected item and fill labels,
 * page chips and a per-file summary of what the page range selects. Change handlers return early
 * while _loadingPanel is set and otherwise hand the new value to ApplyToSelected. Driver settings
 * are treated as belonging to one printer, so they are cleared on a printer change and applied
 * only to items on the dialog's printer. Presets and copy-to-selected replace Settings with
 * clones, then re-estimate each item and refresh the totals.
 */
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using ObtaTec.Core.Models;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Printing;

namespace ObtaTec.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the page-range area from the focused item's PageRange. When abrirAvancado is true,
    /// the advanced expander opens for a free-form range and closes for a recognised skip form.
    /// </summary>
    private void AtualizarPaginasUI(bool abrirAvancado = false)
    {
        var itens = this.SelectedItems();
        // The grid's focused row wins, then the first selected item. With neither, the range is
        // treated as empty.
        var item = Grid_Documents.SelectedItem as DocumentItem ?? itens.FirstOrDefault();
        string intervalo = item?.Settings.PageRange ?? "";

        // From FrasePular, ini is the number of pages skipped at the start and fim the number left
        // off at the end. Both are stored as 0 when the text is not a skip form.
        bool pular = SheetPlanner.TryReadSkipRange(intervalo, out int ini, out int fim);
        _pularInicio = pular ? ini : 0;
        _pularFim = pular ? fim : 0;
        Lbl_SkipStart.Text = pular ? ini.ToString() : "-";
        Lbl_SkipEnd.Text = pular ? fim.ToString() : "-";

        // Chips are matched on their Tag string, so a chip for skipping one page at the start must
        // carry the Tag "1,0".
        string aceso = pular ? $"{ini},{fim}" : "";
        AcenderChips(Wrap_PageChips, aceso, "PageChipOn", "PageChip");

        Lbl_RangeSentence.Text = pular
            ? FrasePular(ini, fim)
            : $"Intervalo escrito: {intervalo}. Vale igual para cada arquivo selecionado.";

        if (abrirAvancado)
            Exp_RangeAdvanced.IsExpanded = !pular;

        // Em quais arquivos cai, de verdade. O intervalo é o mesmo para todos,
        // mas cada paginação é a de cada arquivo.
        Lbl_RangeFiles.Inlines.Clear();
        // Uses the whole selection, falling back to the focused item alone when nothing is
        // selected.
        var alvos = itens.Count > 0 ? itens : (item != null ? [item] : new List<DocumentItem>());
        // An empty range or no target files hides the summary instead of listing files.
        if (string.IsNullOrWhiteSpace(intervalo) || alvos.Count == 0)
        {
            Lbl_RangeFiles.Visibility = Visibility.Collapsed;
            return;
        }
        // At most six files get a line. Any others are counted in a closing "e mais N" line.
        foreach (var doc in alvos.Take(6))
        {
            // Line breaks go between entries, never before the first.
            if (Lbl_RangeFiles.Inlines.Count > 0)
                Lbl_RangeFiles.Inlines.Add(new LineBreak());

            string efeito;
            bool vazio = false;
            // A page count of zero or less means the file is not analysed yet, so the range cannot
            // be resolved against it.
            if (doc.PageCount <= 0)
            {
                efeito = "ainda analisando";
            }
            else if (!SheetPlanner.TryParsePageRange(intervalo, doc.PageCount, out var paginas))
            {
                efeito = $"nada para imprimir (o arquivo tem {doc.PageCount} pág.)";
                vazio = true;
            }
            else
            {
                // Treats paginas as ascending zero-based indexes with no repeats. The count then
                // equals the span exactly when no page is missing. {2,3,4} gives 3 = 4-2+1 and
                // reads "páginas 3 a 5". {0,2} gives 2 ≠ 3 and reads "2 de N páginas".
                bool corrido = paginas.Count == paginas[^1] - paginas[0] + 1;
                efeito = corrido
                    ? (paginas.Count == 1
                        ? $"página {paginas[0] + 1}"
                        : $"páginas {paginas[0] + 1} a {paginas[^1] + 1} (de {doc.PageCount})")
                    : $"{paginas.Count} de {doc.PageCount} páginas";
            }

            Lbl_RangeFiles.Inlines.Add(new Run($"{doc.FileName}: ") { Foreground = Paint.Muted });
            Lbl_RangeFiles.Inlines.Add(new Run(efeito) { Foreground = vazio ? Paint.ErrFg : Paint.Text, FontWeight = FontWeights.SemiBold });
        }
        if (alvos.Count > 6)
        {
            Lbl_RangeFiles.Inlines.Add(new LineBreak());
            Lbl_RangeFiles.Inlines.Add(new Run($"e mais {alvos.Count - 6} arquivo(s)") { Foreground = Paint.Muted });
        }
        Lbl_RangeFiles.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Sets the on style on each Button child whose Tag equals aceso and the off style on the rest.
    /// Other child types are left alone. FindResource throws if a style key is missing.
    /// </summary>
    private void AcenderChips(Panel painel, string aceso, string estiloLigado, string estiloDesligado)
    {
        var ligado = (Style)FindResource(estiloLigado);
        var desligado = (Style)FindResource(estiloDesligado);
        foreach (Button chip in painel.Children.OfType<Button>())
            chip.Style = chip.Tag as string == aceso ? ligado : desligado;
    }

    /// <summary>
    /// Worked cases: (0,2) gives "da primeira página até a última, deixando de fora as 2 últimas".
    /// (3,0) gives "da página 4 até a última".
    /// </summary>
    private static string FrasePular(int ini, int fim)
    {
        if (ini == 0 && fim == 0) return "Imprime todas as páginas de cada arquivo.";
        string abre = ini == 0 ? "da primeira página" : $"da página {ini + 1}";
        string fecha = fim switch
        {
            0 => "até a última",
            1 => "até a penúltima",
            _ => $"até a última, deixando de fora as {fim} últimas"
        };
        return $"Imprime {abre} {fecha}, em cada arquivo, seja qual for o tamanho dele.";
    }

    /// <summary>
    /// Does nothing without a focused or selected item, so the range and division labels keep their
    /// previous contents in that case.
    /// </summary>
    private void RefreshPanelFacts()
    {
        var item = Grid_Documents.SelectedItem as DocumentItem ?? SelectedItems().FirstOrDefault();
        if (item == null) return;
        AtualizarPaginasUI();
        AtualizarResumoDivisao();

        Lbl_Pages.Text = item.PageCount > 0 ? item.PageCount.ToString() : "-";
        var page = item.Pages.FirstOrDefault();
        // The size shown is that of the first page only, rounded to whole millimetres.
        Lbl_PageSize.Text = page == null ? "-" : $"{page.WidthMm:0} x {page.HeightMm:0} mm";
        Lbl_Sheets.Text = item.SheetsEstimated > 0 ? item.SheetsEstimated.ToString() : "-";
        Lbl_Cost.Text = item.CostEstimated > 0 ? item.CostEstimated.ToString("C2", Br) : "-";

        // Shows only the most severe non-Info finding, ranked by the enum's numeric order. Among
        // equal severities the first one listed wins.
        var finding = item.Findings.Where(f => f.Severity != PreflightSeverity.Info).OrderByDescending(f => f.Severity).FirstOrDefault();
        if (finding == null) Box_Finding.Visibility = Visibility.Collapsed;
        else { Lbl_Finding.Text = finding.Message; Box_Finding.Visibility = Visibility.Visible; }
    }

    private void DocPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPanel) return;
        string name = ValueOr(Cmb_DocPrinter, "");
        ApplyToSelected(item =>
        {
            // Items already on that printer (case-insensitive) are left untouched, so their driver
            // settings survive.
            if (string.Equals(item.Settings.PrinterName, name, StringComparison.CurrentCultureIgnoreCase)) return;
            item.Settings.PrinterName = name;
            // A escolha do driver vale para uma impressora. Ao mudar de impressora ela
            // some, em todos os segmentos do arquivo tambem, para nao chegar a uma
            // impressora com papeis que ela nao tem.
            item.ClearDriverSettings();
            // Only segments with no printer of their own follow the document's printer, so only
            // they lose driver data and tray. Segments that name a printer keep theirs.
            foreach (var segmento in item.Settings.Segments ?? [])
            {
                if (string.IsNullOrWhiteSpace(segmento.PrinterName))
                {
                    segmento.LimparDriver();
                    segmento.PaperSource = "";
                }
            }
            item.Settings.PaperSource = "";
        }, rebuildPlan: true);

        // The flag suppresses the SelectionChanged events raised while the tray, paper and
        // division controls are refilled, so they do not write back to items. The finally block
        // resets it even if filling throws.
        _loadingPanel = true;
        try
        {
            var item = Grid_Documents.SelectedItem as DocumentItem ?? SelectedItems().FirstOrDefault();
            // The tray is passed as empty because it was just cleared. The current paper size is
            // passed so it can stay selected.
            FillTraysAndPapers(name, "", item?.Settings.PaperSize);
            if (item != null) RefreshDriverBox(item);
            MontarDivisaoUI();
        }
        finally { _loadingPanel = false; }
    }

    /// <summary>
    /// Dispatches on the sender combo. ValueOr supplies the fallback when nothing is selected, for
    /// example "A4" or 300 dpi.
    /// </summary>
    private void DocSetting_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPanel) return;
        if (sender == Cmb_DocTray) ApplyToSelected(item => item.Settings.PaperSource = ValueOr(Cmb_DocTray, ""));
        else if (sender == Cmb_DocPaper) ApplyToSelected(item => item.Settings.PaperSize = ValueOr(Cmb_DocPaper, "A4"));
        else if (sender == Cmb_DocColor) ApplyToSelected(item => item.Settings.ColorMode = ValueOr(Cmb_DocColor, ColorMode.Color));
        else if (sender == Cmb_DocDuplex) ApplyToSelected(item => item.Settings.Duplex = ValueOr(Cmb_DocDuplex, Duplex.Simplex));
        else if (sender == Cmb_DocBooklet)
        {
            bool on = ValueOr(Cmb_DocBooklet, false);
            var mode = on ? ImpositionMode.SaddleStitchBooklet : ImpositionMode.None;
            ApplyToSelected(item => item.Settings.Imposition = mode);
            // Booklet imposition and N-up are exclusive in this panel, so N-up is disabled while
            // booklet is on.
            Cmb_DocNUp.IsEnabled = !on;
        }
        else if (sender == Cmb_DocNUp) ApplyToSelected(item => item.Settings.NUp = ValueOr(Cmb_DocNUp, NUpLayout.One));
        else if (sender == Cmb_DocScale)
        {
            var modo = ValueOr(Cmb_DocScale, ScaleMode.FitToPage);
            ApplyToSelected(item => item.Settings.ScaleMode = modo);
            // The zoom box is shown only for the Custom scale mode.
            Box_Zoom.Visibility = modo == ScaleMode.Custom ? Visibility.Visible : Visibility.Collapsed;
        }
        else if (sender == Cmb_DocDpi) ApplyToSelected(item => item.Settings.RenderDpi = ValueOr(Cmb_DocDpi, 300));
    }

    private void DocText_Changed(object sender, RoutedEventArgs e)
    {
        // When the selection had differing copies or watermarks (_misturados holds those labels),
        // a blank box is a placeholder. Committing it would overwrite each file's own value, so
        // nothing is written.
        if (_loadingPanel) return;
        // Nao edite uma copia que so tem parte do total, mascarando isso.
        if (sender == Txt_DocCopies && _misturados.Contains("cópias") && string.IsNullOrWhiteSpace(Txt_DocCopies.Text)) return;
        if (sender == Txt_DocWatermark && _misturados.Contains("marca d'água") && string.IsNullOrWhiteSpace(Txt_DocWatermark.Text)) return;
        if (sender == Txt_DocCopies)
        {
            // When the anchor's copies are split by CopyPlanner, the total cannot be edited here,
            // and the box reverts to the stored total.
            var ancora = AncoraDaDivisao();
            if (ancora != null && CopyPlanner.IsSplit(ancora.Settings))
            {
                // O total vale para o item todo. Mexer na primeira fita nao o muda.
                Txt_DocCopies.Text = ancora.Settings.Copies.ToString();
                return;
            }
            _misturados.Remove("cópias");
            // Zero, negative or non-numeric input becomes 1: "0" → 1, "abc" → 1, " 3 " → 3. The
            // box is rewritten with the normalised value.
            int copies = int.TryParse(Txt_DocCopies.Text.Trim(), out var c) && c > 0 ? c : 1;
            Txt_DocCopies.Text = copies.ToString();
            ApplyToSelected(item => item.Settings.Copies = copies);
        }
        else if (sender == Txt_DocRange)
        {
            // The range is stored as typed, only trimmed. Its effect on each file is evaluated and
            // shown by AtualizarPaginasUI.
            string range = Txt_DocRange.Text.Trim();
            ApplyToSelected(item => item.Settings.PageRange = range);
            AtualizarPaginasUI();
        }
        else if (sender == Txt_DocWatermark)
        {
            string marca = Txt_DocWatermark.Text.Trim();
            ApplyToSelected(item => item.Settings.WatermarkText = marca);
        }
        else if (sender == Txt_DocZoom)
        {
            // Clamped to 10–400, with unparseable text giving 100. "7" becomes 10 and "500"
            // becomes 400. The box shows the rounded integer while the stored value keeps any
            // fraction.
            double zoom = double.TryParse(Txt_DocZoom.Text.Trim(), out var z) ? Math.Clamp(z, 10, 400) : 100;
            Txt_DocZoom.Text = ((int)Math.Round(zoom)).ToString();
            ApplyToSelected(item => item.Settings.ZoomPercent = zoom);
        }
    }

    private void DocText_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits through the same path as the change event, then drops keyboard focus.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        DocText_Changed(sender, new RoutedEventArgs());
        System.Windows.Input.Keyboard.ClearFocus();
    }

    private void DocCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingPanel) return;
        // Only the collate checkbox is handled.
        if (sender == Chk_DocCollate) ApplyToSelected(item => item.Settings.Collate = Chk_DocCollate.IsChecked == true);
    }

    private void Driver_Click(object sender, RoutedEventArgs e)
    {
        var itens = EditaveisDaSelecao();
        var item = Grid_Documents.SelectedItem as DocumentItem;
        // Prefers the focused row unless it is printing, otherwise the first editable selected
        // item.
        if (item == null || EmImpressao(item)) item = itens.FirstOrDefault();
        if (item == null) return;
        string printer = item.Settings.PrinterName;
        if (string.IsNullOrWhiteSpace(printer))
        {
            MessageBox.Show("Escolha a impressora deste arquivo antes de abrir as configurações do driver.", "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The item's saved driver settings are passed as the starting point only when it has some.
        var result = DevModeManager.ShowDialog(new WindowInteropHelper(this).Handle, printer, item.HasDriverSettings ? item.DriverSettings : null);
        if (result.Error != null) { MessageBox.Show(result.Error, "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!result.Accepted || result.DevMode == null) return;

        // O que o usuario escolheu e de uma impressora, e vale so para os arquivos
        // dessa impressora.
        var aplicaveis = itens.Where(i => string.Equals(i.Settings.PrinterName, printer, StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (aplicaveis.Count == 0) aplicaveis.Add(item);

        // The driver settings are read once and applied to every profile. The longest list of
        // differences is kept for the status message.
        var ajuste = DevModeManager.ReadSettings(printer, result.DevMode);
        var ajustes = new List<string>();
        foreach (var aplicavel in aplicaveis)
        {
            aplicavel.SetDriverSettings(result.DevMode, printer, result.Summary);
            var diffs = DevModeManager.ApplyToProfile(aplicavel.Settings, ajuste);
            if (diffs.Count > ajustes.Count) ajustes = diffs;
            _preparer.Reestimate(aplicavel);
        }
        LoadPanel(SelectedItems());
        RefreshPreview();
        UpdateTotals();
        // Counts editable selected items left out for being on another printer. With 5 editable
        // and 3 on this printer, the message reports 3 saved and 2 left out.
        int fora = itens.Count - aplicaveis.Count;
        var aviso = new System.Text.StringBuilder($"Ajustes do driver salvos em {aplicaveis.Count} arquivo(s).");
        if (ajustes.Count > 0) aviso.Append($" A tela acompanhou: {string.Join(", ", ajustes)}.");
        if (fora > 0) aviso.Append($" {fora} ficaram de fora por estarem em outra impressora.");
        Lbl_Progress.Text = aviso.ToString();
    }

    private void DiscardDriver_Click(object sender, RoutedEventArgs e)
    {
        // Clears driver settings for the whole selection but refreshes the driver box only for the
        // focused item.
        ApplyToSelected(item => item.ClearDriverSettings());
        var selected = Grid_Documents.SelectedItem as DocumentItem ?? SelectedItems().FirstOrDefault();
        if (selected != null) RefreshDriverBox(selected);
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 is a placeholder. Resetting to it below makes the combo fire again, and this
        // guard returns on that second call. The reset also lets the same preset be picked again
        // later.
        if (_loading || Cmb_Preset.SelectedIndex <= 0) return;
        string name = (string)Cmb_Preset.SelectedItem;
        var profile = _settings.Profiles.FirstOrDefault(p => p.Name == name);
        Cmb_Preset.SelectedIndex = 0;
        if (profile == null) return;
        var itens = SelectedItems();
        // With nothing selected, offers to apply to the whole list and proceeds only on Yes.
        if (itens.Count == 0)
        {
            if (_items.Count == 0) return;
            if (MessageBox.Show($"Nenhum arquivo selecionado. Aplicar '{name}' aos {_items.Count} arquivos da lista?", "ObtaTec",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            itens = _items.ToList();
        }
        // Arquivo em impressao nao aceita troca.
        itens = itens.Where(i => !EmImpressao(i)).ToList();
        foreach (var item in itens)
        {
            // A cada arquivo um clone limpo, e cada um fica com a impressora da
            // predefinicao, ou a propria se ela nao a tiver.
            var copia = profile.Clone();
            copia.CopyTargets = null; // uma predefinicao nao leva uma configuracao por copia para outro arquivo
            foreach (var segmento in copia.Segments ?? [])
                segmento.LimparDriver();
            if (string.IsNullOrWhiteSpace(copia.PrinterName)) copia.PrinterName = item.Settings.PrinterName;
            // Driver settings are cleared only when the effective printer actually changes,
            // compared case-insensitively.
            bool outraImpressora = !string.Equals(item.Settings.PrinterName, copia.PrinterName, StringComparison.CurrentCultureIgnoreCase);
            item.Settings = copia;
            if (outraImpressora) item.ClearDriverSettings();
            _preparer.Reestimate(item);
        }
        _settings.ActiveProfileName = name;
        LoadPanel(SelectedItems());
        RefreshPrinterChips();
        UpdateTotals();
        Lbl_Progress.Text = $"'{name}' aplicada a {itens.Count} arquivo(s).";
    }

    /// <summary>
    /// Saves a clone of the focused item's settings, with copy targets and segment driver data
    /// removed. A preset with the same exact, case-sensitive name is replaced in place; otherwise
    /// it is appended.
    /// </summary>
    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        if (!Liberado(p => p.Profiles, "Salvar predefinições")) return;
        var item = Grid_Documents.SelectedItem as DocumentItem ?? SelectedItems().FirstOrDefault();
        if (item == null) return;
        var dialog = new NameDialog("Salvar predefinição", "Nome da predefinição:", item.Settings.Name) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var copy = item.Settings.Clone();
        copy.Name = dialog.Value;
        copy.CopyTargets = null; // uma predefinicao nao vira mascara de copias
        foreach (var segmento in copy.Segments ?? [])
            segmento.LimparDriver();
        var existing = _settings.Profiles.FirstOrDefault(p => p.Name == copy.Name);
        if (existing != null) _settings.Profiles[_settings.Profiles.IndexOf(existing)] = copy;
        else _settings.Profiles.Add(copy);
        _settings.ActiveProfileName = copy.Name;
        SettingsStore.Save(_settings);
        // _loading keeps Preset_Changed from reacting while the combo is refilled.
        _loading = true;
        FillPresetCombo();
        _loading = false;
        Lbl_Progress.Text = $"Predefinição '{copy.Name}' salva. Para mudar como os arquivos NOVOS nascem, use Opções > Modificar padrões.";
    }

    /// <summary>
    /// Copies the focused item's settings, or the first editable one's, to every other editable
    /// selected item. At least two editable items are required.
    /// </summary>
    private void CopyToSelected_Click(object sender, RoutedEventArgs e)
    {
        // Nao copia para arquivo que ja imprimiu ou esta imprimindo.
        var itens = EditaveisDaSelecao();
        var selected = Grid_Documents.SelectedItem as DocumentItem;
        var origem = selected != null && itens.Contains(selected) ? selected : itens.FirstOrDefault();
        if (origem == null || itens.Count < 2) return;
        foreach (var outro in itens)
        {
            if (ReferenceEquals(outro, origem)) continue;
            outro.Settings = origem.Settings.Clone();
            // Driver state is mirrored: targets get the source's driver settings bound to the
            // source's printer, or lose theirs if the source has none.
            if (origem.HasDriverSettings) outro.SetDriverSettings(origem.DriverSettings, origem.Settings.PrinterName, origem.DriverSummary ?? "");
            else outro.ClearDriverSettings();
            _preparer.Reestimate(outro);
        }
        RefreshPrinterChips();
        UpdateTotals();
        Lbl_Progress.Text = $"Configuração copiada para {itens.Count - 1} arquivo(s).";
    }
}
