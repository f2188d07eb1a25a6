namespace ObtaTec.Core.Licensing;

/// <summary>O que o fornecedor assina: de quem é a licença, para qual máquina e até quando vale.</summary>
public sealed record LicensePayload
{
    public string Company { get; init; } = "";
    public string Cnpj { get; init; } = "";

    /// <summary>"teste", "ativa" ou "suspensa".</summary>
    public string Status { get; init; } = "";

    /// <summary>Fim do teste ou do mês pago.</summary>
    public DateOnly PaidUntilDate { get; init; }

    /// <summary>
    /// Defaults to 1 when the signed JSON has no limit.
    /// </summary>
    public int MachineLimit { get; init; } = 1;

    /// <summary>A máquina para a qual foi assinada (<see cref="MachineIdentity"/>).</summary>
    public string MachineCode { get; init; } = "";

    /// <summary>Dias que a impressão segue depois do vencimento, enquanto o pagamento não chega.</summary>
    public int GraceDays { get; init; }

    /// <summary>Dias que a máquina pode ficar sem conferir a licença pela internet.</summary>
    public int OfflineDays { get; init; }

    /// <summary>Quando o fornecedor assinou: a data do computador não pode estar antes disso.</summary>
    public DateTime IssuedUtc { get; init; }
}

/// <summary>A conta no site, como o servidor descreveu na última conversa. Não é assinada: só informa.</summary>
public sealed class LicenseState
{
    public string? Email { get; init; }

    /// <summary>Segredo desta máquina junto ao servidor (conferir, desvincular, baixar usuários).</summary>
    public string? Secret { get; init; }

    /// <summary>"authorized" (cartão), "vitalicia", "pix", "boleto" ou vazio (não assinou).</summary>
    public string? Subscription { get; init; }

    public string? CardLast4 { get; init; }
    public decimal Price { get; init; }
    public string? PriceTable { get; init; }
    public int MachinesContracted { get; init; }
    public int MachinesUsed { get; init; }
    /// <summary>
    /// Only this member is writable: Aplicar stamps it locally after each successful contact. The
    /// others come from the server.
    /// </summary>
    public DateTime? LastOnlineUtc { get; set; }
}

/// <summary>
/// Resposta do servidor e conteúdo do arquivo de licença (.lic): o payload em JSON (base64) com a
/// assinatura do fornecedor; do servidor vem junto a conta. É o que fica guardado nesta máquina.
/// </summary>
internal sealed class LicenseEnvelope
{
    public string? License { get; set; }
    public string? Signature { get; set; }
    public LicenseState? State { get; set; }

    /// <summary>Servidor: por que não veio licença (máquina desvinculada).</summary>
    public string? Message { get; set; }

    /// <summary>Guardado: o último código de liberação aceito (estende o pago sem internet).</summary>
    public string? OfflineCode { get; set; }

    /// <summary>Guardado: o dia mais adiantado em que o programa já rodou, contra relógio voltado.</summary>
    public DateOnly LastSeenDate { get; set; }
}
