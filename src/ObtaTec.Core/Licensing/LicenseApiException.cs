namespace ObtaTec.Core.Licensing;

/// <summary>O servidor de licenças recusou, deu erro ou não respondeu. A mensagem vai direto para a tela.</summary>
public sealed class LicenseApiException : Exception
{
    /// <summary>
    /// Leaves SemResposta false: the server answered and refused or failed.
    /// </summary>
    public LicenseApiException(string message) : base(message) { }

    /// <summary>
    /// Only this constructor sets SemResposta, so callers can tell an unreachable server from a
    /// refusal.
    /// </summary>
    internal LicenseApiException(string message, Exception inner) : base(message, inner) => SemResposta = true;

    /// <summary>Não houve resposta (sem internet, servidor fora): diferente de uma recusa.</summary>
    internal bool SemResposta { get; }
}
