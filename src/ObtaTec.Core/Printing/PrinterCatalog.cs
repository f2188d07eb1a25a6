using System.Drawing.Printing;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Printing;

/// <summary>
/// Catálogo das impressoras instaladas no Windows e das capacidades de cada uma —
/// fonte da verdade para as opções de bandeja, papel e cor que a UI oferece.
/// </summary>
public static class PrinterCatalog
{
    /// <summary>
    /// Keys compare case-insensitively, so one printer written with different casing shares a
    /// single entry.
    /// </summary>
    private static readonly Dictionary<string, (PrinterStatus Status, DateTime ReadAt)> StatusCache =
        new(StringComparer.CurrentCultureIgnoreCase);
    private static readonly object StatusGate = new();
    /// <summary>
    /// A status read is reused for 8 seconds. After that, the next GetStatus queries WMI again.
    /// </summary>
    private static readonly TimeSpan StatusTtl = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Estado operacional da impressora — offline, tampa aberta, sem papel, sem toner,
    /// jobs na fila — lido pelo WMI e guardado em cache por alguns segundos. Isso NÃO
    /// vem de <see cref="PrinterSettings.IsValid"/>, que só diz se a impressora existe
    /// e o driver carregou.
    /// </summary>
    public static PrinterStatus GetStatus(string printerName)
    {
        // The lock covers only the lookup and the store, not the WMI query, so a slow query never
        // blocks other callers. Two threads that both miss may each query, and the later write
        // wins.
        lock (StatusGate)
            if (StatusCache.TryGetValue(printerName, out var entry) &&
                DateTime.UtcNow - entry.ReadAt < StatusTtl) return entry.Status;

        var status = QueryStatus(printerName);

        lock (StatusGate) StatusCache[printerName] = (status, DateTime.UtcNow);
        return status;
    }

    /// <summary>Descarta os caches de estado e de frente-e-verso.</summary>
    public static void InvalidateStatusCache()
    {
        // Both caches share StatusGate, so clearing them cannot interleave with a lookup in either
        // one.
        lock (StatusGate)
        {
            StatusCache.Clear();
            DuplexCache.Clear();
        }
    }

    /// <summary>Cache do recurso de frente-e-verso por impressora.</summary>
    private static readonly Dictionary<string, bool> DuplexCache =
        new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Se a impressora aceita frente-e-verso — em cache (consulta a Describe).</summary>
    public static bool SupportsDuplex(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return true;
        // Unlike status, the duplex answer has no expiry. It stays until InvalidateStatusCache.
        lock (StatusGate)
            if (DuplexCache.TryGetValue(printerName, out var cached)) return cached;
        // Impressora sumida do spooler: deixa o envio falhar com a mensagem própria,
        // em vez de bloquear por uma dúvida sobre o driver.
        var supports = Describe(printerName)?.SupportsDuplex ?? true;
        lock (StatusGate) DuplexCache[printerName] = supports;
        return supports;
    }

    private static PrinterStatus QueryStatus(string printerName)
    {
        try
        {
            // O nome volta para a WQL entre aspas simples — escapa as que vierem no nome.
            var nome = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
            // The name is matched exactly in WQL, and only the first returned row is read.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, WorkOffline, PrinterStatus, PrinterState, DetectedErrorState, Jobs " +
                $"FROM Win32_Printer WHERE Name = '{nome}'");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject printer in results)
            using (printer)
            {
                // A missing or non-bool WorkOffline counts as online. A missing or non-numeric
                // Jobs or DetectedErrorState reads as 0.
                var offline = printer["WorkOffline"] is bool off && off;
                var jobs = ToInt(printer["Jobs"]);
                var detectado = ToInt(printer["DetectedErrorState"]);

                // DetectedErrorState é a classificação mais legível do spooler; sem erro ou fora
                // dos valores conhecidos, o WorkOffline decide entre "Pronta" e "Offline".
                var description = detectado switch
                {
                    0 or 2 => offline ? "Offline" : "Pronta",
                    3 => "Pouco papel",
                    4 => "Sem papel",
                    5 => "Pouco toner",
                    6 => "Sem toner",
                    7 => "Tampa aberta",
                    8 => "Papel travado",
                    9 => "Offline",
                    10 => "Precisa de manutenção",
                    11 => "Bandeja de saída cheia",
                    _ => offline ? "Offline" : "Pronta",
                };
                // Ready requires being online and DetectedErrorState 0 or 2.
                var ready = !offline && detectado is 0 or 2;
                return new PrinterStatus(ready, description, jobs, null);
            }
            // With no matching row, this gives the same permissive answer as a WMI failure, with
            // the reason in the last field.
            return new PrinterStatus(true, "Desconhecido", 0, "Impressora não encontrada no WMI.");
        }
        catch (Exception ex)
        {
            // WMI pode estar bloqueado por política — sem estado conhecido, libera o
            // envio: um falso bloqueio aqui travaria o ObtaTec numa impressora boa.
            return new PrinterStatus(true, "Desconhecido", 0, ex.Message);
        }
    }

    /// <summary>
    /// Any value Convert cannot turn into an int, including an overflowing one, yields 0.
    /// </summary>
    private static int ToInt(object? value)
    {
        if (value is null) return 0;
        try { return Convert.ToInt32(value); }
        catch { return 0; }
    }

    /// <summary>Nomes das impressoras disponíveis, em ordem alfabética.</summary>
    public static List<string> ListPrinterNames()
    {
        var names = new List<string>();
        foreach (string name in PrinterSettings.InstalledPrinters) names.Add(name);
        // Sorted case-insensitively with the current culture, like the cache and report comparers.
        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        return names;
    }

    public static string? DefaultPrinterName()
    {
        try
        {
            // A fresh PrinterSettings points at the system default printer. No default, or any
            // failure, gives null.
            var s = new PrinterSettings();
            return string.IsNullOrWhiteSpace(s.PrinterName) ? null : s.PrinterName;
        }
        catch { return null; }
    }

    /// <summary>Lê as bandejas e os tamanhos de papel de uma impressora pelo nome.</summary>
    public static PrinterDetails? Describe(string printerName)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printerName };
            // IsValid is false when the spooler does not know the name or the driver did not load.
            // Callers get null, the same as for any exception.
            if (!settings.IsValid) return null;

            var trays = new List<TrayInfo>();
            foreach (PaperSource source in settings.PaperSources)
                trays.Add(new TrayInfo(source.SourceName, (int)source.Kind));

            var sizes = new List<PaperInfo>();
            foreach (PaperSize size in settings.PaperSizes)
                sizes.Add(new PaperInfo(size.PaperName, size.RawKind, size.Width, size.Height));

            return new PrinterDetails
            {
                Name = printerName,
                IsDefault = string.Equals(printerName, DefaultPrinterName(), StringComparison.OrdinalIgnoreCase),
                SupportsColor = settings.SupportsColor,
                SupportsDuplex = settings.CanDuplex,
                MaximumCopies = settings.MaximumCopies,
                Trays = trays,
                PaperSizes = sizes,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Relatório das bandejas de cada impressora pelo MESMO <see cref="Describe"/>
    /// usado no resto do catálogo.
    /// </summary>
    public static Dictionary<string, List<string>> Report()
    {
        var report = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var name in ListPrinterNames())
        {
            // Caps the output at 40 printers, each with at most 20 distinct, non-blank tray names.
            if (report.Count >= 40) break;
            var details = Describe(name);
            // A printer that Describe cannot read still appears, with an empty list.
            report[name] = details is null ? new List<string>()
                : details.Trays.Select(t => t.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase).Take(20).ToList();
        }
        return report;
    }

    /// <summary>PaperSize da impressora que bate com o nome, ou null.</summary>
    public static PaperSize? FindPaperSize(PrinterSettings settings, string? name)
    {
        // Blank names never match. Otherwise the first paper whose name is equal,
        // case-insensitively, wins.
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (PaperSize size in settings.PaperSizes)
            if (string.Equals(size.PaperName, name, StringComparison.CurrentCultureIgnoreCase)) return size;
        return null;
    }

    /// <summary>PaperSource da impressora que bate com o nome, ou null.</summary>
    public static PaperSource? FindPaperSource(PrinterSettings settings, string? name)
    {
        // Same rule as FindPaperSize, applied to tray names.
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (PaperSource source in settings.PaperSources)
            if (string.Equals(source.SourceName, name, StringComparison.CurrentCultureIgnoreCase)) return source;
        return null;
    }
}
