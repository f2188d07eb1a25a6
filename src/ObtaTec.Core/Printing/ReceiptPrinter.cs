using ObtaTec.Core.Cover;

namespace ObtaTec.Core.Printing;

/// <summary>
/// Imprime a folha do pedido por Win32, no mesmo contexto de impressão usado para os
/// PDFs — página única.
/// </summary>
public sealed class ReceiptPrinter
{
    private readonly CoverPageBuilder _builder;

    public ReceiptPrinter(CoverPageBuilder builder)
    {
        _builder = builder;
    }

    /// <summary>Null se a folha saiu; senão, a mensagem do erro.</summary>
    public string? Print(ReceiptData data)
    {
        // Checked first, so a missing printer gets its own message without opening a device.
        if (string.IsNullOrWhiteSpace(data.PrinterName))
            return "a folha do pedido não saiu: o arquivo não tem impressora.";

        try
        {
            using var dev = PrintJobDevice.Create(data.PrinterName, null);

            string title = string.IsNullOrWhiteSpace(data.OrderNumber)
                ? "ObtaTec - folha do pedido"
                : "ObtaTec - pedido " + data.OrderNumber;
            dev.StartDocument(title);
            // Any failure after StartDocument aborts the job and rethrows, so the outer catch
            // turns it into the returned message.
            try
            {
                var g = dev.BeginPage();
                // FinishPage runs even when drawing throws, before the abort.
                try { _builder.DrawReceipt(g, dev.Canvas, data); }
                finally { dev.FinishPage(g); }
                dev.EndDocument();
            }
            catch { dev.Abort(); throw; }

            return null;
        }
        catch (Exception ex)
        {
            return $"a folha do pedido não saiu em {data.PrinterName}: {ex.Message}";
        }
    }
}
