namespace ObtaTec.Core.Costing;

/// <summary>Tabela de custas para o orçamento. Valores configuráveis pelo usuário.</summary>
/// <remarks>
/// Padrões:
/// <list type="bullet">
///   <item>Click P&amp;B: R$0,06 (6 centavos)</item>
///   <item>Click Color: R$0,42 (42 centavos)</item>
///   <item>Papel: R$0,045 por folha</item>
///   <item>Acabamento: R$0 por padrão</item>
///   <item>Velocidade: 30 páginas/min para conversão de segundos em páginas</item>
/// </list>
/// </remarks>
public sealed class CostTable
{
    /// <summary>Custo do click P&amp;B por lado. Padrão: R$0,06.</summary>
    public decimal ClickMono { get; set; } = 0.06m;
    /// <summary>Custo do click colorido por lado. Padrão: R$0,42.</summary>
    public decimal ClickColor { get; set; } = 0.42m;
    /// <summary>Custo do papel por folha. Padrão: R$0,045.</summary>
    public decimal SheetPaper { get; set; } = 0.045m;
    /// <summary>Valor do acabamento por documento.</summary>
    public decimal FinishingPerDocument { get; set; } = 0m;
    /// <summary>Velocidade da copiadora em páginas por minuto, para converter segundos em páginas.</summary>
    public int PagesPerMinute { get; set; } = 30;
}
