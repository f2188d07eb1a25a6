/*
 * Tests save a UserSet with UserStore, reload it through a new UserManager, and check login,
 * administrator unlocking and remembered logins. They also check that PasswordHash.Verify rejects
 * malformed stored strings and that SegredoDoWindows data opens only under the purpose string it
 * was protected with. Every test works inside a PastaDoUsuario, so the stores write to a temporary
 * folder. The set must be saved before a manager loads it.
 */
using System.Security.Cryptography;
using System.Text;
using ObtaTec.Core.Persistence;
using ObtaTec.Core.Users;
using Xunit;

namespace ObtaTec.Core.Tests;

public class UsersTests
{
    /// <summary>A senha como o servidor a manda: pbkdf2$sha256$iteracoes$sal$hash.</summary>
    static string Hash(string senha, int iteracoes = 1000)
    {
        // A fresh random 16-byte salt makes every call give a different string for the same
        // password. The default 1000 iterations is enough for Verify, which rejects 10.
        var sal = RandomNumberGenerator.GetBytes(16);
        var h = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(senha), sal, iteracoes, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2$sha256${iteracoes}${Convert.ToBase64String(sal)}${Convert.ToBase64String(h)}";
    }

    /// <summary>
    /// The set holds an administrator, a regular user and an inactive user, and their hashes are
    /// rebuilt on each call.
    /// </summary>
    static UserSet Conjunto() => new()
    {
        Enabled = true,
        Stamp = "r1",
        Users =
        {
            new AppUser { Id = 1, Name = "Ana", Login = "ana", PasswordHash = Hash("segredo"), IsAdmin = true },
            new AppUser { Id = 2, Name = "Beto", Login = "beto", PasswordHash = Hash("beto123") },
            new AppUser { Id = 3, Name = "Caio", Login = "caio", PasswordHash = Hash("caio123"), Active = false },
        }
    };

    static UserManager Carregado(UserSet conjunto)
    {
        // Saving first and then loading into a new manager means a change to the set reaches a
        // manager only after it is saved again.
        UserStore.Save(conjunto);
        var m = new UserManager();
        m.Load();
        return m;
    }

    [Fact]
    public void SavedUserSet_LoadsAgain_AndLoginChecksPassword()
    {
        using var pasta = new PastaDoUsuario();
        var m = Carregado(Conjunto());

        Assert.True(m.Enabled);
        Assert.Equal(3, m.Set.Users.Count);
        // Before anyone signs in, the rights allow no printer.
        Assert.False(m.Rights.AllowsPrinter("Kyocera")); // ninguém entrou: nada liberado

        Assert.False(m.Entrar("ana", "errada", out var erro));
        Assert.Equal("Login ou senha não conferem.", erro);
        // An inactive user is refused even with the right password, and gets a different message
        // than a wrong password.
        Assert.False(m.Entrar("caio", "caio123", out erro));
        Assert.Contains("desligado", erro);
        // The login match ignores case.
        Assert.True(m.Entrar("ANA", "segredo", out _));
        Assert.Equal("Ana", m.CurrentName);
        Assert.True(m.CurrentIsAdmin);
    }

    [Fact]
    public void OnlyAnAdministratorUnlocks()
    {
        using var pasta = new PastaDoUsuario();
        var m = Carregado(Conjunto());

        Assert.Null(m.AutenticarAdmin("beto", "beto123", out var erro));
        Assert.Equal("Este usuário não é administrador.", erro);
        Assert.Equal("ana", m.AutenticarAdmin("ana", "segredo", out _)?.Login);
        // AutenticarAdmin returns the administrator without opening a session, so Current stays
        // null.
        Assert.Null(m.Current); // liberar um item não abre sessão
    }

    [Theory]
    [InlineData("pbkdf2$sha1$1000$c2Fs$AAAAAAAAAAAAAAAAAAAAAA==")]   // outro algoritmo
    [InlineData("pbkdf2$sha256$10$c2Fs$AAAAAAAAAAAAAAAAAAAAAA==")]   // iterações de menos
    [InlineData("pbkdf2$sha256$1000$@@@$AAAAAAAAAAAAAAAAAAAAAA==")]  // base64 quebrado
    [InlineData("pbkdf2$sha256$1000$c2Fs$AAAA")]                      // hash curto demais
    [InlineData("")]
    public void PasswordHash_MalformedNeverMatches(string guardado)
    {
        // Each malformed form returns false; none of them throws.
        Assert.False(PasswordHash.Verify("segredo", guardado));
    }

    [Fact]
    public void ProtectedFile_DoesNotOpenForAnotherPurpose()
    {
        using var pasta = new PastaDoUsuario();
        var dados = Encoding.UTF8.GetBytes("{\"login\":\"ana\"}");
        var cifrado = SegredoDoWindows.Proteger(dados, "ObtaTec.Usuarios.v1");

        Assert.NotEqual(dados, cifrado);
        Assert.Equal(dados, SegredoDoWindows.Abrir(cifrado, "ObtaTec.Usuarios.v1"));
        // The purpose string is part of the protection, so opening under a different purpose
        // throws.
        Assert.ThrowsAny<Exception>(() => SegredoDoWindows.Abrir(cifrado, "ObtaTec.Entrada.v1"));

        // A lista de usuários posta no lugar do login lembrado não abre.
        UserStore.Save(Conjunto());
        File.Copy(UserStore.FilePath, LoginStore.FilePath, overwrite: true);
        // LoginStore.Load returns null for a file protected under the user-list purpose.
        Assert.Null(LoginStore.Load());
    }

    [Fact]
    public void RememberedLogin_FailsOncePasswordChanged()
    {
        using var pasta = new PastaDoUsuario();
        var conjunto = Conjunto();
        var m = Carregado(conjunto);
        Assert.True(m.Entrar("beto", "beto123", out _));
        // Lembrar stores the signed-in user so that a later manager can sign in without a
        // password.
        m.Lembrar(m.Current!);

        var volta = Carregado(conjunto);
        Assert.True(volta.EntrarLembrado());
        Assert.Equal("beto", volta.Current!.Login);

        conjunto.Find("beto")!.PasswordHash = Hash("nova"); // senha trocada na Régua
        var trocada = Carregado(conjunto);
        // After the stored hash changes and is saved again, the remembered login no longer signs
        // in and no session opens.
        Assert.False(trocada.EntrarLembrado());
        Assert.Null(trocada.Current);
        Assert.False(File.Exists(LoginStore.FilePath)); // o lembrado que não serve mais é apagado
    }
}
