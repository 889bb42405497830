using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Obvevo.App.Arrasto;
using Obvevo.Core;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.Display;
using PixelRect = Obvevo.Core.Screen.Api.PixelRect;

namespace Obvevo.App.Views;

/// <summary>
/// O arrasto com uma <see cref="Sobreposicao"/> por tela: o brilho de parede e a pilha
/// acendem na tela do arrasto, e as outras telas se apagam.
/// </summary>
public sealed class Sobreposicoes : IVistaDoArrasto
{
    /// <summary>
    /// Janela nunca exibida, só para ler as telas e acompanhar a troca de monitor
    /// </summary>
    private readonly Window _sonda;

    /// <summary>Telas lidas pela última vez</summary>
    private ConjuntoDeTelas _telas;
    /// <summary>
    /// Separate from _telas so a cached read is kept until a monitor change clears this flag.
    /// </summary>
    private bool _lidas;
    private readonly PalcosPorTela<Sobreposicao> _palcos = new(Sobreposicao.Em);
    /// <summary>
    /// Starts wait here until some screen has to draw them; keys are drag ids compared ordinally.
    /// </summary>
    private readonly Dictionary<string, InicioGuardado> _inicios = new(StringComparer.Ordinal);

    public Sobreposicoes()
    {
        _sonda = new Window { ShowInTaskbar = false, ShowActivated = false };
        // Screens can be null on this hidden window, and then monitor changes are never followed.
        if (_sonda.Screens is { } telas) telas.Changed += delegate { TelasMudaram(); };
    }

    public TelaDoArrasto? NaParede(DragSide lado) =>
        Telas()?.NaParede(lado) is var parede && parede.HasValue ? parede.Value.Tela : null;

    public void Inicio(string dragId, string nome, byte[]? miniatura, int quantos,
        IReadOnlyList<byte[]> pilha)
        => _inicios[dragId] = new InicioGuardado(nome, miniatura, quantos, pilha);

    /// <summary>
    /// Acende a parede na tela pedida, apagando o brilho das outras
    /// </summary>
    public void Acende(TelaDoArrasto tela, TelaDoArrasto.Entrada entrada, double intensidade,
        CorDaBorda cor)
    {
        var palco = Na(tela);
        // Only one screen glows at a time, so every other screen is dimmed before this one lights.
        foreach (var outro in _palcos.Todos.Where(p => p != palco)) outro.ApagaBrilho();
        palco.Acende(entrada, intensidade, cor);
    }

    public void ApagaBrilho()
    {
        foreach (var palco in _palcos.Todos) palco.ApagaBrilho();
    }

    /// <summary>
    /// Lança a pilha na tela pedida, desenhando antes o início guardado se ela ainda não o
    /// tem; as outras telas apagam o brilho e descartam o arrasto
    /// </summary>
    public void Lanca(TelaDoArrasto tela, string dragId, TelaDoArrasto.Entrada entrada,
        double larguraMm, double velocidadeMmPorS, CorDaBorda cor)
    {
        var palco = Na(tela);
        // The screen must know the drag before it launches the stack, so the saved start is drawn
        // first.
        Desenhar(palco, dragId);
        foreach (var outro in _palcos.Todos.Where(p => p != palco))
        {
            outro.ApagaBrilho();
            outro.Descarta(dragId);
        }
        palco.Lanca(dragId, entrada, larguraMm, velocidadeMmPorS, cor);
    }

    /// <summary>
    /// O arquivo pousa na tela que já conhece o arrasto, ou então na tela preferida
    /// </summary>
    public void Pousa(string dragId, IReadOnlyList<string> caminhos)
    {
        // The screen already showing the stack wins, so the file lands where the user saw it. With
        // no screens read, nothing is drawn.
        var palco = _palcos.Todos.FirstOrDefault(p => p.Conhece(dragId))
                    ?? (Telas() is { } telas ? Na(telas.TelaPreferida) : null);
        if (palco is not null)
        {
            Desenhar(palco, dragId);
            palco.Pousa(dragId, caminhos);
        }
        // Removed even when no screen drew it, so a finished drag never leaves its start behind.
        _inicios.Remove(dragId);
    }

    public void Descarta(string dragId)
    {
        _inicios.Remove(dragId);
        foreach (var palco in _palcos.Todos) palco.Descarta(dragId);
    }

    public void BrilhoSaindo(TelaDoArrasto tela, DragSide lado, double posDip, CorDaBorda cor)
        => Na(tela).BrilhoSaindo(lado, posDip, cor);

    public void Clarao(TelaDoArrasto tela, DragSide lado, double posDip, CorDaBorda cor)
        => Na(tela).Clarao(lado, posDip, cor);

    public void Aviso(TelaDoArrasto tela, string texto, DragSide lado, double posDip)
        => Na(tela).Aviso(texto, lado, posDip);

    private Sobreposicao Na(TelaDoArrasto tela) => _palcos.Na(tela);

    /// <summary>
    /// Manda à tela o início guardado, se ela ainda não conhece o arrasto
    /// </summary>
    private void Desenhar(Sobreposicao palco, string dragId)
    {
        // Nothing is sent if the screen already has this drag, or its start was dropped by Pousa
        // or Descarta.
        if (palco.Conhece(dragId) || !_inicios.TryGetValue(dragId, out var guardado)) return;
        palco.Inicio(dragId, guardado.Nome, guardado.Miniatura, guardado.Quantos, guardado.Pilha);
    }

    private ConjuntoDeTelas? Telas()
    {
        if (_lidas) return _telas;
        _telas = LerTelas(_sonda.Screens);
        _lidas = true;
        return _telas;
    }

    private void TelasMudaram()
    {
        // Cleared first so Telas() reads the monitors again instead of returning the stale cache.
        _lidas = false;
        _palcos.TelasMudaram(Telas()?.Telas ?? Array.Empty<TelaDoArrasto>());
    }

    /// <summary>
    /// No Windows as saídas de vídeo são a fonte; sem elas valem as telas do Avalonia. A
    /// área de trabalho e a escala vêm da tela do Avalonia que coincide com cada saída
    /// </summary>
    internal static ConjuntoDeTelas LerTelas(Screens? telas)
    {
        IReadOnlyList<Obvevo.Screen.Display.SaidaDeVideo> saidas =
            Array.Empty<Obvevo.Screen.Display.SaidaDeVideo>();

        if (OperatingSystem.IsWindows())
        {
            // Any failure here only logs, and the Avalonia screens are used instead.
            try { saidas = new Obvevo.Screen.Display.SaidasDxgi().Listar(); }
            catch (Exception exception)
            {
                Diagnostico.Escrever("arrasto: as saídas de vídeo não foram lidas, valem as " +
                    "telas do Avalonia: " + exception.Message);
            }
        }

        // Also empty off Windows, or when the video outputs listed nothing.
        if (saidas.Count == 0)
        {
            var doAvalonia = new List<SaidaDeVideo>();
            doAvalonia.AddRange((telas?.All ?? Array.Empty<Avalonia.Platform.Screen>()).Select(DoAvalonia));
            saidas = doAvalonia;
        }

        var todas = telas?.All ?? Array.Empty<Avalonia.Platform.Screen>();
        return ConjuntoDeTelas.De(saidas, saida =>
        {
            var quadro = saida.Bounds;
            // Exact bounds win. Otherwise the screen under the output's centre is used, e.g.
            // 1920x1080 at (1920,0) gives (2880,540).
            var tela = todas.FirstOrDefault(t => t.Bounds.X == quadro.X
                                                 && t.Bounds.Y == quadro.Y
                                                 && t.Bounds.Width == quadro.Width
                                                 && t.Bounds.Height == quadro.Height)
                       ?? telas?.ScreenFromPoint(new PixelPoint(
                           quadro.X + quadro.Width / 2, quadro.Y + quadro.Height / 2));

            // An output with no matching Avalonia screen gets no working area and no scale.
            return tela is null
                ? (null, null)
                : ((PixelRect?)new PixelRect(tela.WorkingArea.X, tela.WorkingArea.Y,
                    tela.WorkingArea.Width, tela.WorkingArea.Height), tela.Scaling);
        });
    }

    /// <summary>
    /// Scale as a rounded percentage, e.g. Scaling 1.25 gives 125.
    /// </summary>
    private static SaidaDeVideo DoAvalonia(Avalonia.Platform.Screen tela) => new()
    {
        GdiName = tela.DisplayName ?? "",
        Nome = tela.DisplayName ?? "",
        Bounds = new PixelRect(tela.Bounds.X, tela.Bounds.Y, tela.Bounds.Width, tela.Bounds.Height),
        Principal = tela.IsPrimary,
        EscalaPercent = (int)Math.Round(tela.Scaling * 100),
    };

    /// <summary>
    /// O início do arrasto, guardado até uma tela precisar desenhá-lo
    /// </summary>
    private sealed record InicioGuardado(string Nome, byte[]? Miniatura, int Quantos,
        IReadOnlyList<byte[]> Pilha);
}
