using System.Text;
using Obvevo.Core.Protocol;
using Obvevo.Core.Settings;
using Obvevo.Core.Transport;

namespace Obvevo.Core.Clipboard;

using Par = (string Id, string Nome);

/// <summary>
/// Liga a área de transferência do Windows aos aparelhos conectados. Vigia a
/// área, manda o texto novo a todo aparelho conectado e escreve aqui o que
/// chega. O guarda de eco impede que uma cópia recebida volte como novidade.
/// O relógio é injetável; o teste dirige o eco sem esperar um tique.
/// </summary>
public sealed class ClipboardUniversal : IDisposable
{
    /// <summary>O intervalo entre dois tiques da observação.</summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromMilliseconds(500);

    private readonly IAreaDeTransferencia _area;
    private readonly AppSettings _ajustes;
    private readonly ControlServer _servidor;
    private readonly Action<string> _log;
    private readonly GuardaDeEco _eco;
    private readonly Lock _trava = new();
    private readonly CancellationTokenSource _parar = new();
    private Task? _observador;
    private bool _avisouOculta;

    public ClipboardUniversal(
        IAreaDeTransferencia area,
        AppSettings ajustes,
        ControlServer servidor,
        Action<string>? log = null,
        TimeProvider? relogio = null)
    {
        _area = area;
        _ajustes = ajustes;
        _servidor = servidor;
        _log = log ?? (_ => { });
        // The guard receives the clipboard version as it is at construction, along with the
        // optional clock; a test passes its own TimeProvider.
        _eco = new GuardaDeEco(area.Versao, relogio);

        // The handlers are live from construction, before Iniciar, so a device can write here or
        // ask for the clipboard while nothing is being watched. Dispose removes them.
        servidor.ClipboardReceived += AoReceber;
        servidor.ClipboardRequested += AoPedir;
    }

    /// <summary>
    /// Começa a observar. A observação é por tique, a cada <see cref="Intervalo"/>.
    /// Chamar de novo não abre uma segunda observação.
    /// </summary>
    public void Iniciar()
    {
        if (_observador is not null) return;
        _observador = Task.Run(() => ObservarAsync(_parar.Token));
    }

    private async Task ObservarAsync(CancellationToken ct)
    {
        // PeriodicTimer fires only after the first Intervalo, so the first check comes 500 ms
        // after Iniciar. Cancelling the token ends the wait with OperationCanceledException, which
        // is caught below.
        using var relogio = new PeriodicTimer(Intervalo);
        try
        {
            while (await relogio.WaitForNextTickAsync(ct))
            {
                try { Verificar(); }
                catch (Exception e)
                {
                    // Um tique que estoura não mata a observação.
                    _log("clipboard: falha ao observar: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }
        catch (OperationCanceledException) { }
    }


    /// <summary>Um tique da área. Devolve quantos aparelhos receberam.</summary>
    public int Verificar()
    {
        IReadOnlyList<Par> destinos;
        string texto;

        // Ler, comparar e marcar acontecem juntos sob a trava, para que dois
        // tiques ou um recebimento não se atropelem.
        lock (_trava)
        {
            // The version is read before the content, so Tratada below marks the version that was
            // seen, not a later one.
            var versao = _area.Versao;
            if (!_eco.Mudou(versao)) return 0;

            // Com a universal desligada a versão é dada por tratada e nada sai.
            if (!_ajustes.UniversalClipboard)
            {
                _eco.Tratada(versao);
                return 0;
            }

            var leitura = _area.Ler();
            if (leitura.Estado == EstadoDaLeitura.Indisponivel) return 0;          // outro segura; a versão fica para o próximo tique

            // This is marked before the content checks, so a hidden, non-text or echo-excluded
            // copy is not examined again on later ticks.
            _eco.Tratada(versao);

            if (leitura.Estado == EstadoDaLeitura.Oculta)
            {
                // Um gerenciador de senhas marcou o conteúdo como privado: nada
                // sai. Avisa uma vez, não a cada tique.
                if (!_avisouOculta) _log("clipboard: conteúdo marcado como privado (gerenciador de senhas) — não enviado");
                _avisouOculta = true;
                return 0;
            }
            // Any non-hidden content resets the flag, so the next private copy is logged again.
            _avisouOculta = false;

            // Só texto sai por aqui.
            if (leitura.Estado != EstadoDaLeitura.Texto || leitura.Texto is null) return 0;

            var exame = _eco.Examinar(leitura.Texto);
            if (!exame.Sai) return 0;

            texto = leitura.Texto;

            // This is a copied list: the sends after the lock use this fixed set even if
            // ConnectedPeers changes in the meantime.
            var vivos = new List<Par>();
            vivos.AddRange(_servidor.ConnectedPeers.Where(p => !exame.Exceto.Contains(p.DeviceId)));
            destinos = vivos;
            if (destinos.Count == 0)
            {
                // Sem destino: quando o eco excetuou alguém, o texto conta como
                // recebido.
                if (exame.Exceto.Count > 0) _eco.RegistrarRecebido(texto);
                return 0;
            }
            // The text is recorded as sent only when at least one device is a destination.
            _eco.RegistrarEnviado(texto);
        }
        // Only the cut flag is used here, for the log line. Each send below receives the full
        // local text.
        var (enviado, cortado) = ClipboardText.FormaDoFio(texto);

        _log($"clipboard local enviado a {destinos.Count} aparelho(s) " +
             $"({string.Join(", ", destinos.Select(d => d.Nome))}): {Encoding.UTF8.GetByteCount(texto)} bytes" +
             $"{(cortado ? ", cortado no teto de 256 KiB" : "")}");

        // Sends are started outside the lock and are not awaited. The returned count is of
        // destinations, not of confirmed deliveries.
        foreach (var (id, _) in destinos)
            _servidor.SendClipboardAsync(id, texto, _parar.Token);

        return destinos.Count;
    }

    /// <summary>Escreve aqui o que um aparelho mandou e confirma ao remetente.</summary>
    private void AoReceber(ClipboardReceivedEvent recebido)
    {
        // Only what precedes the first NUL is kept: "ab\0cd" becomes "ab", and the log notes the
        // cut.
        var texto = AteOPrimeiroNul(recebido.Text);
        var bytes = Encoding.UTF8.GetByteCount(texto);
        var corte = recebido.Truncated ? ", cortado pelo remetente" : "";
        if (texto.Length != recebido.Text.Length) corte += ", cortado no primeiro NUL";
        var deQuem = recebido.Manual ? "clipboard avulso de " + recebido.PeerName : "clipboard de " + recebido.PeerName;

        var (ok, motivo) = Receber(recebido, texto, bytes, corte, deQuem);
        // Every received clipboard gets exactly one confirmation, with the reason Receber chose; a
        // null reason carries none.
        recebido.Confirmar(ok, motivo);
    }

    /// <summary>O que <see cref="AoReceber"/> fez com o que veio.</summary>
    private (bool Ok, string? Motivo) Receber(ClipboardReceivedEvent recebido, string texto, int bytes, string corte, string deQuem)
    {
        // A decisão de escrever mora na região crítica; o aviso final sai fora dela.
        string? aviso;

        lock (_trava)
        {
            // Automático desligado: ignora. O avulso passa.
            if (!recebido.Manual && !_ajustes.UniversalClipboard)
            {
                _log($"{deQuem} ignorado ({bytes} bytes): desligado nos Ajustes");
                // This is rejected with no reason, unlike the empty text below, which answers
                // "unsupported_content".
                return (false, null);
            }

            // Texto vazio não apaga o clipboard do usuário.
            if (texto.Length == 0)
            {
                _log(deQuem + " ignorado: sem texto" + corte);
                return (false, "unsupported_content");
            }

            // Já está aqui: não escreve de novo, vale para o avulso também.
            var atual = _area.Ler();
            var versao = _area.Versao;
            if (atual.Estado == EstadoDaLeitura.Texto && atual.Texto is not null
                && GuardaDeEco.JaEstaAqui(texto, atual.Texto))
            {
                // This counts as success without a write. The guard records the text, the sender's
                // id and the version read above.
                _eco.RegistrarJaPresente(atual.Texto, recebido.DeviceId, versao);
                _log($"{deQuem} já estava aqui ({bytes} bytes)");
                return (true, null);
            }

            // O que saiu daqui há pouco não se dá por novidade quando volta. O
            // avulso escapa dessa contenção.
            if (!recebido.Manual && _eco.SaiuHaPouco(texto))
            {
                _log($"{deQuem} não escrito ({bytes} bytes): é o que saiu daqui há pouco, " +
                     $"voltando depois de uma cópia mais nova");
                return (false, null);
            }

            // A sensitive text goes through EscreverSensivel. A refused write answers "failed" and
            // records nothing in the guard.
            if (!(recebido.Sensitive ? _area.EscreverSensivel(texto) : _area.Escrever(texto)))
            {
                _log($"{deQuem} não foi escrito ({bytes} bytes): o Windows recusou");
                return (false, "failed");
            }

            // O que acabamos de escrever é eco.
            _eco.RegistrarRecebido(texto);
        }
        // This is computed after the lock. It only flags a manual text written while the automatic
        // sync is off.
        aviso = recebido.Manual && !_ajustes.UniversalClipboard ? ", com a universal desligada" : "";
        _log($"{deQuem} escrito aqui: {bytes} bytes{corte}{(recebido.Sensitive ? ", marcado como senha" : "")}{aviso}");
        return (true, null);
    }


    /// <summary>
    /// O conteúdo da área para o envio: a escolha acontece sob a trava e a
    /// conclusão fora dela.
    /// </summary>
    public LeituraDaArea LerParaEnvio()
    {
        ConteudoDaArea.Escolha escolha;
        // The choice reads the clipboard under the lock. The DIB-to-PNG conversion in
        // ConcluirParaEnvio runs outside it, so a slow conversion does not hold up ticks or
        // receipts.
        lock (_trava) escolha = _area.EscolherParaEnvio();
        return _area.ConcluirParaEnvio(escolha);
    }

    /// <summary>
    /// O envio avulso de texto a um aparelho. O registro no eco acontece sob a
    /// trava; o envio e o aviso, fora dela.
    /// </summary>
    public async Task<ResultadoDoAvulso> EnviarTextoAvulsoAsync(
        string deviceId, string texto, bool sensivel, CancellationToken ct = default)
    {
        // The text is recorded before the send, whatever its outcome.
        lock (_trava) _eco.RegistrarEnviado(texto);

        var resultado = await _servidor.SendClipboardManualAsync(deviceId, texto, sensivel, ct);
        // Par is a value tuple, so an unknown id yields default with a null Nome, and the log
        // falls back to the id.
        var nome = _servidor.ConnectedPeers.FirstOrDefault(p => p.DeviceId == deviceId).Nome ?? deviceId;
        _log($"clipboard avulso para {nome}: {Encoding.UTF8.GetByteCount(texto)} bytes" +
             $"{(resultado.Cortado ? ", cortado no teto de 256 KiB" : "")}{(sensivel ? ", marcado como senha" : "")}" +
             $" — {resultado.Desfecho}{(resultado.Motivo is null ? "" : " (" + resultado.Motivo + ")")}");
        return resultado;
    }

    /// <summary>O que veio antes do primeiro NUL, ou o texto inteiro quando não há NUL.</summary>
    private static string AteOPrimeiroNul(string texto)
    {
        var i = texto.IndexOf('\0');
        return i < 0 ? texto : texto[..i];
    }

    /// <summary>
    /// Um aparelho pediu o que tem aqui. A leitura acontece sob a trava; a
    /// resposta no fio sai fora dela.
    /// </summary>
    private void AoPedir(PendingClipboardRequest pedido)
    {
        bool ligado;
        // This starts as unavailable. It is replaced only when the setting is on, and is not
        // looked at otherwise.
        LeituraDaArea leitura = LeituraDaArea.Indisponivel;

        using (_trava.EnterScope())
        {
            ligado = _ajustes.UniversalClipboard;
            if (ligado) leitura = _area.Ler();
        }

        if (!ligado)
        {
            pedido.Decline("denied");
            return;
        }

        switch (leitura.Estado)
        {
            // A text state with a null Texto is not matched here; it falls to default and answers
            // "unavailable".
            case EstadoDaLeitura.Texto when leitura.Texto is not null:
                pedido.Respond(leitura.Texto);
                break;
            case EstadoDaLeitura.Vazia:
                pedido.Decline("empty");
                break;
            case EstadoDaLeitura.NaoSuportada:
            case EstadoDaLeitura.Arquivos:
            case EstadoDaLeitura.Imagem:
                pedido.Decline("unsupported_content");
                break;
            // Privado é privado também no pedido.
            case EstadoDaLeitura.Oculta:
                pedido.Decline("denied");
                break;
            default:
                // Indisponível é passageiro.
                pedido.Decline("unavailable");
                break;
        }
    }

    public void Dispose()
    {
        // The handlers are unsubscribed first, so no new receipt or request arrives during
        // teardown. Then the loop is cancelled and waited on for up to two seconds before the
        // token source is disposed.
        _servidor.ClipboardReceived -= AoReceber;
        _servidor.ClipboardRequested -= AoPedir;
        _parar.Cancel();
        try { _observador?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _parar.Dispose();
    }
}
