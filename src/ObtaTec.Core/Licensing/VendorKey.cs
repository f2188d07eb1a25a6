using System.Security.Cryptography;
using System.Text.Json;

namespace ObtaTec.Core.Licensing;

/// <summary>
/// Confere o que o fornecedor assinou (licença do servidor, arquivo .lic, código de liberação, licença
/// guardada) com a chave pública dele, ECDSA P-256 com SHA-256.
/// </summary>
internal static class VendorKey
{
    /// <summary>
    /// Chave pública do fornecedor (PEM). Não faz parte deste projeto: entra só na compilação do fornecedor.
    /// Vazia, nada é aceito.
    /// </summary>
    static readonly string ChavePublica = "";

    /// <summary>
    /// This overload expects the fixed r||s signature format (64 bytes for P-256), not DER.
    /// </summary>
    public static bool Confere(byte[] dados, byte[] assinatura, string oque, out string erro)
    {
        erro = "";
        if (ChavePublica.Length == 0)
        {
            erro = $"Não foi possível conferir {oque}: chave pública do fornecedor ausente nesta instalação.";
            return false;
        }

        // A new key object per call, disposed at the end.
        using var ec = ECDsa.Create();
        ec.ImportFromPem(ChavePublica);
        if (!ec.VerifyData(dados, assinatura, HashAlgorithmName.SHA256))
        {
            erro = $"Não foi possível conferir {oque}: a assinatura do fornecedor não confere.";
            return false;
        }
        return true;
    }

    /// <summary>Abre o payload (JSON em base64) depois de conferir a assinatura (base64).</summary>
    public static LicensePayload? Abrir(string? licenca, string? assinatura, string oque, out string erro)
    {
        byte[] dados, sig;
        try
        {
            dados = Convert.FromBase64String(licenca ?? "");
            sig = Convert.FromBase64String(assinatura ?? "");
        }
        catch (FormatException)
        {
            // Bad base64 is reported the same way as a missing license or signature.
            dados = sig = [];
        }

        if (dados.Length == 0 || sig.Length == 0)
        {
            erro = $"Não foi possível conferir {oque}: falta a licença ou a assinatura.";
            return null;
        }

        // The signature covers the decoded bytes, and the payload is parsed from those same bytes,
        // never from a re-serialized form.
        if (!Confere(dados, sig, oque, out erro))
            return null;

        try
        {
            // A literal JSON null is reported as unreadable, not as a null payload.
            return JsonSerializer.Deserialize<LicensePayload>(dados, LicenseClient.Json)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            erro = $"Não foi possível conferir {oque}: a licença assinada não pôde ser lida.";
            return null;
        }
    }
}
