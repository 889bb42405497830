using System.Net.Security;
using Obvevo.Core.Identity;
using Obvevo.Core.Pairing;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Policy;
using Obvevo.Core.Settings;

namespace Obvevo.Core.Transport;

/// <summary>Resultado de um pedido de pareamento do orador ao Android.</summary>
public sealed record PairAttempt(PairOutcome Outcome, string? PeerName, string? Detail, PinningFailure? Pinning = null);

/// <summary>
/// Pede o pareamento ao software do Android pelo lado do orador: negocia mTLS
/// sem esperar certificado conhecido, manda <em>pair.invite</em> e aguarda o
/// <em>pair.result</em>.
/// </summary>
/// <remarks>
/// O código de pareamento é calculado pelos DOIS lados e por isso aqui ele
/// aparece antes da resposta: ninguém pode decidir por este computador se os dois
/// mostram o mesmo número, o usuário é quem confere.
/// </remarks>
public sealed class PairRequester(
    DeviceIdentity identidade,
    TrustStore confianca,
    AppSettings ajustes,
    IReadOnlyList<string>? capacidades = null)
{
    private static readonly TimeSpan Prazo = TimeSpan.FromMinutes(2);

    public async Task<PairAttempt> RequestAsync(
        string host,
        int port,
        byte[]? expectedFingerprint,
        Action<string> aoMostrarCodigo,
        CancellationToken ct = default)
    {
        ConnectedPeer pair;
        try
        {
            pair = await MutualTls.ConnectAsync(identidade, host, port,
                expectedFingerprint, ct);
        }
        catch (Exception e) when (e is PinningException or IOException
                                        or System.Net.Sockets.SocketException)
        {
            // Pinning failures are reported as Unreachable too; Pinning tells a wrong certificate
            // from a dead host.
            return new PairAttempt(PairOutcome.Unreachable, null, e.Message, (e as PinningException)?.Reason);
        }

        try
        {
            using var canal = new ControlChannel(pair.Stream);

            // Replies are matched by ReplyTo first; the by-type table catches a pair.result that
            // arrives without ReplyTo pointing at the invite.
            var respostas = new Dictionary<string, TaskCompletionSource<Envelope>>();
            var porTipo = new Dictionary<string, TaskCompletionSource<Envelope>>();
            canal.MessageReceived += envelope =>
            {
                if (envelope.ReplyTo is not null
                    && respostas.TryGetValue(envelope.ReplyTo, out var pendente))
                    pendente.TrySetResult(envelope);
                else if (porTipo.TryGetValue(envelope.Type, out var esperando))
                    esperando.TrySetResult(envelope);
            };
            // Completes only with an exception, so awaiting it when it wins WhenAny rethrows the
            // channel's error.
            var queda = new TaskCompletionSource<Envelope>();
            canal.Closed += erro => queda.TrySetException(erro);
            // The read loop runs unawaited; its end is seen only through the Closed event feeding
            // queda.
            _ = canal.RunAsync(ct);

            async Task<Envelope> Solicitar(Envelope pedido, TimeSpan prazo, string? tambemPorTipo = null)
            {
                var espera = new TaskCompletionSource<Envelope>();
                respostas[pedido.Id] = espera;
                if (tambemPorTipo is not null) porTipo[tambemPorTipo] = espera;

                await canal.SendAsync(pedido, ct);

                var vencido = Task.Delay(prazo, ct);
                // Whichever finishes first wins; a canceled ct makes the delay finish canceled,
                // which the cast await rethrows as a cancellation rather than a timeout.
                var primeiro = await Task.WhenAny(espera.Task, queda.Task, vencido);
                if (primeiro == vencido) throw new TimeoutException("sem resposta");
                return await (Task<Envelope>)primeiro;
            }

            var hello = Envelope.Create("session.hello", new
            {
                protocolVersions = new[] { 1 },
                role = "control",
                deviceId = identidade.DeviceId,
                displayName = ajustes.DisplayName,
                platform = "windows",
                appVersion = VersaoDoApp.Atual,
                capabilities = capacidades ?? ScreenCapabilities.AsClient,
            });
            // The hello reply carries nothing used here; it only has to arrive before the code is
            // shown and the invite sent.
            await Solicitar(hello, TimeSpan.FromSeconds(10));

            // O código fica na tela ANTES de qualquer resposta: o usuário confere os
            // dois números e é o único que pode dizer sim ou não.
            aoMostrarCodigo(PairingCode.Compute(identidade.Fingerprint, pair.Fingerprint));

            var invite = Envelope.Create("pair.invite", new
            {
                deviceId = identidade.DeviceId,
                displayName = ajustes.DisplayName,
                platform = "windows",
                appVersion = VersaoDoApp.Atual,
                capabilities = capacidades ?? ScreenCapabilities.AsClient,
                fingerprint = Base64Url(identidade.Fingerprint),
            });
            var result = await Solicitar(invite, Prazo, "pair.result");

            // Anything but an explicit ok true counts as refusal, including a missing flag.
            if (result.Flag("ok") != true)
            {
                // A missing reason is treated as the user refusing.
                var reason = result.Field("reason") ?? "rejected_by_user";
                return new PairAttempt(reason == "unsupported_method"
                    ? PairOutcome.Unsupported
                    : PairOutcome.Declined, null, reason);
            }

            // The stored fingerprint is the one seen in this handshake, not anything the phone
            // claims in the reply.
            var known = new TrustedPeer(
                result.Field("deviceId") ?? "?",
                Convert.ToHexStringLower(pair.Fingerprint),
                result.Field("displayName") ?? "computador",
                result.Field("platform") ?? "unknown",
                DateTimeOffset.UtcNow,
                null,
                null);

            confianca.Add(known);
            return new PairAttempt(PairOutcome.Accepted, known.DisplayName, null);
        }
        catch (TimeoutException)
        {
            // A timeout on hello or invite is reported as Unsupported, not Unreachable.
            return new PairAttempt(PairOutcome.Unsupported, null, "sem resposta");
        }
        catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException)
        {
            return new PairAttempt(PairOutcome.Unreachable, null, e.Message);
        }
        finally
        {
            pair.Dispose();
        }
    }

    /// <summary>
    /// URL-safe base64 without padding; for example 32 bytes give 43 characters instead of 44.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
