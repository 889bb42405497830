using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Obvevo.Core.Licensing;

/// <summary>
/// Par desafio-resposta assinado pela chave desta instalação; o formato da
/// mensagem é o que <see cref="InstallKey.Assinar"/> produz.
/// </summary>
/// <param name="Timestamp">Carimbo unix ao segundo da assinatura, embutido na mensagem.</param>
/// <param name="Signature">Base64url da assinatura Ed25519 sobre a mensagem de desafio.</param>
public sealed record SignedChallenge(long Timestamp, string Signature);

/// <summary>
/// Chave Ed25519 de instalação — cliente. Gerada na primeira carga e
/// guardada neste aparelho; o desafio ao servidor é assinado com ela. A
/// chave privada não sai do aparelho.
/// </summary>
public sealed class InstallKey
{
    private const string NomeDoArquivo = "install.key";
    private readonly Ed25519PrivateKeyParameters _privada;

    private InstallKey(Ed25519PrivateKeyParameters privada)
    {
        _privada = privada;
        // The public key is derived once here and then reused; it changes only when a new private
        // seed is created.
        PublicKeyBase64Url = Base64Url.Codificar(privada.GeneratePublicKey().GetEncoded());
    }

    /// <summary>Chave pública da instalação, em base64url.</summary>
    public string PublicKeyBase64Url { get; }

    /// <summary>Caminho padrão do arquivo, na pasta de dados do usuário.</summary>
    public static string DefaultPath =>
        Path.Combine(PastaDeDados.Roaming, "Obvevo", NomeDoArquivo);

    /// <summary>
    /// Carrega a chave existente; ilegível ou ausente gera uma nova, salva
    /// sobre o arquivo anterior.
    /// </summary>
    public static InstallKey LoadOrCreate(string? caminho = null)
    {
        caminho ??= DefaultPath;
        // The directory is created up front so that the first run can write the key file.
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);

        if (File.Exists(caminho))
        {
            try
            {
                byte[] seed = File.ReadAllBytes(caminho);
                // Only a file of exactly the Ed25519 seed size (32 bytes) is accepted. Any other
                // length is treated as unreadable and replaced.
                if (seed.Length == Ed25519PrivateKeyParameters.KeySize)
                {
                    return new InstallKey(new Ed25519PrivateKeyParameters(seed, 0));
                }
                Diagnostico.Escrever("chave de instalação ilegível; criando outra");
            }
            catch (IOException ex)
            {
                Diagnostico.Escrever($"não foi possível ler a chave de instalação: {ex.Message}");
            }
        }

        // Semente do Ed25519, tirada do gerador criptográfico.
        byte[] nova = RandomNumberGenerator.GetBytes(Ed25519PrivateKeyParameters.KeySize);
        // This overwrites any previous file, so the old key is lost and the installation presents
        // a different public key from then on.
        File.WriteAllBytes(caminho, nova);
        return new InstallKey(new Ed25519PrivateKeyParameters(nova, 0));
    }

    /// <summary>
    /// Texto assinado no desafio, com o carimbo unix ao segundo.
    /// </summary>
    public static string ChallengeMessage(string acao, string licenseId, long carimbo) =>
        $"obvevo:{acao}:{licenseId}:{carimbo}";

    /// <summary>
    /// Assina o desafio com o carimbo informado, ou com o atual.
    /// </summary>
    public SignedChallenge Assinar(string acao, string licenseId, DateTimeOffset? agora = null)
    {
        // Unix seconds in UTC. The same value goes into the message and into the result, so the
        // receiver can rebuild the exact signed text.
        long timestamp = (agora ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        // The signature covers these exact UTF-8 bytes, so any change to the message format breaks
        // verification against existing signers.
        byte[] message = Encoding.UTF8.GetBytes(ChallengeMessage(acao, licenseId, timestamp));

        var signer = new Ed25519Signer();
        // true selects signing mode with the private key.
        signer.Init(true, _privada);
        signer.BlockUpdate(message, 0, message.Length);
        return new SignedChallenge(timestamp, Base64Url.Codificar(signer.GenerateSignature()));
    }

    /// <summary>
    /// Apaga a chave deste aparelho; a próxima carga gera outra.
    /// </summary>
    public static void Apagar(string? caminho = null)
    {
        try
        {
            // Deleting a file that does not exist does not throw. IO errors are swallowed, so
            // removal is best effort.
            File.Delete(caminho ?? DefaultPath);
        }
        catch (IOException)
        {
        }
    }
}
