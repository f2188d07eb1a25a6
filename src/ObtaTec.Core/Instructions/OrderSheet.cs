using System.Drawing.Printing;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Instructions;

/// <summary>Um arquivo que a ficha lista, com as páginas que ela diz que ele tem.</summary>
public sealed record SheetFile(string Name, int? Pages);

/// <summary>
/// A ficha do pedido já lida (ver <see cref="InstructionParser"/>). O que a ficha não diz
/// fica nulo; o que ela diz de dois jeitos fica nulo e vai para <see cref="Conflicts"/>.
/// </summary>
public sealed class OrderSheet
{
    /// <summary>
    /// Only the parser fills these fields.
    /// </summary>
    public string RawText { get; internal set; } = "";
    public string? SourcePath { get; internal set; }

    public string? OrderNumber { get; internal set; }
    public string? CustomerName { get; internal set; }

    public int? Copies { get; internal set; }
    public ColorMode? Color { get; internal set; }
    public bool? Booklet { get; internal set; }
    public Duplex? Duplex { get; internal set; }
    public string? PaperSize { get; internal set; }
    public int? PaperWeight { get; internal set; }
    public string? PaperName { get; internal set; }

    /// <summary>Campos que a ficha pede de dois jeitos ("Cor", "Cópias"...).</summary>
    public List<string> Conflicts { get; } = new();

    /// <summary>Acabamento e observações: o programa não configura, só mostra.</summary>
    public List<string> Notes { get; } = new();

    /// <summary>A lista de arquivos da ficha, na ordem em que aparecem.</summary>
    public List<SheetFile> Files { get; } = new();

    /// <summary>"2 cópias · colorido · frente e verso · A4 90g Couchê".</summary>
    public string DescribeSettings()
    {
        var partes = new List<string>();
        // Zero or negative copies are left out.
        if (Copies is > 0) partes.Add(Copies == 1 ? "1 cópia" : $"{Copies} cópias");
        if (Color.HasValue) partes.Add(Color == ColorMode.Grayscale ? "preto e branco" : "colorido");
        // Every value other than Simplex and Horizontal, Vertical included, reads as plain "frente
        // e verso".
        if (Duplex.HasValue)
            partes.Add(Duplex switch
            {
                System.Drawing.Printing.Duplex.Simplex => "só frente",
                System.Drawing.Printing.Duplex.Horizontal => "frente e verso (borda menor)",
                _ => "frente e verso"
            });
        if (Booklet == true) partes.Add("livreto");
        // Missing pieces are skipped: size "A4", weight 90 and name "Couchê" give "A4 90g Couchê".
        var papel = string.Join(" ", new[] { PaperSize, PaperWeight.HasValue ? PaperWeight + "g" : null, PaperName }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (papel.Length > 0) partes.Add(papel);
        // Conflicting fields are shown as "Cor: ?", so the operator sees what the sheet left
        // unresolved.
        foreach (var c in Conflicts) partes.Add(c + ": ?");
        return partes.Count == 0 ? "ficha sem configuração" : string.Join(" · ", partes);
    }

    /// <summary>Linha abaixo do título do pedido: número e cliente, ou o nome da ficha.</summary>
    public string HeaderSubtitle()
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(OrderNumber)) partes.Add("Pedido " + OrderNumber);
        if (!string.IsNullOrWhiteSpace(CustomerName)) partes.Add(CustomerName!);
        // Used only when there is neither an order number nor a customer.
        if (partes.Count == 0) partes.Add("Ficha " + Path.GetFileName(SourcePath ?? ""));
        return string.Join(" · ", partes);
    }
}
