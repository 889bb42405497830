using System.Globalization;

namespace Obvevo.Core.Clipboard;

/// <summary>
/// Onde o Obvevo grava o que ele próprio pôs na área de transferência como
/// cópia de arquivo, para o atalho de colar depois achar o caminho.
/// </summary>
public static class PastaDoAvulso
{
    /// <summary>Dentro desta janela o arquivo ainda pode estar sendo usado e não é lixo.</summary>
    public static readonly TimeSpan Validade = TimeSpan.FromHours(1);

    /// <summary>
    /// O nome de uma imagem que chegou como arquivo.
    /// </summary>
    public static string NomeDaImagem(DateTime quando)
        => "Área de transferência " + quando.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture) + ".png";

    /// <summary>
    /// Grava <paramref name="png"/> numa pasta nova e limpa as velhas,
    /// e devolve o caminho do arquivo.
    /// </summary>
    public static string Gravar(byte[] png, DateTime agora, string? raiz = null)
    {
        // Cleanup runs before the new folder exists, so this call never considers the folder it is
        // about to create.
        raiz ??= RaizPadrao;
        Limpar(raiz, agora);

        // Each image gets its own folder. The file name has only one-second precision, so two
        // images in the same second would otherwise share a path.
        var pasta = Path.Combine(raiz, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);

        var arquivo = Path.Combine(pasta, NomeDaImagem(agora));
        File.WriteAllBytes(arquivo, png);
        return arquivo;
    }

    /// <summary>
    /// Remove o que passou da validade. Nunca toca no que é recente: uma cópia
    /// pode ter acabado de acontecer e o próprio Windows ainda precisar ler o que
    /// pôs na área de transferência.
    /// </summary>
    public static void Limpar(string? raiz, DateTime agora)
    {
        raiz ??= RaizPadrao;
        if (!Directory.Exists(raiz))
            return;

        // Only subfolders are considered; loose files directly under raiz are never removed.
        foreach (var pasta in Directory.EnumerateDirectories(raiz))
        {
            try
            {
                // Age is measured from the folder's last write time in UTC. A DateTime of
                // unspecified kind is treated as local by ToUniversalTime. Example: a folder
                // written 59 minutes ago stays.
                if (agora.ToUniversalTime() - Directory.GetLastWriteTimeUtc(pasta) < Validade)
                    continue;

                Directory.Delete(pasta, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Resíduo nenhum vale derrubar o envio que criou esta pasta.
            }
        }
    }

    /// <summary>
    /// Shared by Gravar and by a Limpar called with null, so both always act on the same folder.
    /// </summary>
    public static string RaizPadrao
        => Path.Combine(Path.GetTempPath(), "Obvevo-clipboard");
}
