using Obvevo.Core.Protocol;
using Obvevo.Core.Transfers;
using SkiaSharp;

namespace Obvevo.App.Arrasto;

/// <summary>
/// A miniatura que viaja no início do arrasto: o que o outro lado usa para desenhar o que chegou desde o primeiro instante,
/// em vez de esperar os bytes. O alvo vem em <see cref="Inicio"/> e os versos da pilha em <see cref="Pilha"/>.
/// </summary>
public static class MiniaturaDoArrasto
{
    // Teto de pixels na decodificação: uma barreira contra arquivo malformado.
    private const long PixelsNoMaximo = 8192L * 8192;

    // As qualidades tentadas, em ordem, até o JPEG caber no teto.
    private static readonly int[] Qualidades = [80, 60, 40, 25];

    public static DragStart? Inicio(string dragId, IReadOnlyList<string> caminhos, DragScreen? tela)
    {
        // If none of the paths gives an inspected file, no DragStart is built at all.
        var arquivos = OutgoingTransfer.Inspecionar(caminhos);
        if (arquivos.Count == 0) return null;
        var alvo = arquivos[0];
        // The count is of the paths passed in, not of the files inspected.
        var total = caminhos.Count;
        // Os versos da pilha: as miniaturas do segundo e do terceiro arquivo, menores que a do alvo.
        var versos = total is > 1
            ? Pilha(arquivos.Skip(1).Take(2).Select(a => JpegBase64(a.Path, 160, 16384)).ToList())
            : null;
        // The count is sent only for more than one file. A single file sends null.
        return new DragStart(
            dragId,
            alvo.Name,
            alvo.Size,
            tela,
            OutgoingTransfer.TipoMime(alvo.Name),
            JpegBase64(alvo.Path),
            total is > 1 ? total : null,
            versos);
    }

    /// <summary>
    /// O que vale a pilha: na ordem dos versos, truncada no primeiro que não veio. Uma miniatura válida depois de
    /// uma ausente não conta.
    /// </summary>
    public static IReadOnlyList<string>? Pilha(IReadOnlyList<string?> miniaturas)
    {
        var validas = new List<string>(2);
        foreach (var miniatura in miniaturas.Take(2))
        {
            // This stops at the first missing thumbnail instead of skipping it, so the stack never
            // has a gap.
            if (miniatura is null) break;
            validas.Add(miniatura);
        }
        // An empty stack is sent as null, never as an empty list.
        return validas.Count > 0 ? validas : null;
    }

    /// <summary>O <c>Jpeg</c> em base64, ou null quando não há miniatura.</summary>
    public static string? JpegBase64(string caminho, int ladoMaximo = 240, int teto = 49152)
    {
        var jpeg = Jpeg(caminho, ladoMaximo, teto);
        return jpeg is null ? null : Convert.ToBase64String(jpeg);
    }

    /// <summary>
    /// O JPEG da miniatura, reduzido a <paramref name="ladoMaximo"/> e já na orientação da foto,
    /// na maior qualidade que cabe em <paramref name="teto"/> bytes.
    /// </summary>
    public static byte[]? Jpeg(string caminho, int ladoMaximo = 240, int teto = 49152)
    {
        try
        {
            // The orientation is read while decoding, but the pixels come out unrotated. Orientada
            // applies the rotation.
            using var fonte = Decodificar(caminho, ladoMaximo, out var origem);
            if (fonte is null) return null;
            using var imagem = Orientada(fonte, origem, ladoMaximo);
            // Qualities go from highest to lowest, so the first one that fits is the best one that
            // fits.
            foreach (var qualidade in Qualidades)
            {
                using var dados = imagem.Encode(SKEncodedImageFormat.Jpeg, qualidade);
                // A failed encode ends the attempt. Lower qualities are not tried.
                if (dados is null) return null;
                if (dados.Size <= teto) return dados.ToArray();
            }
            return null; // nenhuma qualidade coube no teto
        }
        catch (Exception)
        {
            return null; // sem miniatura, o arrasto segue sem ela
        }
    }

    private static SKBitmap? Decodificar(string caminho, int ladoMaximo, out SKEncodedOrigin origem)
    {
        // The out value has to be set on every path, including the ones that return null.
        origem = SKEncodedOrigin.TopLeft;
        using var codec = SKCodec.Create(caminho);
        if (codec is null) return null;
        origem = codec.EncodedOrigin;
        var info = codec.Info;
        var maior = Math.Max(info.Width, info.Height);
        if (maior <= 0) return null;
        // The scale is capped at 1, so the image is never enlarged. The codec may pick a size
        // larger than asked, which is why Orientada scales again.
        var medida = codec.GetScaledDimensions(Math.Min(1f, ladoMaximo / (float)maior));
        if (medida.Width <= 0 || medida.Height <= 0) return null;
        // The cap is 8192 × 8192 = 67,108,864 pixels, checked before any buffer is allocated.
        if ((long)medida.Width * medida.Height > PixelsNoMaximo) return null;
        var destino = new SKImageInfo(medida.Width, medida.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
        var bitmap = new SKBitmap(destino);
        var resultado = codec.GetPixels(destino, bitmap.GetPixels());
        // Truncated input still yields the partly decoded bitmap.
        if (resultado is SKCodecResult.Success or SKCodecResult.IncompleteInput) return bitmap;
        bitmap.Dispose();
        return null;
    }

    private static SKImage Orientada(SKBitmap fonte, SKEncodedOrigin origem, int ladoMaximo)
    {
        // Here the exact reduction is done. For example, 500×375 at side 240 gives a scale of
        // 0.48, which is 240×180. Each side is at least 1.
        var escala = Math.Min(1d, (double)ladoMaximo / Math.Max(fonte.Width, fonte.Height));
        var largura = Math.Max(1, (int)Math.Round(fonte.Width * escala));
        var altura = Math.Max(1, (int)Math.Round(fonte.Height * escala));
        // Quarter-turn orientations swap the output's width and height.
        var deLado = origem is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        using var superficie = SKSurface.Create(new SKImageInfo(
            deLado ? altura : largura, deLado ? largura : altura, SKImageInfo.PlatformColorType, SKAlphaType.Opaque));
        var canvas = superficie.Canvas;
        canvas.Clear(SKColors.White);
        // The matrix must be set before drawing, or the image is drawn unrotated.
        var matriz = Orientacao(origem, largura, altura);
        canvas.SetMatrix(matriz);
        using var imagem = SKImage.FromBitmap(fonte);
        canvas.DrawImage(imagem, new SKRect(0, 0, largura, altura), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        canvas.Flush();
        return superficie.Snapshot();
    }

    /// <summary>A matriz que leva a imagem decodificada à orientação gravada no arquivo.</summary>
    internal static SKMatrix Orientacao(SKEncodedOrigin origem, int largura, int altura) => origem switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, largura, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, largura, 0, -1, altura, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, altura, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, altura, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, altura, -1, 0, largura, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, largura, 0, 0, 1),
        _ => SKMatrix.Identity,
    };
}
