/*
 * Runs the print engine end to end against a spooler that writes each printed side as a PNG into a
 * folder named after the printer, then reads those files back to check sheet counts, orientation,
 * colour, separator sheets, receipts, failures and cancellation. xUnit builds a new instance per
 * test, so the constructor gives each test an empty spool root with printer folders A and B and
 * points OBTATEC_SPOOL at it, and Dispose restores the variable and deletes the folder. Item
 * prepares each PDF before PrintEngine.Run sees it, and Paginas, Pagina, Branca and TemCor inspect
 * the output. The last tests drive the DEVMODE byte helpers and the Code 39 barcode helper
 * directly.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using ObtaTec.Core.Cover;
using ObtaTec.Core.Models;
using ObtaTec.Core.Pdf;
using ObtaTec.Core.Printing;
using Xunit;

namespace ObtaTec.Core.Tests;

/// <summary>Impressão pelo spooler de mentira (stubs/win32): cada página vira um PNG na pasta da impressora.</summary>
public sealed class PrintTests : IDisposable
{
    /// <summary>
    /// A GUID suffix gives every test instance its own spool root, so pages from different tests
    /// never share a folder.
    /// </summary>
    private readonly string _spool = Path.Combine(Path.GetTempPath(), "obtatec-spool-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the test; null means the variable was unset.
    /// </summary>
    private readonly string? _antes = Environment.GetEnvironmentVariable("OBTATEC_SPOOL");

    // O .NET no Linux não repassa SetEnvironmentVariable ao getenv do código nativo.
    [DllImport("libc", EntryPoint = "setenv")] private static extern int SetEnv(string nome, string valor, int trocar);
    /// <summary>
    /// Dispose needs unsetenv because setenv cannot express an absent variable; the third argument
    /// of 1 makes setenv overwrite an existing value.
    /// </summary>
    [DllImport("libc", EntryPoint = "unsetenv")] private static extern int UnsetEnv(string nome);

    /// <summary>
    /// Only folders A and B exist, so any other printer name, such as the one in the
    /// missing-printer test, has nowhere to spool.
    /// </summary>
    public PrintTests()
    {
        Directory.CreateDirectory(Path.Combine(_spool, "A"));
        Directory.CreateDirectory(Path.Combine(_spool, "B"));
        Environment.SetEnvironmentVariable("OBTATEC_SPOOL", _spool);
        SetEnv("OBTATEC_SPOOL", _spool, 1);
    }

    public void Dispose()
    {
        // The managed copy is restored first (null removes it), then the native copy is brought to
        // the same state.
        Environment.SetEnvironmentVariable("OBTATEC_SPOOL", _antes);
        if (_antes is null) UnsetEnv("OBTATEC_SPOOL"); else SetEnv("OBTATEC_SPOOL", _antes, 1);
        // Recursive delete removes every page PNG the test left behind; each Bitmap opened from
        // the folder is disposed before this runs.
        Directory.Delete(_spool, true);
    }

    /// <summary>
    /// Test PDFs are resolved from a Data folder beside the test assembly.
    /// </summary>
    static string Dados(string nome) => Path.Combine(AppContext.BaseDirectory, "Data", nome);

    /// <summary>
    /// Prepare runs with the Pdfium renderer here, so every item reaches the engine already
    /// prepared.
    /// </summary>
    static DocumentItem Item(string arquivo, PrintProfile perfil, OrderGroup? grupo = null, string? pedido = null)
    {
        var item = new DocumentItem(Dados(arquivo), perfil) { Group = grupo, OrderNumber = pedido };
        new DocumentPreparer(new PdfiumRenderer()).Prepare(item);
        return item;
    }

    /// <summary>
    /// Ordinal order keeps indexes stable and compares by character code: after '1', the space of '
    /// (2).png' sorts before the '.' of '.png', and uppercase 'ObtaTec' sorts before lowercase
    /// 'cor-a4.pdf'.
    /// </summary>
    string[] Paginas(string impressora) => Directory.GetFiles(Path.Combine(_spool, impressora))
        .Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    /// <summary>
    /// The caller owns the returned Bitmap and must dispose it.
    /// </summary>
    Bitmap Pagina(string impressora, string nome) => new(Path.Combine(_spool, impressora, nome));

    /// <summary>
    /// Samples every 7th pixel in both directions; the page counts as blank only if every sample
    /// has brightness of at least 0.9, and a single darker sample means content.
    /// </summary>
    static bool Branca(Bitmap b)
    {
        for (int y = 0; y < b.Height; y += 7)
            for (int x = 0; x < b.Width; x += 7)
                if (b.GetPixel(x, y).GetBrightness() < 0.9f) return false;
        return true;
    }

    /// <summary>
    /// Samples every 5th pixel and measures the spread between its highest and lowest RGB channel;
    /// greys have near-equal channels, so a spread above 40 means colour, e.g. (200,120,120) gives
    /// 80 while (128,128,130) gives 2.
    /// </summary>
    static bool TemCor(Bitmap b)
    {
        for (int y = 0; y < b.Height; y += 5)
            for (int x = 0; x < b.Width; x += 5)
            {
                var c = b.GetPixel(x, y);
                if (Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 40) return true;
            }
        return false;
    }

    [Fact]
    public void Run_DuasPorFolhaFrenteEVerso_SaiEmPaisagemComSeparador()
    {
        var item = Item("tres-paginas.pdf", new PrintProfile
        {
            PrinterName = "A", NUp = NUpLayout.Two, Duplex = Duplex.Vertical, InsertSeparatorSheet = true,
        });

        // Assert.Single also checks that one item yields exactly one result.
        var r = Assert.Single(new PrintEngine(new PdfiumRenderer()).Run(new[] { item }));

        Assert.True(r.Success, r.Error);
        Assert.Equal(2, r.SheetsPrinted);                       // 4 lados em frente e verso
        Assert.Equal(ItemStatus.Printed, item.Status);
        var paginas = Paginas("A");
        Assert.Equal(Enumerable.Range(1, 4).Select(n => $"tres-paginas.pdf - {n}.png"), paginas);
        // Two portrait pages side by side make the first side wider than tall.
        using (var p1 = Pagina("A", paginas[0])) { Assert.True(p1.Width > p1.Height); Assert.False(Branca(p1)); }
        using (var p2 = Pagina("A", paginas[1])) Assert.False(Branca(p2));
        // O separador (verso vazio + folha em branco) volta ao retrato pelo ResetDC.
        using (var p4 = Pagina("A", paginas[3])) { Assert.True(p4.Height > p4.Width); Assert.True(Branca(p4)); }
    }

    /// <summary>
    /// Copies are split across targets: A gets two copies with the separator, B one copy without
    /// it.
    /// </summary>
    [Fact]
    public void Run_CopiasDivididas_ChegamAsDuasImpressorasComSeparadorSoNaPrimeira()
    {
        var item = Item("mono-a4.pdf", new PrintProfile
        {
            PrinterName = "A", InsertSeparatorSheet = true,
            CopyTargets = new() { new CopyTarget { PrinterName = "A", Copies = 2 }, new CopyTarget { PrinterName = "B", Copies = 1 } },
        });

        var r = Assert.Single(new PrintEngine(new PdfiumRenderer()).Run(new[] { item }));

        Assert.True(r.Success, r.Error);
        // Reads as A: (1 content sheet + 1 separator) × 2 copies = 4, plus 1 sheet on B = 5, while
        // folder A shows each side only once (page and blank separator).
        Assert.Equal(2 * 2 + 1, r.SheetsPrinted);
        Assert.Equal(2, Paginas("A").Length);
        Assert.Single(Paginas("B"));
        using var ultima = Pagina("A", Paginas("A")[1]);
        Assert.True(Branca(ultima));
    }

    /// <summary>
    /// Automatic segments split pages by colour: colour pages go to B in colour and the rest stay
    /// on A in grayscale.
    /// </summary>
    [Fact]
    public void Run_Trechos_MandamAsPaginasColoridasParaOutraImpressora()
    {
        var item = Item("tres-paginas.pdf", new PrintProfile
        {
            PrinterName = "A",
            Segments = new()
            {
                new PrintSegment { Name = "Cor", Auto = SegmentAuto.ComCor, PrinterName = "B", ColorMode = ColorMode.Color },
                new PrintSegment { Name = "P&B", Auto = SegmentAuto.SemCor, ColorMode = ColorMode.Grayscale },
            },
        });

        var r = Assert.Single(new PrintEngine(new PdfiumRenderer()).Run(new[] { item }));

        Assert.True(r.Success, r.Error);
        Assert.Equal(3, r.SheetsPrinted);
        // B receives exactly one page and it must show colour; A receives the other two, and
        // neither may show colour per TemCor.
        using (var cor = Pagina("B", Assert.Single(Paginas("B")))) Assert.True(TemCor(cor));
        Assert.Equal(2, Paginas("A").Length);
        foreach (var nome in Paginas("A"))
        {
            using var pb = Pagina("A", nome);
            Assert.False(TemCor(pb));
        }
    }

    /// <summary>
    /// A missing printer fails only its own item; the next item in the batch still prints.
    /// </summary>
    [Fact]
    public void Run_ImpressoraQueNaoExiste_FalhaNoArquivoEOLoteSegue()
    {
        var sumida = Item("mono-a4.pdf", new PrintProfile { PrinterName = "Sumida" });
        var boa = Item("cor-a4.pdf", new PrintProfile { PrinterName = "A" });
        var engine = new PrintEngine(new PdfiumRenderer(), new CoverPageBuilder()) { Recibo = OrderReceiptMode.PorArquivo };

        var rs = engine.Run(new[] { sumida, boa });

        Assert.Equal(2, rs.Count);
        Assert.False(rs[0].Success);
        // The exact user-facing message is pinned here, so any change to its wording breaks this
        // test.
        Assert.Equal("Não foi possível abrir a impressora 'Sumida'. Confira se ela ainda existe e se o driver está instalado.", rs[0].Error);
        Assert.Equal(ItemStatus.Error, sumida.Status);
        Assert.True(rs[1].Success, rs[1].Error);
        // The receipt listed first comes from the ordinal sort, not from print order.
        Assert.Equal(new[] { "ObtaTec - folha do pedido - 1.png", "cor-a4.pdf - 1.png" }, Paginas("A"));
        // O recibo do arquivo que falhou também não tem para onde ir: vira aviso, sem parar o lote.
        Assert.StartsWith("a folha do pedido não saiu em Sumida: Não foi possível abrir", Assert.Single(engine.AvisosDoRecibo));
    }

    /// <summary>
    /// Per order, both files of folder 123 share one receipt; per file each gets its own, and the
    /// second receipt with the same title lands as '(2)'. The loose letter file has no order
    /// number, so its receipt is 'folha do pedido' in both modes.
    /// </summary>
    [Theory]
    [InlineData(OrderReceiptMode.PorPedido, new[] { "ObtaTec - folha do pedido - 1.png", "ObtaTec - pedido 123 - 1.png" })]
    [InlineData(OrderReceiptMode.PorArquivo, new[] { "ObtaTec - folha do pedido - 1.png", "ObtaTec - pedido 123 - 1 (2).png", "ObtaTec - pedido 123 - 1.png" })]
    public void Run_Recibo_UmPorPedidoOuUmPorArquivo(OrderReceiptMode modo, string[] recibos)
    {
        // Both numbered items share this group, which is what ties them to one receipt under
        // PorPedido.
        var pasta = new OrderGroup("Pasta: 123", "/pedidos/123", null);
        var itens = new[]
        {
            Item("mono-a4.pdf", new PrintProfile { PrinterName = "A" }, pasta, "123"),
            Item("cor-a4.pdf", new PrintProfile { PrinterName = "A" }, pasta, "123"),
            Item("carta-paisagem.pdf", new PrintProfile { PrinterName = "A" }),
        };
        var engine = new PrintEngine(new PdfiumRenderer(), new CoverPageBuilder()) { Recibo = modo };

        Assert.All(engine.Run(itens), r => Assert.True(r.Success, r.Error));

        Assert.Empty(engine.AvisosDoRecibo);
        // Only receipt pages are compared; document pages do not start with 'ObtaTec - '.
        Assert.Equal(recibos, Paginas("A").Where(n => n.StartsWith("ObtaTec - ")));
        using var recibo = Pagina("A", recibos[^1]);
        // The last expected name is the order 123 receipt in both modes, and it must come out in
        // portrait.
        Assert.True(recibo.Height > recibo.Width);
    }

    /// <summary>
    /// Sharing the loose-files group, whose folder path is empty, must not merge receipts:
    /// different order numbers give one receipt each.
    /// </summary>
    [Fact]
    public void Run_ReciboPorPedido_ArquivosSoltosDePedidosDiferentesNaoSeJuntam()
    {
        var soltos = new OrderGroup("Arquivos soltos", "", null);   // o grupo de "Adicionar arquivos": sem pasta
        var itens = new[]
        {
            Item("mono-a4.pdf", new PrintProfile { PrinterName = "A" }, soltos, "12345"),
            Item("carta-paisagem.pdf", new PrintProfile { PrinterName = "A" }, soltos, "67890"),
        };
        var engine = new PrintEngine(new PdfiumRenderer(), new CoverPageBuilder()) { Recibo = OrderReceiptMode.PorPedido };

        Assert.All(engine.Run(itens), r => Assert.True(r.Success, r.Error));

        Assert.Equal(new[] { "ObtaTec - pedido 12345 - 1.png", "ObtaTec - pedido 67890 - 1.png" },
            Paginas("A").Where(n => n.StartsWith("ObtaTec - ")));
    }

    [Fact]
    public void Run_CanceladoNoMeio_NaoDeixaMeioDocumentoNoSpooler()
    {
        var item = Item("tres-paginas.pdf", new PrintProfile { PrinterName = "A" });
        using var cts = new CancellationTokenSource();

        // The first progress report cancels the token, so nothing should reach the spooler: no
        // results, status Cancelled and an empty folder A.
        var rs = new PrintEngine(new PdfiumRenderer()).Run(new[] { item }, new Cancelar(cts), cts.Token);

        Assert.Empty(rs);
        Assert.Equal(ItemStatus.Cancelled, item.Status);
        Assert.Empty(Paginas("A"));
    }

    /// <summary>
    /// Progress sink that cancels on every report; repeated calls after the first change nothing,
    /// since cancelling again is harmless.
    /// </summary>
    private sealed class Cancelar(CancellationTokenSource cts) : IProgress<PrintProgress>
    {
        public void Report(PrintProgress value) => cts.Cancel();
    }

    /// <summary>
    /// Builds a driver-shaped DEVMODE: a 220-byte public part with 220 written at 68 and the
    /// private byte count at 70, followed by that many private bytes set to 0xAB so the test can
    /// see they come through unchanged. E.g. extra 16 gives 236 bytes.
    /// </summary>
    static byte[] DevModeDoDriver(int extra)
    {
        var dm = new byte[220 + extra];
        DevMode.WriteShort(dm, 68, 220);
        DevMode.WriteShort(dm, 70, (short)extra);
        DevMode.WriteDeviceName(dm, "Nome velho");
        for (int i = 220; i < dm.Length; i++) dm[i] = 0xAB;
        return dm;
    }

    [Fact]
    public void BuildJobDevMode_GuardaODoDriverELevaOPerfil()
    {
        var perfil = new PrintProfile { Copies = 3, Collate = false, ColorMode = ColorMode.Grayscale, Duplex = Duplex.Vertical };

        var dm = DevModeManager.BuildJobDevMode("A", perfil, DevModeDoDriver(16), landscape: true);

        Assert.Equal(236, dm.Length);
        Assert.All(dm[220..], b => Assert.Equal(0xAB, b));       // a parte do driver vai intacta
        // The device name is written as UTF-16 from offset 0 over 'Nome velho'; 'A' plus its
        // terminating zero take four bytes.
        Assert.Equal("A\0", System.Text.Encoding.Unicode.GetString(dm, 0, 4));
        short Campo(int o) => BitConverter.ToInt16(dm, o);
        // Read against the Win32 DEVMODEW layout: orientation at 76 is 2 (landscape), copies at 86
        // is 3, colour at 92 is 1 (monochrome), duplex at 94 is 2 (vertical), collate at 100 is 0;
        // the flags at 72 mark those five fields.
        Assert.Equal((2, 3, 1, 2, 0), (Campo(76), Campo(86), Campo(92), Campo(94), Campo(100)));
        Assert.Equal(0x1u | 0x100 | 0x800 | 0x1000 | 0x8000, BitConverter.ToUInt32(dm, 72));

        // A 40-byte buffer is shorter than the size fields at 68 and 70, so the result is a bare
        // 220-byte structure, and orientation 1 means portrait.
        var simples = DevModeManager.BuildJobDevMode("A", perfil, new byte[40], landscape: false);
        Assert.Equal(220, simples.Length);
        Assert.Equal(1, BitConverter.ToInt16(simples, 76));
    }

    [Fact]
    public void ApplyToProfile_SegueODriverEDizOQueMudou()
    {
        var dm = DevModeDoDriver(0);
        DevMode.WriteShort(dm, 76, 2);
        DevMode.WriteShort(dm, 86, 2);
        DevMode.WriteShort(dm, 92, 2);
        DevMode.WriteShort(dm, 94, 3);
        System.Text.Encoding.Unicode.GetBytes("A3").CopyTo(dm, 102);
        // These flags name the five fields written above, and the five lines expected below match
        // them one for one.
        DevMode.SetField(dm, 0x1u | 0x100 | 0x800 | 0x1000 | 0x10000);
        var perfil = new PrintProfile { PaperSize = "A4" };

        var lido = DevModeManager.ReadSettings("A", dm);

        // Orientation 2 reads as landscape, so ForcePortrait ends false; duplex 3 becomes short
        // edge (Duplex.Horizontal), colour 2 becomes colour, and A4 changes to A3.
        Assert.Equal(new[] { "Orientação: paisagem", "Cor: colorido", "Frente e verso: borda curta", "Papel: A3", "Cópias: 2" },
            DevModeManager.ApplyToProfile(perfil, lido));
        Assert.Equal((false, ColorMode.Color, Duplex.Horizontal, "A3", 2),
            (perfil.ForcePortrait, perfil.ColorMode, perfil.Duplex, perfil.PaperSize, perfil.Copies));
        // Applying the same settings a second time changes nothing, so the list of changes comes
        // back empty.
        Assert.Empty(DevModeManager.ApplyToProfile(perfil, lido));
        // A 60-byte buffer is rejected with ArgumentException instead of being read.
        Assert.Throws<ArgumentException>(() => DevModeManager.ReadSettings("A", new byte[60]));
    }

    /// <summary>
    /// Upper-cases the text, drops accents (ç→C, ã→A) and replaces characters outside the Code 39
    /// set with '-', so '_', '*' and ':' become '-' while the space stays.
    /// </summary>
    [Theory]
    [InlineData("ped-12 ação", "PED-12 ACAO")]
    [InlineData("a_b*c:1", "A-B-C-1")]
    public void Code39_Sanitize_SoLetrasQueOCodigoTem(string texto, string esperado) =>
        Assert.Equal(esperado, Code39.Sanitize(texto));

    /// <summary>
    /// Scans one pixel row across the barcode and turns it into run lengths of alternating dark and
    /// light pixels, starting at x = 10 where the drawing rectangle begins.
    /// </summary>
    [Fact]
    public void Code39_Draw_BarrasFinasELargasDoPadrao()
    {
        using var bmp = new Bitmap(300, 20);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            Code39.Draw(g, "1", new RectangleF(10, 0, 280, 20), narrow: 2);
        }
        var linha = new List<int>();
        bool preto = false;
        for (int x = 10; x < 300; x++)
        {
            bool p = bmp.GetPixel(x, 10).R < 128;
            // A new run starts at the first pixel and whenever the colour flips.
            if (linha.Count == 0 || p != preto) { linha.Add(0); preto = p; }
            linha[^1]++;
        }
        // *1* com fino = 2 e largo = 6: "*" = fLffLfLff, "1" = LffLffffL, separados por um espaço fino.
        string Larguras(string padrao) => string.Concat(padrao.Select(c => c == 'L' ? "6," : "2,"));
        // SkipLast drops the trailing white run after the last bar; the expected runs total 3
        // characters × 30 px (3 wide × 6 + 6 narrow × 2) + 2 gaps × 2 = 94 px.
        Assert.Equal(Larguras("fLffLfLff" + "f" + "LffLffffL" + "f" + "fLffLfLff"),
            string.Concat(linha.SkipLast(1).Select(n => n + ",")));
    }
}
