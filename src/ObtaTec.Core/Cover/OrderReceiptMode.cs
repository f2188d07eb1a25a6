namespace ObtaTec.Core.Cover;

/// <summary>Como a folha do pedido sai: uma só, uma a cada arquivo, ou uma por pedido.</summary>
public enum OrderReceiptMode
{
    Unico,
    PorArquivo,
    /// <summary>
    /// Always uses the "N arquivo(s)" headline, even with one file.
    /// </summary>
    PorPedido,
}
