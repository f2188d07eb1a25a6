namespace ObtaTec.Core.Cover;

/// <summary>Dados para imprimir o recibo do lote.</summary>
/// <param name="Files">Os arquivos daquele recibo (um, na impressão por arquivo; vários, por pedido).</param>
/// <param name="Mode">Como esse recibo foi gerado.</param>
public sealed record ReceiptData(string PrinterName, string OrderNumber, string CustomerName,
    IReadOnlyList<ReceiptLine> Files,
    OrderReceiptMode Mode = OrderReceiptMode.Unico)
{
    /// <summary>Total de folhas somando os arquivos do recibo.</summary>
    public int TotalSheets => Files.Sum(f => f.Sheets);

    /// <summary>Há algum arquivo desse recibo com falha de impressão?</summary>
    public bool AnyFailed => Files.Any(f => !f.Ok);

    /// <summary>Título para a prévia: o nome do arquivo (recibo de um só arquivo) ou "N arquivo(s)" (recibo agrupado).</summary>
    public string Headline => Mode != OrderReceiptMode.PorPedido && Files.Count == 1
        ? Files[0].FileName
        : $"{Files.Count} arquivo(s)";
}
