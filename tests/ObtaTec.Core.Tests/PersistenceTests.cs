/*
 * Checks that settings, saved work sessions and the production log survive a write and a read, and
 * what each reader does with a missing or damaged file. PastaDoUsuario points the configuration
 * and temporary folders at a new folder for the length of a test, so SettingsStore, SessionFile
 * and ProductionLog write there. The licensing tests rely on it too.
 */
using System.Drawing.Printing;
using System.Text.Json;
using ObtaTec.Core.Models;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Printing;
using ObtaTec.Core.Reporting;
using Xunit;

namespace ObtaTec.Core.Tests;

/// <summary>Põe a pasta do usuário (ApplicationData) e a pasta temporária numa pasta nova, e devolve no fim.</summary>
internal sealed class PastaDoUsuario : IDisposable
{
    /// <summary>
    /// On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME and the temporary folder from
    /// TMPDIR, so both end up at Raiz.
    /// </summary>
    static readonly string[] Variaveis = { "XDG_CONFIG_HOME", "TMPDIR" };
    /// <summary>
    /// Keeps each variable's earlier value, null when it was unset, so Dispose can restore it or
    /// unset it.
    /// </summary>
    readonly Dictionary<string, string?> _antes = new();
    public string Raiz { get; } = Directory.CreateTempSubdirectory("obtatec-persist-").FullName;

    public PastaDoUsuario()
    {
        foreach (var v in Variaveis)
        {
            _antes[v] = Environment.GetEnvironmentVariable(v);
            Environment.SetEnvironmentVariable(v, Raiz);
        }
    }

    /// <summary>
    /// The program's own folder inside the redirected ApplicationData, where the tests look for its
    /// files.
    /// </summary>
    public string ObtaTec => Path.Combine(Raiz, "ObtaTec");

    public void Dispose()
    {
        // Restores the variables before deleting the folder; delete errors are ignored.
        foreach (var (v, valor) in _antes) Environment.SetEnvironmentVariable(v, valor);
        try { Directory.Delete(Raiz, recursive: true); } catch { }
    }
}

public class PersistenceTests
{
    [Fact]
    public void Settings_SavedAndReadBack()
    {
        using var pasta = new PastaDoUsuario();
        var s = SettingsStore.Load();
        s.UpdateFeedUrl = "/tmp/feed/versao.json";
        s.LastPrinter = "Kyocera";
        s.Profiles[0].NUp = NUpLayout.Four;
        s.GridColumns.Add(new GridColumnPref { Key = "Arquivo", Width = 220, Order = 2 });
        // Changes a plain field, a profile inside the list and a new grid column, so the read-back
        // checks nested data and not only top-level fields.
        SettingsStore.Save(s);

        Assert.True(File.Exists(Path.Combine(pasta.ObtaTec, "settings.json")));
        var lido = SettingsStore.Load();
        Assert.Equal("/tmp/feed/versao.json", lido.UpdateFeedUrl);
        Assert.Equal("Kyocera", lido.LastPrinter);
        Assert.Equal(NUpLayout.Four, lido.Profiles[0].NUp);
        Assert.Equal(s.Profiles.Count, lido.Profiles.Count);
        Assert.Equal(220, Assert.Single(lido.GridColumns).Width);
    }

    /// <summary>
    /// A file never written, broken JSON, and the literal null, which deserializes to no object,
    /// must all give factory settings stamped with the current version instead of an exception.
    /// </summary>
    [Theory]
    [InlineData(null)]          // nunca gravado
    [InlineData("{ quebrado")]  // arquivo estragado
    [InlineData("null")]
    public void Settings_MissingOrUnreadable_GivesFactoryDefaults(string? conteudo)
    {
        using var pasta = new PastaDoUsuario();
        if (conteudo != null)
        {
            Directory.CreateDirectory(pasta.ObtaTec);
            File.WriteAllText(Path.Combine(pasta.ObtaTec, "settings.json"), conteudo);
        }

        var s = SettingsStore.Load();
        var fabrica = AppSettings.CreateDefault();
        Assert.Equal(AppSettings.CurrentVersion, s.SettingsVersion);
        Assert.Equal(fabrica.Profiles.Select(p => p.Name), s.Profiles.Select(p => p.Name));
        Assert.Equal(fabrica.ActiveProfileName, s.ActiveProfile.Name);
    }

    [Fact]
    public void Session_SavedAndReopened_KeepsOrdersPartsAndFiles()
    {
        using var pasta = new PastaDoUsuario();
        var caminho = Path.Combine(pasta.Raiz, "Pedido 123.obtatec");
        // Fills every optional field of an order so that each one is checked after reading it
        // back.
        var pedido = new SessionOrder
        {
            Titulo = "Pedido 123", Pasta = "/pedidos/123", Ficha = "/pedidos/123/ficha.txt",
            Subtitulo = "Escola Azul", LinhaDaFicha = "A4 · frente e verso", Notas = { "Grampear" },
            Avisos = { "Falta capa.pdf" }, Conferencia = "2 de 3", ConferenciaDetalhe = "falta 1", ConferenciaAviso = true,
        };
        pedido.Partes.Add(new SessionPart { Numero = 2, Titulo = "Volume 2", Pasta = "/pedidos/123/v2", Aberta = true });
        // Fills every field of an item, including a driver blob with a byte above 127, which a
        // signed byte could not hold.
        pedido.Arquivos.Add(new SessionItem
        {
            Caminho = "/pedidos/123/v2/miolo.pdf", Parte = 2, Subpasta = "v2",
            Configuracao = new PrintProfile { PrinterName = "Kyocera", Copies = 3, Duplex = Duplex.Vertical, ColorMode = ColorMode.Color, NUp = NUpLayout.Two },
            Pedido = "123", Cliente = "Escola Azul", PaginasDaFicha = 40, RoteadoPor = "apostila",
            DaFicha = new List<string> { "Cópias: 3" }, Driver = new byte[] { 1, 2, 3, 250 }, DriverImpressora = "Kyocera",
            DriverResumo = "Grampo", VezesImpresso = 2, ImpressoEm = new DateTime(2026, 3, 4, 10, 30, 0),
        });
        pedido.Arquivos.Add(new SessionItem { Caminho = "/pedidos/123/capa.pdf" });
        // Two orders, the second being the loose-files group, so the flag that tells them apart is
        // round-tripped too.
        new SessionFile { VersaoDoPrograma = "1.4.0", Pedidos = { pedido, new SessionOrder { Titulo = "Arquivos soltos", Soltos = true } } }
            .Save(caminho);

        var lido = SessionFile.Load(caminho);

        Assert.Equal(2, lido.Pedidos.Count);
        Assert.True(lido.Pedidos[1].Soltos);
        var p = lido.Pedidos[0];
        Assert.Equal(("Pedido 123", "/pedidos/123/ficha.txt", "Escola Azul", "2 de 3", true),
            (p.Titulo, p.Ficha, p.Subtitulo, p.Conferencia, p.ConferenciaAviso));
        Assert.Equal(new[] { "Grampear" }, p.Notas);
        Assert.Equal(new[] { "Falta capa.pdf" }, p.Avisos);
        var parte = Assert.Single(p.Partes);
        Assert.Equal((2, "Volume 2", true), (parte.Numero, parte.Titulo, parte.Aberta));
        var a = p.Arquivos[0];
        Assert.Equal(("Kyocera", 3, Duplex.Vertical, ColorMode.Color, NUpLayout.Two),
            (a.Configuracao!.PrinterName, a.Configuracao.Copies, a.Configuracao.Duplex, a.Configuracao.ColorMode, a.Configuracao.NUp));
        Assert.Equal(new byte[] { 1, 2, 3, 250 }, a.Driver);
        Assert.Equal(("Kyocera", "Grampo", 2, 40, 2), (a.DriverImpressora, a.DriverResumo, a.VezesImpresso, a.PaginasDaFicha, a.Parte));
        Assert.Equal(new DateTime(2026, 3, 4, 10, 30, 0), a.ImpressoEm);
        Assert.Equal(new[] { "Cópias: 3" }, a.DaFicha);
        // O arquivo sem nada ajustado volta com os vazios que o App completa (?? NewDocumentSettings(), ?? "").
        Assert.Null(p.Arquivos[1].Configuracao);
        Assert.Null(p.Arquivos[1].Subpasta);
        Assert.Null(p.Arquivos[1].DaFicha);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("%PDF-1.7 não é um trabalho")]
    public void Session_NotASavedWork_Throws(string conteudo)
    {
        using var pasta = new PastaDoUsuario();
        var caminho = Path.Combine(pasta.Raiz, "errado.obtatec");
        File.WriteAllText(caminho, conteudo);
        var ex = Record.Exception(() => SessionFile.Load(caminho));
        // Either exception type is accepted for either input. The literal null parses as JSON but
        // holds no session, and a PDF header is not JSON at all.
        Assert.True(ex is InvalidDataException or JsonException, ex?.GetType().Name);
    }

    [Fact]
    public void ProductionLog_OneLinePerResult()
    {
        using var pasta = new PastaDoUsuario();
        var ok = new DocumentItem("/pedidos/123/miolo.pdf", new PrintProfile()) { OrderNumber = "123", CustomerName = "Escola Azul" };
        var falhou = new DocumentItem("/pedidos/124/capa.pdf", new PrintProfile());

        ProductionLog.Append(new DocumentResult(ok, true, 20, TimeSpan.FromSeconds(3), null), "Kyocera", 12.5m);
        ProductionLog.Append(new DocumentResult(falhou, false, 0, TimeSpan.Zero, "papel; atolado"), "HP", 0m);

        var linhas = File.ReadAllLines(Path.Combine(pasta.ObtaTec, "producao.csv"));
        // The header appears once and each Append adds one line, so two results give three lines.
        Assert.Equal(3, linhas.Length);
        Assert.Equal("Data;Arquivo;Pedido;Cliente;Impressora;Folhas;Custo;Resultado", linhas[0]);
        // Fields are separated by semicolons, and money uses a decimal comma with two places, so
        // 12.5 becomes 12,50. The first column, headed Data, is not checked.
        Assert.EndsWith(";miolo.pdf;123;Escola Azul;Kyocera;20;12,50;OK", linhas[1]);
        // A failure writes 'Erro: ' and the message. Because that message holds a semicolon, the
        // field is quoted. An item without order or customer leaves both fields empty.
        Assert.EndsWith(";capa.pdf;;;HP;0;0,00;\"Erro: papel; atolado\"", linhas[2]);
    }
}
