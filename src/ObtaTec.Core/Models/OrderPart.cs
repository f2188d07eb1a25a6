using ObtaTec.Core.Instructions;

namespace ObtaTec.Core.Models;

/// <summary>Etiqueta de uma parte: texto e cores (hex) de fundo e de letra.</summary>
public sealed record PartChip(string Text, string Background, string Foreground);

/// <summary>Uma parte de um pedido (subpasta com ficha própria). <see cref="Nenhuma"/> = arquivo fora de parte.</summary>
public sealed class OrderPart : Observable
{
    private bool _expanded, _printed;
    private string _meta = "";
    private List<PartChip> _chips = new();

    public OrderPart(int number, string title, string folderPath, OrderSheet? sheet)
    {
        Number = number;
        Title = title;
        FolderPath = folderPath;
        Sheet = sheet;
    }

    /// <summary>O "sem parte".</summary>
    public static OrderPart Nenhuma { get; } = new(0, "", "", null);

    public int Number { get; }
    public string Title { get; }
    public string FolderPath { get; }
    public OrderSheet? Sheet { get; }

    public bool IsReal => !ReferenceEquals(this, Nenhuma);

    public bool IsExpanded
    {
        get => _expanded;
        set { Set(ref _expanded, value); Raise(nameof(ShowItems)); }
    }

    /// <summary>As linhas dos arquivos aparecem: fora de parte, ou parte aberta.</summary>
    public bool ShowItems => !IsReal || IsExpanded;

    /// <summary>Todos os arquivos da parte já saíram.</summary>
    public bool Printed { get => _printed; set => Set(ref _printed, value); }
    /// <summary>"3 arquivos · 120 páginas".</summary>
    public string Meta { get => _meta; set => Set(ref _meta, value); }
    public List<PartChip> Chips { get => _chips; set => Set(ref _chips, value); }
}
