using System.IO;
using System.Text;
using System.Text.Json;
using ObtaTec.Core.Persistence;

namespace ObtaTec.Core.Licensing;

/// <summary>
/// A licença desta máquina. O estado sai do payload assinado pelo fornecedor e da data de hoje; a última
/// resposta do servidor fica guardada aqui, protegida como o arquivo de usuários, para o programa abrir
/// sem internet até o limite.
/// </summary>
public sealed class LicenseManager
{
    const string Finalidade = "ObtaTec.Licenca.v1";

    const string NaoAtivada = "Esta máquina ainda não foi ativada. Comece o teste grátis ou entre com a sua assinatura.";

    /// <summary>
    /// One file per Windows user profile, under the roaming application data folder.
    /// </summary>
    static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaTec", "licenca.dat");

    LicenseEnvelope? _guardado;

    /// <summary>Última vez que a licença foi conferida: servidor, arquivo ou código de liberação.</summary>
    DateOnly _conferido;

    /// <summary>
    /// Starts from the stored file. A missing, unreadable or tampered file leaves NotActivated.
    /// </summary>
    public LicenseManager() => Usar(Ler());

    /// <summary>
    /// Local date: all license limits are compared as calendar days on this computer.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    public LicenseStatus Status { get; private set; } = LicenseStatus.NotActivated;
    public string Message { get; private set; } = NaoAtivada;

    /// <summary>
    /// Every other status means a license was opened here, even when printing is blocked.
    /// </summary>
    public bool IsActivated => Status is not (LicenseStatus.NotConfigured or LicenseStatus.NotActivated or LicenseStatus.NeedsActivation);
    public bool CanPrint => Status is LicenseStatus.Trial or LicenseStatus.Active or LicenseStatus.PaymentDue;

    public string MachineCode => MachineIdentity.Code;

    /// <summary>Até quando imprime sem conferir de novo: o fim do pago com a carência, ou antes, o limite sem internet.</summary>
    public DateOnly Limit { get; private set; }

    public LicensePayload? Payload { get; private set; }
    public LicenseState? State { get; private set; }

    /// <summary>Confere com o servidor. Sem <paramref name="force"/>, pula se conferiu há pouco. Devolve se o servidor respondeu.</summary>
    public async Task<bool> CheckAsync(bool force = false)
    {
        // Within 12 hours of the last contact only the local rules run again. A negative elapsed
        // time (clock set back) forces a real check.
        if (!force && State?.LastOnlineUtc is { } ultima
            && DateTime.UtcNow - ultima is var passou && passou >= TimeSpan.Zero && passou < TimeSpan.FromHours(12))
        {
            Avaliar();
            return false;
        }

        LicenseEnvelope resposta;
        try
        {
            // A refusal or an unreadable answer is not caught here and reaches the caller as
            // LicenseApiException.
            resposta = await LicenseClient.PostAsync<LicenseEnvelope>("verificar", new { machineCode = MachineCode, secret = State?.Secret ?? "" });
        }
        catch (LicenseApiException ex) when (ex.SemResposta)
        {
            // Sem internet vale o que está guardado, com a data de hoje.
            Avaliar();
            return false;
        }

        // An answer without a license is the server dropping this machine, not an error.
        if (string.IsNullOrEmpty(resposta.License))
        {
            // O servidor não reconhece mais esta máquina: precisa entrar de novo.
            Apagar();
            Usar(null);
            // Set after Usar(null), which would otherwise leave NotActivated.
            Status = LicenseStatus.NeedsActivation;
            Message = resposta.Message ?? "Esta máquina não está mais vinculada à assinatura. Entre de novo com o e-mail e a senha.";
            return true;
        }

        Aplicar(resposta);
        return true;
    }

    public async Task StartTrialAsync(string personType, string name, string company, string document,
        string landline, string mobile, string email, string password)
        => Aplicar(await LicenseClient.PostAsync<LicenseEnvelope>("teste", new
        {
            machineCode = MachineCode, machineName = MachineIdentity.Name,
            personType, name, company, document, landline, mobile, email, password,
        }));

    public async Task LoginAsync(string email, string password)
        => Aplicar(await LicenseClient.PostAsync<LicenseEnvelope>("entrar", new
        {
            machineCode = MachineCode, machineName = MachineIdentity.Name, email, password,
        }));

    /// <summary>Libera a vaga desta máquina na assinatura e esquece a licença guardada.</summary>
    public async Task UnlinkAsync()
    {
        // The local license is removed only after the server accepted. On any failure the
        // exception propagates and the license stays.
        await LicenseClient.PostAsync<JsonElement>("desvincular", new { machineCode = MachineCode, secret = State?.Secret ?? "" });
        Apagar();
        Usar(null);
        Message = "Esta máquina foi desvinculada da assinatura.";
    }

    public Task<string> GetAccountUrlAsync() => Endereco("conta");

    public Task<string> GetSubscribeUrlAsync() => Endereco("assinar");

    async Task<string> Endereco(string endpoint)
    {
        var r = await LicenseClient.PostAsync<Link>(endpoint, new { machineCode = MachineCode, secret = State?.Secret ?? "" });
        // A blank address is reported as a server failure rather than opened.
        return string.IsNullOrWhiteSpace(r.Url)
            ? throw new LicenseApiException("O servidor de licenças não devolveu o endereço da página.")
            : r.Url;
    }

    sealed record Link(string? Url);

    /// <summary>
    /// Código de liberação do site, para máquina sem internet: estende o pago da licença que já está aqui
    /// e conta como conferência.
    /// </summary>
    public bool ApplyOfflineCode(string code, out string error)
    {
        code = code.Trim().ToUpperInvariant();
        if (code.Length == 0)
        {
            error = "Digite o código de liberação que o site mostrou.";
            return false;
        }

        // The code is checked before it is stored, so a bad code never replaces one already
        // accepted.
        if (!LerCodigo(code, out _, out _, out error))
            return false;

        if (_guardado is null || Payload is null)
        {
            error = "Esta máquina ainda não tem licença: na primeira vez, abra o arquivo de licença que o site entrega.";
            return false;
        }

        // Stored in its trimmed, upper-case form. Usar decodes it again and merges its dates into
        // the payload.
        _guardado.OfflineCode = code;
        Gravar(_guardado);
        Usar(_guardado);
        return Liberou(out error);
    }

    /// <summary>Arquivo de licença (.lic) do site: a primeira ativação de uma máquina sem internet.</summary>
    public bool ImportFile(string path, out string error)
    {
        LicenseEnvelope? arquivo;
        try
        {
            // Malformed JSON falls through as null, so VendorKey.Abrir reports it as missing
            // license or signature.
            arquivo = JsonSerializer.Deserialize<LicenseEnvelope>(File.ReadAllBytes(path), LicenseClient.Json);
        }
        catch (JsonException)
        {
            arquivo = null;
        }
        catch (Exception ex)
        {
            error = "Não consegui ler o arquivo: " + ex.Message;
            return false;
        }

        var payload = VendorKey.Abrir(arquivo?.License, arquivo?.Signature, "o arquivo de licença", out error);
        if (payload is null)
            return false;

        // Machine codes are compared exactly, case included.
        if (payload.MachineCode != MachineCode)
        {
            error = $"Este arquivo de licença é de outra máquina ({payload.MachineCode}). Gere no site com o código desta: {MachineCode}.";
            return false;
        }

        // Keeps the account data and the clock guard from before. A release code applied earlier
        // is not carried into the new file.
        var novo = new LicenseEnvelope
        {
            License = arquivo!.License, Signature = arquivo.Signature, State = State,
            LastSeenDate = _guardado?.LastSeenDate ?? default,
        };
        Gravar(novo);
        Usar(novo);
        return Liberou(out error);
    }

    bool Liberou(out string error)
    {
        // Empty error on success; otherwise the status message explains why printing stays
        // blocked.
        error = CanPrint ? "" : Message;
        return CanPrint;
    }

    /// <summary>Resposta do servidor com licença: confere, guarda e passa a valer.</summary>
    void Aplicar(LicenseEnvelope resposta)
    {
        // Everything is checked before Gravar, so a bad server answer never replaces the stored
        // license.
        var payload = VendorKey.Abrir(resposta.License, resposta.Signature, "a licença enviada pelo servidor", out var erro);
        if (payload is null)
            throw new LicenseApiException(erro);
        if (payload.MachineCode != MachineCode)
            throw new LicenseApiException("O servidor mandou a licença de outra máquina. Tente de novo em instantes.");

        resposta.State ??= new LicenseState();
        // Last contact is stamped with this computer's clock, not the server's.
        resposta.State.LastOnlineUtc = DateTime.UtcNow;
        resposta.LastSeenDate = _guardado?.LastSeenDate ?? default;
        // Message only explains an answer without a license, so it is not kept on disk.
        resposta.Message = null;
        Gravar(resposta);
        Usar(resposta);
    }

    /// <summary>Passa a valer o guardado: confere a assinatura, soma o código de liberação e avalia.</summary>
    void Usar(LicenseEnvelope? guardado)
    {
        // Resets to NotActivated first, so a failed signature check leaves no trace of the
        // previous license.
        _guardado = guardado;
        State = guardado?.State ?? State;
        Payload = null;
        Limit = default;
        Status = LicenseStatus.NotActivated;
        Message = NaoAtivada;
        if (guardado is null)
            return;

        var payload = VendorKey.Abrir(guardado.License, guardado.Signature, "a licença guardada nesta máquina", out var erro);
        if (payload is null)
        {
            Message = erro;
            return;
        }

        // Last check date is the latest of the signing day, the last server contact and the code's
        // issue day. For example, signed 01/05, online 10/05 and code issued 20/05 give 20/05.
        _conferido = DateOnly.FromDateTime(payload.IssuedUtc.ToLocalTime());
        if (State?.LastOnlineUtc is { } online && DateOnly.FromDateTime(online.ToLocalTime()) > _conferido)
            _conferido = DateOnly.FromDateTime(online.ToLocalTime());

        if (guardado.OfflineCode is { } codigo && LerCodigo(codigo, out var pago, out var emitido, out _))
        {
            // A release code only ever extends the paid date, never shortens it.
            if (pago > payload.PaidUntilDate)
                payload = payload with { PaidUntilDate = pago };
            if (emitido > _conferido)
                _conferido = emitido;
        }

        Payload = payload;
        Avaliar();
    }

    /// <summary>As regras: relógio, suspensão, vencimento com carência, limite sem internet, teste — com a data de hoje.</summary>
    public void Avaliar()
    {
        var p = Payload;
        // Without an opened license the status set by Usar stays as it is.
        if (p is null || _guardado is null)
            return;

        var hoje = Today;
        var teste = p.Status == "teste";
        // Trials get no grace days.
        var fimPago = p.PaidUntilDate.AddDays(teste ? 0 : p.GraceDays);
        var fimSemInternet = _conferido.AddDays(p.OfflineDays);
        // Clock reference: the later of the last check and the furthest day already recorded.
        var visto = _conferido > _guardado.LastSeenDate ? _conferido : _guardado.LastSeenDate;
        // Limit is the earlier of the two ends. Paid until 10/05 with 5 grace days gives 15/05;
        // checked on 01/05 with 30 offline days gives 31/05; Limit is 15/05. In the switch, the
        // first match wins. The clock check comes before the date rules so a clock set back cannot
        // make them pass, and the trial check comes before the grace check so an ended trial gets
        // its own message.
        Limit = fimPago < fimSemInternet ? fimPago : fimSemInternet;

        (Status, Message) = true switch
        {
            _ when p.MachineCode != MachineCode =>
                (LicenseStatus.NeedsActivation, "A licença guardada é de outra máquina. Entre de novo com o e-mail e a senha."),
            _ when hoje < visto =>
                (LicenseStatus.ClockError, $"A data deste computador ({hoje:dd/MM/yyyy}) está antes de {visto:dd/MM/yyyy}, quando a licença já foi usada. Acerte o relógio e clique em Verificar agora."),
            _ when p.Status == "suspensa" =>
                (LicenseStatus.Suspended, "A assinatura está suspensa. Regularize o pagamento para voltar a imprimir."),
            _ when teste && hoje > p.PaidUntilDate =>
                (LicenseStatus.Suspended, $"O teste grátis terminou em {p.PaidUntilDate:dd/MM/yyyy}. Assine para voltar a imprimir."),
            _ when hoje > fimPago =>
                (LicenseStatus.Suspended, $"A assinatura venceu em {p.PaidUntilDate:dd/MM/yyyy} e os dias de carência acabaram."),
            _ when hoje > fimSemInternet =>
                (LicenseStatus.Offline, $"Esta máquina não confere a licença desde {_conferido:dd/MM/yyyy}. Conecte à internet e clique em Verificar agora, ou ative sem internet."),
            _ when teste =>
                (LicenseStatus.Trial, $"Teste grátis até {p.PaidUntilDate:dd/MM/yyyy}."),
            _ when hoje > p.PaidUntilDate =>
                (LicenseStatus.PaymentDue, $"A mensalidade venceu em {p.PaidUntilDate:dd/MM/yyyy}. A impressão segue até {fimPago:dd/MM/yyyy}; depois fica parada até o pagamento chegar."),
            _ => (LicenseStatus.Active, $"Assinatura em dia até {p.PaidUntilDate:dd/MM/yyyy}."),
        };

        // Guarda o dia mais adiantado já visto: voltar o relógio depois disso não reabre o prazo.
        if (Status != LicenseStatus.ClockError && hoje > _guardado.LastSeenDate)
        {
            // Not done on ClockError: today can still be after LastSeenDate when the last check
            // date is ahead of it, and that day is not recorded.
            _guardado.LastSeenDate = hoje;
            // A failed write must not stop the evaluation. The day is saved again on the next run.
            try { Gravar(_guardado); } catch { }
        }
    }

    /// <summary>
    /// Código de liberação: base32 de [fim do pago][dia emitido] (DayNumber, 4 bytes cada) e a assinatura
    /// do fornecedor sobre "código da máquina|pago|emitido".
    /// </summary>
    bool LerCodigo(string code, out DateOnly pago, out DateOnly emitido, out string error)
    {
        // Both dates start at default so the out values are set on every exit.
        pago = emitido = default;
        var bytes = Base32.Decodificar(code);
        try
        {
            // 4 bytes of paid date and 4 of issue date; anything after them is the signature, so
            // at least 9 bytes are needed.
            if (bytes is null || bytes.Length <= 8)
                throw new ArgumentOutOfRangeException(nameof(code));
            // Read in the platform's byte order. Day numbers outside DateOnly's range throw and
            // are reported as a wrong code.
            pago = DateOnly.FromDayNumber(BitConverter.ToInt32(bytes, 0));
            emitido = DateOnly.FromDayNumber(BitConverter.ToInt32(bytes, 4));
        }
        catch (ArgumentOutOfRangeException)
        {
            error = "Este código de liberação não está certo. Confira letra por letra.";
            return false;
        }

        // The signed text uses this machine's code, so a code issued for another machine fails the
        // signature check.
        var assinado = Encoding.UTF8.GetBytes($"{MachineCode}|{pago:yyyy-MM-dd}|{emitido:yyyy-MM-dd}");
        return VendorKey.Confere(assinado, bytes[8..], "o código de liberação", out error);
    }

    static LicenseEnvelope? Ler()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            // Any failure, including a file protected for another user or machine, is treated as
            // no license.
            return JsonSerializer.Deserialize<LicenseEnvelope>(SegredoDoWindows.Abrir(File.ReadAllBytes(FilePath), Finalidade), LicenseClient.Json);
        }
        catch
        {
            return null;
        }
    }

    static void Gravar(LicenseEnvelope guardado)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var cifrado = SegredoDoWindows.Proteger(JsonSerializer.SerializeToUtf8Bytes(guardado, LicenseClient.Json), Finalidade);
        var tmp = FilePath + ".tmp";
        // Written to a temporary file and then moved over the old one, so an interrupted write
        // leaves the previous file whole.
        File.WriteAllBytes(tmp, cifrado);
        File.Move(tmp, FilePath, overwrite: true);
    }

    static void Apagar()
    {
        // Errors are ignored. Callers clear the in-memory license right after anyway.
        try { File.Delete(FilePath); }
        catch { }
    }
}
