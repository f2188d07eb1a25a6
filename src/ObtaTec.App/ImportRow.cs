namespace ObtaTec.App;

/// <summary>Uma linha da prévia de importação: um pedido, como vai entrar na lista.</summary>
public sealed class ImportRow
{
    public string Title { get; init; } = "";
    /// <summary>A configuração que a ficha pede (ou "sem ficha").</summary>
    public string Config { get; init; } = "";
    public bool HasSheet { get; init; }
    /// <summary>
    /// Files is a count set on its own; the preview sums Files, and FileNames is listed only when
    /// not empty.
    /// </summary>
    public int Files { get; init; }
    public List<string> FileNames { get; init; } = new();
    /// <summary>Listados na ficha e não achados na pasta.</summary>
    public List<string> MissingNames { get; init; } = new();
    /// <summary>"ficha confere", "falta 1 arquivo"...</summary>
    public string Conference { get; init; } = "";
    public string ConferenceDetail { get; init; } = "";
    public bool Warning { get; init; }
}
