using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Core.Screen.Policy;

/// <summary>
/// Os convites da espelhagem em execução, com a validade de 60 s, e o uso que
/// cada token guarda: quem o recebeu, antes e fora do pareamento.
///
/// O <c>deviceId</c> de quem recebeu o token entra no uso pelo canal de 443,
/// como quem o envia no <c>screen-hello</c>: com ele já fora, um token no fio
/// seria aceito por quem não o recebeu, e a premissa "o token no fio
/// atravessa a outra ponta sem ler" não segura.
///
/// Um uso, como todo token da espelhagem: o pareamento já fixou a tela, e um
/// token que valesse mais que uma vez regravaria qualquer tela depois dele.
/// Na expiração o token sai e o uso é recusado.
///
/// Instância deste processo: o limite de uso é de processo, não de ledger.
/// </summary>
public sealed class ScreenInviteTokens
{
    /// <summary>A validade em execução.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(60);

    /// <summary>Um convite emitido: sessão, token, aparelho e vencimento.</summary>
    private sealed record Entrada(Guid ScreenId, byte[] Token, string DeviceId, DateTimeOffset VenceEm);

    /// <summary>
    /// The lifetime is fixed per instance. Every token issued here carries the same validity.
    /// </summary>
    private readonly TimeSpan _validade;
    /// <summary>
    /// TimeProvider lets tests move the clock so expiry can be checked without waiting.
    /// </summary>
    private readonly TimeProvider _relogio;
    /// <summary>
    /// One lock guards every read and write of the list, pruning included.
    /// </summary>
    private readonly Lock _trava = new();
    private readonly List<Entrada> _entradas = [];

    public ScreenInviteTokens(TimeSpan? validade = null, TimeProvider? relogio = null)
    {
        _validade = validade ?? DefaultLifetime;
        _relogio = relogio ?? TimeProvider.System;
    }

    /// <summary>Emite o convite (a sessão nasce sem ele e ganha pelo acordo no 443).</summary>
    public ScreenInvitePayload Issue(string deviceId, ScreenMode mode)
    {
        var screenId = Guid.NewGuid();
        // The token is 32 random bytes encoded as base64url without padding, giving 43 ASCII
        // characters.
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        using (_trava.EnterScope())
        {
            // Pruning on every issue keeps the list bounded by the tokens still within their
            // lifetime.
            Podar();
            _entradas.Add(new Entrada(screenId, Encoding.ASCII.GetBytes(token), deviceId,
                _relogio.GetUtcNow() + _validade));
        }
        // The lifetime is sent in milliseconds, so the default 60 s becomes 60000.
        return new ScreenInvitePayload(screenId.ToString("D"), token, mode,
            (int)_validade.TotalMilliseconds);
    }

    /// <summary>
    /// Confere o convite apresentado e o devolve ao gastar: o uso do token é
    /// único. Comparação de tempo fixo (os tokens batem byte a byte).
    ///
    /// <paramref name="deviceId"/> é o que chegou no pacote e só vale batido
    /// com o de <see cref="Issue"/>; na recusa o token continua valendo.
    /// </summary>
    public Guid? Consume(string token, string deviceId)
    {
        var apresentado = Encoding.UTF8.GetBytes(token);
        using (_trava.EnterScope())
        {
            Podar();
            // The whole list is scanned with a fixed-time comparison on each entry.
            var i = _entradas.FindIndex(e =>
                CryptographicOperations.FixedTimeEquals(e.Token, apresentado));
            if (i < 0)
                return null;
            var e = _entradas[i];
            // When the device does not match, the entry stays, so the rightful device can still
            // use the token before it expires.
            if (!string.Equals(e.DeviceId, deviceId, StringComparison.Ordinal))
                return null;
            // Removal happens only after both checks pass, and it is what makes each token
            // single-use.
            _entradas.RemoveAt(i);
            return e.ScreenId;
        }
    }

    /// <summary>Derruba o convite pelo id da sessão.</summary>
    public bool Revoke(Guid screenId, string? deviceId = null)
    {
        using (_trava.EnterScope())
            return _entradas.RemoveAll(e => e.ScreenId == screenId
                && (deviceId is null || string.Equals(e.DeviceId, deviceId, StringComparison.Ordinal))) > 0;
    }

    public int ActiveCount
    {
        get
        {
            using (_trava.EnterScope())
            {
                // Pruning before counting keeps expired tokens out of the count.
                Podar();
                return _entradas.Count;
            }
        }
    }

    private void Podar()
    {
        var agora = _relogio.GetUtcNow();
        // The comparison is <=, so a token is already expired at the exact instant it is due.
        _entradas.RemoveAll(e => e.VenceEm <= agora);
    }
}
