/*
 * Turns order-sheet text into an OrderSheet. Each line loses any leading bullet or number, then is
 * split at its first colon into a normalized key and a value, and the key selects a field. Lines
 * with no known key whose value holds a .pdf name become file entries with an optional page count.
 * Field values gather in a dictionary through Guardar, where a different repeated value drops the
 * field into Conflicts and ignores later values for it. Only after all lines are read are the
 * values copied into the sheet's typed properties. ParseFile wraps Parse with file reading and
 * records the path.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Instructions;

/// <summary>
/// Lê a ficha do pedido: um .txt com linhas "Chave: valor" (Pedido, Cliente, Cópias, Cor,
/// Frente e verso / Lado, Livreto, Papel, Acabamento / Obs) e a lista dos arquivos
/// ("capa.pdf - 12 páginas"). Chave repetida com outro valor vira conflito.
/// </summary>
public static class InstructionParser
{
    /// <summary>
    /// Strips "- ", "• ", "1. " or "2) " at the start of a line. Whitespace is required after the
    /// marker, so "-5" is left intact.
    /// </summary>
    private static readonly Regex Marcador = new(@"^\s*(?:[-•*·]\s+|\d+[.)]\s+)");
    /// <summary>
    /// The lazy name stops at the first ".pdf" followed by a word boundary, and the rest of the
    /// line goes to the "resto" group for the page count.
    /// </summary>
    private static readonly Regex ArquivoPdf = new(@"^(?<nome>.+?\.pdf)\b(?<resto>.*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Takes the number from "12 páginas", "12 pag" or "12 pgs".
    /// </summary>
    private static readonly Regex Paginas = new(@"(\d+)\s*(?:p[aá]g|pgs?\b)", RegexOptions.IgnoreCase);
    private static readonly Regex Tamanho = new(@"\b(A[0-6]|SRA3|carta|letter|legal)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches 2–3 digits followed by g, gr or gramas and an optional /m². The lookahead rejects
    /// words like "grande", so "75 grande" is not read as a weight.
    /// </summary>
    private static readonly Regex Gramatura = new(@"\b(\d{2,3})\s*(?:g|gr|gramas)(?:/m[²2])?(?![a-z])", RegexOptions.IgnoreCase);
    /// <summary>
    /// Unlike the other patterns, Preto and Colorido have no IgnoreCase because they run on Norm
    /// output, which is already lowercase and free of accents.
    /// </summary>
    private static readonly Regex Preto = new(@"\b(preto|p ?& ?b|pb|p/b|cinza|mono\w*|sem cor)\b");
    private static readonly Regex Colorido = new(@"\b(colorid\w*|color\w*|cores|com cor|cmyk|4 ?x ?\d)\b");

    /// <summary>Minúsculas e sem acento: toda comparação de texto da ficha passa por aqui.</summary>
    public static string Norm(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Recomposes the text and lowercases it, so "Cópias" becomes "copias". Key tests below
        // therefore compare against unaccented lowercase text.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    public static OrderSheet ParseFile(string path)
    {
        var texto = File.ReadAllText(path);
        // Default UTF-8 decoding puts U+FFFD where bytes are invalid, so the whole file is read
        // again as Latin-1.
        if (texto.Contains('\uFFFD'))   // ficha gravada em ANSI (Bloco de Notas antigo)
            texto = File.ReadAllText(path, Encoding.Latin1);
        var sheet = Parse(texto);
        sheet.SourcePath = path;
        return sheet;
    }

    public static OrderSheet Parse(string text)
    {
        var sheet = new OrderSheet { RawText = text };
        var valores = new Dictionary<string, object>();

        // Removing the value leaves the field null in the result, and the field name is recorded
        // only once.
        void Conflito(string campo)
        {
            valores.Remove(campo);
            if (!sheet.Conflicts.Contains(campo)) sheet.Conflicts.Add(campo);
        }

        void Guardar(string campo, object? valor)
        {
            // Null values are ignored, so an unreadable value never causes a conflict. Equals
            // compares the boxed values: "Cópias: 2" twice stays 2, while 2 followed by 3 becomes
            // a conflict.
            if (valor is null || sheet.Conflicts.Contains(campo)) return;
            if (valores.TryGetValue(campo, out var antes) && !Equals(antes, valor)) Conflito(campo);
            else valores[campo] = valor;
        }

        // Splits only on \n. A trailing \r is removed by the Trim below.
        foreach (var bruta in text.Split('\n'))
        {
            var linha = Marcador.Replace(bruta.Trim(), "").Trim();
            if (linha.Length == 0) continue;

            var doisPontos = linha.IndexOf(':');
            // A line with no colon, or one that starts with a colon, gets an empty key and keeps
            // the whole line as the value. A bare "capa.pdf - 12 pág" line can therefore still
            // become a file entry.
            var chave = doisPontos > 0 ? Norm(linha[..doisPontos]).Trim() : "";
            var valor = doisPontos > 0 ? linha[(doisPontos + 1)..].Trim() : linha;
            var n = Norm(valor);

            // Contains is checked in order, so "Número do pedido" counts as the order number, and
            // so does "Pedido do cliente", because pedido is tested first.
            if (chave.Contains("pedido"))
                Guardar("Pedido", valor.Length > 0 ? valor : null);
            else if (chave.Contains("cliente"))
                Guardar("Cliente", valor.Length > 0 ? valor : null);
            else if (chave is "copias")
                Guardar("Cópias", Regex.Match(valor, @"\d+") is { Success: true } m ? int.Parse(m.Value) : null);
            else if (chave is "cor")
            {
                bool preto = Preto.IsMatch(n), cor = Colorido.IsMatch(n);
                // A value naming both, such as "colorido e preto", is marked as a conflict.
                if (preto && cor) Conflito("Cor");
                else if (preto || cor) Guardar("Cor", cor ? ColorMode.Color : ColorMode.Grayscale);
            }
            else if (chave is "lado" or "frente e verso")
                Guardar("Lado da impressão", LerLado(chave, n));
            else if (chave is "livreto")
                Guardar("Livreto", n.StartsWith("sim") ? true : n.StartsWith("nao") ? false : null);
            else if (chave is "papel")
            {
                // Example: "A4 90g couché" gives size "A4" and weight 90. Removing both matches
                // and trimming separators leaves "couché" as the paper name.
                var t = Tamanho.Match(valor);
                var g = Gramatura.Match(valor);
                if (t.Success)
                    Guardar("Tamanho", Norm(t.Value) switch { "carta" or "letter" => "Letter", "legal" => "Legal", var x => x.ToUpperInvariant() });
                if (g.Success) Guardar("Gramatura", int.Parse(g.Groups[1].Value));
                var nome = Gramatura.Replace(Tamanho.Replace(valor, ""), "").Trim(' ', '-', ',', ';', '/');
                Guardar("Papel", nome.Length > 0 ? nome : null);
            }
            else if (chave.StartsWith("acabamento") || chave.StartsWith("obs"))
            {
                // Notes accumulate in order and never conflict.
                if (valor.Length > 0) sheet.Notes.Add(valor);
            }
            else if (ArquivoPdf.Match(valor) is { Success: true } a)
            {
                // Any folder part before the name is dropped.
                var nome = Path.GetFileName(a.Groups["nome"].Value.Trim().Replace('\\', '/'));
                var pag = Paginas.Match(a.Groups["resto"].Value);
                // A repeated name, compared in normalized form, is skipped, keeping the first
                // entry and its page count.
                if (!sheet.Files.Any(f => Norm(f.Name) == Norm(nome)))
                    sheet.Files.Add(new SheetFile(nome, pag.Success ? int.Parse(pag.Groups[1].Value) : null));
            }
        }

        // The as casts give null for fields that are absent or were dropped by a conflict.
        sheet.OrderNumber = valores.GetValueOrDefault("Pedido") as string;
        sheet.CustomerName = valores.GetValueOrDefault("Cliente") as string;
        sheet.Copies = valores.GetValueOrDefault("Cópias") as int?;
        sheet.Color = valores.GetValueOrDefault("Cor") as ColorMode?;
        sheet.Duplex = valores.GetValueOrDefault("Lado da impressão") as Duplex?;
        sheet.Booklet = valores.GetValueOrDefault("Livreto") as bool?;
        sheet.PaperSize = valores.GetValueOrDefault("Tamanho") as string;
        sheet.PaperWeight = valores.GetValueOrDefault("Gramatura") as int?;
        sheet.PaperName = valores.GetValueOrDefault("Papel") as string;
        return sheet;
    }

    /// <summary>"Frente e verso: sim" / "Lado: frente e verso, borda menor" / "Lado: só frente".</summary>
    private static Duplex? LerLado(string chave, string n)
    {
        // "menor" or "curta" selects Horizontal, and otherwise Vertical is used.
        bool menor = n.Contains("menor") || n.Contains("curta");
        // Under "frente e verso" only yes or no is read. Under "lado", "verso" is tested before
        // "frente", so "frente e verso" gives two-sided and not Simplex.
        if (chave != "lado")
            return n.StartsWith("sim") ? (menor ? Duplex.Horizontal : Duplex.Vertical)
                 : n.StartsWith("nao") ? Duplex.Simplex : null;
        if (n.Contains("verso") || n.Contains("duplex") || n.Contains("f/v") || n.Contains("2 lados"))
            return menor ? Duplex.Horizontal : Duplex.Vertical;
        if (n.Contains("frente") || n.Contains("simplex") || n.Contains("1 lado") || n.Contains("um lado"))
            return Duplex.Simplex;
        return null;
    }
}
