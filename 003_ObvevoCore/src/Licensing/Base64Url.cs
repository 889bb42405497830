namespace Obvevo.Core.Licensing;

/// <summary>Base64url: o formato de Base64 que cabe num pedaço de URL sem precisar de escape.</summary>
public static class Base64Url
{
    /// <summary>
    /// Codificar strips padding, so its output round-trips through Decodificar.
    /// </summary>
    public static string Codificar(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');

    public static byte[]? Decodificar(string texto)
    {
        // Base64url omits padding. Length mod 4 of 2 needs "==" and 3 needs "=". A remainder of 1
        // can never come from whole bytes, so it is rejected.
        var bruto = texto.Replace('-', '+').Replace('_', '/');
        switch (bruto.Length % 4)
        {
            case 2: bruto += "=="; break;
            case 3: bruto += "="; break;
            case 1: return null;
        }
        try
        {
            // Invalid characters end in null, not an exception.
            return Convert.FromBase64String(bruto);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
