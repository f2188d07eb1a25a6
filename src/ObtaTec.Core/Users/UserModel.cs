using System.Text.Json.Serialization;
using System.Drawing.Printing;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Users;

/// <summary>
/// O que uma pessoa pode fazer no ObtaTec.
/// </summary>
public sealed class UserPermissions
{
    /// <summary>Quais impressoras.</summary>
    [JsonPropertyName("impressoras")] public AllowList Printers { get; set; } = new();

    /// <summary>Quais bandejas.</summary>
    [JsonPropertyName("bandejas")] public AllowList Trays { get; set; } = new();

    [JsonPropertyName("lados")] public SideRights Sides { get; set; } = new();
    [JsonPropertyName("cores")] public ColorRights Colors { get; set; } = new();

    /// <summary>
    /// SeeCost starts true while the feature flags below start false. A fresh or empty permissions
    /// object can see cost but change nothing.
    /// </summary>
    [JsonPropertyName("custo_ver")] public bool SeeCost { get; set; } = true;

    [JsonPropertyName("padroes")] public bool Defaults { get; set; }
    [JsonPropertyName("predefinicoes")] public bool Profiles { get; set; }
    [JsonPropertyName("palavras")] public bool Keywords { get; set; }
    [JsonPropertyName("bandejas_mapa")] public bool TrayMap { get; set; }
    [JsonPropertyName("custo_editar")] public bool EditCost { get; set; }
    [JsonPropertyName("configuracoes")] public bool Settings { get; set; }
    [JsonPropertyName("atualizar")] public bool Update { get; set; }
    [JsonPropertyName("assinatura")] public bool Subscription { get; set; }
    [JsonPropertyName("usuarios")] public bool Users { get; set; }

    /// <summary>Liberdade total. É o que o administrador tem.</summary>
    public static UserPermissions Todas() => new()
    {
        Printers = new AllowList { All = true },
        Trays = new AllowList { All = true },
        Sides = new SideRights { Simplex = true, LongEdge = true, ShortEdge = true },
        Colors = new ColorRights { Gray = true, Color = true },
        SeeCost = true,
        Defaults = true,
        Profiles = true,
        Keywords = true,
        TrayMap = true,
        EditCost = true,
        Settings = true,
        Update = true,
        Subscription = true,
        Users = true,
    };

    public bool AllowsPrinter(string nome) => Printers.Allows(nome);
    public bool AllowsTray(string nome) => Trays.Allows(nome);

    /// <summary>
    /// Duplex values outside the three sides, such as Default, are always allowed.
    /// </summary>
    public bool AllowsDuplex(Duplex d) => d switch
    {
        Duplex.Simplex => Sides.Simplex,
        Duplex.Vertical => Sides.LongEdge,
        Duplex.Horizontal => Sides.ShortEdge,
        _ => true,
    };

    /// <summary>
    /// Every mode other than Grayscale needs Colors.Color.
    /// </summary>
    public bool AllowsColor(ColorMode c) => c == ColorMode.Grayscale ? Colors.Gray : Colors.Color;

    /// <summary>
    /// O lado em que começar quando o pedido sugere um que a pessoa não pode usar. O primeiro que ela tem,
    /// não um escolhido por gosto: se ela só pode um lado, é o que sobrou.
    /// </summary>
    public Duplex? PrimeiroLado()
    {
        if (Sides.Simplex) return Duplex.Simplex;
        if (Sides.LongEdge) return Duplex.Vertical;
        if (Sides.ShortEdge) return Duplex.Horizontal;
        return null;
    }

    /// <summary>A primeira cor que ela tem, na mesma ordem do painel. Sem ela nenhuma, deixa o pedido como veio.</summary>
    public ColorMode? PrimeiraCor()
    {
        if (Colors.Gray) return ColorMode.Grayscale;
        if (Colors.Color) return ColorMode.Color;
        return null;
    }

    /// <summary>
    /// Encaixa um pedido nas escolhas que a pessoa pode fazer, trocando pela primeira opção liberada
    /// quando o padrão diz outra.
    /// </summary>
    public void Ajustar(PrintProfile perfil)
    {
        // When no side is allowed, PrimeiroLado gives null and the profile keeps its side. The
        // same holds for colour below.
        if (!AllowsDuplex(perfil.Duplex) && PrimeiroLado() is { } lado)
            perfil.Duplex = lado;

        if (!AllowsDuplex(perfil.BookletDuplex) && PrimeiroLado() is { } ladoDoLivreto)
            perfil.BookletDuplex = ladoDoLivreto;

        if (!AllowsColor(perfil.ColorMode) && PrimeiraCor() is { } cor)
            perfil.ColorMode = cor;

        // "Papel automático" passa; uma bandeja específica só passa se estiver liberada.
        if (!AllowsTray(perfil.PaperSource))
            perfil.PaperSource = "";
    }
}

/// <summary>Uma lista que pode estar travada, e o que aparece quando ela está.</summary>
public sealed class AllowList
{
    /// <summary>Nega tudo, qualquer que seja a lista.</summary>
    [JsonIgnore] public bool Blocked { get; init; }

    /// <summary>
    /// All defaults to true, so JSON without "todas" allows everything whatever "lista" holds.
    /// </summary>
    [JsonPropertyName("todas")] public bool All { get; set; } = true;
    [JsonPropertyName("lista")] public List<string> List { get; set; } = new();

    /// <summary>
    /// Lista vazia vale como liberada: se o sistema não reservou nada
    /// para a pessoa, ela pode tudo. Só o Blocked nega tudo.
    /// </summary>
    public bool Allows(string nome)
    {
        if (Blocked) return false;
        // The list only counts when All is false and it has entries. An empty list allows
        // everything.
        if (All || List.Count == 0) return true;
        // A blank name is what lets "automatic paper" through a restricted tray list.
        if (string.IsNullOrWhiteSpace(nome)) return true;
        return List.Any(x => string.Equals(x, nome, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class SideRights
{
    /// <summary>
    /// A key missing from the JSON leaves that side allowed. ColorRights does the same.
    /// </summary>
    [JsonPropertyName("frente")] public bool Simplex { get; set; } = true;
    [JsonPropertyName("verso_maior")] public bool LongEdge { get; set; } = true;
    [JsonPropertyName("verso_menor")] public bool ShortEdge { get; set; } = true;
}

public sealed class ColorRights
{
    [JsonPropertyName("cinza")] public bool Gray { get; set; } = true;
    [JsonPropertyName("colorido")] public bool Color { get; set; } = true;
}

/// <summary>Uma pessoa habilitada. A senha chega transformada, nunca em texto.</summary>
public sealed class AppUser
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("nome")] public string Name { get; set; } = "";
    [JsonPropertyName("login")] public string Login { get; set; } = "";

    /// <summary>Desligada, o login deixa de valer sem apagar a pessoa: volta quando ligar.</summary>
    [JsonPropertyName("ativo")] public bool Active { get; set; } = true;

    /// <summary>PBKDF2 serializado.</summary>
    [JsonPropertyName("senha")] public string PasswordHash { get; set; } = "";

    [JsonPropertyName("admin")] public bool IsAdmin { get; set; }
    [JsonPropertyName("permissoes")] public UserPermissions Permissions { get; set; } = new();

    /// <summary>
    /// An admin gets a new full set on every read, and the stored Permissions are ignored.
    /// </summary>
    [JsonIgnore] public UserPermissions Rights => IsAdmin ? UserPermissions.Todas() : Permissions;
}

/// <summary>Tudo que veio do servidor: o controle, as pessoas e o carimbo de revisão.</summary>
public sealed class UserSet
{
    [JsonPropertyName("controle")] public bool Enabled { get; set; }

    /// <summary>Marca a edição da lista. A cópia local só é gravada de novo quando esta marca muda.</summary>
    [JsonPropertyName("carimbo")] public string Stamp { get; set; } = "";

    [JsonPropertyName("usuarios")] public List<AppUser> Users { get; set; } = new();

    /// <summary>Quando a lista foi baixada do servidor pela última vez.</summary>
    [JsonPropertyName("baixado_em")] public DateTime? DownloadedUtc { get; set; }

    /// <summary>
    /// A blank login never matches. If logins repeat, the first in the list wins, compared
    /// case-insensitively.
    /// </summary>
    public AppUser? Find(string login) => string.IsNullOrWhiteSpace(login) ? null
        : Users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A new list is built on every call.
    /// </summary>
    public List<AppUser> Ativos => Users.Where(u => u.Active).ToList();
    public bool TemAdminAtivo => Users.Any(u => u.Active && u.IsAdmin);
}
