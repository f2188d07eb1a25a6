namespace ObtaTec.Core.Costing;

/// <summary>Detalhamento do custo de impressão por trabalho.</summary>
/// <param name="Sides">Lados físicos da impressora (cada lado do papel conta).</param>
/// <param name="PhysicalSheets">Folhas de papel.</param>
/// <param name="ColorSides">Lados coloridos.</param>
/// <param name="MonoSides">Lados P&amp;B.</param>
/// <param name="PaperCost">Custo de papel.</param>
/// <param name="ClickCost">Custo de impressão (P&amp;B + colorido).</param>
/// <param name="FinishingCost">Acabamento.</param>
/// <param name="EstimatedTime">Tempo estimado pela velocidade da copiadora × lados.</param>
public sealed record CostBreakdown(
    int Sides,
    int PhysicalSheets,
    int ColorSides,
    int MonoSides,
    decimal PaperCost,
    decimal ClickCost,
    decimal FinishingCost,
    TimeSpan EstimatedTime)
{
    /// <summary>Total do orçamento para este trabalho.</summary>
    public decimal Total => PaperCost + ClickCost + FinishingCost;
}
