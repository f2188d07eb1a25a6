namespace ObtaTec.Core.Printing;

/// <summary>O que uma folha planejada leva.</summary>
public enum SheetKind
{
    /// <summary>Páginas do documento.</summary>
    Content,
    /// <summary>Capa de separação do pedido.</summary>
    Cover,
    /// <summary>Folha em branco (separador, verso completado).</summary>
    Blank,
}
