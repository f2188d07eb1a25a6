namespace ObtaTec.Core.Cover;

/// <summary>Um arquivo que efetivamente imprimiu — a matéria-prima do recibo.</summary>
/// <param name="OrderNumber">O número do pedido que o próprio nome do arquivo traz, se houver (ex.: "12345" em "impressao_12345.pdf").</param>
/// <param name="GroupTitle">O rótulo da pasta na Grade (ex.: "Pasta: 12345"). É o agrupamento exibido na interface; serve de número do pedido quando o nome do arquivo não traz nenhum.</param>
/// <param name="GroupKey">O identificador do grupo (o caminho bruto da pasta). É o que decide o que é "o mesmo pedido" — não o rótulo. <c>null</c> (arquivo avulso, sem pasta) vira um grupo só daquele arquivo.</param>
public sealed record ReceiptItem(
    string FileName, string OrderNumber, string GroupTitle, object? GroupKey, string CustomerName, string PrinterName,
    int Sheets, int Copies, bool Ok, string Error);
