using System.Globalization;
using System.IO;
using System.Text;
using ObtaTec.Core.Printing;

namespace ObtaTec.Core.Reporting;

/// <summary>
/// Registro de produção: uma linha por arquivo mandado à impressora, em `producao.csv`
/// (separado por ponto e vírgula, como o Excel em português abre direto).
/// </summary>
public static class ProductionLog
{
    const string Cabecalho = "Data;Arquivo;Pedido;Cliente;Impressora;Folhas;Custo;Resultado";

    // Vírgula decimal, como o custo aparece na tela.
    static readonly NumberFormatInfo Br = new() { NumberDecimalSeparator = "," };

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaTec", "producao.csv");

    public static void Append(DocumentResult result, string printerName, decimal cost)
    {
        var item = result.Item;
        // The date uses invariant culture so the column reads the same on any machine. The cost
        // uses a comma decimal, so 12.5 is written as "12,50". Sheet counts are digits only and
        // never need quoting.
        var linha = string.Join(";",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            Campo(item.FileName),
            Campo(item.OrderNumber),
            Campo(item.CustomerName),
            Campo(printerName),
            result.SheetsPrinted.ToString(CultureInfo.InvariantCulture),
            cost.ToString("0.00", Br),
            Campo(result.Success ? "OK" : "Erro: " + result.Error));

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // This is checked before the writer opens the file, because the writer creates it. The
            // header and BOM go only into a file created by this call.
            var novo = !File.Exists(FilePath);
            // UTF-8 com BOM no arquivo novo: o Excel lê os acentos certos.
            using var w = new StreamWriter(FilePath, append: true, novo ? new UTF8Encoding(true) : new UTF8Encoding(false));
            if (novo) w.WriteLine(Cabecalho);
            w.WriteLine(linha);
        }
        catch
        {
            // O registro não pode derrubar a impressão que já saiu.
        }
    }

    /// <summary>Entre aspas quando o texto traz separador, aspas ou quebra de linha.</summary>
    static string Campo(string? texto)
    {
        // A null field becomes an empty cell, so the row keeps all eight columns.
        texto ??= "";
        // Inner quotes are doubled inside the outer pair: a"b;c becomes "a""b;c".
        return texto.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0
            ? "\"" + texto.Replace("\"", "\"\"") + "\""
            : texto;
    }
}
