using System.Drawing.Printing;
using ObtaTec.Core.Models;
using ObtaTec.Core.Printing;

namespace ObtaTec.App;

/// <summary>Um aspecto da configuração de um arquivo, em texto. <see cref="Quiet"/>: é o de sempre e não precisa de etiqueta.</summary>
public sealed record Facet(string Text, bool Quiet = false);

/// <summary>
/// A configuração de cada arquivo partida em aspectos ("cor", "verso", "copias", "papel",
/// "bandeja", "paginas", "impressora", "folha"), para achar o que é comum a um pedido e o
/// que cada arquivo tem de diferente.
/// </summary>
public static class SettingsFacets
{
    /// <summary>A ordem em que os aspectos aparecem na linha do pedido.</summary>
    private static readonly string[] Ordem = { "impressora", "cor", "verso", "copias", "papel", "bandeja", "folha", "paginas" };

    public static Dictionary<string, Facet> Of(DocumentItem item)
    {
        var p = item.Settings;
        // In booklet mode the side comes from BookletDuplex, not Duplex.
        var livreto = p.Imposition == ImpositionMode.SaddleStitchBooklet;
        var lado = livreto ? p.BookletDuplex : p.Duplex;
        // When copies are split, the total across the split is shown instead of Copies.
        var copias = CopyPlanner.IsSplit(p) ? CopyPlanner.TotalCopies(p) : p.Copies;
        // Quiet marks the usual values: one copy, the file's paper, the automatic tray, one page
        // per sheet and all pages. Line leaves these out when they are common.
        return new Dictionary<string, Facet>
        {
            ["impressora"] = new(string.IsNullOrWhiteSpace(p.PrinterName) ? "sem impressora" : p.PrinterName),
            ["cor"] = new(p.ColorMode == ColorMode.Color ? "colorido" : "preto e branco"),
            ["verso"] = new(lado switch
            {
                Duplex.Vertical => "Frente e verso - borda maior",
                Duplex.Horizontal => "Frente e verso - borda menor",
                Duplex.Default => "padrão da impressora",
                _ => "só frente",
            }),
            ["copias"] = new(copias == 1 ? "1 cópia" : $"{copias} cópias", copias == 1),
            ["papel"] = new(string.IsNullOrWhiteSpace(p.PaperSize) ? "papel do arquivo" : "papel " + p.PaperSize, string.IsNullOrWhiteSpace(p.PaperSize)),
            ["bandeja"] = new(string.IsNullOrWhiteSpace(p.PaperSource) ? "bandeja automática" : "bandeja " + p.PaperSource, string.IsNullOrWhiteSpace(p.PaperSource)),
            ["folha"] = new(livreto ? "livreto" : p.NUp == NUpLayout.One ? "1 página por folha" : $"{(int)p.NUp} páginas por folha", !livreto && p.NUp == NUpLayout.One),
            ["paginas"] = new(string.IsNullOrWhiteSpace(p.PageRange) ? "todas as páginas" : "páginas " + p.PageRange, string.IsNullOrWhiteSpace(p.PageRange)),
        };
    }

    /// <summary>Os aspectos que todos têm igual.</summary>
    public static Dictionary<string, Facet> Common(IEnumerable<Dictionary<string, Facet>> todos)
    {
        Dictionary<string, Facet>? comum = null;
        foreach (var f in todos)
        {
            // The first dictionary is copied as the seed, and later ones can only remove keys.
            // Empty input gives an empty dictionary.
            if (comum is null) { comum = new Dictionary<string, Facet>(f); continue; }
            // ToList snapshots the keys so removing inside the loop is allowed.
            foreach (var chave in comum.Keys.ToList())
                if (!f.TryGetValue(chave, out var v) || v.Text != comum[chave].Text)
                    comum.Remove(chave);
        }
        return comum ?? new Dictionary<string, Facet>();
    }

    /// <summary>A linha de configuração do pedido: o que é comum e diz alguma coisa; o resto, "varia".</summary>
    public static string Line(Dictionary<string, Facet> comum, Dictionary<string, Facet> exemplo)
    {
        var partes = new List<string>();
        foreach (var chave in Ordem)
        {
            // A common facet is shown unless it is quiet. A key missing from comum but present in
            // exemplo differs between files, so it shows as "<name> varia".
            if (comum.TryGetValue(chave, out var f)) { if (!f.Quiet) partes.Add(f.Text); }
            else if (exemplo.ContainsKey(chave)) partes.Add(NomeDoAspecto(chave) + " varia");
        }
        return string.Join(" · ", partes);
    }

    /// <summary>O que o arquivo tem de diferente do comum, só nos aspectos que a lista mostra.</summary>
    public static string Diff(DocumentItem item, Dictionary<string, Facet> meu, Dictionary<string, Facet> comum, IReadOnlySet<string> mostrar)
    {
        // Comparison is by Text only; Quiet plays no part. Output follows Ordem, not dictionary
        // order.
        var difere = DiffKeys(meu, comum).Where(mostrar.Contains).ToList();
        if (difere.Count == 0) return "";
        var texto = string.Join(" · ", Ordem.Where(difere.Contains).Select(k => meu[k].Text));
        // " · driver" is added only when some shown facet differs. A file that differs only by
        // driver settings gets "".
        return item.HasDriverSettings ? texto + " · driver" : texto;
    }

    /// <summary>As chaves em que o arquivo foge do comum.</summary>
    public static IEnumerable<string> DiffKeys(Dictionary<string, Facet> meu, Dictionary<string, Facet> comum)
        => meu.Keys.Where(k => !comum.TryGetValue(k, out var c) || c.Text != meu[k].Text).ToList();

    private static string NomeDoAspecto(string chave) => chave switch
    {
        "copias" => "cópias",
        "paginas" => "páginas",
        _ => chave,
    };
}
