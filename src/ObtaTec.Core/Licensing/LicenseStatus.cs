namespace ObtaTec.Core.Licensing;

/// <summary>Situação da licença desta máquina. Só Trial, Active e PaymentDue deixam imprimir.</summary>
public enum LicenseStatus
{
    /// <summary>Instalação sem servidor de licenças configurado.</summary>
    NotConfigured,
    /// <summary>Nenhuma licença válida guardada nesta máquina.</summary>
    NotActivated,
    /// <summary>A licença guardada não vale mais para esta máquina: precisa entrar de novo.</summary>
    NeedsActivation,
    /// <summary>
    /// Trial and Active both allow printing; Trial ignores grace days.
    /// </summary>
    Trial,
    Active,
    /// <summary>Venceu, mas ainda dentro dos dias de carência.</summary>
    PaymentDue,
    /// <summary>Suspensa, teste acabado ou carência vencida.</summary>
    Suspended,
    /// <summary>Passou do prazo sem conferir a licença pela internet.</summary>
    Offline,
    /// <summary>A data do computador voltou para trás.</summary>
    ClockError,
}
