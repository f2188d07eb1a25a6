namespace ObtaTec.Core.Models;

/// <summary>Uma página do PDF: posição, tamanho em pontos (1/72") e a cor achada na análise.</summary>
public sealed class PdfPageInfo
{
    /// <summary>Índice 0-based no documento.</summary>
    public int Index { get; init; }
    public double WidthPt { get; init; }
    public double HeightPt { get; init; }

    public double WidthMm => WidthPt * 25.4 / 72.0;
    public double HeightMm => HeightPt * 25.4 / 72.0;
    public bool IsLandscape => WidthPt > HeightPt;

    /// <summary>Preenchida pelo ColorAnalyzer; <see cref="PageColor.Unknown"/> sem análise.</summary>
    public PageColor Color { get; set; }
}
