using ObtaTec.Core.Instructions;

namespace ObtaTec.Core.Models;

/// <summary>
/// Um pedido (uma pasta) na lista: o cabeçalho do grupo, com a ficha, a conferência,
/// os alertas, as notas de acabamento e os totais.
/// </summary>
public sealed class OrderGroup : Observable
{
    private readonly List<string> _notes = new();
    private readonly List<string> _alerts = new();
    private string _subtitle = "", _settingsLine = "", _badge = "", _detail = "", _configLine = "";
    private bool _warning, _reading;
    private int _partCount, _partsPrinted, _fileCount, _pages, _sheets;
    private decimal _cost;

    public OrderGroup(string title, string folderPath, OrderSheet? sheet)
    {
        Title = title;
        FolderPath = folderPath;
        Sheet = sheet;
    }

    public string Title { get; }
    public string FolderPath { get; }
    public OrderSheet? Sheet { get; }

    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }
    /// <summary>O que a ficha configurou, em uma linha.</summary>
    public string SettingsLine { get => _settingsLine; set => Set(ref _settingsLine, value); }

    /// <summary>Acabamento a fazer na mão, sem repetição.</summary>
    public IReadOnlyList<string> Notes => _notes;
    public IReadOnlyList<string> Alerts => _alerts;
    public bool HasNotes => _notes.Count > 0;
    public string NotesLine => string.Join("; ", _notes);
    public bool HasAlerts => _alerts.Count > 0;
    public string AlertLine => string.Join("; ", _alerts);

    public void AddNotes(IEnumerable<string> notes)
    {
        foreach (var n in notes)
            if (!string.IsNullOrWhiteSpace(n) && !_notes.Contains(n.Trim())) _notes.Add(n.Trim());
        Raise(nameof(Notes)); Raise(nameof(HasNotes)); Raise(nameof(NotesLine));
    }

    public void AddAlert(string alert)
    {
        if (string.IsNullOrWhiteSpace(alert) || _alerts.Contains(alert)) return;
        _alerts.Add(alert);
        Raise(nameof(Alerts)); Raise(nameof(HasAlerts)); Raise(nameof(AlertLine));
    }

    /// <summary>Selo da conferência da ficha com a pasta ("Confere", "Falta arquivo"...).</summary>
    public string ConferenceBadge { get => _badge; set => Set(ref _badge, value); }
    public string ConferenceDetail { get => _detail; set => Set(ref _detail, value); }
    public bool ConferenceWarning { get => _warning; set => Set(ref _warning, value); }

    /// <summary>Os arquivos do pedido estão sendo lidos.</summary>
    public bool Reading { get => _reading; set => Set(ref _reading, value); }

    public bool HasParts => _partCount > 0;
    public int PartCount => _partCount;
    public int PartsPrinted => _partsPrinted;

    public void SetParts(int count, int printed)
    {
        _partCount = count;
        _partsPrinted = printed;
        Raise(nameof(HasParts)); Raise(nameof(PartCount)); Raise(nameof(PartsPrinted));
    }

    // Totais do pedido, mostrados no cabeçalho.
    public int FileCount { get => _fileCount; set => Set(ref _fileCount, value); }
    public int Pages { get => _pages; set => Set(ref _pages, value); }
    public int Sheets { get => _sheets; set => Set(ref _sheets, value); }
    public decimal Cost { get => _cost; set => Set(ref _cost, value); }
    /// <summary>A configuração comum aos arquivos do pedido.</summary>
    public string ConfigLine { get => _configLine; set => Set(ref _configLine, value); }
}
