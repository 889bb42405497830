/*
 * Keeps single-use invite tokens in memory, each bound to a device ID and a new screen ID. Consume
 * returns the screen ID at most once. All state sits behind one lock, and expired entries are
 * pruned before issuing, consuming or counting.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Obvevo.Core.Screen.Protocol;
namespace Obvevo.Core.Screen.Policy;
public sealed class ScreenInviteTokens
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(60);
    private readonly TimeSpan _validade;
    private readonly TimeProvider _relogio;
    private readonly Lock _trava = new();
    private readonly List<Entrada> _entradas = [];

    public ScreenInviteTokens(TimeSpan? validade = null, TimeProvider? relogio = null)
    {
        _validade = validade ?? DefaultLifetime;
        _relogio = relogio ?? TimeProvider.System;
    }

    public ScreenInvitePayload Issue(string deviceId, ScreenMode mode)
    {
        var id = Guid.NewGuid();
        // 32 bytes become a 43-character unpadded Base64Url string, and the stored value is that
        // string's ASCII bytes.
        var bruto = RandomNumberGenerator.GetBytes(32);
        var exibido = Base64Url.EncodeToString(bruto);
        var bytesDoToken = Encoding.ASCII.GetBytes(exibido);
        var expira = _relogio.GetUtcNow() + _validade;
        lock (_trava)
        {
            Podar();
            _entradas.Add(new Entrada(id, bytesDoToken, deviceId, expira));
        }
        return new ScreenInvitePayload(id.ToString("D"), exibido, mode, (int)_validade.TotalMilliseconds);
    }

    public Guid? Consume(string token, string deviceId)
    {
        // For ASCII text, UTF-8 yields the same bytes as ASCII encoding at issue time.
        var chegou = Encoding.UTF8.GetBytes(token);
        lock (_trava)
        {
            Podar();
            // A wrong device returns null but leaves the entry in place, so the bound device can
            // still consume it.
            var i = _entradas.FindIndex(e => CryptographicOperations.FixedTimeEquals(e.Token, chegou));
            if (i < 0) return null;
            var e = _entradas[i];
            if (!string.Equals(e.DeviceId, deviceId, StringComparison.Ordinal)) return null;
            _entradas.RemoveAt(i);
            return e.ScreenId;
        }
    }

    public bool Revoke(Guid screenId, string? deviceId = null)
    {
        lock (_trava)
            return _entradas.RemoveAll(e => e.ScreenId == screenId
                && (deviceId is null || string.Equals(e.DeviceId, deviceId, StringComparison.Ordinal))) > 0;
    }

    public int ActiveCount
    {
        get
        {
            lock (_trava) { Podar(); return _entradas.Count; }
        }
    }

    private void Podar()
    {
        var agora = _relogio.GetUtcNow();
        // An entry expiring exactly now counts as expired.
        _entradas.RemoveAll(e => e.VenceEm <= agora);
    }

    private sealed record Entrada(Guid ScreenId, byte[] Token, string DeviceId, DateTimeOffset VenceEm);
}
