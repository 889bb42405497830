using System.Text;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Corpo de <see cref="ScreenMessageTypes.Bye"/> (RF-05-07): o fim da sessão. <c>Code</c> é um byte cru —
/// pode vir de uma versão mais nova. <c>Text</c> é um motivo humano; vai truncado a 1024 bytes UTF-8.
/// </summary>
public readonly record struct ScreenBye
{
    public ScreenBye(byte Code, string Text = "")
    {
        this.Code = Code;
        this.Text = Text;
    }

    public byte Code { get; init; }

    /// <summary>
    /// Motivo (RF-05-07); truncado a 1024 bytes UTF-8 na codificação, sem cair no meio de um caractere.
    /// </summary>
    public string Text { get; init; }

    public ScreenBye(ScreenByeCode code, string text = "") : this((byte)code, text) { }

    /// <summary>O código conhecido, ou <see langword="null"/> num vindo de versão mais nova.</summary>
    public ScreenByeCode? KnownCode =>
        Enum.IsDefined(typeof(ScreenByeCode), Code) ? (ScreenByeCode)Code : null;

    public byte[] Encode()
    {
        // Truncation happens on the bytes, not on characters, so the body is at most 1025 bytes:
        // one code byte plus up to 1024 text bytes.
        var text = TruncateUtf8(Text, ScreenWire.ByeMaxText);
        var b = new byte[1 + text.Length];
        b[0] = Code;
        text.CopyTo(b, 1);
        return b;
    }

    /// <remarks>
    /// Não rejeita código nenhum (RF-05-07): um <c>BYE</c> com código de versão mais nova tem de
    /// derrubar <em>esta</em> sessão direito, não parecer corrupção na leitura da mensagem.
    /// </remarks>
    public static ScreenBye Decode(ReadOnlySpan<byte> p)
    {
        Need.Bytes(p, 1, "BYE");
        // Everything after the code byte is text; a one-byte body decodes to an empty reason.
        return new ScreenBye(p[0], Encoding.UTF8.GetString(p[1..]));
    }

    /// <summary>
    /// Corta em <paramref name="maxBytes"/>, sem quebrar um caractere UTF-8 ao meio: se quebrasse, a ponta
    /// virava <c>U+FFFD</c>.
    /// </summary>
    public static byte[] TruncateUtf8(string text, int maxBytes)
    {
        var utf8 = Encoding.UTF8.GetBytes(text);
        if (utf8.Length <= maxBytes) return utf8;

        // Index maxBytes is the first byte that gets cut off. If it is a lead byte, the cut
        // already falls on a boundary and the loop doesn't move.
        var i = maxBytes;
        // Um byte de continuação (10xxxxxx) nunca começa um caractere: recua até achar o início.
        while (i > 0 && (utf8[i] & 0b1100_0000) == 0b1000_0000) i--;
        return utf8[..i];
    }
}
