/*
 * Deserializes a published update description with Portuguese JSON keys: version, installer, an
 * optional sha256 value, a mandatory flag, an optional minimum and notes.
 */
using System.Text.Json.Serialization;

namespace ObtaTec.Core.Updating;

/// <summary>A última versão publicada, com as notas.</summary>
public sealed class UpdateFeed
{
    [JsonPropertyName("versao")] public string Versao { get; set; } = "";
    [JsonPropertyName("instalador")] public string Instalador { get; set; } = "";

    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }

    /// <summary>
    /// Stays false when the key is missing.
    /// </summary>
    [JsonPropertyName("obrigatoria")] public bool Obrigatoria { get; set; }
    [JsonPropertyName("minima")] public string? Minima { get; set; }

    [JsonPropertyName("notas")] public string? Notas { get; set; }
}
