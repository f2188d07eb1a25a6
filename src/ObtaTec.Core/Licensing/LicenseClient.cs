using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObtaTec.Core.Licensing;

/// <summary>
/// Conversa com o servidor de licenças: um POST em JSON por pedido. Recusa, erro ou falta de resposta
/// viram <see cref="LicenseApiException"/> com a mensagem que a tela mostra.
/// </summary>
public static class LicenseClient
{
    /// <summary>Endereço do próprio produto; a variável OBTATEC_LICENCA_URL aponta para outro servidor.</summary>
    const string EnderecoPadrao = "https://licencas.example/api/";

    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading, shared by requests, .lic files
    /// and the stored file.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One shared client for the whole process. Its 20-second timeout surfaces as a
    /// TaskCanceledException, which PostAsync turns into "no answer".
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static Uri Base
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("OBTATEC_LICENCA_URL");
            // The trailing slash matters. Without it, combining a base ending in "/api" with
            // "verificar" would replace "api" instead of appending to it. The variable is read on
            // every call.
            return new Uri((string.IsNullOrWhiteSpace(url) ? EnderecoPadrao : url.Trim()).TrimEnd('/') + "/");
        }
    }

    public static async Task<T> PostAsync<T>(string endpoint, object body, CancellationToken ct = default)
    {
        bool ok;
        int codigo;
        string texto;
        try
        {
            using var resposta = await Http.PostAsJsonAsync(new Uri(Base, endpoint), body, Json, ct);
            (ok, codigo) = (resposta.IsSuccessStatusCode, (int)resposta.StatusCode);
            // The body is read even on an error status so MensagemDe can pull the server's refusal
            // text from it.
            texto = await resposta.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new LicenseApiException("Não consegui falar com o servidor de licenças. Confira a internet.", ex);
        }

        // The server's own "message" wins, and the HTTP code is only the fallback.
        if (!ok)
            throw new LicenseApiException(MensagemDe(texto) ?? $"O servidor de licenças recusou o pedido (erro {codigo}).");

        try
        {
            // A literal JSON null becomes a JsonException, so it gets the same "not understood"
            // message.
            return JsonSerializer.Deserialize<T>(texto, Json)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new LicenseApiException("O servidor de licenças respondeu algo que o programa não entendeu.");
        }
    }

    /// <summary>O texto que o servidor manda junto com a recusa (<c>{"message": "..."}</c>).</summary>
    static string? MensagemDe(string texto)
    {
        // Returns null when the body is not JSON, not an object, or has no non-blank string
        // "message".
        try
        {
            using var doc = JsonDocument.Parse(texto);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(m.GetString())
                ? m.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
