using ObtaTec.Core.Printing;
using ObtaTec.Core.Users;

namespace ObtaTec.Core.Models;

/// <summary>
/// Um arquivo da lista: o PDF, o perfil com que sai, o que a análise achou e o que já saiu.
/// A lista da tela liga nele: cada mudança é avisada.
/// </summary>
public sealed class DocumentItem : Observable
{
    private PrintProfile _settings;
    private ItemStatus _status = ItemStatus.Pending;
    private string _message = "";
    private IReadOnlyList<PdfPageInfo> _pages = Array.Empty<PdfPageInfo>();
    private IReadOnlyList<PreflightFinding> _findings = Array.Empty<PreflightFinding>();
    private int _sheets;
    private decimal _cost;
    private int? _expectedPages;
    private string? _routedBy;
    private int _printCount;
    private DateTime? _printedAt;
    private string _diffLabel = "";

    public DocumentItem(string filePath, PrintProfile settings)
    {
        FilePath = filePath;
        _settings = settings;
    }

    /// <summary>Permissões de quem está usando o programa; null = sem controle de usuários.</summary>
    public static UserPermissions? Rights { get; set; }

    /// <summary>Trava da análise: uma por vez por arquivo.</summary>
    public object SyncRoot { get; } = new();
    /// <summary>As configurações mudaram durante uma análise: refazer a estimativa ao fim.</summary>
    public bool ReestimarDepois { get; set; }

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public string? Password { get; set; }

    public ItemStatus Status
    {
        get => _status;
        // CanPrint depends on Status, so it is raised too.
        set { Set(ref _status, value); Raise(nameof(CanPrint)); }
    }

    public string Message { get => _message; set => Set(ref _message, value); }

    public PrintProfile Settings
    {
        get => _settings;
        // No equality check: assigning the same profile after editing it in place still refreshes
        // the bindings.
        set { _settings = value; RaiseSettingsChanged(); }
    }

    public IReadOnlyList<PdfPageInfo> Pages => _pages;
    public int PageCount => _pages.Count;
    public int ColorPageCount => _pages.Count(p => p.Color == PageColor.Color);
    /// <summary>
    /// Every page not marked Color counts as mono.
    /// </summary>
    public int MonoPageCount => PageCount - ColorPageCount;

    public IReadOnlyList<PreflightFinding> Findings => _findings;

    public int SheetsEstimated { get => _sheets; set => Set(ref _sheets, value); }
    public decimal CostEstimated { get => _cost; set => Set(ref _cost, value); }

    public string? OrderNumber { get; init; }
    public string? CustomerName { get; init; }
    /// <summary>Páginas que a ficha do pedido diz ter.</summary>
    public int? ExpectedPages { get => _expectedPages; set => Set(ref _expectedPages, value); }

    public OrderGroup? Group { get; init; }
    public OrderPart Part { get; init; } = OrderPart.Nenhuma;
    public string Subfolder { get; init; } = "";
    /// <summary>A regra que escolheu a impressora, quando foi uma.</summary>
    public string? RoutedBy { get => _routedBy; set => Set(ref _routedBy, value); }

    /// <summary>O que a ficha do pedido trocou nas configurações.</summary>
    public List<string> SheetChanges { get; } = new();

    // Ajustes do driver (DEVMODE) gravados para uma impressora.
    public byte[]? DriverSettings { get; private set; }
    public string? DriverSettingsPrinter { get; private set; }
    public string? DriverSummary { get; private set; }

    /// <summary>Há ajustes de driver e eles são da impressora atual do arquivo.</summary>
    public bool HasDriverSettings =>
        DriverSettings is { Length: > 0 }
        && string.Equals(DriverSettingsPrinter, Settings.PrinterName, StringComparison.CurrentCultureIgnoreCase);

    public int PrintCount
    {
        get => _printCount;
        // WasPrinted depends on both PrintCount and PrintedAt, so each setter raises it.
        set { Set(ref _printCount, value); Raise(nameof(WasPrinted)); }
    }

    public DateTime? PrintedAt
    {
        get => _printedAt;
        set { Set(ref _printedAt, value); Raise(nameof(WasPrinted)); }
    }

    public bool WasPrinted => PrintCount > 0 || PrintedAt is not null;

    /// <summary>Analisado e liberado para a fila (pronto ou só com aviso).</summary>
    public bool CanPrint => Status is ItemStatus.Ready or ItemStatus.Warning;

    /// <summary>Texto da célula de cópias: com divisão por impressora, o total dividido.</summary>
    public string CellCopies => CopyPlanner.IsSplit(Settings)
        ? $"{CopyPlanner.TotalCopies(Settings)} (dividido)"
        : Settings.Copies.ToString();

    /// <summary>O que este arquivo tem de diferente do resto do pedido.</summary>
    public string DiffLabel { get => _diffLabel; set => Set(ref _diffLabel, value); }
    /// <summary>As chaves ("cor", "papel"...) em que o arquivo difere do pedido.</summary>
    public IReadOnlySet<string> DiffKeys { get; private set; } = new HashSet<string>();

    public void SetDiffKeys(IEnumerable<string> keys)
    {
        // Copied into a new set, so later changes to the caller's sequence do not leak in.
        DiffKeys = new HashSet<string>(keys);
        Raise(nameof(DiffKeys));
    }

    public void SetPages(IReadOnlyList<PdfPageInfo> pages)
    {
        _pages = pages;
        // The counts are derived from the page list, so they are raised along with it.
        Raise(nameof(Pages));
        Raise(nameof(PageCount));
        Raise(nameof(ColorPageCount));
        Raise(nameof(MonoPageCount));
    }

    public void SetFindings(IEnumerable<PreflightFinding> findings)
    {
        // Copied to a list so the caller's sequence is read only once.
        _findings = findings.ToList();
        Raise(nameof(Findings));
    }

    /// <summary>Avisa que tudo pode ter mudado.</summary>
    public void Refresh() => Raise(string.Empty);

    /// <summary>Avisa que o perfil (ou algo dentro dele) mudou.</summary>
    public void RaiseSettingsChanged()
    {
        Raise(nameof(Settings));
        Raise(nameof(CellCopies));
        // The printer name lives in Settings, so a profile change can turn HasDriverSettings on or
        // off.
        Raise(nameof(HasDriverSettings));
    }

    public void MarkPrinted()
    {
        PrintCount++;
        // Local time, the same clock as the rest of the list.
        PrintedAt = DateTime.Now;
    }

    public void SetDriverSettings(byte[] devMode, string printerName, string summary)
    {
        DriverSettings = devMode;
        DriverSettingsPrinter = printerName;
        DriverSummary = summary;
        RaiseDriverChanged();
    }

    public void ClearDriverSettings()
    {
        DriverSettings = null;
        DriverSettingsPrinter = null;
        DriverSummary = null;
        RaiseDriverChanged();
    }

    private void RaiseDriverChanged()
    {
        Raise(nameof(DriverSettings));
        Raise(nameof(DriverSettingsPrinter));
        Raise(nameof(DriverSummary));
        // HasDriverSettings depends on both the bytes and the printer they were saved for.
        Raise(nameof(HasDriverSettings));
    }
}
