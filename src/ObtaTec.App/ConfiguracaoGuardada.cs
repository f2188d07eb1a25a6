using ObtaTec.Core.Models;

namespace ObtaTec.App;

/// <summary>A configuração e o driver que um arquivo tinha antes de imprimir só uma parte dele.</summary>
public sealed record ConfiguracaoGuardada(PrintProfile Perfil, byte[]? Driver, string? DriverImpressora, string? DriverResumo);
