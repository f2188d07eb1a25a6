/*
 * Builds, shows and reads the Windows DEVMODE of a print job as raw bytes, through the offsets in
 * DevMode. BuildJobDevMode starts from saved driver bytes, or a public-only DEVMODE, and writes
 * the profile's choices over them. ShowDialog hands such bytes to the driver's own
 * DocumentProperties window and copies back what the operator accepts. ReadSettings turns accepted
 * bytes into nullable profile values, and ApplyToProfile copies the ones that differ onto the
 * profile and returns one readable line per change. Paper and tray are matched by name or code
 * against PrinterSettings for the named printer, so both directions skip them when Windows does
 * not know that printer.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing;

/// <summary>O que a janela do driver devolveu.</summary>
public sealed class DriverDialogResult
{
    /// <summary>
    /// A cancelled dialog returns a default object: Accepted false and Error null, which tells a
    /// cancel apart from a failure.
    /// </summary>
    public bool Accepted { get; init; }
    public byte[]? DevMode { get; init; }
    public string Summary { get; init; } = "";
    public string? Error { get; init; }
}

/// <summary>O que um DEVMODE diz, em termos do perfil (null = o driver não disse).</summary>
public sealed class DriverSettingsRead
{
    /// <summary>
    /// A property stays null when its dmFields bit is unset or its value is outside what
    /// ReadSettings maps.
    /// </summary>
    internal bool? Landscape { get; init; }
    internal int? Copies { get; init; }
    internal ColorMode? ColorMode { get; init; }
    internal Duplex? Duplex { get; init; }
    internal string? PaperSize { get; init; }
    internal string? PaperSource { get; init; }
}

/// <summary>
/// Configurações do driver (DEVMODE): o do trabalho, montado a partir do perfil; a janela
/// do próprio driver; e a leitura do que ela devolveu de volta para o perfil.
/// </summary>
public static class DevModeManager
{
    /// <summary>
    /// DEVMODE do trabalho: o gravado do driver dessa impressora quando houver (preserva o que
    /// é só do driver), senão um DEVMODE público; por cima, o que o perfil manda.
    /// </summary>
    public static byte[] BuildJobDevMode(string printerName, PrintProfile profile, byte[]? driverSettings,
                                         bool landscape)
    {
        // The saved bytes are cloned, so the caller's copy is never changed. Bytes that fail
        // LooksValid fall back to the public-only DEVMODE.
        var dm = DevMode.LooksValid(driverSettings) ? (byte[])driverSettings!.Clone() : DevMode.Plain();
        // The device name is always replaced by printerName, cut to 31 characters by
        // WriteDeviceName.
        DevMode.WriteDeviceName(dm, printerName);

        // In dmOrientation, 1 is portrait and 2 is landscape. ReadSettings reads 2 back as
        // landscape.
        Gravar(dm, DevMode.Orientation, DevMode.DM_ORIENTATION, landscape ? 2 : 1);
        // Gravar casts to short, so the clamp keeps the count inside its range: 0 copies becomes
        // 1, and 40000 becomes 32767.
        Gravar(dm, DevMode.Copies, DevMode.DM_COPIES, Math.Clamp(profile.Copies, 1, short.MaxValue));
        Gravar(dm, DevMode.Collate, DevMode.DM_COLLATE, profile.Collate ? 1 : 0);
        // Only Grayscale writes 1 (monochrome). Every other ColorMode writes 2 (colour).
        Gravar(dm, DevMode.Color, DevMode.DM_COLOR, profile.ColorMode == ColorMode.Grayscale ? 1 : 2);

        // A booklet takes its own duplex setting instead of the profile's normal one.
        var lado = profile.Imposition == ImpositionMode.SaddleStitchBooklet ? profile.BookletDuplex : profile.Duplex;
        // With Default, dmDuplex and its bit stay as they were in the base bytes. The enum value
        // is written as is, and ReadSettings casts 1–3 back the same way.
        if (lado != Duplex.Default)
            Gravar(dm, DevMode.DuplexOffset, DevMode.DM_DUPLEX,
                   (int)(PrintEngine.IsDuplexActive(profile) ? lado : Duplex.Simplex));

        // Papel e bandeja só pelo nome que o driver dessa impressora conhece.
        var settings = Impressora(printerName);
        // When the printer is unknown, paper and tray are left as the base bytes had them.
        if (settings is not null)
        {
            if (PrinterCatalog.FindPaperSize(settings, profile.PaperSize) is { } papel)
            {
                // A positive RawKind is written as the paper code. Otherwise width and height are
                // multiplied by 2.54. Example: 827 × 2.54 = 2100.58, which rounds to 2101.
                if (papel.RawKind > 0)
                    Gravar(dm, DevMode.PaperSize, DevMode.DM_PAPERSIZE, papel.RawKind);
                else
                {
                    // Tamanho sem código: vai em décimos de milímetro.
                    Gravar(dm, DevMode.PaperWidth, DevMode.DM_PAPERWIDTH, (int)Math.Round(papel.Width * 2.54));
                    Gravar(dm, DevMode.PaperLength, DevMode.DM_PAPERLENGTH, (int)Math.Round(papel.Height * 2.54));
                }
            }
            // The tray is written only when the name in the profile matches one of this printer's
            // sources.
            if (PrinterCatalog.FindPaperSource(settings, profile.PaperSource) is { } bandeja)
                Gravar(dm, DevMode.DefaultSource, DevMode.DM_DEFAULTSOURCE, bandeja.RawKind);
        }
        return dm;
    }

    /// <summary>
    /// A value counts for the driver only when its dmFields bit is set, so every write also marks
    /// the field.
    /// </summary>
    private static void Gravar(byte[] dm, int offset, uint field, int value)
    {
        DevMode.WriteShort(dm, offset, (short)value);
        DevMode.SetField(dm, field);
    }

    /// <summary>A impressora pelo nome, quando o Windows a conhece; senão null.</summary>
    private static PrinterSettings? Impressora(string printerName)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printerName };
            // An invalid printer name, or any exception, gives null. Callers then skip paper and
            // tray instead of failing.
            return settings.IsValid ? settings : null;
        }
        catch { return null; }
    }

    /// <summary>Lê do DEVMODE o que o perfil entende; papel e bandeja voltam com o nome do driver.</summary>
    public static DriverSettingsRead ReadSettings(string printerName, byte[] devMode)
    {
        // Passing this check also means every fixed offset read below lies inside the buffer.
        if (!DevMode.LooksValid(devMode))
            throw new ArgumentException("As configurações do driver estão corrompidas.", nameof(devMode));

        // An unmarked field returns null even if its bytes are not zero, so leftover values are
        // ignored.
        short? Campo(uint field, int offset) => DevMode.Has(devMode, field) ? DevMode.ReadShort(devMode, offset) : null;

        var settings = Impressora(printerName);
        string? papel = null, bandeja = null;
        // The paper code is turned into the driver's paper name. If no entry has that code, the
        // form name is tried next.
        if (Campo(DevMode.DM_PAPERSIZE, DevMode.PaperSize) is short kind && settings is not null)
            papel = settings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.RawKind == kind)?.PaperName;
        // An empty dmFormName counts as no paper.
        if (papel is null && DevMode.Has(devMode, DevMode.DM_FORMNAME))
            papel = DevMode.ReadText(devMode, DevMode.FormName) is { Length: > 0 } forma ? forma : null;
        if (Campo(DevMode.DM_DEFAULTSOURCE, DevMode.DefaultSource) is short fonte && settings is not null)
            bandeja = settings.PaperSources.Cast<PaperSource>().FirstOrDefault(s => s.RawKind == fonte)?.SourceName;

        // Example: dmCopies 0 gives null, dmColor 3 gives null, dmDuplex 2 gives (Duplex)2.
        return new DriverSettingsRead
        {
            Landscape = Campo(DevMode.DM_ORIENTATION, DevMode.Orientation) is short o ? o == 2 : null,
            Copies = Campo(DevMode.DM_COPIES, DevMode.Copies) is short c and > 0 ? c : null,
            ColorMode = Campo(DevMode.DM_COLOR, DevMode.Color) switch
            {
                1 => Models.ColorMode.Grayscale,
                2 => Models.ColorMode.Color,
                _ => null,
            },
            Duplex = Campo(DevMode.DM_DUPLEX, DevMode.DuplexOffset) is short d and >= 1 and <= 3 ? (Duplex)d : null,
            PaperSize = papel,
            PaperSource = bandeja,
        };
    }

    /// <summary>
    /// Leva para o perfil o que o driver decidiu (orientação, cor, frente e verso, papel, bandeja,
    /// cópias) e devolve o que mudou, em português.
    /// </summary>
    public static List<string> ApplyToProfile(PrintProfile profile, DriverSettingsRead settings)
    {
        var mudou = new List<string>();

        // ForcePortrait is three-way. Landscape sets it to false. Portrait resets it to null only
        // when it was false, so a profile already null or true is not listed as changed.
        if (settings.Landscape == true && profile.ForcePortrait != false)
        {
            profile.ForcePortrait = false;
            mudou.Add("Orientação: paisagem");
        }
        else if (settings.Landscape == false && profile.ForcePortrait == false)
        {
            profile.ForcePortrait = null;
            mudou.Add("Orientação: automática");
        }
        if (settings.ColorMode is { } cor && cor != profile.ColorMode)
        {
            profile.ColorMode = cor;
            mudou.Add("Cor: " + NomeDaCor(cor));
        }
        if (settings.Duplex is { } lado && lado != profile.Duplex)
        {
            profile.Duplex = lado;
            mudou.Add("Frente e verso: " + NomeDoLado(lado));
        }
        // Names are compared ignoring case, so a driver returning "a4" for "A4" is not counted as
        // a change.
        if (settings.PaperSize is { } papel
            && !string.Equals(papel, profile.PaperSize, StringComparison.CurrentCultureIgnoreCase))
        {
            profile.PaperSize = papel;
            mudou.Add("Papel: " + papel);
        }
        if (settings.PaperSource is { } bandeja
            && !string.Equals(bandeja, profile.PaperSource, StringComparison.CurrentCultureIgnoreCase))
        {
            profile.PaperSource = bandeja;
            mudou.Add("Bandeja: " + bandeja);
        }
        // The change lines come out in the order of these checks, with copies last.
        if (settings.Copies is { } copias && copias != profile.Copies)
        {
            profile.Copies = copias;
            mudou.Add($"Cópias: {copias}");
        }
        return mudou;
    }

    private static string NomeDaCor(ColorMode cor) => cor == ColorMode.Grayscale ? "tons de cinza" : "colorido";

    /// <summary>
    /// Every value other than Vertical and Horizontal, Simplex included, reads "não".
    /// </summary>
    private static string NomeDoLado(Duplex lado) => lado switch
    {
        Duplex.Vertical => "borda longa",
        Duplex.Horizontal => "borda curta",
        _ => "não",
    };

    /// <summary>Uma linha com o que o DEVMODE escolheu, para mostrar ao lado do arquivo.</summary>
    private static string Resumir(DriverSettingsRead s)
    {
        var partes = new List<string>();
        if (s.Landscape is bool paisagem) partes.Add(paisagem ? "Paisagem" : "Retrato");
        if (s.ColorMode is { } cor) partes.Add(cor == ColorMode.Grayscale ? "Tons de cinza" : "Colorido");
        if (s.Duplex is { } lado) partes.Add(lado == Duplex.Simplex ? "Só frente" : "Frente e verso (" + NomeDoLado(lado) + ")");
        if (s.PaperSize is { } papel) partes.Add(papel);
        if (s.PaperSource is { } bandeja) partes.Add(bandeja);
        // One copy is the usual case and is left out. With no parts at all, a generic label is
        // used.
        if (s.Copies is > 1) partes.Add($"{s.Copies} cópias");
        return partes.Count == 0 ? "Configurações do driver" : string.Join(" · ", partes);
    }

    // ------------------------------------------------------------------ janela do driver

    private const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8;
    private const int IDOK = 1;

    /// <summary>
    /// Abre a janela do próprio driver (winspool <c>DocumentProperties</c>) com o DEVMODE atual;
    /// o que o operador aceitar volta como DEVMODE e resumo.
    /// </summary>
    public static DriverDialogResult ShowDialog(nint owner, string printerName, byte[]? current)
    {
        // The handles start at zero so that finally frees only what was actually opened or
        // allocated.
        nint hPrinter = 0, pIn = 0, pOut = 0;
        try
        {
            if (!OpenPrinter(printerName, out hPrinter, 0) || hPrinter == 0)
                return new DriverDialogResult { Error = $"Não foi possível abrir a impressora '{printerName}'." };

            // With fMode 0 and no buffers, DocumentProperties returns the full DEVMODE size the
            // driver needs, driver-private bytes included.
            int tamanho = DocumentProperties(owner, hPrinter, printerName, 0, 0, 0);
            if (tamanho <= 0)
                return new DriverDialogResult { Error = $"O driver de '{printerName}' não informou suas configurações." };

            pOut = Marshal.AllocHGlobal(tamanho);
            // DM_IN_PROMPT shows the window and DM_OUT_BUFFER writes the result to pOut. Without
            // DM_IN_BUFFER the driver starts from its own defaults.
            int modo = DM_OUT_BUFFER | DM_IN_PROMPT;
            if (DevMode.LooksValid(current))
            {
                // The stored bytes are cloned and renamed to this printer before going in, so the
                // caller's array stays unchanged.
                var dm = (byte[])current!.Clone();
                DevMode.WriteDeviceName(dm, printerName);
                pIn = DevMode.ToUnmanaged(dm);
                modo |= DM_IN_BUFFER;
            }

            // The call blocks until the window closes. A negative result is an error, IDOK is
            // acceptance, and anything else counts as a cancel.
            int resposta = DocumentProperties(owner, hPrinter, printerName, pOut, pIn, modo);
            if (resposta < 0)
                return new DriverDialogResult { Error = $"O driver de '{printerName}' não abriu as configurações." };
            if (resposta != IDOK) return new DriverDialogResult();

            var saida = new byte[tamanho];
            Marshal.Copy(pOut, saida, 0, tamanho);
            return new DriverDialogResult
            {
                Accepted = true,
                DevMode = saida,
                Summary = Resumir(ReadSettings(printerName, saida)),
            };
        }
        catch (Exception ex)
        {
            return new DriverDialogResult { Error = $"Não foi possível abrir as configurações do driver de '{printerName}': {ex.Message}" };
        }
        finally
        {
            // Runs on every path, the early returns included, so the memory and the printer handle
            // are released.
            if (pIn != 0) Marshal.FreeHGlobal(pIn);
            if (pOut != 0) Marshal.FreeHGlobal(pOut);
            if (hPrinter != 0) ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// CharSet.Unicode matches the wide-character strings used by OpenPrinter and
    /// DocumentProperties.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(nint hWnd, nint hPrinter, string pDeviceName,
        nint pDevModeOutput, nint pDevModeInput, int fMode);
}
