using System.Drawing.Printing;
using ObtaTec.Core.Models;

namespace ObtaTec.App;

/// <summary>Fábrica curta: <c>ComboItem.Of("Colorido", ColorMode.Color)</c>.</summary>
public static class ComboItem
{
    public static ComboItem<T> Of<T>(string label, T value) => new(label, value);
}

/// <summary>
/// Um item de combo: o texto que aparece e o valor que vale. É um record para que
/// dois itens iguais de listas diferentes se reconheçam (SelectedItem usa Equals).
/// </summary>
public sealed record ComboItem<T>(string Label, T Value)
{
    /// <summary>Os itens dos valores, com o texto de cada um.</summary>
    public static IEnumerable<ComboItem<T>> List(IEnumerable<T> values)
        => values.Select(v => new ComboItem<T>(Rotulo(v), v)).ToList();

    // Sem texto próprio, o combo mostra o nome do valor.
    public override string ToString() => string.IsNullOrEmpty(Label) ? Rotulo(Value) : Label;

    /// <summary>
    /// The label comes from the value's runtime type; an unmatched value falls back to ToString,
    /// and null gives an empty label.
    /// </summary>
    private static string Rotulo(T valor) => valor switch
    {
        ColorMode.Grayscale => "Preto e branco",
        ColorMode.Color => "Colorido",
        Duplex.Default => "Padrão da impressora",
        Duplex.Simplex => "Só frente",
        Duplex.Vertical => "Frente e verso - borda maior",
        Duplex.Horizontal => "Frente e verso - borda menor",
        bool b => b ? "Sim" : "Não",
        int dpi => $"{dpi} dpi",
        _ => valor?.ToString() ?? "",
    };
}
