/*
 * Checks one imported document against its print profile and the preflight options, collecting
 * findings that each carry a severity, a code and an operator message. Check stores the list on
 * the item and derives the item's status from it. Any Blocking finding gives Error; otherwise a
 * missing printer gives MissingPrinter; otherwise any Warning gives Warning; and anything else
 * gives Ready. Page sizes are matched in either orientation against the sheet the printer's driver
 * reports for the profile's paper, or else against the option defaults.
 */
using ObtaTec.Core.Models;
using ObtaTec.Core.Printing;

namespace ObtaTec.Core.Preflight;

/// <summary>Pré-voo. Lista o que pode dar errado antes de pôr o arquivo na fila.</summary>
/// <remarks>
/// O que entra aqui é o que, na prática, corta página, sobra papel dele, vira borrão colorido
/// onde era escala de cinza ou multa o cliente. Aviso que recai sempre é ruído: o balconista
/// aprende a clicar "continuar" e no dia que importa passa também.
/// </remarks>
public static class PreflightChecker
{
    /// <summary>
    /// Replaces the item's findings and status on every call. It reads the page list, page count
    /// and colour page count already stored on the item.
    /// </summary>
    public static void Check(DocumentItem item, PreflightOptions options)
    {
        PrintProfile profile = item.Settings;
        var findings = new List<PreflightFinding>();

        // An empty document gets only this Blocking finding and the Error status, and no other
        // check runs.
        if (item.PageCount == 0)
        {
            findings.Add(new PreflightFinding(PreflightSeverity.Blocking, "SEM_PAGINAS", "O PDF não tem páginas legíveis."));
            item.SetFindings(findings);
            item.Status = ItemStatus.Error;
            return;
        }

        // 1. Página diferente do papel esperado.
        (double expW, double expH, string paperName) = ExpectedSheetMm(profile, options);
        // Collects at most six 1-based page numbers of off-size pages. Only the first of them is
        // quoted in the message.
        var offSize = item.Pages
            .Where(p => !Matches(p, expW, expH, options.ToleranceMm))
            .Select(p => p.Index + 1)
            .Take(6)
            .ToList();

        if (offSize.Count > 0)
        {
            PdfPageInfo first = item.Pages.First(p => p.Index + 1 == offSize[0]);
            // The && binds tighter than ||, so this means fit or shrink, or Custom with a zoom of
            // at most 100 percent. Those scale the page onto the sheet and give only Info. Any
            // other scaling prints at real size and gives a Warning.
            bool willFit = profile.ScaleMode is ScaleMode.FitToPage or ScaleMode.ShrinkToFit
                           || profile.ScaleMode == ScaleMode.Custom && profile.ZoomPercent <= 100;

            findings.Add(new PreflightFinding(
                willFit ? PreflightSeverity.Info : PreflightSeverity.Warning,
                "TAMANHO_PAGINA",
                $"Página(s) diferentes do papel {paperName} ({expW:0}x{expH:0} mm). " +
                $"Ex.: pág. {offSize[0]} = {first.WidthMm:0}x{first.HeightMm:0} mm. " +
                (willFit
                    ? "Vai sair ajustada a folha; confira a margem na primeira cópia."
                    : "Em tamanho real isso corta. Confira a escala ou troque o papel deste arquivo.")));
        }

        // 2. Divergência com a ficha do pedido
        if (item.ExpectedPages is > 0 && item.ExpectedPages != item.PageCount)
        {
            // Runs only when the order sheet gives a positive count, so null or zero skips it. For
            // example, a sheet that says 40 pages against a file with 42 gives a Warning.
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "PAGINAS_FICHA",
                $"A ficha do pedido diz {item.ExpectedPages} páginas e o arquivo tem {item.PageCount}. " +
                "Confira se é a versão certa."));
        }

        // 3. Orientação mista: info.
        bool hasPortrait = item.Pages.Any(p => !p.IsLandscape);
        bool hasLandscape = item.Pages.Any(p => p.IsLandscape);
        // Fires only when both orientations occur. A document entirely in one orientation adds
        // nothing.
        if (hasPortrait && hasLandscape)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Info,
                "ORIENTACAO_MISTA",
                "O documento mistura retrato e paisagem. A rotação automática vai encaixar cada página, " +
                "mas confira o resultado na primeira cópia."));
        }

        // 4. Páginas coloridas.
        if (item.ColorPageCount > 0 && profile.ColorMode == ColorMode.Grayscale)
        {
            // With a greyscale profile the colour is dropped, so the count is reported as lost
            // rather than as colour output.
            findings.Add(new PreflightFinding(
                PreflightSeverity.Info,
                "COR_DESCARTADA",
                $"{item.ColorPageCount} página(s) têm cor, mas o perfil está em tons de cinza."));
        }
        else if (item.ColorPageCount > 0)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Info,
                "PAGINAS_COLORIDAS",
                $"{item.ColorPageCount} de {item.PageCount} página(s) sairão coloridas."));
        }

        // 5. Intervalo de páginas e caderno grampeado: padding ao fim para múltiplo de 4.
        bool rangeOk = SheetPlanner.TryParsePageRange(profile.PageRange, item.PageCount, out var rangePages);
        if (!rangeOk)
        {
            // Nenhuma página existe no intervalo pedido.
            findings.Add(new PreflightFinding(
                PreflightSeverity.Blocking,
                "INTERVALO_INVALIDO",
                $"\"{SheetPlanner.DescribeRange(profile.PageRange)}\" não deixa nenhuma página " +
                $"para imprimir neste arquivo (ele tem {item.PageCount}). Mude as páginas a imprimir."));
        }

        if (rangeOk && options.WarnBookletPadding && profile.Imposition == ImpositionMode.SaddleStitchBooklet)
        {
            // Conta as páginas que realmente vão para o caderno.
            int selectedPages = rangePages.Count;
            // The outer modulo turns a remainder of zero into no padding. For example, 10 pages
            // give 10 % 4 = 2, so 2 blanks are added, while 12 pages give (4 - 0) % 4 = 0.
            int pad = (4 - selectedPages % 4) % 4;
            if (pad > 0)
            {
                findings.Add(new PreflightFinding(
                    PreflightSeverity.Warning,
                    "CADERNO_PADDING",
                    $"Caderno precisa de múltiplo de 4: {pad} página(s) em branco serão inseridas no fim."));
            }
        }

        // 6. Trabalho longo
        if (item.PageCount * Math.Max(1, profile.Copies) >= options.LongJobPageThreshold)
        {
            // A copy count below one counts as one. For example, 120 pages at 3 copies gives 360,
            // which is compared inclusively with the threshold.
            findings.Add(new PreflightFinding(
                PreflightSeverity.Info,
                "TRABALHO_LONGO",
                $"Trabalho longo: {item.PageCount * Math.Max(1, profile.Copies)} páginas no total."));
        }

        // 7. Impressora sem escolha
        bool printerMissing = !CopyPlanner.IsSplit(profile) && string.IsNullOrWhiteSpace(profile.PrinterName);
        // A split profile is exempt here; CopyPlanner.IsEmpty covers that case below.
        if (printerMissing)
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "SEM_IMPRESSORA",
                "Escolha a impressora deste arquivo no painel ao lado."));
        }

        // 7b. Cópias divididas sem nenhuma impressora recebendo cópia.
        if (CopyPlanner.IsEmpty(profile))
        {
            findings.Add(new PreflightFinding(
                PreflightSeverity.Blocking,
                "COPIAS_SEM_IMPRESSORA",
                "As cópias estão divididas, mas nenhuma impressora ficou com cópias. Confira o painel da direita."));
        }

        // 8. Driver de outra máquina (gravado mas não vigente)
        if (!printerMissing && item.DriverSettings is { Length: > 0 } && !item.HasDriverSettings)
        {
            // Stored driver settings exist but are not in effect. This check is skipped when no
            // printer is chosen, which leaves only the missing-printer warning.
            findings.Add(new PreflightFinding(
                PreflightSeverity.Warning,
                "DRIVER_OUTRA_IMPRESSORA",
                $"Os ajustes de driver salvos eram de '{item.DriverSettingsPrinter}' e não valem para " +
                $"'{profile.PrinterName}'. Abra as configurações da impressora de novo."));
        }

        item.SetFindings(findings);

        // The order sets the priority: Blocking beats a missing printer, which beats plain
        // warnings. Info findings never change the status.
        item.Status = findings.Any(f => f.Severity == PreflightSeverity.Blocking) ? ItemStatus.Error
                      : printerMissing ? ItemStatus.MissingPrinter
                      : findings.Any(f => f.Severity == PreflightSeverity.Warning) ? ItemStatus.Warning
                      : ItemStatus.Ready;
    }

    /// <summary>
    /// When the driver lookup fails, the sizes come from the options even though the name shown is
    /// the profile's paper size, or "padrão" when that size is empty.
    /// </summary>
    private static (double W, double H, string Name) ExpectedSheetMm(PrintProfile profile, PreflightOptions o)
    {
        // Papel que o driver oferece para a impressora do arquivo, quando houver; senão, o padrão das opções.
        if (!string.IsNullOrWhiteSpace(profile.PrinterName) && !string.IsNullOrWhiteSpace(profile.PaperSize))
        {
            // Describe may return null, which the null-conditional turns into no match. Paper
            // names are compared ignoring case in the current culture.
            PaperInfo? papel = PrinterCatalog.Describe(profile.PrinterName)
                ?.PaperSizes.FirstOrDefault(p => string.Equals(p.Name, profile.PaperSize,
                    StringComparison.CurrentCultureIgnoreCase));
            // Driver sizes of 1 mm or less are rejected and fall back to the defaults.
            if (papel is { WidthMm: > 1, HeightMm: > 1 })
            {
                return (papel.WidthMm, papel.HeightMm, papel.Name);
            }
        }
        string name = string.IsNullOrWhiteSpace(profile.PaperSize) ? "padrão" : profile.PaperSize;
        return (o.ExpectedWidthMm, o.ExpectedHeightMm, name);
    }

    private static bool Matches(PdfPageInfo p, double expW, double expH, double tolerance)
    {
        // Comparing the short side with the short side and the long side with the long side makes
        // orientation irrelevant, so a 297x210 mm page matches an expected 210x297 sheet. Both
        // sides must be within the tolerance, inclusive.
        double pageMin = Math.Min(p.WidthMm, p.HeightMm);
        double pageMax = Math.Max(p.WidthMm, p.HeightMm);
        double expMin = Math.Min(expW, expH);
        double expMax = Math.Max(expW, expH);

        return Math.Abs(pageMin - expMin) <= tolerance && Math.Abs(pageMax - expMax) <= tolerance;
    }
}
