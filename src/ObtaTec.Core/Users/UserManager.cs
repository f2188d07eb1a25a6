using ObtaTec.Core.Licensing;

namespace ObtaTec.Core.Users;

/// <summary>
/// Quem pode mexer no que aqui. Sem a Régua habilitada vale para todo mundo, igual ao que já era:
/// o controle é opcional e quem não usa não pode passar a travar o próprio computador.
/// </summary>
public sealed class UserManager
{
    /// <summary>Nada liberado: vale quando o controle está ligado e ninguém entrou.</summary>
    static readonly UserPermissions Nenhuma = new()
    {
        Printers = new AllowList { All = false, Blocked = true },
        Trays = new AllowList { All = false, Blocked = true },
        Sides = new SideRights { Simplex = false, LongEdge = false, ShortEdge = false },
        Colors = new ColorRights { Gray = false, Color = false },
        SeeCost = false,
    };

    /// <summary>
    /// Starts empty, so Enabled is false until Load or RefreshAsync.
    /// </summary>
    public UserSet Set { get; private set; } = new();

    /// <summary>Quem está usando. Null só em duas horas: sem controle, ou aguardando o login.</summary>
    public AppUser? Current { get; private set; }

    /// <summary>Avisa a interface que a pessoa, a lista ou as permissões mudaram.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// An enabled list with no active users counts as no control, which keeps the computer usable.
    /// </summary>
    public bool Enabled => Set.Enabled && Set.Ativos.Count > 0;

    public UserPermissions Rights
    {
        get
        {
            if (!Enabled)
                return UserPermissions.Todas();

            // With control on and nobody logged in, nothing is allowed.
            return Current?.Rights ?? Nenhuma;
        }
    }

    public string CurrentName => Current?.Name ?? "";
    /// <summary>
    /// With control off, everyone counts as admin.
    /// </summary>
    public bool CurrentIsAdmin => !Enabled || (Current?.IsAdmin ?? false);

    public void Load() => Set = UserStore.Load() ?? new UserSet();

    /// <summary>Baixa a lista da Régua. Falhou, fica a que já estava: sem internet o programa segue como ontem.</summary>
    public async Task<bool> RefreshAsync(string machineCode, string secret, int? entrou = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(machineCode) || string.IsNullOrWhiteSpace(secret))
            return false;

        UserSet novo;
        try
        {
            novo = await LicenseClient.PostAsync<UserSet>("usuarios", new { machineCode, secret, entrou = entrou ?? 0 }, ct);
        }
        catch (LicenseApiException)
        {
            return false;
        }

        novo.DownloadedUtc = DateTime.UtcNow;
        // The list is always replaced, but it is written to disk only when the flag or stamp
        // changed, or the previous list was empty.
        var mudou = novo.Enabled != Set.Enabled || novo.Stamp != Set.Stamp || Set.Users.Count == 0;
        Set = novo;

        if (mudou)
        {
            // A save failure is ignored, and the downloaded list is still used in memory.
            try { UserStore.Save(novo); } catch { }
        }

        // Quem entrou e foi desligado perde a sessão.
        if (Current != null)
        {
            var agora = Set.Find(Current.Login);
            // Current becomes the fresh object, so changed rights take effect immediately.
            Current = agora is { Active: true } ? agora : null;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Confere login e senha sem entrar: serve para liberar um item, não para abrir uma sessão.</summary>
    public AppUser? Autenticar(string login, string senha, out string erro)
    {
        erro = "";
        var u = Set.Find(login);

        // Unknown login and wrong password get the same message. Active is checked only after the
        // password matches.
        if (u is null || !PasswordHash.Verify(senha, u.PasswordHash))
        {
            erro = "Login ou senha não conferem.";
            return null;
        }

        if (!u.Active)
        {
            erro = "Este usuário está desligado. Fale com quem administra o ObtaTec.";
            return null;
        }

        return u;
    }

    /// <summary>Confere login e senha para o administrador abrir as contas. Só o administrador passa.</summary>
    public AppUser? AutenticarAdmin(string login, string senha, out string erro)
    {
        // erro comes from Autenticar when it fails.
        var u = Autenticar(login, senha, out erro);

        if (u is null)
            return null;

        if (!u.IsAdmin)
        {
            erro = "Este usuário não é administrador.";
            return null;
        }

        return u;
    }

    public bool Entrar(string login, string senha, out string erro)
    {
        var u = Autenticar(login, senha, out erro);

        if (u is null)
            return false;

        Current = u;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Entra sozinho a partir do que foi lembrado na última vez, sem pedir nada. Só vale enquanto a
    /// senha guardada for a mesma que conta agora: mudou na Régua, o login lembrado cai e pede de novo.
    /// </summary>
    public bool EntrarLembrado()
    {
        if (!Enabled)
            return false;

        var e = LoginStore.Load();
        if (e is null || e.Login.Length == 0)
            return false;

        var u = Set.Find(e.Login);
        // The remembered entry works only while the stored hash string is exactly the same. Any
        // different string in the list drops it.
        if (u is not { Active: true } || !string.Equals(u.PasswordHash, e.Hash, StringComparison.Ordinal))
        {
            // Desligado ou com senha trocada: o guardado não serve mais.
            LoginStore.Delete();
            return false;
        }

        Current = u;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Se o programa já guardou esta pessoa para entrar no caminho de volta.</summary>
    public bool EstaLembrado(string login)
    {
        var e = LoginStore.Load();
        return login is not null && e is not null && string.Equals(e.Login, login, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Guarda quem acabou de entrar. A senha vai junto transformada: a frase em si nem chega aqui.</summary>
    public void Lembrar(AppUser u)
        => LoginStore.Save(new RememberedLogin { Login = u.Login, Hash = u.PasswordHash, SavedUtc = DateTime.UtcNow });

    public void Esquecer() => LoginStore.Delete();

    public void Sair()
    {
        Current = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Devolve a sessão a quem estava, se a pessoa ainda estiver ativa na lista.</summary>
    public void Voltar(AppUser? quem)
    {
        // The given object is restored, not the one now in the list.
        var ativo = quem != null && Set.Find(quem.Login) is { Active: true };
        Current = ativo ? quem : null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Avisar() => Changed?.Invoke(this, EventArgs.Empty);
}
