/*
 * Runs LicenseManager and UserManager against two things: a separate test licence server process,
 * which these tests expect to refuse each call with one fixed message, and a port where nothing
 * listens. Each test first swaps the user folder through PastaDoUsuario, so no licence stored
 * elsewhere is read. Each test then checks that a refused activation, code or file leaves the
 * manager not activated, with printing blocked. Codes and files that are well formed still stop at
 * the missing vendor public key.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObtaTec.Core.Licensing;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Users;
using Xunit;

namespace ObtaTec.Core.Tests;

/// <summary>Sobe o servidor de licenças de teste (stubs/LicenseServer) e aponta OBTATEC_LICENCA_URL para ele.</summary>
public sealed class ServidorDeLicencas : IDisposable
{
    readonly Process _processo;
    /// <summary>
    /// Read when the fixture is built, before the constructor overwrites the variable, so that
    /// Dispose can put it back, or unset it if it was unset.
    /// </summary>
    readonly string? _antes = Environment.GetEnvironmentVariable("OBTATEC_LICENCA_URL");

    public string Url { get; }

    public ServidorDeLicencas()
    {
        // Uses the dotnet executable named in DOTNET_HOST_PATH when that is set, otherwise the one
        // found on the PATH. Both streams are redirected: stdout carries the URL, and stdin is
        // closed to stop the server.
        var inicio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        inicio.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll"));
        _processo = Process.Start(inicio)!;
        // Blocks until the server prints its first line, which is taken as its base URL. Null
        // means the process ended without printing, and the constructor then throws.
        Url = _processo.StandardOutput.ReadLine() ?? throw new InvalidOperationException("O servidor de licenças de teste não subiu.");
        Environment.SetEnvironmentVariable("OBTATEC_LICENCA_URL", Url);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("OBTATEC_LICENCA_URL", _antes);
        _processo.StandardInput.Close(); // entrada fechada: o servidor termina
        // Gives the server five seconds to exit on its own before killing it.
        if (!_processo.WaitForExit(5000))
            _processo.Kill();
        _processo.Dispose();
    }
}

/// <summary>
/// xUnit builds the fixture once for this class, so one server serves every test. Parallel runs are
/// turned off for the assembly, so no other class runs while the URL is changed.
/// </summary>
public class LicensingTests : IClassFixture<ServidorDeLicencas>
{
    /// <summary>
    /// Compared with Equal, so the manager is expected to pass the server's text through unchanged.
    /// </summary>
    const string Recusa = "Servidor de licenças de teste: este pedido foi recusado.";
    const string SemChave = "chave pública do fornecedor ausente";

    static void SemLicenca(LicenseManager lm)
    {
        Assert.Equal(LicenseStatus.NotActivated, lm.Status);
        Assert.False(lm.IsActivated);
        Assert.False(lm.CanPrint);
        Assert.Null(lm.Payload);
    }

    [Fact]
    public void NothingKept_NotActivated_PrintingBlocked()
    {
        using var pasta = new PastaDoUsuario();
        var lm = new LicenseManager();

        SemLicenca(lm);
        // The machine code is four groups of four upper-case letters or digits, and a second
        // manager on the same machine derives the same code.
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", lm.MachineCode);
        Assert.Equal(lm.MachineCode, new LicenseManager().MachineCode);
    }

    [Fact]
    public async Task StartTrialAndLogin_RefusedByServer_ShowTheServerMessage()
    {
        using var pasta = new PastaDoUsuario();
        var lm = new LicenseManager();

        var teste = await Assert.ThrowsAsync<LicenseApiException>(() => lm.StartTrialAsync(
            "J", "Ana Souza", "Gráfica Exemplo", "11222333000181", "", "11987654321", "ana@exemplo.com", "segredo"));
        Assert.Equal(Recusa, teste.Message);
        var entrar = await Assert.ThrowsAsync<LicenseApiException>(() => lm.LoginAsync("ana@exemplo.com", "segredo"));
        Assert.Equal(Recusa, entrar.Message);

        SemLicenca(lm);
        Assert.False(Directory.Exists(pasta.ObtaTec) && Directory.EnumerateFiles(pasta.ObtaTec).Any()); // nada guardado
    }

    [Theory]
    [InlineData("verificar")]
    [InlineData("desvincular")]
    [InlineData("conta")]
    public async Task CheckUnlinkAndPages_Refused_StatusStays(string acao)
    {
        using var pasta = new PastaDoUsuario();
        var lm = new LicenseManager();

        Func<Task> pedido = acao switch
        {
            "verificar" => () => lm.CheckAsync(force: true),
            "desvincular" => lm.UnlinkAsync,
            "conta" => lm.GetAccountUrlAsync,
            _ => lm.GetSubscribeUrlAsync,
        };

        // Each call must throw the server's refusal and leave the state not activated.
        var ex = await Assert.ThrowsAsync<LicenseApiException>(pedido);
        Assert.Equal(Recusa, ex.Message);
        SemLicenca(lm);
    }

    [Fact]
    public async Task NoAnswer_CheckSaysNotReached_OtherRequestsFailInPortuguese()
    {
        using var pasta = new PastaDoUsuario();
        var antes = Environment.GetEnvironmentVariable("OBTATEC_LICENCA_URL");
        // Binding to port 0 lets the system pick a free port. Reading that port and then stopping
        // the listener leaves an address where connections are refused.
        var porta = new TcpListener(IPAddress.Loopback, 0);
        porta.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)porta.LocalEndpoint).Port}/";
        porta.Stop(); // ninguém escuta ali
        Environment.SetEnvironmentVariable("OBTATEC_LICENCA_URL", url);
        try
        {
            var lm = new LicenseManager();
            // A check that cannot reach the server returns false rather than throwing, while login
            // throws a message in Portuguese.
            Assert.False(await lm.CheckAsync(force: true));
            var ex = await Assert.ThrowsAsync<LicenseApiException>(() => lm.LoginAsync("ana@exemplo.com", "segredo"));
            Assert.StartsWith("Não consegui falar com o servidor de licenças", ex.Message);
            SemLicenca(lm);
        }
        finally
        {
            // Restores the fixture's URL so the later tests in the class reach the test server
            // again.
            Environment.SetEnvironmentVariable("OBTATEC_LICENCA_URL", antes);
        }
    }

    [Theory]
    [InlineData("", "Digite o código de liberação")]
    [InlineData("ABCD-!23", "não está certo")]
    [InlineData("ND50P03R-985G0082-0C20A1G7-104GM2RC-1M70Y40H-289H858P-2WC1J6GV-3GEHW7S0-" +
                "44H26915-4RKJGA9A-5CP2TBHF-60RK4CSM-6MV3EE1S-78XKRF9Y-7X00", SemChave)]  // bem formado: falta a chave
    public void OfflineCode_Refused(string codigo, string motivo)
    {
        using var pasta = new PastaDoUsuario();
        var lm = new LicenseManager();

        // Empty input asks for the code, and a code with a bad character is refused as malformed.
        // Only a well-formed code gets as far as the missing key.
        Assert.False(lm.ApplyOfflineCode(codigo, out var erro));
        Assert.Contains(motivo, erro);
        SemLicenca(lm);
    }

    [Theory]
    [InlineData("{\"license\":\"eyJjb21wYW55IjoiWCJ9\",\"signature\":\"AAAA\"}", SemChave)]
    [InlineData("não é JSON", "falta a licença ou a assinatura")]
    [InlineData(null, "Não consegui ler o arquivo")]
    public void LicenceFile_Refused(string? conteudo, string motivo)
    {
        using var pasta = new PastaDoUsuario();
        var arquivo = Path.Combine(pasta.Raiz, "obtatec.lic");
        // With null content no file is written, which tests the read error. The JSON case has both
        // fields, and the text case has neither.
        if (conteudo != null)
            File.WriteAllText(arquivo, conteudo);
        var lm = new LicenseManager();

        Assert.False(lm.ImportFile(arquivo, out var erro));
        Assert.Contains(motivo, erro);
        SemLicenca(lm);
        // A refused file must not be stored as licenca.dat.
        Assert.False(File.Exists(Path.Combine(pasta.ObtaTec, "licenca.dat")));
    }

    [Fact]
    public void KeptLicence_CheckedAgainstVendorKey_RefusedWithoutIt()
    {
        using var pasta = new PastaDoUsuario();
        Directory.CreateDirectory(pasta.ObtaTec);
        var guardado = "{\"license\":\"eyJzdGF0dXMiOiJhdGl2YSJ9\",\"signature\":\"AAAA\",\"state\":{\"email\":\"ana@exemplo.com\"}}";
        // Stores JSON with license, signature and state, wrapped by SegredoDoWindows.Proteger
        // under the label shown. The constructor loads it and must still refuse it at the vendor
        // key.
        File.WriteAllBytes(Path.Combine(pasta.ObtaTec, "licenca.dat"),
            SegredoDoWindows.Proteger(Encoding.UTF8.GetBytes(guardado), "ObtaTec.Licenca.v1"));

        var lm = new LicenseManager();

        SemLicenca(lm);
        Assert.Contains(SemChave, lm.Message);
    }

    [Fact]
    public async Task UserManager_RefreshAgainstRefusingServer_KeepsTheList()
    {
        using var pasta = new PastaDoUsuario();
        var m = new UserManager();
        var antes = m.Set;

        Assert.False(await m.RefreshAsync("ABCD-EFGH-JKMN-PQRS", "segredo"));
        // Assert.Same checks that Set is the very same object, so a failed refresh keeps the
        // earlier list rather than replacing it.
        Assert.Same(antes, m.Set);
    }
}
