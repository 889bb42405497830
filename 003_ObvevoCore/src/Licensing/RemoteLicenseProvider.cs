using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Licensing;

/// <summary>Fala com o serviço de licenças.</summary>
public sealed class RemoteLicenseProvider : ILicenseProvider, IDisposable
{
    /// <summary>Produção.</summary>
    public static readonly Uri DefaultBaseUrl = new("https://licensing.example");

    // O contrato é JSON simples. camelCase nos dois sentidos; estado e motivo como texto em
    // minúsculas. Nulos ficam de fora do corpo.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    public RemoteLicenseProvider(Uri? baseUrl = null, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUrl ?? DefaultBaseUrl;
        // O timeout do HttpClient aparece como TaskCanceledException, e o que leva um
        // OperationCanceledException de verdade é o cancelamento do utilizador. Por isso a
        // rede real entra aqui como tempo esgotado.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    public async Task<string> AtivarAsync(ActivationRequest pedido, CancellationToken ct = default)
    {
        // With no replacement, both replacement fields are null and the serializer options leave
        // them out of the body. The email is trimmed before it is sent.
        RespostaAtivacao resposta = await PostAsync<RespostaAtivacao>("/v1/activate", new
        {
            serial = pedido.Serial,
            installKey = pedido.InstallKey,
            deviceName = pedido.DeviceName,
            product = "obvevo-windows",
            machineId = pedido.MachineId,
            replacementActivationId = pedido.Replacement?.ActivationId,
            replacementEmail = pedido.Replacement?.Email.Trim(),
        }, ct).ConfigureAwait(false);

        // O JWT chega dentro do envelope e aqui sai cru: o LicenseGate o lê sem rede, offline, e
        // envolver em outro envelope forçaria isso a desempacotar.
        return resposta.Certificate;
    }

    public async Task<LicenseStatus> ReconferirAsync(
        string licenseId, string installKey, SignedChallenge desafio, string? machineId = null, CancellationToken ct = default)
    {
        RespostaStatus resposta = await PostAsync<RespostaStatus>("/v1/recheck", new
        {
            licenseId,
            installKey,
            challenge = desafio.Timestamp,
            signature = desafio.Signature,
            machineId,
        }, ct).ConfigureAwait(false);
        return LerStatus(resposta.Status, resposta.Reason);
    }

    /// <summary>
    /// O status que o serviço respondeu, tal qual. Reconduzir aqui ao que o cliente prefere —
    /// <c>Replaced</c> vira <c>Deactivated</c>, que o gate trata igual — esconde a resposta que a
    /// tela precisa: é ela que diz quando vale tentar de novo. Um status que o serviço surja um
    /// dia e que este cliente não conheça não derruba a verificação: fica <c>Active</c>, e o
    /// relógio local continua valendo.
    /// </summary>
    internal static LicenseStatus LerStatus(string? status, string? motivo)
    {
        // All of these give Active: a missing status, one that does not parse, a number that
        // parses but names no member, and an explicit active.
        if (!Enum.TryParse<LicenseStatus>(status, ignoreCase: true, out LicenseStatus resposta)
            || !Enum.IsDefined(resposta)
            || resposta == LicenseStatus.Active)
        {
            return LicenseStatus.Active;
        }

        // The reason refines the status only when the status is not active, and only on an exact
        // lowercase match. Any other reason keeps the parsed status, so "deactivated" with reason
        // "replaced" gives Replaced.
        return motivo switch
        {
            "replaced" => LicenseStatus.Replaced,
            "deactivated" => LicenseStatus.Deactivated,
            "refunded" => LicenseStatus.Refunded,
            "disputed" => LicenseStatus.Disputed,
            _ => resposta,
        };
    }

    public async Task DesativarAsync(
        string licenseId, string installKey, SignedChallenge desafio, CancellationToken ct = default)
    {
        await PostAsync<JsonElement>("/v1/deactivate", new
        {
            licenseId,
            installKey,
            challenge = desafio.Timestamp,
            signature = desafio.Signature,
        }, ct).ConfigureAwait(false);
    }

    private async Task<T> PostAsync<T>(string caminho, object corpo, CancellationToken ct)
    {
        HttpResponseMessage resposta;
        try
        {
            resposta = await _http.PostAsJsonAsync(caminho, corpo, Json, ct).ConfigureAwait(false);
        }
        catch (Exception exc) when (exc is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseException(LicenseFailure.Unreachable, exc.Message);
        }

        if (resposta.IsSuccessStatusCode)
        {
            try
            {
                T? lido = await resposta.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
                // A body of JSON null is reported as an unexpected answer instead of being
                // returned.
                return lido ?? throw new LicenseException(LicenseFailure.Unexpected, $"resposta vazia de {caminho}");
            }
            catch (JsonException)
            {
                throw new LicenseException(LicenseFailure.Unexpected, $"resposta ilegível de {caminho}");
            }
        }

        // Server errors count as unreachable, and their body is not read as the error contract.
        if ((int)resposta.StatusCode >= 500)
        {
            throw new LicenseException(
                LicenseFailure.Unreachable, $"serviço respondeu {(int)resposta.StatusCode}");
        }

        string recusa = string.Empty;
        try
        {
            // If the body cannot be read, the text stays empty. It then fails to parse and ends in
            // the generic failure that carries only the status code.
            recusa = await resposta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exc) when (exc is HttpRequestException or TaskCanceledException)
        {
        }

        throw CorpoDoErro.Ler(recusa).ParaExcecao((int)resposta.StatusCode);
    }

    public void Dispose() => _http.Dispose();

    // Os records de resposta ficam junto do cliente, e não de Licensing/: descrevem o que este
    // cliente lê.
    private sealed record RespostaAtivacao([property: JsonPropertyName("certificate")] string Certificate);

    private sealed record RespostaStatus(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("reason")] string? Reason);
}
