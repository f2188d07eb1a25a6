using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaTec.Core.Models;

namespace ObtaTec.Core.Persistence;

/// <summary>Um trabalho salvo (arquivo `.obtatec`): os pedidos, as partes e os arquivos com o que foi ajustado.</summary>
public sealed class SessionFile
{
    static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string VersaoDoPrograma { get; init; } = "";

    public List<SessionOrder> Pedidos { get; init; } = new();

    public void Save(string path)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opcoes));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Lê um trabalho salvo. Um arquivo que não é de trabalho dá erro, com a mensagem para o operador.</summary>
    public static SessionFile Load(string path) =>
        JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(path), Opcoes)
        ?? throw new InvalidDataException("O arquivo não contém um trabalho do ObtaTec.");
}

/// <summary>Um pedido do trabalho salvo, com a ficha, a pasta, as notas e a conferência.</summary>
public sealed class SessionOrder
{
    public string Titulo { get; init; } = "";
    public string Pasta { get; init; } = "";
    /// <summary>Caminho da ficha do pedido, lida de novo ao abrir.</summary>
    public string? Ficha { get; init; }
    /// <summary>É o grupo dos "Arquivos soltos".</summary>
    public bool Soltos { get; init; }
    public string Subtitulo { get; init; } = "";
    public string LinhaDaFicha { get; init; } = "";
    public List<string> Notas { get; init; } = new();
    public List<string> Avisos { get; init; } = new();
    public string Conferencia { get; init; } = "";
    public string ConferenciaDetalhe { get; init; } = "";
    public bool ConferenciaAviso { get; init; }
    public List<SessionPart> Partes { get; init; } = new();
    public List<SessionItem> Arquivos { get; init; } = new();
}

/// <summary>Uma parte de um pedido (subpasta com ficha própria).</summary>
public sealed class SessionPart
{
    public int Numero { get; init; }
    public string Titulo { get; init; } = "";
    public string Pasta { get; init; } = "";
    public string? Ficha { get; init; }
    public bool Aberta { get; init; }
}

/// <summary>Um arquivo do trabalho: caminho, configuração, driver e quantas vezes já saiu.</summary>
public sealed class SessionItem
{
    public string Caminho { get; init; } = "";
    /// <summary>Número da parte; 0 quando o arquivo não está numa parte.</summary>
    public int Parte { get; init; }
    public string? Subpasta { get; init; }
    public PrintProfile? Configuracao { get; init; }
    public string? Pedido { get; init; }
    public string? Cliente { get; init; }
    public int? PaginasDaFicha { get; init; }
    public string? RoteadoPor { get; init; }
    public List<string>? DaFicha { get; init; }
    /// <summary>O DEVMODE guardado do driver (vai no JSON em base64).</summary>
    public byte[]? Driver { get; init; }
    public string? DriverImpressora { get; init; }
    public string? DriverResumo { get; init; }
    public int VezesImpresso { get; init; }
    public DateTime? ImpressoEm { get; init; }
}
