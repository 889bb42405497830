
/*
 * Exposes every user-visible label of the main app as a read-only property, each computed by
 * passing a Portuguese source phrase to the T method of one of three text catalogs: AppTextos for
 * most labels, CortinaTextos for the few shared with the shell, and AtualizacaoTextos for the
 * update item. AppRotulos groups the labels of the settings screen and the app windows.
 * RotulosDaBandeja holds the tray menu items as static properties. No property stores its result,
 * so every read calls T again with the same key.
 */
namespace Obvevo.App.ViewModels;

/// Rótulos do aplicativo principal.
public sealed class AppRotulos
{
    // ── Ajustes ────────────────────────────────────────────────────────
    // "Ajustes" vem do catálogo da shell (CortinaTextos).
    public string TituloDosAjustes => AppTextos.T("Ajustes do Obvevo");
    public string Ajustes => CortinaTextos.T("Ajustes");
    public string SecaoEstePc => AppTextos.T("ESTE PC");
    public string Nome => AppTextos.T("Nome");
    /// <summary>
    /// NomeNoAparelho and NomeNoCelular are separate keys with nearly the same sentence. Each
    /// translation must be kept on its own, and this class does not choose between them.
    /// </summary>
    public string NomeNoAparelho => AppTextos.T("É o nome que aparece no aparelho.");
    public string NomeNoCelular => AppTextos.T("É o nome que aparece no celular.");
    public string RecebidosEm => AppTextos.T("Recebidos em");
    public string Escolher => AppTextos.T("Escolher…");
    public string AceitarSemPerguntar => AppTextos.T("Aceitar arquivos sem perguntar");
    /// <summary>
    /// Each ...Apoio property holds the explanatory line for the setting declared just before it.
    /// Its key is the full sentence, so any edit to the wording becomes a new key for T.
    /// </summary>
    public string AceitarSemPerguntarApoio =>
        AppTextos.T("Vale só para aparelhos já pareados. Parear continua exigindo confirmação.");
    public string AbrirComOWindows => AppTextos.T("Abrir o Obvevo com o Windows");
    public string AbrirComOWindowsApoio =>
        AppTextos.T("Sem isto, o celular só encontra este PC depois de você abrir o app à mão.");
    public string RevelarNoExplorador => AppTextos.T("Abrir o Explorador no arquivo recebido");
    public string RevelarNoExploradorApoio =>
        AppTextos.T("Uma janela por transferência, com o arquivo já selecionado.");
    public string ClipboardUniversal => AppTextos.T("Área de transferência universal");
    public string ClipboardUniversalApoio =>
        AppTextos.T("O que você copia aqui vai para todos os aparelhos conectados, e o que eles copiam chega aqui.");
    public string MostrarNotificacoes => AppTextos.T("Mostrar as notificações do celular");
    public string MostrarNotificacoesApoio =>
        AppTextos.T("Aparecem no canto da tela, somem sozinhas e não ficam guardadas. No celular, ligue também em Obvevo › Ajustes › Notificações no Mac.");

    public string SecaoLicenca => AppTextos.T("LICENÇA");
    public string Codigo => AppTextos.T("Código");
    public string CodigoDaLicenca => AppTextos.T("Código da licença");
    /// <summary>
    /// ChegouNoEmail repeats this sentence inside a longer key. The two strings reach T as distinct
    /// keys, so changing or translating one leaves the other untouched.
    /// </summary>
    public string UmaLicencaVale =>
        AppTextos.T("Uma licença vale para dois aparelhos — Macs, PCs, ou um de cada.");
    public string Ativar => AppTextos.T("Ativar");
    public string ComprarLicenca => AppTextos.T("Comprar licença");
    public string DesativarEstePc => AppTextos.T("Desativar este PC");
    public string DesativarEstePcDica =>
        AppTextos.T("Solta a vaga desta licença para usá-la em outro Mac ou PC.");

    public string SecaoPareados => AppTextos.T("APARELHOS PAREADOS");
    public string NenhumPareado => AppTextos.T("Nenhum. Use “Parear aparelho” na bandeja.");
    public string Esquecer => AppTextos.T("Esquecer");
    public string EsquecerDica =>
        AppTextos.T("Remove a confiança neste aparelho. Para voltar a usá-lo será preciso parear de novo.");

    public string SecaoNaRede => AppTextos.T("NA REDE AGORA");
    public string ProcurarDeNovo => AppTextos.T("Limpar a lista e procurar de novo");
    public string NenhumEncontrado => AppTextos.T("Nenhum aparelho encontrado.");
    public string Parear => AppTextos.T("Parear");

    public string SecaoIdentidade => AppTextos.T("IDENTIDADE");
    /// <summary>
    /// These identity labels are lowercase technical terms, but they still go through AppTextos.T,
    /// so a catalog may render them differently.
    /// </summary>
    public string DeviceId => AppTextos.T("deviceId");
    public string FingerprintDoCertificado => AppTextos.T("fingerprint do certificado");
    public string FingerprintApoio =>
        AppTextos.T("É este valor que o celular confere no handshake. Não há autoridade certificadora: só ele decide se este PC é este PC.");

    public string SecaoIdioma => AppTextos.T("IDIOMA");
    public string Idioma => AppTextos.T("Idioma");
    public string IdiomaDoSistema => AppTextos.T("Idioma do sistema");
    public string PortuguesDoBrasil => AppTextos.T("Português (Brasil)");
    public string English => AppTextos.T("English");
    /// <summary>
    /// NovoIdiomaVale, ReiniciarAgora and ReiniciarInterrompe are plain lookups. Nothing here
    /// restarts the app or switches the language.
    /// </summary>
    public string NovoIdiomaVale => AppTextos.T("O novo idioma vale quando o Obvevo reiniciar.");
    public string ReiniciarAgora => AppTextos.T("Reiniciar agora");
    public string ReiniciarInterrompe => AppTextos.T("Reiniciar agora interrompe o que está em andamento.");

    // ── Janelas ────────────────────────────────────────────────────────
    public string ParearAparelho => AppTextos.T("Parear aparelho");
    public string AponteACamera => AppTextos.T("Abra o Obvevo no celular e aponte a câmera.");
    public string Voltar => AppTextos.T("Voltar");
    public string ReceberArquivos => AppTextos.T("Receber arquivos?");
    public string SeraoGravadosEm => AppTextos.T("Serão gravados em");
    public string Recusar => AppTextos.T("Recusar");
    public string Receber => AppTextos.T("Receber");
    public string EnviarParaQual => AppTextos.T("Enviar para qual aparelho?");
    public string OsDoisConectados => AppTextos.T("Os dois estão conectados agora.");
    public string Cancelar => AppTextos.T("Cancelar");
    public string SoCelulares => AppTextos.T("Só celulares aparecem aqui.");
    public string ParadosSemLicenca =>
        AppTextos.T("Enviar, receber e espelhar ficam parados até a licença ser ativada. Parear e ver aparelhos continuam funcionando.");
    public string ChegouNoEmail =>
        AppTextos.T("Chegou no e-mail da compra. Uma licença vale para dois aparelhos — Macs, PCs, ou um de cada.");
    public string Pareando => AppTextos.T("Pareando");
    public string ConfiraONumero => AppTextos.T("Confira se o outro computador mostra o mesmo número.");
    public string ParearComEstePc => AppTextos.T("Parear com este PC?");
    public string AceiteSoSe =>
        AppTextos.T("Aceite só se o outro computador mostrar este mesmo número.");

    // "Transferências" e "Abrir" saem do catálogo da shell.
    public string Transferencias => CortinaTextos.T("Transferências");
    public string AbrirRecebidos => AppTextos.T("Abrir a pasta de recebidos");
    /// <summary>
    /// EscolherArquivos and NenhumAparelhoConectado come from CortinaTextos, unlike the AppTextos
    /// labels around them, so their wording is shared with the shell catalog.
    /// </summary>
    public string EscolherArquivos => CortinaTextos.T("Escolher arquivos…");
    public string ArrasteParaCa => AppTextos.T("Arraste arquivos para cá");
    /// <summary>
    /// Same CortinaTextos key as RotulosDaBandeja.Abrir, so both read the same text whenever they
    /// are evaluated against that catalog.
    /// </summary>
    public string Abrir => CortinaTextos.T("Abrir");
    public string TirarDaLista => AppTextos.T("Tirar da lista");
    public string SoltarParaEnviar => AppTextos.T("Soltar para enviar");
    public string NenhumAparelhoConectado => CortinaTextos.T("Nenhum aparelho conectado");
    public string Espelhamento => AppTextos.T("Espelhamento");
    public string Parar => AppTextos.T("Parar");
}

/// Itens do menu da bandeja.
public static class RotulosDaBandeja
{
    /// <summary>
    /// As static getters, the tray labels need no AppRotulos instance. They too call T on every
    /// read and keep nothing between calls.
    /// </summary>
    public static string Abrir => CortinaTextos.T("Abrir");
    public static string EnviarAreaDeTransferencia => CortinaTextos.T("Enviar área de transferência");
    /// <summary>
    /// This is the only label looked up in AtualizacaoTextos. The other tray items come from
    /// CortinaTextos, so the tray menu draws on two catalogs.
    /// </summary>
    public static string VerificarAtualizacoes => AtualizacaoTextos.T("Verificar atualizações…");
    public static string Sair => CortinaTextos.T("Sair");
}
