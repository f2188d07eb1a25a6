namespace ObtaTec.App;

/// <summary>O que a confirmação de impressão mostra antes de mandar o lote para a fila.</summary>
public sealed class ConfirmPrintRequest
{
    public string Headline { get; init; } = "";
    /// <summary>A frase que a pessoa marca para liberar o botão de imprimir.</summary>
    public string Acknowledgement { get; init; } = "";
    /// <summary>Rótulo e valor: arquivos, folhas, custo.</summary>
    public List<(string Label, string Value)> Rows { get; } = new();
    /// <summary>
    /// Details and Warnings go into the same scrolling list, details first, then warnings.
    /// </summary>
    public List<string> Details { get; } = new();
    public List<string> Warnings { get; } = new();
}
