/*
 * Collects the settings for printing only part of some files. The constructor builds the form and
 * pre-fills the range, color and side from the chosen part and the profile. It wires a live cost
 * estimate through the local Recalcular. Values reach the public properties only when Continuar
 * passes validation, which includes checking the range against every marked file; the caller then
 * reads them together with Escolhidos(). Driver settings belong to the printer they were made on
 * and are dropped whenever the printer selection changes.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ObtaTec.Core.Costing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Users;

namespace ObtaTec.App;

/// <summary>
/// Imprimir só uma parte dos arquivos: a capa, o miolo ou as páginas escolhidas, numa
/// impressora, com cópias, cor, lado e ajustes do driver próprios. O chamador lê a escolha
/// nas propriedades e os arquivos marcados em <see cref="Escolhidos"/>.
/// </summary>
public sealed class PartPrintWindow : Window
{
    public string Printer { get; private set; } = "";
    public int Copies { get; private set; } = 1;
    /// <summary>Intervalo 1-based na sintaxe do SheetPlanner ("1", "2-fim", "3-5,8").</summary>
    public string Range { get; private set; } = "";
    /// <summary>
    /// Cor and Side, like Printer, Copies and Range, are written only by a successful Continuar;
    /// until then they keep their initial values.
    /// </summary>
    public ColorMode Cor { get; private set; }
    public Duplex Side { get; private set; }
    /// <summary>
    /// Written only by the driver button, together with DriverSummary and DriverPrinter, and reset
    /// to null as a group when the printer selection changes.
    /// </summary>
    public byte[]? DriverSettings { get; private set; }
    public string? DriverSummary { get; private set; }
    /// <summary>
    /// The printer the driver settings were made for; the driver button hands them back to the
    /// driver dialog only while this matches the current printer.
    /// </summary>
    public string? DriverPrinter { get; private set; }

    /// <summary>
    /// Each file paired with its checkbox, in the order received. Escolhidos reads the boxes live,
    /// so the cost and the validation always see the current marks.
    /// </summary>
    private readonly List<(DocumentItem item, CheckBox marca)> _arquivos = new();

    /// <summary>Os arquivos que ficaram marcados.</summary>
    public IEnumerable<DocumentItem> Escolhidos() =>
        _arquivos.Where(a => a.marca.IsChecked == true).Select(a => a.item).ToList();

    public PartPrintWindow(List<DocumentItem> alvos, ParteDoArquivo parte, PrintProfile perfil, CostTable custos,
        bool verCusto, UserPermissions direitos, string? impressoraSugerida)
    {
        // Escolhida, and any other value, falls through to the generic title.
        var titulo = parte switch
        {
            ParteDoArquivo.Capa => "Imprimir somente a capa",
            ParteDoArquivo.Miolo => "Imprimir somente o miolo",
            _ => "Imprimir páginas escolhidas",
        };
        Lic.Janela(this, titulo, 560);
        var painel = new StackPanel { Margin = new Thickness(24) };
        painel.Children.Add(Lic.Titulo(titulo));

        painel.Children.Add(Lic.Rotulo(alvos.Count == 1 ? "ARQUIVO" : "ARQUIVOS"));
        var lista = new StackPanel();
        foreach (var item in alvos)
        {
            var marca = new CheckBox { Content = $"{item.FileName}  ({item.PageCount} pág.)", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _arquivos.Add((item, marca));
            lista.Children.Add(marca);
        }
        painel.Children.Add(new ScrollViewer { Content = lista, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Only printers the permissions allow are offered. If none is allowed, SelectedItem stays
        // null and Continuar asks for a printer.
        var impressoras = PrinterCatalog.ListPrinterNames().Where(direitos.AllowsPrinter).ToList();
        var impressora = new ComboBox { Height = 32, ItemsSource = impressoras };
        // Preference order: suggested printer, then the profile's printer, then the first allowed
        // one; a name counts only if it is non-blank and in the allowed list. Example: suggested
        // "X" not allowed and profile "Y" allowed gives Y.
        impressora.SelectedItem = new[] { impressoraSugerida, perfil.PrinterName }
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n) && impressoras.Contains(n)) ?? impressoras.FirstOrDefault();
        painel.Children.Add(Lic.Rotulo("IMPRESSORA"));
        painel.Children.Add(impressora);

        // Copies start at least at 1, even when the profile holds 0 or a negative number.
        var copias = Lic.Caixa(Math.Max(1, perfil.Copies).ToString());
        // Capa starts at "1" and Miolo at "2-fim". Escolhida starts blank, so the person must type
        // a range before Continuar accepts.
        var intervalo = Lic.Caixa(parte switch { ParteDoArquivo.Capa => "1", ParteDoArquivo.Miolo => "2-fim", _ => "" });
        painel.Children.Add(Lic.Par(Lic.Rotulo("CÓPIAS"), copias, Lic.Rotulo("PÁGINAS (ex.: 1  ·  2-fim  ·  3-5,8)"), intervalo));

        var cores = Cores(direitos);
        var cor = new ComboBox { Height = 32, ItemsSource = cores };
        // The cover wants color and the inside grayscale; other parts follow the profile. If that
        // mode is not allowed, the first allowed one is used; if none is allowed, nothing is
        // selected.
        var corQuerida = parte switch { ParteDoArquivo.Capa => ColorMode.Color, ParteDoArquivo.Miolo => ColorMode.Grayscale, _ => perfil.ColorMode };
        cor.SelectedItem = cores.FirstOrDefault(c => c.Value == corQuerida) ?? cores.FirstOrDefault();
        var lados = Lados(direitos);
        var lado = new ComboBox { Height = 32, ItemsSource = lados };
        // The cover is forced to one side; other parts keep the profile's side, with the same
        // fallback as the color.
        var ladoQuerido = parte == ParteDoArquivo.Capa ? Duplex.Simplex : perfil.Duplex;
        lado.SelectedItem = lados.FirstOrDefault(l => l.Value == ladoQuerido) ?? lados.FirstOrDefault();
        painel.Children.Add(Lic.Par(Lic.Rotulo("COR"), cor, Lic.Rotulo("LADO"), lado));

        // Ajustes do driver: valem para a impressora em que foram feitos.
        var resumoDriver = Lic.Texto("Sem ajustes do driver.", 12);
        resumoDriver.Margin = new Thickness(10, 0, 0, 0);
        resumoDriver.VerticalAlignment = VerticalAlignment.Center;
        var driver = Lic.Botao("Ajustes do driver...", null, (_, _) =>
        {
            if (impressora.SelectedItem is not string nome) return;
            // Earlier settings are passed back only if they were made on this same printer;
            // otherwise null goes to the driver dialog.
            var r = DevModeManager.ShowDialog(new WindowInteropHelper(this).Handle, nome, DriverPrinter == nome ? DriverSettings : null);
            // On error, a message is shown and nothing is stored. A cancelled dialog, or one with
            // no DevMode, keeps the previous settings.
            if (r.Error != null) { MessageBox.Show(this, r.Error, "ObtaTec", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!r.Accepted || r.DevMode == null) return;
            DriverSettings = r.DevMode;
            DriverSummary = r.Summary;
            DriverPrinter = nome;
            resumoDriver.Text = r.Summary;
        });
        driver.Margin = new Thickness(0);
        var linhaDriver = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        linhaDriver.Children.Add(driver);
        linhaDriver.Children.Add(resumoDriver);
        painel.Children.Add(linhaDriver);
        // Any change of printer discards the driver settings, since they belong to the previous
        // printer.
        impressora.SelectionChanged += (_, _) =>
        {
            DriverSettings = null; DriverSummary = null; DriverPrinter = null;
            resumoDriver.Text = "Sem ajustes do driver.";
        };

        var custo = Lic.Texto("", 13, Lic.AzulEscuro);
        custo.Margin = new Thickness(0, 12, 0, 0);
        custo.Visibility = verCusto ? Visibility.Visible : Visibility.Collapsed;
        painel.Children.Add(custo);
        // Runs only when the cost is visible. Unparseable copies give 0, which is raised to 1. A
        // missing color or side counts as grayscale or one-sided. The raw range text is summed
        // over the marked files through Custo, which trims it.
        void Recalcular()
        {
            if (!verCusto) return;
            int.TryParse(copias.Text.Trim(), out var n);
            var c = (cor.SelectedItem as ComboItem<ColorMode>)?.Value ?? ColorMode.Grayscale;
            var l = (lado.SelectedItem as ComboItem<Duplex>)?.Value ?? Duplex.Simplex;
            var total = Escolhidos().Sum(i => Custo(i, intervalo.Text, Math.Max(1, n), c, l, custos));
            // Always formatted as Brazilian reais, whatever the machine's culture is.
            custo.Text = "Custo estimado: " + total.ToString("C2", new CultureInfo("pt-BR"));
        }
        copias.TextChanged += (_, _) => Recalcular();
        intervalo.TextChanged += (_, _) => Recalcular();
        cor.SelectionChanged += (_, _) => Recalcular();
        lado.SelectionChanged += (_, _) => Recalcular();
        foreach (var (_, marca) in _arquivos) { marca.Checked += (_, _) => Recalcular(); marca.Unchecked += (_, _) => Recalcular(); }
        // Called once here so the label shows a value before any edit.
        Recalcular();

        var erro = Lic.Erro();
        painel.Children.Add(erro);

        var imprimir = Lic.Botao("Continuar", "PrimaryButton", (_, _) =>
        {
            // Checks run in order (files, printer, copies, color and side, blank range, range per
            // file); the first failure shows its message and keeps the window open.
            var escolhidos = Escolhidos().ToList();
            if (escolhidos.Count == 0) { Lic.MostrarErro(erro, "Marque ao menos um arquivo."); return; }
            if (impressora.SelectedItem is not string nome) { Lic.MostrarErro(erro, "Escolha a impressora."); return; }
            if (!int.TryParse(copias.Text.Trim(), out var n) || n < 1) { Lic.MostrarErro(erro, "Cópias: digite um número a partir de 1."); return; }
            if (cor.SelectedItem is not ComboItem<ColorMode> c || lado.SelectedItem is not ComboItem<Duplex> l)
            { Lic.MostrarErro(erro, "Escolha a cor e o lado."); return; }
            var faixa = intervalo.Text.Trim();
            if (faixa.Length == 0) { Lic.MostrarErro(erro, "Diga quais páginas imprimir."); return; }
            // The range is parsed against each file's own PageCount; every file where
            // TryParsePageRange fails is named in the message.
            var vazios = escolhidos.Where(i => !SheetPlanner.TryParsePageRange(faixa, i.PageCount, out _)).Select(i => i.FileName).ToList();
            if (vazios.Count > 0)
            {
                Lic.MostrarErro(erro, $"As páginas \"{faixa}\" não existem em: {string.Join(", ", vazios)}. Desmarque ou mude o intervalo.");
                return;
            }
            // Properties are set only after every check passes, so a cancelled window leaves them
            // as they were.
            Printer = nome;
            Copies = n;
            Range = faixa;
            Cor = c.Value;
            Side = l.Value;
            DialogResult = true;
        });
        imprimir.IsDefault = true;
        var cancelar = Lic.Botao("Cancelar", null, (_, _) => DialogResult = false);
        cancelar.IsCancel = true;
        painel.Children.Add(Lic.Rodape(cancelar, imprimir));
        Content = painel;
    }

    /// <summary>As cores que a pessoa pode escolher, com os nomes do painel.</summary>
    internal static List<ComboItem<ColorMode>> Cores(UserPermissions r)
    {
        // Fixed order: gray first, then color. If neither is allowed the list is empty, the combo
        // has no selection, and Continuar asks for color and side.
        var cores = new List<ComboItem<ColorMode>>();
        if (r.Colors.Gray) cores.Add(ComboItem.Of("Tons de cinza", ColorMode.Grayscale));
        if (r.Colors.Color) cores.Add(ComboItem.Of("Colorido", ColorMode.Color));
        return cores;
    }

    /// <summary>Os lados que a pessoa pode escolher, com os nomes do painel.</summary>
    internal static List<ComboItem<Duplex>> Lados(UserPermissions r)
    {
        // Same pattern as Cores: only allowed sides are added, in a fixed order, and an empty list
        // blocks Continuar.
        var lados = new List<ComboItem<Duplex>>();
        if (r.Sides.Simplex) lados.Add(ComboItem.Of("Só Frente", Duplex.Simplex));
        if (r.Sides.LongEdge) lados.Add(ComboItem.Of("Frente e Verso - Borda Maior", Duplex.Vertical));
        if (r.Sides.ShortEdge) lados.Add(ComboItem.Of("Frente e Verso - Borda Menor", Duplex.Horizontal));
        return lados;
    }

    // O mesmo orçamento da lista, sobre uma cópia do arquivo com a escolha desta janela.
    private static decimal Custo(DocumentItem item, string faixa, int copias, ColorMode cor, Duplex lado, CostTable t)
    {
        // Works on a cloned profile, so the file's own settings stay as they are while the
        // window's choices are applied.
        var perfil = item.Settings.CloneForJob();
        perfil.Copies = copias;
        perfil.PageRange = faixa.Trim();
        // Parity is reset to All, so an odd/even filter from the file's profile does not shrink
        // the estimate for this range.
        perfil.Parity = PageParity.All;
        perfil.ColorMode = cor;
        perfil.Duplex = lado;
        // A throwaway item with the same path and the adjusted profile; SetPages gives it the
        // original's pages so the estimator counts the same content.
        var prova = new DocumentItem(item.FilePath, perfil);
        prova.SetPages(item.Pages);
        return CostEstimator.Estimate(prova, t).Total;
    }
}
