/*
 * Tests run UpdateChecker against feed files written into a throwaway user folder, with the
 * installed version fixed at 1.2.0. Each test writes versao.json through Feed and passes the
 * returned path as the feed address. The tests cover the status outcomes, the installer path, the
 * mandatory flag set by a minimum version, and the de-duplicated history. They also check that a
 * download is kept only when its SHA256 matches.
 */
using ObtaTec.Core.Updating;
using Xunit;

namespace ObtaTec.Core.Tests;

public class UpdateTests
{
    static readonly Version Instalada = new(1, 2, 0);

    static string Feed(PastaDoUsuario pasta, string json)
    {
        // The fixed file name matters: the installer name in the feed is resolved against this
        // file's folder.
        var caminho = Path.Combine(pasta.Raiz, "versao.json");
        File.WriteAllText(caminho, json);
        return caminho;
    }

    [Fact]
    public async Task LocalFeed_WithNewerVersion_ReportsItAndHistory()
    {
        using var pasta = new PastaDoUsuario();
        // The JSON starts with a byte order mark, which the checker has to skip before parsing.
        var feed = Feed(pasta, "\uFEFF{\"versao\":\"1.3\",\"instalador\":\"ObtaTec-Setup.exe\",\"notas\":\"Novo recibo\",\"sha256\":\"ab\"}");
        // historico.json sits beside the feed and lists 1.3 twice, as "1.3.0" and as "1.3", plus
        // an entry with no usable version.
        File.WriteAllText(Path.Combine(pasta.Raiz, "historico.json"),
            "{\"secoes\":[{\"versoes\":[{\"versao\":\"1.2\",\"data\":\"2026-01-05\"},{\"versao\":\"1.3.0\",\"notas\":\"Novo recibo\"}]}," +
            "{\"versao\":\"1.3\",\"notas\":\"repetida\"},{\"versao\":\"\"}]}");

        var r = await UpdateChecker.ConsultarAsync(feed, Instalada);

        Assert.Equal(FeedStatus.TemNova, r.Status);
        Assert.Equal(new Version(1, 3, 0, 0), r.Info!.Versao);
        Assert.False(r.Info.Obrigatoria);
        Assert.Equal(Path.Combine(pasta.Raiz, "ObtaTec-Setup.exe"), r.Info.Instalador); // relativo ao versao.json
        Assert.Equal("Novo recibo", r.Info.Notas);

        var historico = await UpdateChecker.HistoryAsync(feed);
        // The two spellings of 1.3 collapse into one entry, and the first one seen ("1.3.0") is
        // kept. The entry without a version is dropped, and the list is sorted newest first.
        Assert.Equal(new[] { "1.3.0", "1.2" }, historico.Select(v => v.Versao)); // uma por versão, mais nova primeiro
        // The year-month-day date from historico.json comes back as day/month/year.
        Assert.Equal("05/01/2026", historico[1].DataBr);
    }

    [Theory]
    [InlineData("{\"versao\":\"1.2\",\"instalador\":\"x.exe\"}", FeedStatus.Atualizado)]   // 1.2 = 1.2.0
    [InlineData("{\"versao\":\"um ponto três\"}", FeedStatus.ArquivoInvalido)]
    [InlineData("{\"versao\":\"1.3\"}", FeedStatus.ArquivoInvalido)]                        // sem instalador
    [InlineData("<html>404</html>", FeedStatus.ArquivoInvalido)]
    public async Task LocalFeed_Outcomes(string json, FeedStatus esperado)
    {
        using var pasta = new PastaDoUsuario();
        var r = await UpdateChecker.ConsultarAsync(Feed(pasta, json), Instalada);
        Assert.Equal(esperado, r.Status);
        // Info is null whenever the status is anything other than TemNova.
        Assert.Null(r.Info);
    }

    [Fact]
    public async Task NoAddressOrMissingFile()
    {
        using var pasta = new PastaDoUsuario();
        // A whitespace-only address gives SemEndereco instead of being tried as a path.
        Assert.Equal(FeedStatus.SemEndereco, (await UpdateChecker.ConsultarAsync("  ", Instalada)).Status);
        var sumido = await UpdateChecker.ConsultarAsync(Path.Combine(pasta.Raiz, "nao-existe.json"), Instalada);
        // A missing file is NaoConsegui, not ArquivoInvalido, and HistoryAsync returns an empty
        // list instead of throwing.
        Assert.Equal(FeedStatus.NaoConsegui, sumido.Status);
        Assert.Empty(await UpdateChecker.HistoryAsync(Path.Combine(pasta.Raiz, "nao-existe.json")));
    }

    [Theory]
    [InlineData("1.2.5", true)]   // instalada 1.2.0 abaixo da mínima: obrigatória
    [InlineData("1.2", false)]    // na mínima: segue opcional
    public async Task MinimumVersion_MakesUpdateMandatory(string minima, bool obrigatoria)
    {
        using var pasta = new PastaDoUsuario();
        var feed = Feed(pasta, $"{{\"versao\":\"1.3\",\"instalador\":\"x.exe\",\"minima\":\"{minima}\"}}");
        var r = await UpdateChecker.ConsultarAsync(feed, Instalada);
        // Only an installed version strictly below the minimum makes the update mandatory: 1.2.0 <
        // 1.2.5 gives true, while 1.2.0 = 1.2 gives false.
        Assert.Equal(obrigatoria, r.Info!.Obrigatoria);
    }

    [Fact]
    public async Task Download_ChecksSha256()
    {
        using var pasta = new PastaDoUsuario();
        var instalador = Path.Combine(pasta.Raiz, "setup.exe");
        File.WriteAllText(instalador, "instalador do ObtaTec");
        // The expected hash comes from the file itself and is passed in lowercase, so a lowercase
        // hex SHA256 is accepted.
        var certo = UpdateChecker.HashOf(instalador);

        // A local path works as the installer address, and the returned path is a copy with the
        // same content.
        var baixado = await UpdateChecker.DownloadAsync(new UpdateInfo(new Version(1, 3, 0, 0), false, instalador, null, certo.ToLowerInvariant()), null);
        Assert.Equal("instalador do ObtaTec", File.ReadAllText(baixado));

        var errado = new UpdateInfo(new Version(1, 3, 0, 0), false, instalador, null, new string('0', 64));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateChecker.DownloadAsync(errado, null));
        Assert.Contains("não confere", ex.Message);
        // The failed download removes the file at the same path the first download returned.
        Assert.False(File.Exists(baixado)); // o arquivo que não confere é apagado

        var semHash = new UpdateInfo(new Version(1, 3, 0, 0), false, instalador, null, null);
        // A feed without a SHA256 is refused outright; the check is never skipped.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateChecker.DownloadAsync(semHash, null));
        Assert.False(File.Exists(baixado)); // sem o SHA256 no feed, nada fica para instalar
    }
}
