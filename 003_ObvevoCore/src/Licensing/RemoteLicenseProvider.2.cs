/*
 * Wraps the HTTP calls to the license service. Activation returns the certificate text, recheck
 * returns a LicenseStatus, and deactivation only needs to succeed. All three post JSON through
 * PostAsync. PostAsync turns transport errors, 5xx replies, unreadable bodies and the service's
 * error codes into LicenseException with a LicenseFailure. The instance owns its HttpClient and
 * disposes it in Dispose.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Licensing;

/// <summary>
/// Quem fala com o serviço de licenças.
/// Falha com <see cref="LicenseException"/>, nunca com <see cref="HttpRequestException"/>:
/// a mensagem que o cliente lê é a nossa.
/// </summary>
public sealed class RemoteLicenseProvider : ILicenseProvider, IDisposable
{
    public static readonly Uri DefaultBaseUrl = new("https://api.licensing.example");

    /// <summary>
    /// camelCase applies to the anonymous request bodies; the enum converter reads enums from
    /// strings or integers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private readonly HttpClient _http;

    public RemoteLicenseProvider(Uri? baseUrl = null, HttpMessageHandler? handler = null)
    {
        // HttpClient built with a handler disposes that handler when the client is disposed.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUrl ?? DefaultBaseUrl;
        // Exceeding this timeout raises TaskCanceledException, which PostAsync reports as
        // Unreachable.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    public async Task<string> AtivarAsync(string serial, string installKey, string deviceName, CancellationToken ct = default)
    {
        var resposta = await PostAsync<RespostaAtivacao>(
            "/v1/activate",
            new { serial, installKey, deviceName, app = "obvevo-windows" },
            ct).ConfigureAwait(false);
        return resposta.Certificate;
    }

    public async Task<LicenseStatus> ReconferirAsync(string licenseId, string installKey, SignedChallenge desafio, CancellationToken ct = default)
    {
        var resposta = await PostAsync<RespostaStatus>(
            "/v1/recheck",
            new { licenseId, installKey, challenge = desafio.Timestamp, challengeSignature = desafio.Signature },
            ct).ConfigureAwait(false);
        // Status is parsed case-insensitively; text that matches no LicenseStatus becomes
        // TemporaryError instead of throwing.
        return Enum.TryParse<LicenseStatus>(resposta.Status, ignoreCase: true, out var status)
            ? status
            : LicenseStatus.TemporaryError;
    }

    public async Task DesativarAsync(string licenseId, string installKey, SignedChallenge desafio, CancellationToken ct = default)
    {
        // JsonElement accepts any JSON reply, which is then discarded; a successful reply with an
        // empty body still fails in PostAsync as Unexpected.
        await PostAsync<JsonElement>(
            "/v1/deactivate",
            new { licenseId, installKey, challenge = desafio.Timestamp, challengeSignature = desafio.Signature },
            ct).ConfigureAwait(false);
    }

    private async Task<T> PostAsync<T>(string caminho, object corpo, CancellationToken ct)
    {
        HttpResponseMessage resposta;
        try
        {
            resposta = await _http.PostAsJsonAsync(caminho, corpo, Json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both the timeout and caller cancellation through ct, so
            // both are reported as Unreachable.
            throw new LicenseException(LicenseFailure.Unreachable, ex.Message);
        }

        if (resposta.IsSuccessStatusCode)
        {
            try
            {
                var dados = await resposta.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
                // A reply that is the JSON literal null deserializes to null.
                if (dados is null)
                    throw new LicenseException(LicenseFailure.Unexpected, $"resposta vazia de {caminho}");
                return dados;
            }
            catch (JsonException)
            {
                throw new LicenseException(LicenseFailure.Unexpected, $"resposta ilegível de {caminho}");
            }
        }

        // Server errors are grouped with network failures as Unreachable, apart from the refusals
        // decoded below.
        if ((int)resposta.StatusCode >= 500)
            throw new LicenseException(LicenseFailure.Unreachable, $"serviço respondeu {(int)resposta.StatusCode}");

        // The error body is read on a best-effort basis: unreadable JSON leaves the code empty, so
        // a 409 with no body ends as "serviço respondeu 409 ".
        string codigo = string.Empty;
        try
        {
            var erro = await resposta.Content.ReadFromJsonAsync<RespostaErro>(Json, ct).ConfigureAwait(false);
            codigo = erro?.Error ?? string.Empty;
        }
        catch (JsonException) { }

        // Several service codes fold into one LicenseFailure, and the code itself becomes the
        // message; "stale" instead gets a message about this PC's clock.
        var motivo = codigo switch
        {
            "unknown_serial" or "wrong_product" =>
                new LicenseException(LicenseFailure.UnknownSerial, codigo),
            "limit_reached" =>
                new LicenseException(LicenseFailure.LimitReached, codigo),
            "license_refunded" or "license_disputed" or "license_revoked"
                or "not_entitled" or "revoked" or "unknown_activation" =>
                new LicenseException(LicenseFailure.NotEntitled, codigo),
            "stale" =>
                new LicenseException(LicenseFailure.Unexpected, "o relógio deste PC está fora de hora"),
            _ => new LicenseException(LicenseFailure.Unexpected, $"serviço respondeu {(int)resposta.StatusCode} {codigo}"),
        };
        throw motivo;
    }

    public void Dispose() => _http.Dispose();

    private sealed record RespostaAtivacao([property: JsonPropertyName("certificate")] string Certificate);
    private sealed record RespostaStatus([property: JsonPropertyName("status")] string Status);
    private sealed record RespostaErro([property: JsonPropertyName("error")] string? Error);
}
