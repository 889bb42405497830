using System.Collections.Frozen;
using System.Globalization;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Clipboard;

/// <summary>
/// O que acontece quando o usuário manda o que está na área de transferência,
/// sem prometer mais sincronização. Não toca o relógio, o fio nem o teclado:
/// entra a leitura já feita e sai o <see cref="PlanoDoAvulso"/>, o que chega ao
/// outro e uma frase.
/// </summary>
public static class EnvioAvulso
{
    /// <summary>Quanto o aparelho espera a confirmação do aviso de texto atrasado.</summary>
    public static readonly TimeSpan PrazoDoTexto = TimeSpan.FromSeconds(5);

    /// <summary>Imagem é arquivo montado aos pouquinhos: espera mais.</summary>
    public static readonly TimeSpan PrazoDaImagem = TimeSpan.FromSeconds(10);

    /// <summary>
    /// As frases já com <c>%s</c> no lugar dos dados, na ordem do contrato. Fica
    /// separado do resto para a tela principal poder traduzir e conferir se cada
    /// uma ainda tem todos os buracos.
    /// </summary>
    public static IReadOnlyList<string> Modelos { get; } =
    [
        SemLicenca, NadaCopiado, Ocupada, GrandeDemais, SoPastas, ArquivosDemais, NaoAtravessa,
        EntregueCortado, Entregue, SemConfirmacaoAntigo, SemConfirmacaoSemVersao, SemConfirmacao,
        RecusouDesligado, GrandeDemaisLa, ImagemNaoAtravessa, ConteudoNaoAtravessa, Recusou,
        NaoConseguiu, NaoEstaConectado, NaoSaiu, ErroDesconhecido, EnviadoCortado, Enviado,
        PrecisaDoDozeParaImagem, AindaSemImagem, PrecisaDaVersaoParaSenha, NaoRecebeSenha,
    ];
    public const string SemLicenca = "Imagem e arquivos precisam da licença";
    public const string NadaCopiado = "Nada copiado";
    public const string Ocupada = "A área de transferência está ocupada por outro programa. Tente de novo.";
    public const string GrandeDemais = "Grande demais (%s MB, máx. %s MB)";
    public const string SoPastas = "Pastas não atravessam. Copie os arquivos de dentro delas.";
    public const string ArquivosDemais = "No máximo %s arquivos de uma vez";
    public const string NaoAtravessa = "O que está copiado não atravessa";
    public const string EntregueCortado = "Só o começo do texto (%s) está na área de transferência do %s";
    public const string Entregue = "Na área de transferência do %s";
    public const string SemConfirmacaoAntigo = "%s, sem confirmação. Num Obvevo anterior ao %s, só chega com a área de transferência universal ligada lá.";
    public const string SemConfirmacaoSemVersao = "%s, sem confirmação. Só chega com a área de transferência universal ligada lá.";
    public const string SemConfirmacao = "%s, sem confirmação";
    public const string RecusouDesligado = "O %s recusou: desligado para este PC lá";
    public const string GrandeDemaisLa = "Grande demais para a área de transferência do %s. Ela vai como arquivo, se for aceita lá.";
    public const string ImagemNaoAtravessa = "O %s não põe esta imagem na área de transferência. Ela vai como arquivo, se for aceita lá.";
    public const string ConteudoNaoAtravessa = "O %s não pôs na área de transferência: conteúdo que não atravessa";
    public const string Recusou = "O %s recusou";
    public const string NaoConseguiu = "O %s não conseguiu pôr na área de transferência";
    public const string NaoEstaConectado = "O %s não está conectado";
    public const string NaoSaiu = "Não saiu para o %s: %s";
    public const string ErroDesconhecido = "erro desconhecido";
    public const string EnviadoCortado = "Só o começo do texto (%s) foi enviado ao %s";
    public const string Enviado = "Enviado ao %s";
    public const string PrecisaDoDozeParaImagem = "O %s precisa do Obvevo 1.2 para receber imagem. Envie como arquivo.";
    public const string AindaSemImagem = "O %s ainda não recebe imagem na área de transferência. Envie como arquivo.";
    public const string PrecisaDaVersaoParaSenha = "O %s precisa do Obvevo %s para receber senha";
    public const string NaoRecebeSenha = "O %s não recebe senha";

    /// <summary>
    /// Turns a clipboard read into a plan. Only non-empty text, a present image or a file list
    /// becomes a send; every other read becomes a Recusa. Passing ehPasta replaces the
    /// Directory.Exists check on each path.
    /// </summary>
    public static PlanoDoAvulso Planejar(
        LeituraDaArea leitura,
        IReadOnlySet<string> capacidades,
        Func<string, bool>? ehPasta = null)
    {
        switch (leitura.Estado)
        {
            // Empty or null text fails this guard and falls to the default arm, so it gives
            // NaoSuportado rather than Vazio.
            case EstadoDaLeitura.Texto when leitura.Texto is { Length: > 0 } texto:
            {
                // Senha só vai para quem declarou receber o envio avulso.
                if (leitura.Sensivel && !capacidades.Contains("clipboard.manual"))
                    return new PlanoDoAvulso.Recusa(MotivoDaRecusa.SenhaSemSuporte);

                return new PlanoDoAvulso.Texto(texto, leitura.Sensivel);
            }
            case EstadoDaLeitura.Imagem when leitura.Imagem is { } png:
                // Support is checked before size, so a peer without clipboard.image gets
                // ImagemSemSuporte even for an oversized image.
                if (!capacidades.Contains("clipboard.image"))
                    return new PlanoDoAvulso.Recusa(MotivoDaRecusa.ImagemSemSuporte);

                // The limit is 32 MiB (33,554,432 bytes), and an image of exactly that size still
                // goes. The 32 shown in the GrandeDemais sentence must match it.
                return png.Length > ClipboardImage.MaxBytes
                    ? new PlanoDoAvulso.Recusa(MotivoDaRecusa.ImagemGrandeDemais, png.Length)
                    : new PlanoDoAvulso.Imagem(png);
            case EstadoDaLeitura.Arquivos when leitura.Arquivos is { } todos:
            {
                // Pasta não atravessa: sai o que é arquivo, o resto fica.
                var ehUmaPasta = ehPasta ?? Directory.Exists;
                // Folders are dropped before counting. A mix of files and folders sends only the
                // files, and 1,000 files plus any number of folders still passes.
                var aceitos = todos.Where(c => !ehUmaPasta(c)).ToList();
                if (aceitos.Count == 0)
                    return new PlanoDoAvulso.Recusa(MotivoDaRecusa.SoPastas);

                // 1,001 accepted files are refused. The 1000 in the ArquivosDemais sentence must
                // match this limit.
                return aceitos.Count > Transfer.MaxFilesPerTransfer
                    ? new PlanoDoAvulso.Recusa(MotivoDaRecusa.ArquivosDemais)
                    : new PlanoDoAvulso.Arquivos(aceitos);
            }

            // A Texto, Imagem or Arquivos state whose payload is missing does not land here; it
            // reaches the default arm.
            case EstadoDaLeitura.Vazia:
                return new PlanoDoAvulso.Recusa(MotivoDaRecusa.Vazio);
            case EstadoDaLeitura.Indisponivel:
                return new PlanoDoAvulso.Recusa(MotivoDaRecusa.Indisponivel);
            default:
                // Vinha texto vazio, ou uma variante que este núcleo não conhece.
                return new PlanoDoAvulso.Recusa(MotivoDaRecusa.NaoSuportado);
        }
    }

    /// <param name="traduzir">Tradução do modelo, no lugar do idioma do app;
    /// o Core não sabe das frases traduzidas.</param>
    public static string Frase(
        PlanoDoAvulso.Recusa recusa,
        string nome,
        DevicePlatform plataforma,
        Func<string, string>? traduzir = null)
    {
        var t = new Montador(traduzir);
        return recusa.Motivo switch
        {
            MotivoDaRecusa.Vazio => t.T(NadaCopiado),
            MotivoDaRecusa.Indisponivel => t.T(Ocupada),
            MotivoDaRecusa.ImagemSemSuporte => SemImagem(t, nome, plataforma),
            MotivoDaRecusa.ImagemGrandeDemais =>
                t.F(GrandeDemais, Megas(recusa.Bytes), 32.ToString(CultureInfo.InvariantCulture)),
            MotivoDaRecusa.SoPastas => t.T(SoPastas),
            MotivoDaRecusa.ArquivosDemais => t.F(ArquivosDemais, 1000.ToString(CultureInfo.InvariantCulture)),
            MotivoDaRecusa.SenhaSemSuporte => SemSenha(t, nome, plataforma),
            _ => t.T(NaoAtravessa),
        };
    }

    public static string Frase(
        ResultadoDoAvulso resultado,
        string nome,
        DevicePlatform plataforma,
        bool imagem = false,
        Func<string, string>? traduzir = null)
    {
        var t = new Montador(traduzir);

        // The first matching arm wins. Specific Motivo arms must stay above the general arm for
        // the same Desfecho, and the Cortado arm above plain Entregue. Otherwise the more specific
        // sentence is never reached.
        return resultado switch
        {
            { Desfecho: DesfechoDoAvulso.Entregue, Cortado: true } =>
                t.F(EntregueCortado, TetoDoTexto, nome),
            { Desfecho: DesfechoDoAvulso.Entregue } =>
                t.F(Entregue, nome),
            { Desfecho: DesfechoDoAvulso.SemConfirmacao, Motivo: "old_peer" } when VersaoDoAvulso(plataforma) is { } versaoMinima =>
                t.F(SemConfirmacaoAntigo, Saiu(t, resultado, nome), versaoMinima),
            { Desfecho: DesfechoDoAvulso.SemConfirmacao, Motivo: "old_peer" } =>
                t.F(SemConfirmacaoSemVersao, Saiu(t, resultado, nome)),
            { Desfecho: DesfechoDoAvulso.SemConfirmacao } =>
                t.F(SemConfirmacao, Saiu(t, resultado, nome)),
            { Desfecho: DesfechoDoAvulso.Recusado, Motivo: "denied" } =>
                t.F(RecusouDesligado, nome),
            { Desfecho: DesfechoDoAvulso.Recusado, Motivo: "too_large" } =>
                t.F(GrandeDemaisLa, nome),
            { Desfecho: DesfechoDoAvulso.Recusado, Motivo: "unsupported_content" } =>
                t.F(imagem ? ImagemNaoAtravessa : ConteudoNaoAtravessa, nome),
            { Desfecho: DesfechoDoAvulso.Recusado, Motivo: "declined" } =>
                t.F(Recusou, nome),
            { Desfecho: DesfechoDoAvulso.Recusado, Motivo: "needs_update" } =>
                SemImagem(t, nome, plataforma),
            // O próprio outro lado mandou atualizar para poder receber senha.
            {
                Desfecho: DesfechoDoAvulso.Recusado,
                Motivo: "sensitive_needs_update",
            } => SemSenha(t, nome, plataforma),
            { Desfecho: DesfechoDoAvulso.Recusado } =>
                t.F(NaoConseguiu, nome),
            { Desfecho: DesfechoDoAvulso.NaoSaiu, Motivo: "not_connected" } =>
                t.F(NaoEstaConectado, nome),
            _ => t.F(NaoSaiu, nome, resultado.Motivo ?? t.T(ErroDesconhecido)),
        };
    }

    /// <summary>O teto do texto que vai pelo envio, como aparece nas frases.</summary>
    private static string TetoDoTexto =>
        $"{256} KB";

    /// <summary>
    /// Builds the inner sentence that fills the first %s of the SemConfirmacao templates. That
    /// sentence is translated on its own before being nested.
    /// </summary>
    private static string Saiu(Montador t, ResultadoDoAvulso resultado, string nome)
        => resultado.Cortado ? t.F(EnviadoCortado, TetoDoTexto, nome) : t.F(Enviado, nome);

    /// <summary>
    /// A partir de qual versão do Obvevo a área de transferência universal
    /// existe de cada lado, para dizer a versão quando ele não responde. Windows
    /// e Android são 1.2; o Mac, 0.3.
    /// </summary>
    private static string? VersaoDoAvulso(DevicePlatform plataforma) => plataforma switch
    {
        DevicePlatform.Windows or DevicePlatform.Android => "1.2",
        DevicePlatform.MacOs => "0.3",
        _ => null,
    };

    /// <summary>
    /// Only Android gets the "needs 1.2" wording. Every other platform gets "not yet".
    /// </summary>
    private static string SemImagem(Montador t, string nome, DevicePlatform plataforma) =>
        plataforma == DevicePlatform.Android
            ? t.F(PrecisaDoDozeParaImagem, nome)
            : t.F(AindaSemImagem, nome);

    private static string SemSenha(Montador t, string nome, DevicePlatform plataforma)
    {
        // Windows and Android ask for 1.2, and macOS asks for 0.3. A platform without a version
        // gets the plain "does not receive passwords" sentence.
        var versao = VersaoDoAvulso(plataforma);

        return versao is null ? t.F(NaoRecebeSenha, nome) : t.F(PrecisaDaVersaoParaSenha, nome, versao);
    }

    /// <summary>
    /// MiB with pt-BR formatting, whatever translator is passed. For example, 5,767,168 bytes gives
    /// "5,5", and 35,651,584 bytes gives "34", because from 10 MiB up no decimal is shown.
    /// </summary>
    private static string Megas(long bytes)
        => (bytes / 1_048_576.0).ToString(bytes >= 10L * 1_048_576 ? "0" : "0.#", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// A frase já no idioma do app, com os dados no lugar de cada <c>%s</c>.
    /// </summary>
    private readonly struct Montador(Func<string, string>? traduzir)
    {
        /// <summary>
        /// With no translator, or one that returns null, the Portuguese template itself is used.
        /// </summary>
        public string T(string modelo) => traduzir?.Invoke(modelo) ?? modelo;

        /// <summary>
        /// O <c>%s</c> vale onde ele estiver, na ordem: o inglês põe o nome antes do
        /// verbo e o português, depois. Um buraco a mais que dados cai vazio, nunca
        /// na cara do usuário.
        /// </summary>
        public string F(string modelo, params string[] valores)
        {
            // Placeholders are scanned in the translated text and filled in order of appearance.
            // Extra values are dropped. A '%' not followed by 's' stays literal. Example: "Não
            // saiu para o %s: %s" with only "Mac" gives "Não saiu para o Mac: ".
            var texto = T(modelo);
            var saida = new System.Text.StringBuilder(texto.Length + 32);
            var posicao = 0;
            for (var i = 0; i < texto.Length; i++)
            {
                if (texto[i] == '%' && i + 1 < texto.Length && texto[i + 1] == 's')
                {
                    saida.Append(posicao < valores.Length ? valores[posicao] : string.Empty);
                    posicao++;
                    // Also skips the 's' of the placeholder.
                    i++;

                    continue;
                }

                saida.Append(texto[i]);
            }

            return saida.ToString();
        }
    }
}
