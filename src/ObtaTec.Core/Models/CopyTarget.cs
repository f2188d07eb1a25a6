namespace ObtaTec.Core.Models;

/// <summary>Uma linha da divisão por impressora: quantas cópias saem em qual máquina.</summary>
public sealed class CopyTarget
{
    public string PrinterName { get; set; } = "";
    public int Copies { get; set; }
    /// <summary>Bandeja da linha; vazia = a do perfil (se for a mesma impressora) ou automática.</summary>
    public string? PaperSource { get; set; }
    /// <summary>DEVMODE do driver guardado para esta linha.</summary>
    public byte[]? DriverSettings { get; set; }

    /// <summary>
    /// Null and an empty array both mean no saved driver settings.
    /// </summary>
    public bool HasDriver => DriverSettings is { Length: > 0 };
}
