#nullable enable


using Obvevo.Core;

namespace Obvevo.Core.Clipboard;

/// <summary>
/// A leitura do que a área guarda para o envio, em dois tempos: decidir a via
/// é <see cref="Escolher"/>, com a área aberta; transformar o que foi escolhido
/// é <see cref="Concluir"/>. A ordem das vias é arquivos, texto, PNG e DIB; o
/// que nada cobre é <see cref="EstadoDaLeitura.NaoSuportada"/>.
/// </summary>
public static class ConteudoDaArea
{
    /// <summary>
    /// Decide o que a área guarda. Os blocos de imagem sem PNG saem crus, para
    /// <see cref="Concluir"/> converter depois.
    /// </summary>
    public static Escolha Escolher(IFonteDaArea fonte)
    {
        if (fonte.Vazia)
            return new Escolha(LeituraDaArea.Vazia);

        // Arquivos primeiro; sem um DROPFILES legível, pergunta ao sistema.
        if (fonte.Tem(FormatosDaArea.Hdrop))                                                        // CF_HDROP
        {
            // Only a null result from DropFiles.Ler asks the system. A readable but empty list is
            // kept and falls through to text.
            var bruto = fonte.Bloco(FormatosDaArea.Hdrop);
            var caminhos = bruto is null ? null : DropFiles.Ler(bruto);
            if (caminhos is null)
            {
                caminhos = fonte.ArquivosPeloSistema();
            }

            // An empty file list does not stop here; the text, PNG and DIB checks still run.
            if (caminhos is { Count: > 0 })
            {
                return new Escolha(LeituraDaArea.DeArquivos(caminhos));
            }
        }

        // This is remembered so that a text format holding only an empty string ends as Vazia, not
        // NaoSuportada, when no image follows.
        var temUmaString = fonte.Tem(FormatosDaArea.UnicodeText);                                         // CF_UNICODETEXT
        if (temUmaString)
        {
            var texto = fonte.Texto();
            if (texto is { Length: > 0 } naoVazio)
            {
                var leitura = LeituraDaArea.DeTexto(naoVazio);
                // The text carries the source's private flag.
                leitura.Sensivel = fonte.Privado;
                return new Escolha(leitura);
            }
        }

        // O PNG só entra depois de passar pelo validador.
        if (fonte.FormatoPng != 0 && fonte.Tem(fonte.FormatoPng))
        {
            // A FormatoPng of zero is never queried.
            var png = fonte.Bloco(fonte.FormatoPng);
            if (png is not null && Png.Valido(png))
            {
                return new Escolha(LeituraDaArea.DeImagem(png));
            }
        }

        // Sem PNG, o DIB ainda serve: sai cru e vira PNG na conclusão.
        foreach (var formato in new uint[] { FormatosDaArea.DibV5, FormatosDaArea.Dib })                           // CF_DIBV5, CF_DIB
        {
            // CF_DIBV5 is tried before CF_DIB. The first block present wins unconverted, with
            // Pronta null, so Concluir does the conversion.
            if (fonte.Tem(formato) && fonte.Bloco(formato) is { } dib)
            {
                return new Escolha(Pronta: null, Dib: dib);
            }
        }
        return new Escolha(temUmaString ? LeituraDaArea.Vazia : LeituraDaArea.NaoSuportada);
    }

    /// <summary>
    /// A escolha pronta para <see cref="Concluir"/>: ou o estado já sai daqui, ou
    /// sai do DIB que ainda falta converter.
    /// </summary>
    public readonly record struct Escolha(LeituraDaArea? Pronta, byte[]? Dib = null);

    /// <summary>
    /// O segundo tempo: o DIB escolhido vira PNG. Um DIB que não converte é
    /// <see cref="EstadoDaLeitura.NaoSuportada"/>.
    /// </summary>
    public static LeituraDaArea Concluir(Escolha escolha) =>
        escolha.Pronta
        ?? (escolha.Dib is { } dib && Dib.ParaPng(dib) is { } png
            ? LeituraDaArea.DeImagem(png)
            : LeituraDaArea.NaoSuportada);
}
