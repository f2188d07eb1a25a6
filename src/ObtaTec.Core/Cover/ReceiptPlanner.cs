namespace ObtaTec.Core.Cover;

/// <summary>Agrupa os arquivos que efetivamente imprimiram em recibos — um arquivo ou um pedido inteiro — conforme o modo.</summary>
public static class ReceiptPlanner
{
    /// <summary>O número do pedido a mostrar: o que o nome do arquivo traz; na falta dele, o rótulo da pasta.</summary>
    public static string NumeroDoPedido(ReceiptItem r)
        => string.IsNullOrWhiteSpace(r.OrderNumber)
            ? (string.IsNullOrWhiteSpace(r.GroupTitle) ? "" : r.GroupTitle.Trim())
            : r.OrderNumber.Trim();

    /// <summary>Um recibo para cada arquivo — o nome do arquivo é o título.</summary>
    public static ReceiptData PorArquivo(ReceiptItem r)
        => new(r.PrinterName, NumeroDoPedido(r), r.CustomerName, [Linha(r)], OrderReceiptMode.PorArquivo);

    /// <summary>
    /// Um recibo por pedido: os arquivos da mesma pasta viram um só recibo. Agrupa pelo <b>caminho da pasta</b> (a mesma chave
    /// do Custo Admin), não pelo rótulo da tela — assim a impressão "por pedido" é exatamente a fatura do custo. Respeita a
    /// ordem de impressão; um arquivo sem pasta vira um grupo sozinho.
    /// </summary>
    public static List<ReceiptData> PorPedido(IEnumerable<ReceiptItem> feitos)
    {
        var chaves = new List<object>();                          // a ordem em que cada pedido aparece pela 1ª vez
        // Keys are compared by object identity, not by value, so every file of one order must
        // carry the same GroupKey instance to share a receipt.
        var grupos = new Dictionary<object, List<ReceiptItem>>(ReferenceEqualityComparer.Instance);
        var i = 0;
        foreach (var r in feitos)
        {
            // Each file without a folder gets a fresh AvulsoKey instance, which under identity
            // comparison never matches another key.
            var chave = r.GroupKey ?? new AvulsoKey(i++);         // arquivo sem pasta → grupo exclusivo
            if (!grupos.TryGetValue(chave, out var g)) { grupos[chave] = g = []; chaves.Add(chave); }
            g.Add(r);
        }

        var recibos = new List<ReceiptData>();
        foreach (var chave in chaves)
        {
            var grupo = grupos[chave];
            // A group always holds at least one item, and the first file's printer, order number
            // and customer head the whole receipt.
            var primeiro = grupo[0];
            recibos.Add(new ReceiptData(primeiro.PrinterName, NumeroDoPedido(primeiro), primeiro.CustomerName,
                grupo.Select(Linha).ToList(), OrderReceiptMode.PorPedido));
        }
        return recibos;
    }

    /// <summary>Marcador só de identidade para arquivo sem pasta — não colide com nenhum caminho de pasta.</summary>
    private sealed class AvulsoKey(int n)
    {
        public int N { get; } = n;
    }

    /// <summary>
    /// Copies below 1 are shown as 1; for example, 0 or -2 becomes 1.
    /// </summary>
    private static ReceiptLine Linha(ReceiptItem r) => new(r.FileName, r.Sheets, Math.Max(1, r.Copies), r.Ok, r.Error);
}
