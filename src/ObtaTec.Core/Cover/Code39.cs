using System.Drawing;
using System.Globalization;
using System.Text;

namespace ObtaTec.Core.Cover;

/// <summary>Código de barras Code 39 do número do pedido (lido por qualquer leitor de mão).</summary>
public static class Code39
{
    /// <summary>
    /// The index in this string is the index in Padroes, so both must keep the same order and
    /// length (44). '*' is last and only marks start and end.
    /// </summary>
    private const string Alfabeto = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";

    // 9 elementos por caractere (barra, espaço, barra…), bit 1 = elemento largo.
    private static readonly int[] Padroes =
    {
        0x034, 0x121, 0x061, 0x160, 0x031, 0x130, 0x070, 0x025, 0x124, 0x064,
        0x109, 0x049, 0x148, 0x019, 0x118, 0x058, 0x00D, 0x10C, 0x04C, 0x01C,
        0x103, 0x043, 0x142, 0x013, 0x112, 0x052, 0x007, 0x106, 0x046, 0x016,
        0x181, 0x0C1, 0x1C0, 0x091, 0x190, 0x0D0, 0x085, 0x184, 0x0C4, 0x0A8,
        0x0A2, 0x08A, 0x02A, 0x094,
    };

    private const double Largo = 3.0;

    /// <summary>O texto que o código carrega: maiúsculas sem acento; o que o Code 39 não tem vira "-".</summary>
    public static string Sanitize(string text)
    {
        var sb = new StringBuilder();
        // FormD splits accents into separate marks, which are skipped next, so "Á" becomes "A".
        foreach (var c in text.Trim().Normalize(NormalizationForm.FormD).ToUpperInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // A '*' inside the text would read as the end of the code, so it becomes '-' like any
            // other character Code 39 can't encode.
            sb.Append(c != '*' && Alfabeto.IndexOf(c) >= 0 ? c : '-');
        }
        return sb.ToString();
    }

    /// <summary>Desenha o código (com os asteriscos de início e fim) à esquerda da área, na altura
    /// dela; <paramref name="narrow"/> é a barra fina, reduzida se o código não couber.</summary>
    public static void Draw(Graphics g, string text, RectangleF area, double narrow)
    {
        var code = "*" + Sanitize(text) + "*";
        // Cada caractere: 6 finos + 3 largos, e um espaço fino entre caracteres.
        double unidades = code.Length * (6 + 3 * Largo) + (code.Length - 1);
        // The bar width only shrinks to fit the area and never grows past narrow.
        double fino = Math.Min(narrow, area.Width / unidades);

        using var preto = new SolidBrush(Color.Black);
        double x = area.X;
        foreach (var c in code)
        {
            // Sanitize maps everything else to '-', so IndexOf never returns -1 here.
            int padrao = Padroes[Alfabeto.IndexOf(c)];
            for (int e = 0; e < 9; e++)
            {
                // Bit 8 is the first element, so the pattern is read from the most significant bit
                // down.
                double largura = (padrao >> (8 - e) & 1) == 1 ? fino * Largo : fino;
                // Even elements are bars and odd ones are spaces, which only move x.
                if (e % 2 == 0)
                    g.FillRectangle(preto, (float)x, area.Y, (float)largura, area.Height);
                x += largura;
            }
            x += fino;
        }
    }
}
