/*
 * Sends a mirror request to one device over the control server, then answers the device's WebRTC
 * offer with a receive-only SIPSorcery peer connection and counts the video frames and bytes it
 * receives. Incoming control messages are filtered by device and mirror id and routed by type.
 * Each outcome (refusal, stop, failed connection, handler error) settles one shared
 * TaskCompletionSource, and the first result wins. RunAsync races that result against the
 * requested duration. If time runs out first, it sends mirror.stop and builds the reading from the
 * counters.
 */
using System.Diagnostics;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transport;

namespace Obvevo.Mirror;

/// <summary>Resultado de uma medição do espelhamento.</summary>
public sealed record MirrorReading(
    TimeSpan AtePrimeiroQuadro,
    int Quadros,
    long Bytes,
    double Fps,
    double Kbps,
    string Codec,
    string? Falha);

/// <summary>
/// Sonda do espelhamento: negocia e recebe mídia do aparelho, conta quadros e
/// mede — sem janela nem decodificação.
/// </summary>
public sealed class MirrorProbe : IAsyncDisposable
{
    private readonly ControlServer _servidor;
    private readonly string _deviceId;
    private readonly Action<string> _log;
    /// <summary>
    /// A fresh id per probe, sent in every outgoing message and required on every incoming one, so
    /// replies for another mirror session are ignored.
    /// </summary>
    private readonly string _mirrorId = Guid.NewGuid().ToString();
    /// <summary>
    /// Continuations run asynchronously, so the code awaiting RunAsync never runs inline inside the
    /// message handler or a SIPSorcery callback that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<MirrorReading> _fim =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Not running until ResponderAsync restarts it after the answer is built, so Elapsed stays
    /// zero before an offer is handled.
    /// </summary>
    private readonly Stopwatch _relogio = new();

    private SIPSorcery.Net.RTCPeerConnection? _conexao;
    private int _quadros;
    private long _bytes;
    /// <summary>
    /// Stays zero until the first frame arrives, and is also the start of the window that Medir
    /// divides by.
    /// </summary>
    private TimeSpan _primeiro = TimeSpan.Zero;
    private string _codec = "?";

    public MirrorProbe(ControlServer servidor, string deviceId, Action<string> log)
    {
        _servidor = servidor;
        _deviceId = deviceId;
        _log = log;
        // Subscribing here, before RunAsync sends the request, means a fast reply is not missed.
        // DisposeAsync removes the handler.
        _servidor.MessageReceived += AoReceber;
    }

    /// <summary>Negocia e mede até a duração ou até a conexão terminar — o que
    /// vier primeiro. Devolve o que chegou; em falha, o motivo vai em
    /// <see cref="MirrorReading.Falha"/>.</summary>
    public async Task<MirrorReading> RunAsync(TimeSpan duracao, CancellationToken ct = default)
    {
        // When Send returns false, the probe ends at once with a failure reading and never waits
        // for the duration.
        if (!_servidor.Send(_deviceId, "mirror.request",
                new { mirrorId = _mirrorId, quality = "p720", width = 1280, fps = 30 }))
            return Falhou("sem sessão com o aparelho");

        _log($"mirror.request enviado ({_mirrorId})");

        // If ct is cancelled, this delay completes as cancelled. WhenAny does not throw, so
        // cancellation takes the same path as a timeout: stop, then measure.
        var espera = Task.Delay(duracao, ct);
        if (await Task.WhenAny(_fim.Task, espera) == _fim.Task)
            return await _fim.Task;

        Parar("user");
        return Medir(null);
    }

    private void AoReceber(string de, Envelope envelope)
    {
        if (de != _deviceId) return;
        if (!envelope.Type.StartsWith("mirror.", StringComparison.Ordinal)) return;
        // A missing mirrorId field cannot equal the probe's id, so such messages are dropped as
        // well.
        if (envelope.Field("mirrorId") != _mirrorId) return;

        try
        {
            switch (envelope.Type)
            {
                case "mirror.response":
                    // Flag returns a nullable value. A missing accept flag counts as a refusal,
                    // the same as false.
                    if (envelope.Flag("accept") == true)
                        _log("aceito no aparelho — esperando a oferta");
                    else
                        _fim.TrySetResult(Falhou(
                            "recusado: " + envelope.Field("reason")));
                    break;

                case "mirror.offer":
                    // Answers in the background; a failure inside ResponderAsync ends the
                    // measurement as a failure, like one here.
                    _ = ResponderAsync(envelope.Field("sdp") ?? string.Empty).ContinueWith(t =>
                    {
                        // The continuation only runs on a faulted task, so Exception is never null
                        // here.
                        var falha = t.Exception!.GetBaseException();
                        _fim.TrySetResult(Falhou(falha.GetType().Name + ": " + falha.Message));
                    }, TaskContinuationOptions.OnlyOnFaulted);
                    break;

                case "mirror.ice":
                    Candidato(envelope);
                    break;

                case "mirror.stats":
                    _log($"stats do aparelho: {envelope.Number("width")}x{envelope.Number("height")} " +
                         $"@ {envelope.Number("fps")} fps, {envelope.Number("kbps")} kbps");
                    break;

                case "mirror.stop":
                    _fim.TrySetResult(Medir("o aparelho parou: " + envelope.Field("reason")));
                    break;
            }
        }
        catch (Exception falha)
        {
            // A throw while handling any message ends the measurement as a failure. Later outcomes
            // are then ignored by TrySetResult.
            _fim.TrySetResult(Falhou(falha.GetType().Name + ": " + falha.Message));
        }
    }

    private async Task ResponderAsync(string sdp)
    {
        _log($"oferta recebida — {sdp.Length} bytes de SDP");

        // Sem servidores STUN/TURN: só candidatos da rede local.
        var conexao = new SIPSorcery.Net.RTCPeerConnection(
            new SIPSorcery.Net.RTCConfiguration
            {
                iceServers = [],
            });
        _conexao = conexao;

        // VP8 e H264, só recepção: o aparelho escolhe o codec e aceitamos
        // qualquer um dos dois.
        conexao.addTrack(new SIPSorcery.Net.MediaStreamTrack(
            SIPSorcery.Net.SDPMediaTypesEnum.video, false,
        [
            new SIPSorcery.Net.SDPAudioVideoMediaFormat(
                SIPSorcery.Net.SDPMediaTypesEnum.video, 96,  "VP8", 90000),
            new SIPSorcery.Net.SDPAudioVideoMediaFormat(
                SIPSorcery.Net.SDPMediaTypesEnum.video, 102, "H264", 90000),
        ], SIPSorcery.Net.MediaStreamStatusEnum.RecvOnly));

        conexao.onicecandidate += candidato =>
        {
            // A null candidate only marks the end of gathering, so nothing is forwarded.
            if (candidato is null) return;
            _servidor.Send(_deviceId, "mirror.ice", new
            {
                mirrorId = _mirrorId,
                candidate = candidato.candidate,
                sdpMid = candidato.sdpMid,
                sdpMLineIndex = candidato.sdpMLineIndex,
            });
        };
        conexao.onconnectionstatechange += estado =>
        {
            _log($"conexão de mídia: {estado}");
            // Ends the measurement with whatever was counted, plus the final state as the failure
            // text.
            if (estado is SIPSorcery.Net.RTCPeerConnectionState.failed or
                SIPSorcery.Net.RTCPeerConnectionState.closed)
                _fim.TrySetResult(Medir($"a conexão de mídia terminou em {estado}"));
        };

        conexao.OnVideoFrameReceived += (_, _, quadro, formato) =>
        {
            // The first frame fixes the time to first frame and the reported codec. Later frames
            // only add to the counters.
            if (_quadros == 0)
            {
                _primeiro = _relogio.Elapsed;
                _codec = formato.Codec.ToString();
                _log($"PRIMEIRO QUADRO em {_primeiro.TotalMilliseconds:F0} ms — {_codec}");
            }
            _quadros++;
            _bytes += quadro.Length;
        };

        var r = conexao.setRemoteDescription(new SIPSorcery.Net.RTCSessionDescriptionInit
        {
            type = SIPSorcery.Net.RTCSdpType.offer,
            sdp = sdp,
        });
        // A rejected offer ends the run before any answer is sent.
        if (r != SIPSorcery.Net.SetDescriptionResultEnum.OK)
        {
            _fim.TrySetResult(Falhou($"oferta recusada: {r}"));
            return;
        }

        var resposta = conexao.createAnswer(null);
        await conexao.setLocalDescription(resposta);
        // Restarting the clock here means the time to first frame is measured from the moment the
        // answer is ready, not from the request.
        _relogio.Restart();

        _servidor.Send(_deviceId, "mirror.answer", new
        {
            mirrorId = _mirrorId,
            sdp = resposta.sdp,
        });
        _log("resposta enviada — aguardando mídia");
    }

    private void Candidato(Envelope envelope)
    {
        var linha = envelope.Field("candidate");
        // Candidates that arrive before the offer has created the connection are discarded.
        if (linha is null || _conexao is null) return;

        _conexao.addIceCandidate(new SIPSorcery.Net.RTCIceCandidateInit
        {
            candidate = linha,
            sdpMid = envelope.Field("sdpMid"),
            sdpMLineIndex = (ushort)(envelope.Number("sdpMLineIndex") ?? 0),
        });
    }

    private void Parar(string motivo)
    {
        _servidor.Send(_deviceId, "mirror.stop", new
        {
            mirrorId = _mirrorId,
            reason = motivo,
        });
    }

    private MirrorReading Falhou(string motivo)
    {
        _log("FALHOU: " + motivo);
        // A failure reading carries zero time, frames, bytes and rates, and keeps only the codec
        // seen so far.
        return new MirrorReading(TimeSpan.Zero, 0, 0, 0, 0, _codec, motivo);
    }

    private MirrorReading Medir(string? falha)
    {
        // The rates cover only the time after the first frame. Example: 300 frames and 1,250,000
        // bytes, first frame at 0.5 s, now 10.5 s: 300 / 10 = 30 fps and 10,000,000 bits / 1000 /
        // 10 = 1000 kbps. The 0.001 floor avoids dividing by zero.
        double segundos = Math.Max(0.001, (_relogio.Elapsed - _primeiro).TotalSeconds);
        return new MirrorReading(
            _primeiro,
            _quadros,
            _bytes,
            _quadros / segundos,
            (_bytes * 8) / 1000.0 / segundos,
            _codec,
            falha);
    }

    public ValueTask DisposeAsync()
    {
        // Unsubscribing first keeps later messages from reaching AoReceber. The connection is
        // closed only if an offer created it.
        _servidor.MessageReceived -= AoReceber;
        Parar("user");
        _conexao?.close();
        return ValueTask.CompletedTask;
    }
}
