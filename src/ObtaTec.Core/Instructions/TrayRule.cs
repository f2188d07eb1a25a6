namespace ObtaTec.Core.Instructions;

/// <summary>
/// Uma linha do <see cref="TrayMap"/>: nesta impressora, o papel com esta gramatura
/// e/ou esta palavra no nome sai desta bandeja. Weight 0 = qualquer gramatura.
/// </summary>
public sealed class TrayRule
{
    /// <summary>
    /// Rules are per printer: the same paper can come out of different trays on different printers.
    /// </summary>
    public string PrinterName { get; set; } = "";
    public string Tray { get; set; } = "";
    /// <summary>
    /// Compared with the paper's grammage. Zero is the wildcard, so it cannot also mean a real
    /// weight.
    /// </summary>
    public int Weight { get; set; }
    public string PaperKeyword { get; set; } = "";
}
