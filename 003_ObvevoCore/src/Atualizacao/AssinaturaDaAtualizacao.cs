using System;
using System.IO;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Obvevo.Core.Atualizacao;

/// <summary>
/// A assinatura Ed25519 (<c>sparkle:edSignature</c>) dos instaladores que o aplicativo vai
/// baixar e executar, conferida contra a chave pública embutida.
/// </summary>
public static class AssinaturaDaAtualizacao
{
    /// <summary>
    /// A chave pública Ed25519, em Base64.
    /// </summary>
    public const string ChavePublica = "/rGrHaIbgMsxSYQTAP/lPVRr84WSr+3IXFVXtNnbevY=";

    /// <summary>O tamanho da chave pública Ed25519, em bytes.</summary>
    private const int TamanhoDaChave = 32;
    /// <summary>O tamanho da assinatura Ed25519, em bytes.</summary>
    private const int TamanhoDaAssinatura = 64;

    /// <summary>
    /// Confere só o formato: Base64 de exatamente 64 bytes. A autoria é provada depois,
    /// na verificação.
    /// </summary>
    public static bool TemFormatoDeAssinatura(string base64) =>
        Decodificar(base64, TamanhoDaAssinatura) != null;

    /// <summary>
    /// Verifica a assinatura do conteúdo com a chave dada, ou com a embutida.
    /// </summary>
    public static bool Confere(byte[] conteudo, string assinatura, string chave = null)
    {
        // A null key means the embedded ChavePublica is used.
        var pub = Decodificar(chave ?? ChavePublica, TamanhoDaChave);
        if (pub == null) return false;
        var sig = Decodificar(assinatura, TamanhoDaAssinatura);
        if (sig == null) return false;
        try
        {
            // A null content throws on Length inside the try and returns false, as any error from
            // Verify does.
            return Ed25519.Verify(sig, 0, pub, 0, conteudo, 0, conteudo.Length);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Errors from File.ReadAllBytes are not caught here. Only a failed verification becomes false.
    /// </summary>
    public static bool ConfereArquivo(string caminho, string assinatura, string chave = null) =>
        Confere(File.ReadAllBytes(caminho), assinatura, chave);

    /// <summary>
    /// Base64 estrito: 32 bytes de chave ou 64 de assinatura, e só eles.
    /// </summary>
    private static byte[] Decodificar(string base64, int tamanho)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        var destino = new byte[tamanho + 3]; // uma sobra, para que um texto mais longo seja lido e recusado
        // lidos != tamanho also refuses shorter input, so a 63-byte signature fails.
        if (!Convert.TryFromBase64String(base64.Trim(), destino, out var lidos) || lidos != tamanho)
            return null;
        return destino[..tamanho];
    }
}
