namespace ObtaTec.Core.Models;

/// <summary>Um achado do pré-voo: gravidade, código curto ("SEM_PAGINAS") e a frase para o operador.</summary>
public sealed record PreflightFinding(PreflightSeverity Severity, string Code, string Message);
