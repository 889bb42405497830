using System.Collections.Generic;
using System.Net;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transport;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Obvevo.Mirror;

/// <summary>
/// Phases only move forward. Once a session reaches Ended it never leaves that phase, because
/// Terminar latches _fechado.
/// </summary>
public enum MirrorPhase { Idle, Requesting, Negotiating, Live, Ended }

public enum MirrorSource { Screen, Camera }

public enum MirrorFacing { Front, Back }

/// <summary>
/// Uma sessão de espelhamento, do lado do PC: pede ao Android que capture a tela, fecha a
/// negociação WebRTC atrás do <see cref="ControlServer"/>, e entrega os quadros já decodificados.
/// </summary>
public sealed class MirrorSession : IAsyncDisposable
{
    private readonly ControlServer _servidor;
    private readonly string _deviceId;
    private readonly System.Action<string>? _log;

    private RTCPeerConnection? _conexao;
    private H264Decoder? _decodificador;
    private uint _ssrcRemoto;
    private bool _temDescricaoRemota;
    private bool _fechado;
    private readonly List<RTCIceCandidateInit> _cedo = new();
    private readonly Lock _trava = new();

    // Em que momento o próprio PC pediu o último quadro-chave. O decodificador pode pedir de novo
    // a cada quadro; sem esta trava a cadeia vira laço.
    private System.DateTime _ultimoPedido = System.DateTime.MinValue;

    public MirrorSession(ControlServer servidor, string deviceId, System.Action<string>? log = null)
    {
        _servidor = servidor;
        _deviceId = deviceId;
        _log = log;
        // A fresh id for each session. Every "mirror.*" message that lacks this exact mirrorId is
        // ignored, so replies meant for an older or parallel session cannot affect this one.
        MirrorId = System.Guid.NewGuid().ToString();
        _servidor.MessageReceived += AoReceber;
    }

    public string MirrorId { get; }
    public string DeviceId => _deviceId;
    public MirrorPhase Phase { get; private set; } = MirrorPhase.Idle;

    public event System.Action<MirrorPhase>? PhaseChanged;
    public event System.Action<int, int, byte[]>? FrameReady;
    public event System.Action<MirrorStats>? StatsReceived;
    public event System.Action<string?>? Ended;

    /// <summary>Envelopes que o aparelho manda quando a captura vira um canal de ações, e não de vídeo.</summary>
    public event System.Action<Envelope>? ControlMessage;

    /// <param name="source">Se vai espelhar a tela do aparelho ou a câmera.</param>
    /// <param name="facing">Só vale para câmera; na tela é ignorada pelo aparelho.</param>
    public bool Start(
        string quality = "auto",
        int maxLongSide = 1280,
        int maxFps = 30,
        MirrorSource source = MirrorSource.Screen,
        MirrorFacing facing = MirrorFacing.Front)
    {
        if (!_servidor.Send(_deviceId, "mirror.request",
            Pedido(MirrorId, quality, maxLongSide, maxFps, source, facing)))
        {
            Terminar("o aparelho não está conectado");
            return false;
        }
        Mudar(MirrorPhase.Requesting);
        return true;
    }

    /// <summary>O que o PC pede ao aparelho, como vai no fio.</summary>
    internal static object Pedido(string mirrorId, string quality, int maxLongSide, int maxFps,
        MirrorSource source, MirrorFacing facing) => new
        {
            mirrorId,
            quality,
            maxLongSide,
            maxFps,
            source = source == MirrorSource.Camera ? "camera" : "screen",
            facing = source == MirrorSource.Camera
                ? (facing == MirrorFacing.Back ? "back" : "front")
                : (string?)null,
        };

    private void AoReceber(string de, Envelope envelope)
    {
        // Messages from other devices are dropped, and so is everything after the session has
        // ended.
        if (de != _deviceId || _fechado) return;

        // Canal de controle: vai inteiro para quem ouve ControlMessage.
        if (envelope.Type.StartsWith("control.", System.StringComparison.Ordinal))
        {
            // "control.*" envelopes are forwarded before the mirrorId check. They carry a
            // controlId instead, and RemoteControl does its own filtering.
            ControlMessage?.Invoke(envelope);
            return;
        }

        if (!envelope.Type.StartsWith("mirror.", System.StringComparison.Ordinal)) return;
        if (envelope.Field("mirrorId") != MirrorId) return;

        try
        {
            switch (envelope.Type)
            {
                case "mirror.response":
                    // Only an explicit true counts as acceptance. A missing or null flag is
                    // treated as a refusal.
                    if (envelope.Flag("accept") == true)
                    {
                        _log?.Invoke("aceito no aparelho — esperando a oferta");
                        Mudar(MirrorPhase.Negotiating);
                    }
                    else
                        Terminar(Recusa(envelope.Field("reason")));
                    break;
                case "mirror.offer":
                    // Responde em segundo plano: travar aqui deixaria o servidor parado.
                    _ = ResponderAsync(envelope.Field("sdp") ?? string.Empty).ContinueWith(t =>
                    {
                        var ex = t.Exception!.GetBaseException();
                        Terminar($"{ex.GetType().Name}: {ex.Message}");
                    }, TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case "mirror.ice":
                    Candidato(envelope);
                    break;
                case "mirror.stats":
                    StatsReceived?.Invoke(new MirrorStats(
                        (int)(envelope.Number("width") ?? 0),
                        (int)(envelope.Number("height") ?? 0),
                        envelope.Real("fps") ?? 0,
                        envelope.Real("kbps") ?? 0));
                    break;
                case "mirror.stop":
                    Terminar(Parada(envelope.Field("reason"), envelope.Field("cause")));
                    break;
            }
        }
        catch (System.Exception ex)
        {
            Terminar($"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task ResponderAsync(string sdp)
    {
        if (sdp.Length == 0)
        {
            Terminar("a oferta chegou vazia");
            return;
        }
        _log?.Invoke($"oferta recebida — {sdp.Length} bytes de SDP");

        if (!sdp.Contains("H264", System.StringComparison.OrdinalIgnoreCase))
        {
            Terminar("este aparelho não oferece H.264, que é o que o Windows sabe decodificar");
            return;
        }

        // Primeira linha de vídeo da oferta: dela saem o mid e o SSRC do aparelho.
        var description = SDP.ParseSDPDescription(sdp);
        var linhaVideo = System.Linq.Enumerable.FirstOrDefault(description.Media,
            m => m.Media == SDPMediaTypesEnum.video);
        // "0" is the fallback mid. It is copied into outgoing ICE candidates whenever the stack
        // leaves sdpMid empty.
        var mid = linhaVideo?.MediaID ?? "0";
        // If the offer lists no SSRC, this stays 0 and PedirQuadroChave never sends a PLI.
        _ssrcRemoto = linhaVideo?.SsrcAttributes.FirstOrDefault()?.SSRC ?? 0;

        // Na rede local não precisa de servidor STUN.
        var conexao = new RTCPeerConnection(new RTCConfiguration { iceServers = new List<RTCIceServer>() });
        _conexao = conexao;

        // Payload type 102 with the 90 kHz clock used for RTP video. The offered H264 format is
        // negotiated against this one.
        var video = new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.video, 102, "H264", 90000);
        conexao.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false,
            new List<SDPAudioVideoMediaFormat> { video }, MediaStreamStatusEnum.RecvOnly));

        conexao.onicecandidate += candidato =>
        {
            if (candidato == null || _fechado) return;
            _servidor.Send(_deviceId, "mirror.ice", new
            {
                mirrorId = MirrorId,
                candidate = candidato.candidate,
                sdpMid = string.IsNullOrEmpty(candidato.sdpMid) ? mid : candidato.sdpMid,
                sdpMLineIndex = candidato.sdpMLineIndex,
            });
        };
        conexao.onconnectionstatechange += estado =>
        {
            _log?.Invoke($"conexão de mídia: {estado}");
            if (estado == RTCPeerConnectionState.failed) Terminar("a conexão de vídeo não se estabeleceu");
            else if (estado == RTCPeerConnectionState.closed || estado == RTCPeerConnectionState.disconnected)
                Terminar(null);
        };

        conexao.OnVideoFrameReceived += AoQuadro;

        // The remote description has to be in place before candidates are added. Until then,
        // Candidato parks them in _cedo.
        var remota = conexao.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = sdp,
        });
        if (remota != SetDescriptionResultEnum.OK)
        {
            Terminar($"a oferta foi recusada pela pilha de mídia: {remota}");
            return;
        }
        // This step sets _temDescricaoRemota, and it does so under the same lock as Candidato. Any
        // candidate either lands in _cedo before the drain or goes straight to the connection
        // afterwards, so none is lost.
        DrenarCandidatos(conexao);

        var resposta = conexao.createAnswer(null);
        await conexao.setLocalDescription(resposta);
        // Declara no SDP de resposta o suporte a PLI, para o aparelho atender aos pedidos de quadro-chave.
        var sdpResposta = Anunciar(resposta.sdp);
        _servidor.Send(_deviceId, "mirror.answer", new
        {
            mirrorId = MirrorId,
            sdp = sdpResposta,
        });
        _log?.Invoke("resposta enviada — aguardando mídia");
    }

    private void AoQuadro(IPEndPoint _, uint tempo, byte[] quadro, VideoFormat formato)
    {
        if (_fechado || quadro.Length == 0) return;
        if (formato.Codec != VideoCodecsEnum.H264) return;
        try
        {
            if (_decodificador == null)
            {
                if (!OperatingSystem.IsWindows())
                {
                    Terminar("o decodificador de vídeo só existe no Windows");
                    return;
                }
                // The decoder is created lazily on the first H.264 frame. It is created only once,
                // and it is Windows-only.
                _decodificador = new H264Decoder(_log);
                _decodificador.KeyFrameNeeded += PedirQuadroChave;
            }
            _decodificador.Alimentar(quadro, tempo, (largura, altura, bgra) =>
            {
                // The first frame that decodes successfully is what moves the session to Live, not
                // the connection state.
                if (Phase != MirrorPhase.Live) Mudar(MirrorPhase.Live);
                FrameReady?.Invoke(largura, altura, bgra);
            });
        }
        catch (System.Exception ex)
        {
            Terminar($"decodificação: {ex.Message}");
        }
    }

    /// <summary>
    /// Garante no SDP a linha <c>a=rtcp-fb:&lt;carga&gt; nack pli</c> logo depois do primeiro
    /// <c>a=rtpmap</c>, para o aparelho atender aos pedidos de quadro-chave do PC. Se não há rtpmap
    /// ou a linha já existe, o SDP sai como entrou.
    /// </summary>
    internal static string Anunciar(string sdp)
    {
        // Lines are split on LF after CRLF is folded. A modified SDP is always rejoined with CRLF,
        // while an unmodified one is returned byte for byte as it came in.
        var linhas = sdp.Replace("\r\n", "\n").Split('\n').ToList();

        var indice = linhas.FindIndex(l => l.StartsWith("a=rtpmap:", System.StringComparison.Ordinal));
        if (indice < 0) return sdp;

        // For example, "a=rtpmap:102 H264/90000" gives carga "102", and the inserted line becomes
        // "a=rtcp-fb:102 nack pli".
        var carga = linhas[indice].Substring("a=rtpmap:".Length).Split(' ')[0];
        var pli = $"a=rtcp-fb:{carga} nack pli";
        if (linhas.Any(l => l.StartsWith(pli, System.StringComparison.Ordinal))) return sdp;

        linhas.Insert(indice + 1, pli);
        return string.Join("\r\n", linhas);
    }

    private void PedirQuadroChave()
    {
        var conexao = _conexao;
        if (conexao == null || _ssrcRemoto == 0 || _fechado) return;
        var agora = System.DateTime.UtcNow;
        // At most one PLI every 500 ms. _ultimoPedido starts at MinValue, so the first request
        // always goes out.
        if (agora - _ultimoPedido < System.TimeSpan.FromMilliseconds(500)) return;
        _ultimoPedido = agora;
        try
        {
            // O decodificador perdeu a referência: pede ao aparelho um quadro-chave (PLI) na hora,
            // em vez de esperar o próximo que ele mandaria por conta própria.
            conexao.SendRtcpFeedback(SDPMediaTypesEnum.video,
                new RTCPFeedback(conexao.VideoRtcpSession?.Ssrc ?? 0, _ssrcRemoto,
                    PSFBFeedbackTypesEnum.PLI));
            _log?.Invoke($"pedido de quadro-chave enviado");
        }
        catch (System.Exception ex)
        {
            _log?.Invoke($"não deu para pedir quadro-chave: {ex.Message}");
        }
    }

    private void Candidato(Envelope envelope)
    {
        var texto = envelope.Field("candidate");
        if (texto == null) return;
        var candidato = new RTCIceCandidateInit
        {
            candidate = texto,
            sdpMid = envelope.Field("sdpMid"),
            sdpMLineIndex = (ushort)(envelope.Number("sdpMLineIndex") ?? 0),
        };
        lock (_trava)
        {
            // Buffering is decided under the lock. The addIceCandidate call below runs outside it.
            if (!_temDescricaoRemota || _conexao == null)
            {
                _cedo.Add(candidato);
                return;
            }
        }
        _conexao.addIceCandidate(candidato);
    }

    private void DrenarCandidatos(RTCPeerConnection conexao)
    {
        RTCIceCandidateInit[] pendentes;
        lock (_trava)
        {
            _temDescricaoRemota = true;
            pendentes = _cedo.ToArray();
            _cedo.Clear();
        }
        foreach (var c in pendentes) conexao.addIceCandidate(c);
    }

    private void Mudar(MirrorPhase fase)
    {
        if (Phase == fase) return;
        Phase = fase;
        PhaseChanged?.Invoke(fase);
    }

    private void Terminar(string? motivo)
    {
        // Idempotent: Ended fires at most once per session, with the first reason given.
        if (_fechado) return;
        _fechado = true;
        Mudar(MirrorPhase.Ended);
        _log?.Invoke(motivo == null ? "espelhamento encerrado" : $"espelhamento: {motivo}");
        Ended?.Invoke(motivo);
    }

    private static string Recusa(string? razao) => razao switch
    {
        "declined" => "O aparelho recusou o espelhamento.",
        "permission_denied" => "A captura de tela não foi autorizada no aparelho.",
        "unsupported" => "Este aparelho não sabe espelhar a tela.",
        "busy" => "Já existe um espelhamento em andamento.",
        _ => "O aparelho recusou o espelhamento.",
    };

    internal static string? Parada(string? razao, string? causa = null) => razao switch
    {
        // Caiu por bloqueio da tela: o Android encerra a captura quando a tela bloqueia, e ela só
        // volta com um novo pedido, feito com o aparelho desbloqueado. Dizer isso em vez de
        // "caiu por razão desconhecida" é o que orienta o operador.
        _ when causa == "screen_locked" =>
            "O Android encerrou o espelhamento quando a tela bloqueou. Desbloqueie o aparelho e " +
            "clique em Espelhar tela.",
        "user" => null,
        "revoked" => "A captura foi encerrada pelo sistema do aparelho.",
        "disconnected" => "A conexão caiu.",
        "error" => "O espelhamento falhou no aparelho.",
        _ => null,
    };

    public ValueTask DisposeAsync()
    {
        _servidor.MessageReceived -= AoReceber;
        // The device is told to stop only if the session had not already ended. In that case it
        // has already stopped or gone away.
        if (!_fechado)
            _servidor.Send(_deviceId, "mirror.stop", new { mirrorId = MirrorId, reason = "user" });
        _fechado = true;
        _conexao?.close();
        _conexao = null;
        if (OperatingSystem.IsWindows()) _decodificador?.Dispose();
        _decodificador = null;
        return ValueTask.CompletedTask;
    }
}
