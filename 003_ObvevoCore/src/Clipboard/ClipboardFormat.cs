using System.Buffers.Binary;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Clipboard;

/// <summary>Números dos formatos da área de transferência que a leitura conhece.</summary>
public static class FormatosDaArea
{
    /// <summary>
    /// These are the fixed Win32 standard format ids (CF_DIB, CF_UNICODETEXT, CF_HDROP, CF_DIBV5).
    /// Unlike PNG, which is registered by name at run time, they can be constants.
    /// </summary>
    public const uint Dib = 8;
    public const uint UnicodeText = 13;
    public const uint Hdrop = 15;
    public const uint DibV5 = 17;

    /// <summary>Nome com que o formato de imagem PNG é registrado.</summary>
    public const string NomeDoPng = "PNG";
}

/// <summary>
/// Fonte de uma leitura da área de transferência, isolada do Win32.
///
///   - <see cref="Tem(uint)"/>/<see cref="Bloco(uint)"/> leem só o formato pedido.
///   - <see cref="Texto"/> é o texto já convertido (UnicodeText → texto), separado de Bloco de
///     propósito: tratado como bloco genérico, viriam os bytes brutos em vez do texto.
///   - <see cref="Vazia"/> e <see cref="Privado"/> dizem o estado da área, à parte dos formatos.
///   - <see cref="FormatoPng"/> é o número registrado do formato "PNG" (0 em plataforma sem isso).
/// </summary>
public interface IFonteDaArea
{
    /// <summary>
    /// Emptiness and privacy are reported apart from any format, so they can be checked before
    /// asking for data.
    /// </summary>
    bool Vazia { get; }
    bool Privado { get; }

    /// <summary>O "PNG" registrado do sistema; 0 se a plataforma não tem esse conceito.</summary>
    uint FormatoPng { get; }

    /// <summary>
    /// Only reports presence. Bloco can still return null if the clipboard stops holding the format
    /// between the two calls.
    /// </summary>
    bool Tem(uint formato);

    /// <returns>
    /// Os bytes brutos do formato, ou <c>null</c> se a área já não o sustenta.
    /// </returns>
    byte[]? Bloco(uint formato);

    /// <summary>
    /// O texto da área, já convertido. Mesma distinção de <see cref="Bloco(uint)"/>: string vazia
    /// é área sem texto, null é falha.
    /// </summary>
    string? Texto();

    /// <summary>
    /// Os arquivos que foram copiados (CF_HDROP no Windows), caminhos absolutos na ordem como a
    /// fonte os entrega. Lista vazia significa que o formato não está lá.
    /// </summary>
    IReadOnlyList<string> ArquivosPeloSistema();
}

/// <summary>
/// Por que a leitura da área não virou mensagem.
/// </summary>
public enum MotivoDaRecusa
{
    Vazio,
    NaoSuportado,
    Indisponivel,
    ImagemSemSuporte,
    ImagemGrandeDemais,
    SoPastas,
    ArquivosDemais,
    SenhaSemSuporte,
}

/// <summary>Preenche a linha <paramref name="y"/> de uma imagem.</summary>
public delegate void PreencherLinha(int y, System.Span<byte> linha);
