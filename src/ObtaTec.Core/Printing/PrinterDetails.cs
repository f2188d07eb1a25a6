/*
 * Data records for one installed printer: its trays, its paper sizes in hundredths of an inch, its
 * color, duplex and copy limits, and its operational status.
 */
using System.Drawing.Printing;

namespace ObtaTec.Core.Printing;

public sealed record TrayInfo(string Name, int RawKind);

public sealed record PaperInfo(string Name, int RawKind, int WidthHundredthsInch, int HeightHundredthsInch)
{
    /// <summary>
    /// One hundredth of an inch is 0.254 mm, so 827 gives 210.058 mm, which ToString shows as 210.
    /// </summary>
    public double WidthMm => WidthHundredthsInch * 0.254;
    public double HeightMm => HeightHundredthsInch * 0.254;
    public override string ToString() => $"{Name} ({WidthMm:0} x {HeightMm:0} mm)";
}

public sealed class PrinterDetails
{
    public string Name { get; init; } = "";
    public bool IsDefault { get; init; }
    public bool SupportsColor { get; init; }
    public bool SupportsDuplex { get; init; }
    public int MaximumCopies { get; init; }
    public List<TrayInfo> Trays { get; init; } = new();
    public List<PaperInfo> PaperSizes { get; init; } = new();

    public override string ToString() => IsDefault ? Name + " (padrão)" : Name;
}

public sealed record PrinterStatus(bool Online, string State, int JobsQueued, string Detail);
