using System.Drawing.Printing;

namespace ObtaTec.Core.Models;

/// <summary>
/// Um trecho do documento com impressora, cor, lado e bandeja próprios (ver SegmentPlanner).
/// </summary>
public sealed class PrintSegment
{
    public string Name { get; init; } = "";
    /// <summary>Intervalo 1-based (sintaxe do SheetPlanner); ignorado nos trechos automáticos.</summary>
    public string PageRange { get; set; } = "";
    public SegmentAuto Auto { get; init; }
    /// <summary>Vazio = a impressora do perfil-base.</summary>
    public string PrinterName { get; set; } = "";
    public ColorMode ColorMode { get; set; }
    public Duplex Duplex { get; set; } = Duplex.Simplex;
    /// <summary>Vazio = a bandeja do perfil-base (mesma impressora) ou automática.</summary>
    public string PaperSource { get; set; } = "";

    public byte[]? DriverSettings { get; set; }
    public string? DriverSummary { get; set; }
    /// <summary>Impressora para a qual os bytes do driver foram gravados.</summary>
    public string? DriverPrinter { get; set; }

    /// <summary>Os ajustes de driver deste trecho valem para esta impressora?</summary>
    public bool DriverServePara(string printerName) =>
        DriverSettings is { Length: > 0 }
        && string.Equals(DriverPrinter, printerName, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Descarta o driver do trecho (troca de máquina).</summary>
    public void LimparDriver()
    {
        DriverSettings = null;
        DriverSummary = null;
        DriverPrinter = null;
    }

    /// <summary>
    /// A cor com que o trecho sai. O planejador põe a cor do trecho no trabalho, seja qual for a do
    /// perfil-base, então é sempre a do trecho.
    /// </summary>
    public ColorMode EffectiveColorMode(ColorMode baseMode) => ColorMode;
}
