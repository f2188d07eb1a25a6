namespace ObtaTec.Core.Instructions;

/// <summary>Um PDF achado na pasta do pedido.</summary>
public sealed class ScannedFile
{
    public string Path { get; init; } = "";
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>Subpasta (sem ficha) onde o arquivo está, relativa à parte ou ao pedido; "" = na raiz.</summary>
    public string Subfolder { get; init; } = "";
    /// <summary>A parte do arquivo; null quando o pedido não tem partes.</summary>
    public ScannedPart? Part { get; init; }
}

/// <summary>Subpasta do pedido com ficha própria (ou a raiz do pedido, quando ele tem partes).</summary>
public sealed class ScannedPart
{
    public string Name { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public OrderSheet? Sheet { get; init; }
}

/// <summary>Um pedido achado na pasta escolhida, já conferido com a ficha.</summary>
public sealed class ScannedOrder
{
    public string Title { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public string FolderName => Path.GetFileName(FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    public OrderSheet? Sheet { get; init; }
    public List<ScannedPart> Parts { get; } = new();
    public List<ScannedFile> Files { get; } = new();
    /// <summary>Arquivos que a ficha lista e não estão na pasta.</summary>
    public List<string> Missing { get; } = new();
    /// <summary>PDFs da pasta que a ficha não lista.</summary>
    public List<string> Unlisted { get; } = new();
    /// <summary>Quantos arquivos as fichas listam.</summary>
    public int ExpectedCount { get; internal set; }

    public bool HasSheet => AllSheets.Any();
    public bool HasParts => Parts.Count > 0;
    /// <summary>As fichas listam arquivos e todos foram achados.</summary>
    public bool Conferred => ExpectedCount > 0 && Missing.Count == 0;

    /// <summary>A ficha do pedido e as das partes.</summary>
    public IEnumerable<OrderSheet> AllSheets =>
        new[] { Sheet }.Concat(Parts.Select(p => p.Sheet)).OfType<OrderSheet>().Distinct();
}

/// <summary>
/// Acha os pedidos de uma pasta: um por subpasta, ou a própria pasta quando ela tem ficha ou
/// PDFs soltos. Ficha = um .txt na pasta; subpasta com ficha própria = parte do pedido.
/// </summary>
public static class FolderScanner
{
    /// <summary>
    /// Case-insensitive, so ".PDF" and ".Txt" are found too.
    /// </summary>
    private static readonly EnumerationOptions SemCaixa = new() { MatchCasing = MatchCasing.CaseInsensitive };

    public static List<ScannedOrder> Scan(string folder)
    {
        // The chosen folder is a single order when it has a sheet or PDFs at its own root.
        // Otherwise each subfolder with a sheet, or with a PDF at any depth, becomes an order.
        if (FindSheet(folder) is not null || Pdfs(folder).Any())
            return new List<ScannedOrder> { ScanOrder(folder) };
        return Directory.EnumerateDirectories(folder)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .Where(d => FindSheet(d) is not null || Directory.EnumerateFiles(d, "*.pdf", new EnumerationOptions
                { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true }).Any())
            .Select(ScanOrder)
            .ToList();
    }

    /// <summary>Páginas que a ficha diz que o arquivo tem; null se ela não diz.</summary>
    public static int? ExpectedPages(OrderSheet sheet, string fileName)
        => Listed(sheet, fileName)?.Pages;

    /// <summary>
    /// The title is the folder name after trimming trailing separators, so "C:\pedidos\123\" gives
    /// "123".
    /// </summary>
    private static ScannedOrder ScanOrder(string folder)
    {
        var fichaPath = FindSheet(folder);
        var sheet = fichaPath is null ? null : InstructionParser.ParseFile(fichaPath);
        var order = new ScannedOrder
        {
            Title = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            FolderPath = folder,
            Sheet = sheet,
        };

        var subpastas = Directory.EnumerateDirectories(folder).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        var partes = subpastas
            .Select(d => (Pasta: d, Ficha: FindSheet(d)))
            .Where(x => x.Ficha is not null)
            .Select(x => new ScannedPart { Name = Path.GetFileName(x.Pasta), FolderPath = x.Pasta, Sheet = InstructionParser.ParseFile(x.Ficha!) })
            .ToList();

        // Com partes, o que está fora delas é a parte da raiz, com a ficha do pedido.
        ScannedPart? raiz = partes.Count == 0 ? null
            : new ScannedPart { Name = order.Title, FolderPath = folder, Sheet = sheet };
        var daRaiz = new List<ScannedFile>();
        // Part folders are skipped here so their PDFs aren't counted again under the root part.
        Collect(folder, folder, raiz, daRaiz, partes.Select(p => p.FolderPath).ToHashSet());
        // The root part is listed only when it has files of its own.
        if (raiz is not null && daRaiz.Count > 0) order.Parts.Add(raiz);
        order.Files.AddRange(daRaiz);
        foreach (var parte in partes)
        {
            order.Parts.Add(parte);
            // Only top-level subfolders with a sheet become parts. Anything deeper, even with its
            // own .txt, is plain content of its part.
            Collect(parte.FolderPath, parte.FolderPath, parte, order.Files, new HashSet<string>());
        }

        // Conferência: cada ficha com os arquivos que ela cobre (a do pedido cobre todos).
        var listados = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ficha in order.AllSheets)
        {
            // The order sheet covers every file; a part sheet covers only its part's files.
            // AllSheets' Distinct keeps the root part, which shares the order sheet, from being
            // checked twice.
            var cobertos = ReferenceEquals(ficha, sheet) ? order.Files : order.Files.Where(f => ReferenceEquals(f.Part?.Sheet, ficha)).ToList();
            foreach (var listado in ficha.Files)
            {
                // Keyed by normalized name without extension, so a file listed by two sheets
                // counts once in ExpectedCount.
                listados.Add(InstructionParser.Norm(Path.GetFileNameWithoutExtension(listado.Name)));
                // Missing holds each listed name once, compared exactly.
                if (!cobertos.Any(f => SameName(f.Name, listado.Name)) && !order.Missing.Contains(listado.Name))
                    order.Missing.Add(listado.Name);
            }
        }
        order.ExpectedCount = listados.Count;
        // With no file list in any sheet, nothing is reported as unlisted.
        if (order.ExpectedCount > 0)
            order.Unlisted.AddRange(order.Files
                .Where(f => Listed(f.Part?.Sheet, f.Name) is null && Listed(sheet, f.Name) is null)
                .Select(f => f.Name));
        return order;
    }

    /// <summary>
    /// Recursive. Subfolder is relative to the part's base folder and is "" at the base itself.
    /// </summary>
    private static void Collect(string pasta, string baseDaParte, ScannedPart? parte, List<ScannedFile> destino, HashSet<string> pular)
    {
        foreach (var pdf in Pdfs(pasta))
            destino.Add(new ScannedFile
            {
                Path = pdf,
                Part = parte,
                Subfolder = pasta == baseDaParte ? "" : Path.GetRelativePath(baseDaParte, pasta),
            });
        foreach (var sub in Directory.EnumerateDirectories(pasta).Order(StringComparer.CurrentCultureIgnoreCase))
            if (!pular.Contains(sub))
                Collect(sub, baseDaParte, parte, destino, pular);
    }

    private static IEnumerable<string> Pdfs(string pasta)
        => Directory.EnumerateFiles(pasta, "*.pdf", SemCaixa).Order(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>A ficha da pasta: o .txt cujo nome fala em ficha/pedido, senão o primeiro.</summary>
    private static string? FindSheet(string pasta)
    {
        var txts = Directory.EnumerateFiles(pasta, "*.txt", SemCaixa).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        // Names are normalized, so "Ficha.txt" and "PEDIDO 12.TXT" both match. Failing that, the
        // first .txt in alphabetical order is used, whatever it holds.
        return txts.FirstOrDefault(t => InstructionParser.Norm(Path.GetFileName(t)) is var n && (n.Contains("ficha") || n.Contains("pedido")))
               ?? txts.FirstOrDefault();
    }

    private static SheetFile? Listed(OrderSheet? sheet, string fileName)
        => sheet?.Files.FirstOrDefault(f => SameName(f.Name, fileName));

    /// <summary>Mesmo arquivo, com ou sem o ".pdf" e sem ligar para acento e caixa.</summary>
    private static bool SameName(string a, string b)
        => InstructionParser.Norm(Path.GetFileNameWithoutExtension(a)) == InstructionParser.Norm(Path.GetFileNameWithoutExtension(b));
}
