using System.Collections.Concurrent;
using Obvevo.Core.Screen.Api;

namespace Obvevo.Screen.Usbmux;

// a tabela das ligações do usbmux abertas pelo Screen: a porta de origem do
// lado do Windows decide de que dispositivo é a ligação. enquanto o cano está
// aberto a porta está em Vivas; quando ele fecha, a Soltar ainda lembra o dono
// por pouco tempo, sem nunca chamar o sumido de vivo.
public sealed class LigacoesUsbmuxDoScreen : IUsbScreenLinks
{
    // por quanto tempo uma porta sumida ainda tem dono
    public static readonly TimeSpan Lembranca = TimeSpan.FromSeconds(60);

    private readonly TimeProvider _relogio;
    /// <summary>
    /// one lock covers both tables, so a port moving from live to closed is never seen in neither.
    /// </summary>
    private readonly Lock _trava = new();
    private readonly Dictionary<int, string> _vivas = [];
    private readonly Dictionary<int, (string Serial, long Feita)> _fechadas = [];
    private UsbPolicy _politica = UsbPolicy.Empty;

    public LigacoesUsbmuxDoScreen(TimeProvider? relogio = null)
    {
        _relogio = relogio ?? TimeProvider.System;
    }

    public UsbPolicy Politica { get { using (_trava.EnterScope()) return _politica; } }

    // só as ligações vivas resolvem a porta de origem
    public UsbOrigin? OriginForLoopbackPort(int port)
    {
        using (_trava.EnterScope())
            return _vivas.TryGetValue(port, out var udid) ? new UsbOrigin(udid, UsbOriginKind.Automatic) : null;
    }

    public void SetPolicy(UsbPolicy policy) { using (_trava.EnterScope()) _politica = policy; }

    public void Registrar(int porta, string udid)
    {
        using (_trava.EnterScope())
        {
            // a reused port drops its old memory, so each port sits in at most one of the two
            // tables.
            _fechadas.Remove(porta);
            _vivas[porta] = udid;
        }
    }

    public void Soltar(int porta)
    {
        long agora;
        using (_trava.EnterScope())
        {
            // a port that is not live returns here, so a repeated Soltar neither creates a memory
            // nor restarts its 60 s.
            if (!_vivas.Remove(porta, out var udid)) return;
            agora = _relogio.GetTimestamp();
            _fechadas[porta] = (udid, agora);
            // aproveita para não deixar lembrança que já caducou
            foreach (var portaVencida in _fechadas.Where(f => _relogio.GetElapsedTime(f.Value.Feita, agora) > Lembranca).Select(f => f.Key).ToList())
                _fechadas.Remove(portaVencida);
        }
    }

    public string? UdidDaPorta(int porta)
    {
        using (_trava.EnterScope())
        {
            if (_vivas.TryGetValue(porta, out var udid)) return udid;
            // age is measured from now, so a memory older than Lembranca gives null even if no
            // Soltar has purged it yet.
            return _fechadas.TryGetValue(porta, out var lembranca) && _relogio.GetElapsedTime(lembranca.Feita) <= Lembranca ? lembranca.Serial : null;
        }
    }

    public int Vivas { get { using (_trava.EnterScope()) return _vivas.Count; } }
}
