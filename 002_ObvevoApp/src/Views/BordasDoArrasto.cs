using System.Runtime.Versioning;
using Obvevo.App.Arrasto;
using Obvevo.Core;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Obvevo.App.Views;

/// <summary>
/// Junta num só lugar as janelas-faixa (`Borda`), uma por lado, e a janela-sonda que
/// diz por quais telas o espelho está, para quem usa não carregar a mecânica.
/// </summary>
public sealed class BordasDoArrasto
{
    private readonly SaidaPelaBorda _saida;

    // A leitura das telas sai de um lugar só e avisa a saída das paredes lidas.
    private readonly TelasDasFaixas _telas;

    private Window? _sonda;
    private Borda[] _bordas = [];

    // No Windows, olha o cursor a cada 33 ms para decidir se as faixas deixam passar os cliques.
    private DispatcherTimer? _vigia;

    // Guarda o último relato para não escrevê-lo repetido no diagnóstico.
    private string? _ultimoRelato;

    public BordasDoArrasto(SaidaPelaBorda saida)
    {
        _saida = saida;
        _telas = new TelasDasFaixas(saida.Paredes);
    }

    /// <summary>
    /// O espelho mexeu: reencaixa as bordas nos lados que têm destino, ou tira todas
    /// quando nenhum aparelho recebe. Com `releTela`, força reler as telas.
    /// </summary>
    public void Atualizar(bool releTela = false)
    {
        var alvos = _saida.Alvos();
        if (alvos.Count == 0)
        {
            // With no strips created yet, the probe window supplies the screens. The screens are
            // still read so the walls stay up to date before the strips are removed.
            var dasFaixas = _bordas.Length > 0 ? _bordas[0].Screens : Sonda()?.Screens;
            _telas.Ler(() => Sobreposicoes.LerTelas(dasFaixas), dasFaixas is not null, releTela);
            Tirar("nenhum aparelho recebe");
            return;
        }

        // Strips are created once and then only repositioned or hidden.
        if (_bordas.Length == 0)
            Criar();

        var dasBordas = _bordas[0].Screens;
        var conjunto = _telas.Ler(() => Sobreposicoes.LerTelas(dasBordas), dasBordas is not null, releTela);
        // No screen set: every strip is hidden and the watcher stops.
        if (conjunto is null)
        {
            Tirar("sem tela");
            return;
        }

        var encaixadas = new List<string>();
        foreach (var borda in _bordas)
        {
            var destino = _saida.Destino(borda.Lado);

            // Só fica à mostra a faixa do lado que tem destino, parede e tela.
            if (destino is not null
                && conjunto.NaParede(borda.Lado) is (var parede, var tela)
                && parede is not null
                && tela is not null
                && FaixasDaBorda.Quadro(parede, tela) is { } quadro)
            {
                borda.Posicionar(quadro, tela);
                if (!borda.IsVisible) borda.Show();
                encaixadas.Add($"{DragSides.ParaFio(borda.Lado)} para {destino}");
                continue;
            }

            // Any side missing a target, wall, screen or rectangle is hidden.
            Esconder(borda);
        }

        Relatar($"arrasto: faixas em {(encaixadas.Count == 0 ? "nenhuma borda" : string.Join(", ", encaixadas))} "
                + $"({alvos.Count} aparelho(s); arranjo: {_saida.Arranjo.Resumo()}); {conjunto.Resumo()}");

        // The watcher runs only while at least one strip is shown.
        Vigiar(encaixadas.Count > 0);
    }

    private Window? Sonda()
    {
        if (_sonda is not null) return _sonda;

        // Sem computador no arranjo, não há tela a perguntar.
        if (_saida.Arranjo.Agora().Computadores.Count == 0) return null;

        // A sonda existe só para o Avalonia dizer por quais telas o espelho está.
        // Invisível e sem foco.
        _sonda = new Window { ShowInTaskbar = false, ShowActivated = false };

        if (_sonda.Screens is { } telas)
            telas.Changed += (_, _) =>
            {
                // Only reacts while there are no strips. Once they exist, their own Changed
                // handler rereads, so the same change does not trigger two updates.
                if (_bordas.Length == 0) Atualizar(true);
            };
        return _sonda;
    }

    private void Criar()
    {
        _bordas = DragSides.Todas.Select(lado => new Borda(lado, _saida)).ToArray();

        // Criar runs only while _bordas is empty, so this handler is attached once.
        if (_bordas[0].Screens is { } telas)
            telas.Changed += (_, _) => Atualizar(true);

        foreach (var borda in _bordas)
            borda.ScalingChanged += (_, _) => Atualizar(true);
    }

    private void Tirar(string motivo)
    {
        // Runs even when nothing is visible, so click-through is always restored.
        Vigiar(false);

        // The log line is written only when something was actually hidden.
        if (!_bordas.Any(borda => borda.IsVisible)) return;

        foreach (var borda in _bordas) Esconder(borda);
        Relatar($"arrasto: faixas fora, {motivo}");
    }

    private static void Esconder(Borda borda)
    {
        if (!borda.IsVisible) return;

        // Sem isso, o cursor que ficou em cima da faixa no momento de sumir deixa a
        // próxima aparição começar entregando sem arrastar nada.
        borda.Esquecer();
        borda.Hide();
    }

    private void Relatar(string relato)
    {
        if (relato == _ultimoRelato) return;
        _ultimoRelato = relato;
        Diagnostico.Escrever(relato);
    }

    private void Vigiar(bool ligado)
    {
        if (!OperatingSystem.IsWindows()) return;

        if (!ligado)
        {
            _vigia?.Stop();
            // Desligada a vigília, todas as faixas voltam a deixar os cliques passarem.
            foreach (var borda in _bordas) borda.DeixarPassar(true);
            return;
        }

        // Created on first use and reused. Input priority keeps it ahead of lower-priority work.
        _vigia ??= new DispatcherTimer(Vigia, DispatcherPriority.Input,
                (_, _) =>
                {
                    // The check is repeated here because OlharOCursor is marked Windows-only.
                    if (OperatingSystem.IsWindows()) OlharOCursor();
                });
        _vigia.Start();
    }

    [SupportedOSPlatform("windows")]
    private void OlharOCursor()
    {
        // Without the main button held, the cursor is ignored, and only a drag already over the
        // strip keeps it taking clicks.
        var cursor = Win32DoArrasto.BotaoPrincipalPressionado() ? Win32DoArrasto.Cursor() : null;

        foreach (var borda in _bordas)
        {
            if (!borda.IsVisible) continue;
            if (borda.Tela is not { } tela) continue;

            var aceitando = borda.ArrastoPorCima
                    || (cursor is { } ponto
                            && FaixasDaBorda.PertoDaBorda(ponto, borda.Lado, borda.Quadro, tela.Escala));
            borda.DeixarPassar(!aceitando);
        }
    }

    // Intervalo da vigília.
    private static readonly TimeSpan Vigia = TimeSpan.FromMilliseconds(33);
}
