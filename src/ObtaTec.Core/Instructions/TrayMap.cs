namespace ObtaTec.Core.Instructions;

/// <summary>
/// Bandeira, popup ou tabela interna de uma máquina, ensinada pelo atendente.
/// Informa em que bandeja saiu cada tipo de papel.
/// </summary>
public sealed class TrayMap
{
    public List<TrayRule> Rules { get; set; } = new();

    public bool HasRulesFor(string printerName)
        => Rules.Any(r => string.Equals(r.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A regra certa para o papel: casa impressora + palavra-chave + gramatura.
    /// </summary>
    public string? Find(string printerName, int? weight, string paperName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return null;

        // Rules with no tray are dropped before any tier, so they never win.
        var candidates = Rules
            .Where(r => string.Equals(r.PrinterName, printerName, StringComparison.OrdinalIgnoreCase))
            .Where(r => !string.IsNullOrWhiteSpace(r.Tray))
            .ToList();
        if (candidates.Count == 0) return null;

        // A null paper name is treated as empty, so it matches no keyword.
        var paper = InstructionParser.Norm(paperName ?? "");

        // 1. Mais específica: gramatura E nome do papel juntos.
        var specific = candidates.FirstOrDefault(r =>
            r.Weight > 0 && !string.IsNullOrWhiteSpace(r.PaperKeyword)
            && r.Weight == (weight ?? int.MinValue)
            && paper.Contains(InstructionParser.Norm(r.PaperKeyword)));
        if (specific != null) return specific.Tray;

        // 2. Gramatura, sem falar no nome.
        if (weight.HasValue)
        {
            var byWeight = candidates.FirstOrDefault(r
                => r.Weight == weight.Value && string.IsNullOrWhiteSpace(r.PaperKeyword));
            if (byWeight != null) return byWeight.Tray;
        }

        // 3. Só o nome do papel.
        var byName = candidates.FirstOrDefault(r
            => r.Weight == 0 && !string.IsNullOrWhiteSpace(r.PaperKeyword)
               && paper.Contains(InstructionParser.Norm(r.PaperKeyword)));
        return byName?.Tray;
    }
}
