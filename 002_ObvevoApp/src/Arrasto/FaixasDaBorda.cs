using System;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;

namespace Obvevo.App.Arrasto;

/// <summary>
/// A faixa visível de cada parede: 2 DIPs de espessura, dentro da área útil da
/// tela, e só em tela que não tem a barra de tarefas do seu lado.
/// </summary>
public static class FaixasDaBorda
{
    /// <summary>A espessura da tira visível da parede.</summary>
    public const double LarguraDip = 2.0;

    /// <summary>O quanto da borda para dentro conta como "cursor na borda".</summary>
    public const double PertoDip = 64.0;

    /// <summary>Se tem a barra de tarefas do lado da parede.</summary>
    public static bool BarraNaLateral(DragSide lado, TelaDoArrasto tela) => lado switch
    {
        DragSide.Left => tela.AreaUtil.X > tela.Pixels.X,
        DragSide.Right => tela.AreaUtil.X + tela.AreaUtil.Width < tela.Pixels.X + tela.Pixels.Width,
        _ => false,
    };

    /// <summary>O quadrado da parede em pixels, ou null se a faixa está desligada.</summary>
    public static PixelRect? Quadro(ParedeDeFora parede, TelaDoArrasto tela)
    {
        if (parede.Faixa is not { } faixa || BarraNaLateral(parede.Lado, tela))
        {
            return null;
        }

        // The thickness is at least 1 px; 2 DIPs at 150% give 3 px.
        var esp = Math.Max(1, (int)Math.Round(LarguraDip * tela.Escala));
        var maior = tela.Pixels;
        var util = tela.AreaUtil;

        if (DragSides.BordaHorizontal(parede.Lado))
        {
            // De cima ou de baixo: tira fina em y, e em x cortada pela área útil
            // e recuada da espessura nas duas pontas, para não pegar o canto.
            var y = parede.Lado == DragSide.Top ? maior.Y : maior.Y + maior.Height - esp;
            // The strip is pulled in by the thickness at both ends so that it never covers a
            // corner pixel.
            var de = Math.Max(Math.Max(faixa.De, util.X), maior.X + esp);
            var ate = Math.Min(Math.Min(faixa.Ate, util.X + util.Width), maior.X + maior.Width - esp);
            // Width, like the height below, is kept at least 1 px even when the clipped range is
            // empty or inverted.
            return new PixelRect(de, y, Math.Max(1, ate - de), esp);
        }

        // Da esquerda ou da direita: tira fina em x, e em y cortada pela área útil.
        var x = parede.Lado == DragSide.Left ? maior.X : maior.X + maior.Width - esp;
        var ini = Math.Max(faixa.De, util.Y);
        var fim = Math.Min(faixa.Ate, util.Y + util.Height);
        return new PixelRect(x, ini, esp, Math.Max(1, fim - ini));
    }

    /// <summary>Se o cursor está perto do lado dentro do quadro.</summary>
    public static bool PertoDaBorda(Avalonia.PixelPoint cursor, DragSide lado, PixelRect quadro, double escala)
    {
        var horizontal = DragSides.BordaHorizontal(lado);
        var ao_longo = horizontal ? cursor.X : cursor.Y;
        var inicio = horizontal ? quadro.X : quadro.Y;
        var comprimento = horizontal ? quadro.Width : quadro.Height;
        // The cursor must fall within the strip's span, with the far end excluded.
        if (ao_longo < inicio || ao_longo >= inicio + comprimento)
        {
            return false;
        }

        // The distance is measured inward from the outer edge. Right and bottom subtract 1 so that
        // the last pixel counts as 0.
        var perto = lado switch
        {
            DragSide.Left => cursor.X - quadro.X,
            DragSide.Right => quadro.X + quadro.Width - 1 - cursor.X,
            DragSide.Top => cursor.Y - quadro.Y,
            _ => quadro.Y + quadro.Height - 1 - cursor.Y,
        };
        // The reach scales with the screen: 64 DIPs at 150% is 96 px.
        return perto >= 0 && perto <= PertoDip * escala;
    }

    /// <summary>
    /// A posição ao longo da borda, em DIPs da tela: o início do quadro somado ao
    /// deslocamento dentro da faixa.
    /// </summary>
    public static double PosicaoNaTela(PixelRect quadro, TelaDoArrasto tela, DragSide lado, double naFaixa)
    {
        // The pixel offset is turned into DIPs, and naFaixa is already in DIPs. A strip starting
        // 300 px past the screen at 1.5 begins at 200 DIPs.
        return DragSides.BordaHorizontal(lado)
            ? (quadro.X - tela.Pixels.X) / tela.Escala + naFaixa
            : (quadro.Y - tela.Pixels.Y) / tela.Escala + naFaixa;
    }
}
