/*
 * Turns user page selections into planned sheets. A range string is stripped of accents,
 * lower-cased and split on commas and semicolons, and each piece is resolved to 1-based positions,
 * with end words counted back from the last page. The result is a distinct list of 0-based
 * indices, which ApplyParity can filter further. Plan groups those indices into SheetPlan objects,
 * either N-up grids or saddle-stitch booklet sides, and may append blank separator sheets.
 * BuildSkipRange, TryReadSkipRange and DescribeRange handle the narrower "skip N at start, M at
 * end" form of the same syntax.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing
{
    /// <summary>Uma página posicionada numa folha.</summary>
    /// <param name="PageIndex">Índice da página do doc fonte (-1 = célula vazia).</param>
    /// <param name="RotateQuarters">Rotação extra desta célula (90° unidades).</param>
    public readonly record struct Slot(int PageIndex, int RotateQuarters = 0);

    /// <summary>Uma folha impressa: grade de 1/2/4/6/9 slots + tipo da folha.</summary>
    public sealed class SheetPlan
    {
        public SheetKind Kind { get; init; }
        /// <summary>
        /// Slots are read row-major over Columns × Rows; PageIndex −1 is an empty cell.
        /// </summary>
        public List<Slot> Slots { get; init; } = new();
        public int Columns { get; init; } = 1;
        public int Rows { get; init; } = 1;
        /// <summary>Folha deitada.</summary>
        public bool Landscape { get; init; } = false;
    }

    /// <summary>
    /// Intervalo de páginas (estilo Word): "", "3", "1-5", "3-last", "2-fim-1", listas separadas
    /// por ',' ou ';'. "fim"/"ultima"/"last"/"end" = última página ("fim-N" = N antes dela),
    /// "penultima" = penúltima, "Nlast" = N antes da última. Posições 1-based.
    /// </summary>
    public static class SheetPlanner
    {
        /// <summary>
        /// A position is an "Nlast" form, a number, an end word with an optional "-N" offset, or
        /// "penultima". A piece is one position, or two positions joined by "-".
        /// </summary>
        private const string Token = @"(?:\d+\s*last|\d+|(?:fim|ultima|last|end)(?:\s*-\s*\d+)?|penultima)";
        private static readonly Regex ParteRegex = new(
            "^(?<a>" + Token + ")(?:\\s*-\\s*(?<b>" + Token + "))?$",
            RegexOptions.CultureInvariant);

        /// <summary>1-based → índices 0-based. range vazio = todas.</summary>
        public static List<int> ParsePageRange(string? range, int pageCount) =>
            TryParsePageRange(range, pageCount, out var pages) ? pages : new List<int>();

        /// <summary>Remove acentos e aceita termos PT-BR/EN misturados.</summary>
        public static bool TryParsePageRange(string? range, int pageCount, out List<int> pages)
        {
            // An empty range selects every page and succeeds even when pageCount is 0, leaving an
            // empty list.
            if (string.IsNullOrWhiteSpace(range))
            {
                pages = Enumerable.Range(0, pageCount).ToList();
                return true;
            }

            var indices = new List<int>();
            foreach (string raw in SemAcento(range).ToLowerInvariant().Split(new[] { ',', ';' }))
            {
                string trecho = raw.Trim();
                if (trecho.Length == 0) continue;
                Match m = ParteRegex.Match(trecho);
                // A piece that fails to match, or whose number cannot be parsed, is skipped
                // without failing the rest of the range.
                if (!m.Success || !Posicao(m.Groups["a"].Value, pageCount, out int da, out bool relA)) continue;
                if (!m.Groups["b"].Success)
                {
                    if (da >= 1 && da <= pageCount) indices.Add(da - 1);
                    continue;
                }
                if (!Posicao(m.Groups["b"].Value, pageCount, out int para, out bool relB)) continue;
                // A reversed absolute range such as "5-3" is swapped to 3..5. A reversed range
                // with an end-relative side is dropped instead: with 3 pages, "2-fim-2" resolves
                // to 2..1 and selects nothing.
                if (da > para)
                {
                    if (relA || relB) continue;
                    (da, para) = (para, da);
                }
                // Bounds are clamped: with 10 pages, "8-15" yields indices 7..9 and "2-fim-1"
                // yields 1..8.
                for (int p = Math.Max(1, da); p <= Math.Min(pageCount, para); p++) indices.Add(p - 1);
            }
            // Distinct keeps first occurrences, so "3,1-4" gives 2, 0, 1, 3 in that order.
            // Returning false when nothing was selected makes ParsePageRange return an empty list.
            pages = indices.Distinct().ToList();
            return pages.Count > 0;
        }

        /// <summary>
        /// Resolves one token to a 1-based page, and sets relativa for every end-relative form.
        /// With 10 pages: "penultima" is 9, "fim-2" is 8, "3last" is 7, and "4" is 4 with relativa
        /// false. Digits too large for int make an end offset count as 0, and make a plain number
        /// fail.
        /// </summary>
        private static bool Posicao(string token, int pageCount, out int pagina, out bool relativa)
        {
            // Spaces are removed so "fim - 2" and "3 last" reach the patterns as "fim-2" and
            // "3last".
            token = token.Replace(" ", "");
            relativa = true;
            pagina = 0;
            if (token == "penultima") { pagina = pageCount - 1; return true; }
            Match m = Regex.Match(token, @"^(?:fim|ultima|last|end)(?:-(\d+))?$");
            if (m.Success)
            {
                int off = m.Groups[1].Success && int.TryParse(m.Groups[1].Value, out var o) ? o : 0;
                pagina = pageCount - off; return true;
            }
            Match a = Regex.Match(token, @"^(\d+)last$");
            if (a.Success && int.TryParse(a.Groups[1].Value, out var ro)) { pagina = pageCount - ro; return true; }
            relativa = false;
            return int.TryParse(token, out pagina);
        }

        private static string SemAcento(string texto)
        {
            var sb = new StringBuilder(texto.Length);
            // FormD splits an accented letter into its base letter plus a combining mark; dropping
            // the NonSpacingMark characters turns "penúltima" into "penultima".
            foreach (char c in texto.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        public static string BuildSkipRange(int pularInicio, int pularFim)
        {
            // Negative counts become 0. The output is the form TryReadSkipRange reads back: (0, 0)
            // gives an empty string, meaning all pages; (2, 0) gives "3-fim"; (2, 1) gives
            // "3-fim-1".
            pularInicio = Math.Max(0, pularInicio); pularFim = Math.Max(0, pularFim);
            return pularInicio == 0 && pularFim == 0 ? "" :
                $"{pularInicio + 1}-fim" + (pularFim > 0 ? $"-{pularFim}" : "");
        }

        public static bool TryReadSkipRange(string? range, out int pularInicio, out int pularFim)
        {
            pularInicio = pularFim = 0;
            if (string.IsNullOrWhiteSpace(range)) return true;
            string s = SemAcento(range).ToLowerInvariant().Replace(" ", "");
            // Only a start number followed by an end-relative position is accepted; lists, single
            // pages and absolute ranges like "1-5" return false.
            Match m = Regex.Match(s, @"^(\d+)-(?:(?:fim|ultima|last|end)(?:-(\d+))?|penultima|(\d+)last)$");
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out int start) || start < 1) return false;
            // The start is 1-based, so "3-fim-1" reads as skipping 2 at the start and 1 at the
            // end. "penultima" means 1 at the end and "4last" means 4.
            pularInicio = start - 1;
            if (s.EndsWith("penultima")) pularFim = 1;
            else if (m.Groups[2].Success) pularFim = int.Parse(m.Groups[2].Value);
            else if (m.Groups[3].Success) pularFim = int.Parse(m.Groups[3].Value);
            return true;
        }

        /// <summary>Descrição legível do intervalo.</summary>
        public static string DescribeRange(string? range)
        {
            if (string.IsNullOrWhiteSpace(range)) return "todas as páginas";
            // Text outside the skip form is shown as typed.
            if (!TryReadSkipRange(range, out int inicio, out int fim)) return "páginas " + range.Trim();
            if (inicio == 0 && fim == 0) return "todas as páginas";
            if (inicio == 1 && fim == 0) return "sem a primeira página";
            if (inicio == 0 && fim == 1) return "sem a última página";
            if (inicio == 1 && fim == 1) return "sem a primeira e a última página";
            // Other counts are joined, so "3-fim-2" reads "pulando 2 do começo e 2 do fim".
            var partes = new List<string>();
            if (inicio > 0) partes.Add($"{inicio} do começo");
            if (fim > 0) partes.Add($"{fim} do fim");
            return "pulando " + string.Join(" e ", partes);
        }

        /// <summary>Decisão final de layout (orientação da folha).</summary>
        public static bool WantsLandscape(SheetPlan plan, PrintProfile profile) =>
            profile.ForcePortrait is bool forcePortrait ? !forcePortrait :
            plan.Landscape || (plan.Kind == SheetKind.Content
                && profile.Imposition != ImpositionMode.SaddleStitchBooklet
                && profile.NUp == NUpLayout.One
                && profile.Duplex == System.Drawing.Printing.Duplex.Horizontal
                && profile.ScaleMode is ScaleMode.FitToPage or ScaleMode.ShrinkToFit);

        /// <summary>
        /// Indices are 0-based, so index + 1 is the page number tested: index 0 is page 1 and
        /// OddOnly keeps it. Parity follows the source page number, not the position in the
        /// selected list.
        /// </summary>
        public static List<int> ApplyParity(List<int> pages, PageParity parity) => parity switch
        {
            PageParity.OddOnly => pages.Where(p => (p + 1) % 2 == 1).ToList(),
            PageParity.EvenOnly => pages.Where(p => (p + 1) % 2 == 0).ToList(),
            _ => pages,
        };

        /// <summary>
        /// Distribui as páginas em folhas (N-up ou livreto) e acrescenta o separador em branco.
        /// </summary>
        public static List<SheetPlan> Plan(List<int> pages, PrintProfile profile, bool includeSeparator, bool duplex)
        {
            var sheets = new List<SheetPlan>();
            // Booklet imposition ignores the NUp setting.
            if (profile.Imposition == ImpositionMode.SaddleStitchBooklet)
            {
                sheets.AddRange(PlanBooklet(pages));
                AppendSeparator(sheets, includeSeparator, duplex);
                return sheets;
            }

            // The NUp enum's numeric value is used as the slot count per sheet, at least 1.
            int perSheet = Math.Max(1, (int)profile.NUp);
            var (cols, rows) = GridFor(perSheet);
            // The last sheet is padded with −1 slots: 7 pages at 4-up give two sheets, the second
            // holding the last three pages and one empty cell.
            for (int i = 0; i < pages.Count; i += perSheet)
            {
                var slots = new List<Slot>();
                for (int s = 0; s < perSheet; s++)
                {
                    int idx = i + s;
                    slots.Add(new Slot(idx < pages.Count ? pages[idx] : -1));
                }
                // The 2-up and 6-up grids (2×1 and 3×2) are wider than tall, so those sheets are
                // marked landscape.
                sheets.Add(new SheetPlan { Kind = SheetKind.Content, Slots = slots, Columns = cols, Rows = rows,
                    Landscape = perSheet == 2 || perSheet == 6 });
            }
            AppendSeparator(sheets, includeSeparator, duplex);
            return sheets;
        }

        private static void AppendSeparator(List<SheetPlan> sheets, bool include, bool duplex)
        {
            if (!include) return;
            // Booklet plans always hold an even count, so this padding only ever applies to N-up
            // plans. For example, 5 sides get one padding blank and then two separator sides, 8 in
            // all.
            if (duplex)
            {
                // Em duplex: completa o verso quando a contagem é ímpar e acrescenta
                // a folha separadora em branco (frente e verso).
                if (sheets.Count % 2 != 0) sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
                sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
                sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
            }
            else sheets.Add(new SheetPlan { Kind = SheetKind.Blank, Columns = 1, Rows = 1 });
        }

        /// <summary>
        /// Livreto (grampo): páginas completadas até múltiplo de 4; cada lado tem 2 colunas, deitado:
        /// [última, primeira] / [segunda, penúltima], e assim por diante rumo ao centro.
        /// </summary>
        private static List<SheetPlan> PlanBooklet(List<int> pages)
        {
            // The list is copied so padding leaves the caller's list unchanged; −1 entries become
            // empty cells.
            var p = new List<int>(pages);
            while (p.Count % 4 != 0) p.Add(-1);
            int n = p.Count;
            var sheets = new List<SheetPlan>();
            // Each pass makes the front and back of one physical sheet. With 8 positions, pass 0
            // gives front [7, 0] and back [1, 6], and pass 1 gives front [5, 2] and back [3, 4].
            // With 6 pages, the two padding blanks sit beside pages 0 and 1. An empty list gives
            // no sheets.
            for (int i = 0; i < n / 4; i++)
            {
                sheets.Add(new SheetPlan
                {
                    Kind = SheetKind.Content,
                    Columns = 2, Rows = 1, Landscape = true,
                    Slots = new List<Slot> { new(p[n - 1 - 2 * i]), new(p[2 * i]) },
                });
                sheets.Add(new SheetPlan
                {
                    Kind = SheetKind.Content,
                    Columns = 2, Rows = 1, Landscape = true,
                    Slots = new List<Slot> { new(p[2 * i + 1]), new(p[n - 2 - 2 * i]) },
                });
            }
            return sheets;
        }

        /// <summary>
        /// Counts other than 1, 2, 4, 6 and 9 fall back to a 1×1 grid.
        /// </summary>
        private static (int cols, int rows) GridFor(int perSheet) => perSheet switch
        {
            1 => (1, 1),
            2 => (2, 1),
            4 => (2, 2),
            6 => (3, 2),
            9 => (3, 3),
            _ => (1, 1),
        };
    }
}
