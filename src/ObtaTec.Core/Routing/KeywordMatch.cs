using System.Drawing.Printing;
using System.Text.Json.Serialization;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Routing;

/// <summary>
/// Configuração que uma regra de palavra leva junto com a impressora: os dados do driver
/// salvos, a cor, o lado e o papel. O que fica nulo não muda o trabalho.
/// </summary>
public sealed class RouteSetup
{
    public byte[]? DriverSettings { get; set; }
    public string? DriverSummary { get; set; }
    public ColorMode? ColorMode { get; set; }
    public Duplex? Duplex { get; set; }
    public string? PaperSize { get; set; }
    public string? PaperSource { get; set; }

    /// <summary>
    /// An empty array counts as no driver data, the same as null.
    /// </summary>
    [JsonIgnore] public bool HasDriver => DriverSettings is { Length: > 0 };
}

/// <summary>A regra de palavra que casou e a impressora escolhida para o trabalho.</summary>
public sealed class KeywordMatch
{
    public string Keyword { get; init; } = "";
    public string Printer { get; init; } = "";
    /// <summary>Nenhuma impressora da regra estava pronta: ficou a primeira, para esperar na fila dela.</summary>
    public bool UsedFallback { get; init; }
    /// <summary>
    /// This is the rule's own Setup object, not a copy, so changing it through the match changes
    /// the rule too.
    /// </summary>
    public RouteSetup? Setup { get; init; }
}
