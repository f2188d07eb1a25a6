using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ObtaTec.Core.Updating;

/// <summary>Dados de uma versão publicada, conforme o arquivo de atualização.</summary>
public sealed record UpdateInfo(
    Version Versao,
    bool Obrigatoria,
    string Instalador,
    string? Notas,
    string? Sha256);

/// <summary>Uma versão do histórico, como vem no arquivo.</summary>
public sealed class VersionNote
{
    /// <summary>A versão como texto, do jeito que veio no arquivo.</summary>
    [JsonPropertyName("versao")]
    public string Versao { get; set; } = "";

    [JsonPropertyName("data")]
    public string? Data { get; set; }

    [JsonPropertyName("notas")]
    public string? Notas { get; set; }

    [JsonPropertyName("obrigatoria")]
    public bool Obrigatoria { get; set; }

    /// <summary>
    /// An invariant-culture parse turns "2024-03-05" into "05/03/2024". An unparsable date is shown
    /// as written, and null gives "".
    /// </summary>
    public string DataBr => DateTime.TryParse(Data, System.Globalization.CultureInfo.InvariantCulture,
                                              System.Globalization.DateTimeStyles.None, out var d)
        ? d.ToString("dd'/'MM'/'yyyy", System.Globalization.CultureInfo.InvariantCulture)
        : Data ?? "";

    public string VersaoCurta => Version.TryParse(Versao, out var v) ? v.ToString(3) : Versao;
}

/// <summary>O que a consulta diz por extenso — por que não há nenhum aviso de atualização.</summary>
public sealed record FeedResult(FeedStatus Status, UpdateInfo? Info, Version? Publicada, string? Detalhe);

/// <summary>
/// Baixa, confere e executa o instalador mais novo a partir de um arquivo de atualização
/// (`versao.json`, com a versão e o link do instalador).
/// </summary>
public static class UpdateChecker
{
    /// <summary>O arquivo público da versão mais nova.</summary>
    public const string DefaultFeedUrl = "https://atualizacoes.example/versao.json";

    /// <summary>Diz se o alvo é um endereço http ou https, e não um caminho local.</summary>
    public static bool IsUrl(string alvo) =>
        alvo.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        alvo.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Consulta o arquivo de atualização e retorna a versão mais nova disponível, ou null se já está
    /// na mais recente (ou se não foi possível consultar — um feed fora do ar não deve travar
    /// a abertura do aplicativo). `feedUrl` aceita também um caminho local para o `versao.json`.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string feedUrl, Version instalada, CancellationToken ct = default) =>
        (await ConsultarAsync(feedUrl, instalada, ct)).Info;

    /// <summary>A mesma consulta de `CheckAsync` — compara a versão, lê o `versao.json` publicado,
    /// escolhe o instalador — mas diz por que não há aviso quando não há.</summary>
    public static async Task<FeedResult> ConsultarAsync(string feedUrl, Version instalada, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(feedUrl)) return new(FeedStatus.SemEndereco, null, null, null);

        string json;
        try
        {
            // O aplicativo pode até iniciar sem o feed, mas não trava abrindo se o servidor sumir.
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the read at the 15-second limit or when the caller cancels,
            // whichever comes first.
            limite.CancelAfter(FeedTimeout);

            json = IsUrl(feedUrl)
                ? await Http.GetStringAsync(feedUrl, limite.Token)
                : await File.ReadAllTextAsync(feedUrl, limite.Token);
        }
        catch (Exception ex)
        {
            // Every failure here, including the caller's own cancellation, becomes a status
            // instead of an exception.
            return new(FeedStatus.NaoConsegui, null, null, Resumo(ex));
        }

        try
        {
            var feed = JsonSerializer.Deserialize<UpdateFeed>(SemMarca(json));
            if (feed == null || !Version.TryParse(feed.Versao, out var publicada))
                return new(FeedStatus.ArquivoInvalido, null, null, "o versao.json não traz um número de versão válido");

            // Both versions are normalized so that "1.2" equals 1.2.0.0. Raw Version gives Build
            // -1, which compares below 0, so 1.2 < 1.2.0.
            if (Normalize(publicada) <= Normalize(instalada)) return new(FeedStatus.Atualizado, null, Normalize(publicada), null);
            // The installer is required only after the version is found newer, so a feed without
            // one still reports Atualizado.
            if (string.IsNullOrWhiteSpace(feed.Instalador))
                return new(FeedStatus.ArquivoInvalido, null, Normalize(publicada), "o versao.json não diz onde está o instalador");

            var obrigatoria = feed.Obrigatoria;
            // A missing or unparsable Minima leaves Obrigatoria as published.
            if (Version.TryParse(feed.Minima, out var minima) && Normalize(instalada) < Normalize(minima))
                obrigatoria = true; // versão velha demais: atualização obrigatória

            var info = new UpdateInfo(Normalize(publicada), obrigatoria, Resolve(feedUrl, feed.Instalador), feed.Notas, feed.Sha256);
            return new(FeedStatus.TemNova, info, Normalize(publicada), null);
        }
        catch (Exception ex) { return new(FeedStatus.ArquivoInvalido, null, null, Resumo(ex)); }
    }

    /// <summary>
    /// Caller cancellation is also an OperationCanceledException, so it gets this same timeout
    /// text.
    /// </summary>
    private static string? Resumo(Exception ex) => ex is OperationCanceledException
        ? "o servidor demorou demais para responder"
        : ex.Message;

    /// <summary>
    /// Monta o link/caminho completo do instalador: se `instalador` é relativo, resolve em relação
    /// ao `versao.json`; se já vem completo, usa como veio.
    /// </summary>
    private static string Resolve(string feedUrl, string instalador)
    {
        if (IsUrl(instalador) || Path.IsPathRooted(instalador)) return instalador;
        // A relative name is resolved the way Uri does it: a feed at …/pasta/versao.json plus
        // "setup.exe" gives …/pasta/setup.exe.
        if (IsUrl(feedUrl)) return new Uri(new Uri(feedUrl), instalador).ToString();
        var pasta = Path.GetDirectoryName(feedUrl);
        // A feed path with no folder returns the bare name, which then resolves against the
        // current directory.
        return string.IsNullOrEmpty(pasta) ? instalador : Path.Combine(pasta, instalador);
    }

    /// <summary>
    /// Version.Build/Revision podem ser -1 (não informados no parse feito com apenas Major.Minor);
    /// normalizar para 0 mantém a comparação coerente.
    /// </summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Consulta o `historico.json` publicado ao lado do `versao.json`. Não é importante o bastante
    /// para trancar a abertura: qualquer falha devolve uma lista vazia. Fica uma entrada por versão,
    /// da mais nova para a mais antiga.
    /// </summary>
    public static async Task<List<VersionNote>> HistoryAsync(string feedUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(feedUrl)) return new();
        try
        {
            var caminho = Resolve(feedUrl, "historico.json");
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(FeedTimeout);

            var texto = IsUrl(caminho)
                ? await Http.GetStringAsync(caminho, limite.Token)
                : await File.ReadAllTextAsync(caminho, limite.Token);

            // O arquivo publicado pode ser lista direta ou seções com listas; a varredura
            // recursiva recolhe cada objeto de versão dentro de qualquer container.
            return Achatar(SemMarca(texto))
                .Where(v => Version.TryParse(v.Versao, out _))
                .GroupBy(v => Normalize(Version.Parse(v.Versao)))
                .Select(g => g.First()) // a primeira entrada de cada versão
                .OrderByDescending(v => Normalize(Version.Parse(v.Versao)))
                .ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Remove do começo a marca BOM e o espaço de largura zero, que editores de texto podem pôr
    /// no arquivo e que impedem a leitura do JSON.
    /// </summary>
    private static string SemMarca(string json) => json.TrimStart('\uFEFF', '\u200B').Trim();

    /// <summary>
    /// Varre o documento inteiro, em profundidade, coletando cada objeto que traga a chave "versao" com um
    /// texto não vazio — tanto faz se está no topo numa lista ou aninhado em outros objetos.
    /// </summary>
    private static List<VersionNote> Achatar(string json)
    {
        var saida = new List<VersionNote>();
        using var doc = JsonDocument.Parse(json);
        Recolher(doc.RootElement, saida, 0);
        return saida;
    }

    private static void Recolher(JsonElement e, List<VersionNote> saida, int fundo)
    {
        const int Limite = 4; // profundidade máxima da varredura
        // The root is depth 0, so version objects nested deeper than four containers are never
        // collected.
        if (fundo > Limite) return;
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                if (e.TryGetProperty("versao", out var versao) && versao.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(versao.GetString()))
                {
                    // A field of the wrong type, such as a text "obrigatoria", throws here.
                    // HistoryAsync catches it and the whole history comes back empty.
                    var nota = JsonSerializer.Deserialize<VersionNote>(e);
                    if (nota != null) saida.Add(nota);
                    // Version objects nested inside another version object are not collected.
                    return; // não desce dentro de um objeto da versão
                }
                foreach (var prop in e.EnumerateObject()) Recolher(prop.Value, saida, fundo + 1);
                break;
            case JsonValueKind.Array:
                foreach (var item in e.EnumerateArray()) Recolher(item, saida, fundo + 1);
                break;
        }
    }

    /// <summary>Baixa o instalador (ou copia, se o link é só um caminho na pasta) para o %TEMP% e confere o SHA256.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
    {
        // The name is fixed per version, so a file left by an earlier attempt is deleted first.
        var destino = Path.Combine(Path.GetTempPath(), $"ObtaTec-Setup-{info.Versao}.exe");
        if (File.Exists(destino)) File.Delete(destino);

        if (IsUrl(info.Instalador))
        {
            using var resposta = await Http.GetAsync(info.Instalador, HttpCompletionOption.ResponseHeadersRead, ct);
            resposta.EnsureSuccessStatusCode();
            // Without a Content-Length, total stays 0 and a download reports no progress at all.
            // Otherwise progress is a percentage from 0 to 100.
            var total = resposta.Content.Headers.ContentLength ?? 0;
            long lidos = 0;
            await using var origem = await resposta.Content.ReadAsStreamAsync(ct);
            await using var arquivo = File.Create(destino);
            var buffer = new byte[81920];
            int n;
            while ((n = await origem.ReadAsync(buffer, ct)) > 0)
            {
                await arquivo.WriteAsync(buffer.AsMemory(0, n), ct);
                lidos += n;
                if (total > 0) progress?.Report(lidos * 100.0 / total);
            }
        }
        else
        {
            // The token only stops the copy from starting. A copy already running finishes.
            await Task.Run(() => File.Copy(info.Instalador, destino, overwrite: true), ct);
            progress?.Report(100);
        }

        // Sem o SHA256 no arquivo de atualização não há o que conferir: o instalador não roda.
        var conferido = await Task.Run(() => HashOf(destino), ct);
        // A missing Sha256 rejects the file just as a mismatch does. The comparison ignores case,
        // and ToHexString gives uppercase.
        if (string.IsNullOrWhiteSpace(info.Sha256) || !string.Equals(conferido, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The rejected file is removed before throwing, so it does not stay in the temp folder
            // under the name of this version.
            File.Delete(destino);
            throw new InvalidOperationException("O arquivo baixado não confere com o esperado. A atualização foi cancelada.");
        }

        return destino;
    }

    /// <summary>SHA256 de um arquivo, em hexadecimal.</summary>
    public static string HashOf(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// <summary>
    /// Abre o instalador em modo silencioso, pedindo que feche o aplicativo em execução.
    /// Instalação por usuário não precisa de UAC; a instalação para todos pede elevação.
    /// </summary>
    public static void RunInstaller(string setupPath)
    {
        var perUser = InstalledPerUser();
        var psi = new ProcessStartInfo
        {
            FileName = setupPath,
            Arguments = (perUser ? "/CURRENTUSER " : "/ALLUSERS ")
                      + "/SILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /NORESTART",
            UseShellExecute = true
        };
        // "runas" asks for elevation and needs UseShellExecute, which is set above.
        if (!perUser) psi.Verb = "runas";
        Process.Start(psi);
    }

    private static bool InstalledPerUser()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            // When the folder can't be found, it is treated as a per-user install, as with any
            // error below.
            if (string.IsNullOrEmpty(dir)) return true;
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // This is a plain prefix test: the process counts as per-user only when its folder
            // lies under LocalApplicationData.
            return !string.IsNullOrEmpty(local)
                && dir.StartsWith(local, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>Um HttpClient só do atualizador, sem tempo limite próprio; a consulta usa `FeedTimeout`.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(15);
}
