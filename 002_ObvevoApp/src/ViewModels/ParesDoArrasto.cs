using Obvevo.Core.Drag;
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Os pares vivos do arrasto: os pareados, os conectados e as capacidades de
/// cada um. Reunir a lista de alvos e o espelho de cada aparelho fica só aqui.
/// </summary>
internal sealed class ParesDoArrasto(
    ArrastoAjustes ajustes,
    Func<IReadOnlyList<TrustedPeer>> pares,
    Func<string, TrustedPeer?> pareado,
    Func<IReadOnlySet<string>> conectados,
    Func<string, IReadOnlySet<string>> capacidades,
    string eu,
    Action<Action> naInterface,
    Action<string> log)
{
    /// <summary>Os alvos do arrasto: celulares e Macs conectados, ligados e com a capacidade de arrastar.</summary>
    public IReadOnlyList<ArranjoDasBordas.Alvo> Alvos()
    {
        var vivos = conectados();
        var alvos = new List<ArranjoDasBordas.Alvo>();
        foreach (var p in pares())
        {
            var celular = ArrastoPainel.EhCelular(p);
            var mac = ArrastoPainel.EhMac(p);
            var deviceId = p.DeviceId;
            if (!celular && !mac)
            {
                continue;
            }

            // A paired device that is offline or switched off in the settings is never a target.
            if (!vivos.Contains(deviceId) || !ajustes.Ligado(deviceId))
            {
                continue;
            }

            var caps = capacidades(deviceId);
            // Phones need plain "drag"; Macs are judged by DragProtocol.ArrastaComComputador over
            // their capabilities instead.
            if (celular ? !caps.Contains("drag") : !DragProtocol.ArrastaComComputador(caps))
            {
                continue;
            }

            alvos.Add(new(deviceId, caps.Contains("drag.edges"), mac));
        }

        return alvos;
    }

    /// <summary>
    /// O editor: todo celular pareado, todo aparelho já posto numa borda, e os Macs
    /// tidos por computador ou com <c>drag.computer</c>.
    /// </summary>
    public IReadOnlyList<AparelhoDoOrganizar> DoOrganizar()
    {
        var vivos = conectados();
        var arranjo = ajustes.Arranjo;
        var lista = new List<AparelhoDoOrganizar>();
        lista.AddRange(
            pares()
                .Where(p => ArrastoPainel.EhCelular(p) || arranjo.BordaDe(p.DeviceId) is not null
                    || (ArrastoPainel.EhMac(p) && (arranjo.EhComputador(p.DeviceId) || ArrastaComOMac(p.DeviceId))))
                .Select(p =>
                {
                    var caps = capacidades(p.DeviceId);
                    // A Mac counts as connected only while it can also drag with the computer;
                    // otherwise it is shown as offline.
                    var conectado = vivos.Contains(p.DeviceId)
                        && (!ArrastoPainel.EhMac(p) || DragProtocol.ArrastaComComputador(caps));
                    return new AparelhoDoOrganizar(
                        p.DeviceId, p.DisplayName, p.Platform, conectado,
                        conectado ? caps.Contains("drag.edges") : null,
                        ajustes.TelaDe(p.DeviceId), ajustes.Ligado(p.DeviceId));
                }));

        return lista;
    }

    /// <summary>Se o par é um Mac com <c>drag.computer</c>.</summary>
    public bool ArrastaComOMac(string deviceId)
    {
        var peer = pareado(deviceId);
        return peer is not null && ArrastoPainel.EhMac(peer) && DragProtocol.ArrastaComComputador(capacidades(deviceId));
    }

    /// <summary>Todo Mac conectado com <c>drag.computer</c> fica lembrado para o editor.</summary>
    public void LembrarOsMacs()
    {
        foreach (var mac in conectados().Where(ArrastaComOMac))
        {
            ajustes.Lembrar(mac);
        }
    }

    /// <summary>Só conta o arrasto aberto, e só de um Mac com <c>drag.computer</c>.</summary>
    public void AbriuASessao(string deviceId)
    {
        if (!ArrastaComOMac(deviceId))
        {
            return;
        }

        // The Mac is remembered before the opened session is counted.
        ajustes.Lembrar(deviceId);
        ajustes.Abriu(deviceId);
    }

    /// <summary>
    /// O espelho do que a outra ponta acabou de pôr numa borda. Um Mac que deixa de ter
    /// <c>drag.computer</c> antes de valer tem o espelho ignorado.
    /// </summary>
    public void ReceberEspelho(string de, DragArrange espelho)
    {
        if (!ArrastoPainel.DeixaChegarOEspelho(pareado(de), capacidades(de), log))
        {
            return;
        }

        naInterface(() =>
        {
            // Checked again on the UI thread because capabilities can change between the first
            // check and this one.
            if (!ArrastaComOMac(de))
            {
                log($"arrasto: drag.arrange de {de} ignorado: deixou de ser o Mac pareado com drag.computer antes de valer");
                return;
            }

            // Remembered before the mirror is applied, so the editor keeps listing this Mac.
            ajustes.Lembrar(de);
            // The targets are gathered here, on the UI thread, at the moment the mirror takes
            // effect.
            ajustes.ReceberEspelho(de, espelho, eu, Alvos());
            log($"arrasto: espelho de {de} ({espelho.Resumo()}); arranjo: {ajustes.Arranjo.Resumo()}; {ajustes.Arranjo.ResumoDosComputadores()}; cores: {ajustes.Cores}");
        });
    }
}
