/*
 * Holds the Portuguese phrases shown by the main window, settings and tray as constants, and gives
 * them back in English when English is on. The constants are also the lookup keys. T, F and
 * OuGenerico search a dictionary for the exact Portuguese text. That dictionary is built once,
 * during type initialization, from the Portuguese–English pairs in Todas. English comes back only
 * while ScreenTextos.EmIngles is true and a pair exists. F translates a template before
 * ScreenTextos.Preencher fills its %s slots, and CorpoDaRedeLenta turns a DecisaoRedeLenta into
 * one of two slow-network texts.
 */
using Obvevo.Core.Transfers;

namespace Obvevo.App.ViewModels;

/// <summary>As frases da janela principal e da bandeja, nos dois idiomas.</summary>
/// <remarks>
/// Português Brasil é o idioma-fonte. Chave que falta aqui cai no <see cref="T"/>
/// e sai em português, sem erro.
/// </remarks>
public static class AppTextos
{
    /// <summary>
    /// Each constant also serves as a key. Its text must equal, character for character, the Pt of
    /// one entry in Todas, or T returns it untranslated. Changing the wording of a constant
    /// therefore means changing its Todas entry the same way.
    /// </summary>
    public const string TituloDosAjustes = "Ajustes do Obvevo";

    // Ajustes
    public const string SecaoEstePc = "ESTE PC";
    public const string Nome = "Nome";
    /// <summary>
    /// This phrase and the next one differ only in "aparelho" versus "celular". Each has its own
    /// entry in Todas, so either one translates.
    /// </summary>
    public const string NomeNoAparelho = "É o nome que aparece no aparelho.";
    public const string NomeNoCelular = "É o nome que aparece no celular.";
    public const string RecebidosEm = "Recebidos em";
    /// <summary>
    /// The ending is the single ellipsis character "…", not three periods. Matching is ordinal, so
    /// the Todas key has to use the same character, or the label stays in Portuguese.
    /// </summary>
    public const string Escolher = "Escolher…";
    public const string AceitarSemPerguntar = "Aceitar arquivos sem perguntar";
    /// <summary>
    /// Only the Portuguese side matters for matching. The English text in Todas can be reworded
    /// freely without breaking any lookup.
    /// </summary>
    public const string AceitarSemPerguntarApoio =
        "Vale só para aparelhos já pareados. Parear continua exigindo confirmação.";
    public const string AbrirComOWindows = "Abrir o Obvevo com o Windows";
    public const string AbrirComOWindowsApoio =
        "Sem isto, o celular só encontra este PC depois de você abrir o app à mão.";
    public const string RevelarNoExplorador = "Abrir o Explorador no arquivo recebido";
    public const string RevelarNoExploradorApoio =
        "Uma janela por transferência, com o arquivo já selecionado.";
    public const string ClipboardUniversal = "Área de transferência universal";
    /// <summary>
    /// The pieces joined with + form one compile-time constant. The space that ends the first piece
    /// is part of the key, and Todas spells the whole sentence as a single literal with that space
    /// in place.
    /// </summary>
    public const string ClipboardUniversalApoio =
        "O que você copia aqui vai para todos os aparelhos conectados, e o que eles "
        + "copiam chega aqui.";
    public const string MostrarNotificacoes = "Mostrar as notificações do celular";
    /// <summary>
    /// Like every concatenated constant, the key is the joined sentence. A missing or doubled space
    /// at the join would make it differ from the Todas entry and leave it in Portuguese.
    /// </summary>
    public const string MostrarNotificacoesApoio =
        "Aparecem no canto da tela, somem sozinhas e não ficam guardadas. No celular, "
        + "ligue também em Obvevo › Ajustes › Notificações no Mac.";

    public const string SecaoLicenca = "LICENÇA";
    public const string Codigo = "Código";
    public const string CodigoDaLicenca = "Código da licença";
    /// <summary>
    /// The dash is an em dash "—", not a hyphen. The Todas key uses the same character, and the two
    /// must stay identical for the lookup to match.
    /// </summary>
    public const string UmaLicencaVale =
        "Uma licença vale para dois aparelhos — Macs, PCs, ou um de cada.";
    public const string Ativar = "Ativar";
    public const string ComprarLicenca = "Comprar licença";
    public const string DesativarEstePc = "Desativar este PC";
    public const string DesativarEstePcDica =
        "Solta a vaga desta licença para usá-la em outro Mac ou PC.";

    public const string SecaoPareados = "APARELHOS PAREADOS";
    /// <summary>
    /// The quotation marks are the curly “ ” characters. Replacing them with straight quotes would
    /// break the ordinal match against Todas.
    /// </summary>
    public const string NenhumPareado = "Nenhum. Use “Parear aparelho” na bandeja.";
    public const string Esquecer = "Esquecer";
    public const string EsquecerDica =
        "Remove a confiança neste aparelho. Para voltar a usá-lo será preciso "
        + "parear de novo.";

    /// <summary>
    /// Section titles are written in capitals in both languages. The English side in Todas keeps
    /// the capitals, because the text is returned exactly as stored.
    /// </summary>
    public const string SecaoNaRede = "NA REDE AGORA";
    public const string ProcurarDeNovo = "Limpar a lista e procurar de novo";
    public const string NenhumEncontrado = "Nenhum aparelho encontrado.";
    public const string Parear = "Parear";

    public const string SecaoIdentidade = "IDENTIDADE";
    /// <summary>
    /// The English text equals the Portuguese one. The pair is still listed in Todas, so Tem
    /// reports true for it and T returns the same string either way.
    /// </summary>
    public const string DeviceId = "deviceId";
    public const string FingerprintDoCertificado = "fingerprint do certificado";
    public const string FingerprintApoio =
        "É este valor que o celular confere no handshake. Não há autoridade "
        + "certificadora: só ele decide se este PC é este PC.";

    public const string PareadoConectado = "pareado · conectado";
    public const string Pareado = "pareado";
    public const string NaoPareado = "não pareado";
    /// <summary>
    /// Two %s slots, meant to be filled through F. The English template keeps both slots in the
    /// same order, so the same values fill either language.
    /// </summary>
    public const string PareadoEm = "%s · pareado em %s";

    // Idioma
    public const string SecaoIdioma = "IDIOMA";
    public const string Idioma = "Idioma";
    public const string IdiomaDoSistema = "Idioma do sistema";
    /// <summary>
    /// Both language names map to themselves in Todas. Each is shown in its own language whichever
    /// language is active.
    /// </summary>
    public const string PortuguesDoBrasil = "Português (Brasil)";
    public const string English = "English";
    public const string NovoIdiomaVale =
        "O novo idioma vale quando o Obvevo reiniciar.";
    /// <summary>
    /// This label and the next phrase have separate Todas entries. Translating one does not depend
    /// on the other.
    /// </summary>
    public const string ReiniciarAgora = "Reiniciar agora";
    public const string ReiniciarInterrompe =
        "Reiniciar agora interrompe o que está em andamento.";

    // Parear
    public const string ParearAparelho = "Parear aparelho";
    /// <summary>
    /// A complete sentence with its own entry. Partial phrases are not built from it.
    /// </summary>
    public const string AponteACamera = "Abra o Obvevo no celular e aponte a câmera.";
    public const string Voltar = "Voltar";
    /// <summary>
    /// The question mark is part of the key. "Receber arquivos" without it would not be found.
    /// </summary>
    public const string ReceberArquivos = "Receber arquivos?";
    public const string SeraoGravadosEm = "Serão gravados em";
    public const string Recusar = "Recusar";
    public const string Receber = "Receber";

    // Espelhar
    public const string EnviarParaQual = "Enviar para qual aparelho?";
    /// <summary>
    /// The English side ("Both are connected now.") keeps the final period, as the Portuguese does.
    /// Punctuation is returned exactly as stored.
    /// </summary>
    public const string OsDoisConectados = "Os dois estão conectados agora.";
    public const string Cancelar = "Cancelar";

    // Janela principal
    public const string SoCelulares = "Só celulares aparecem aqui.";
    /// <summary>
    /// Built with + across lines. The space at the end of the first piece is part of the key, so
    /// the single-line entry in Todas matches only because it carries the same space.
    /// </summary>
    public const string ParadosSemLicenca =
        "Enviar, receber e espelhar ficam parados até a licença ser ativada. Parear e "
        + "ver aparelhos continuam funcionando.";
    /// <summary>
    /// The licence-count sentence here repeats the wording of UmaLicencaVale. Each string is a
    /// separate key with its own English, so editing one does not update the other.
    /// </summary>
    public const string ChegouNoEmail =
        "Chegou no e-mail da compra. Uma licença vale para dois aparelhos — Macs, PCs, "
        + "ou um de cada.";
    public const string Pareando = "Pareando";
    public const string ConfiraONumero =
        "Confira se o outro computador mostra o mesmo número.";
    public const string ParearComEstePc = "Parear com este PC?";
    /// <summary>
    /// Pairs with ConfiraONumero: one asks the user to check the number, the other to accept only
    /// if it matches. Both have Todas entries.
    /// </summary>
    public const string AceiteSoSe = "Aceite só se o outro computador mostrar este mesmo número.";
    /// <summary>
    /// Short %s templates like this must be passed to F unfilled. The dictionary holds "de %s", so
    /// looking up the already-filled text would miss and return it in Portuguese.
    /// </summary>
    public const string DeQuem = "de %s";
    public const string CodigoExpirou = "o código expirou";
    /// <summary>
    /// Holds one %s for the time remaining, filled by F after translation; English "expires in %s"
    /// keeps the single slot.
    /// </summary>
    public const string ExpiraEm = "expira em %s";
    public const string Conectando = "conectando…";
    public const string ConfirmeEm = "confirme em %s";
    /// <summary>
    /// Note the Portuguese has the name first ("%s recusou"). The English "%s declined" happens to
    /// keep that order, so one positional value fills both.
    /// </summary>
    public const string RecusouOPareamento = "%s recusou";
    public const string SemPareamentoSemQr =
        "esse computador ainda não aceita pareamento sem QR";
    /// <summary>
    /// F itself runs only the template through T. Whatever fills the %s slot is passed on to
    /// Preencher as given, not translated by F.
    /// </summary>
    public const string NaoConectou = "não deu para conectar: %s";
    public const string CertificadoNaoConfere =
        "o certificado não confere com o anunciado";
    /// <summary>
    /// Written as a lowercase fragment. It can follow other text, and the English "the diagnostics
    /// have the details" keeps the lowercase start.
    /// </summary>
    public const string DiagnosticoTemOsDetalhes = "o diagnóstico tem os detalhes";
    public const string EspelharQual = "Espelhar qual aparelho?";
    public const string CameraDeQual = "Usar a câmera de qual aparelho?";
    public const string LicencaAtiva = "Licença ativa";
    public const string LicencaNaoLida = "A licença não pôde ser lida";
    public const string AtiveOObvevo = "Ative o Obvevo";
    /// <summary>
    /// One %s slot inside a sentence; F translates the sentence to "Open %s in your browser."
    /// before the value is placed.
    /// </summary>
    public const string AbraNoNavegador = "Abra %s no navegador.";
    public const string DigiteOCodigo = "Digite o código que chegou por e-mail.";
    public const string AbrirRecebidos = "Abrir a pasta de recebidos";
    public const string ArrasteParaCa = "Arraste arquivos para cá";
    public const string TirarDaLista = "Tirar da lista";
    public const string SoltarParaEnviar = "Soltar para enviar";
    public const string EnviandoPara = "Enviando para %s";
    /// <summary>
    /// The count goes in through %s. The plural "aparelhos" is fixed in the text, so the same
    /// wording is used whatever number fills the slot.
    /// </summary>
    public const string AparelhosConectados = "%s aparelhos conectados";
    public const string OuUseEscolher =
        "Ou use “Escolher arquivos…”. O que você receber também aparece aqui.";
    public const string ConecteUmAparelho = "Conecte um aparelho para começar a enviar.";
    /// <summary>
    /// Two slots, size then sender in the same order in both languages ("%s · from %s"). Swapping
    /// them in one language only would put the values in the wrong places.
    /// </summary>
    public const string TamanhoDeQuem = "%s · de %s";
    public const string Enviado = "enviado";
    public const string RedeLentaTitulo = "Rede lenta";
    public const string RedeLentaFaixa =
        "Este aparelho está no Wi-Fi de 2,4\u00A0GHz. Uma rede de 5\u00A0GHz é bem mais rápida, "
        + "mas trocar agora interrompe a transferência.";
    /// <summary>
    /// The other slow-network body. CorpoDaRedeLenta returns it for any Motivo other than
    /// "faixa-2.4", including null.
    /// </summary>
    public const string RedeLentaMedido =
        "Uma rede de 5\u00A0GHz ou ficar mais perto do roteador costuma ajudar, "
        + "mas trocar de rede agora interrompe a transferência.";

    // Mensagens do backend que chegam até a janela.
    public const string ChegouDiferente = "o arquivo chegou diferente do que saiu";
    /// <summary>
    /// Matching is by exact text. A message that differs from these by a single letter stays in
    /// Portuguese, or, when shown through OuGenerico, falls back to the generic text given there.
    /// </summary>
    public const string AparelhoDesconectou = "o aparelho se desconectou";
    public const string NaoGravouNoDisco = "não foi possível gravar no disco";
    public const string AntivirusBloqueou = "o antivírus do Windows bloqueou o arquivo";
    /// <summary>
    /// The question in parentheses is part of the key. The English keeps the same "(antivirus?)"
    /// ending.
    /// </summary>
    public const string ArquivoPreso = "o arquivo ficou preso por outro programa (antivírus?)";
    public const string ArquivoSumiu = "o arquivo sumiu da pasta antes de terminar (antivírus?)";
    public const string ArquivoMudou = "o arquivo mudou no aparelho durante o envio";
    public const string Cancelado = "cancelado";
    public const string Recusado = "recusado";
    public const string SemEspaco = "não há espaço no disco";
    public const string AparelhoNaoConectado = "o aparelho não está conectado";
    /// <summary>
    /// A complete, self-contained failure sentence. It suits the generico argument of OuGenerico:
    /// in English, OuGenerico("texto sem par", TransferenciaFalhou) gives "the transfer failed; the
    /// diagnostics have the details".
    /// </summary>
    public const string TransferenciaFalhou = "a transferência falhou; o diagnóstico tem os detalhes";
    public const string ParEncerrouAConexao = "o par encerrou a conexão";
    /// <summary>
    /// Ends without a period, as do the other lowercase backend messages in this group. Todas
    /// stores it exactly so.
    /// </summary>
    public const string AparelhoNaoRespondeu = "o aparelho não respondeu";

    // Espelhamento
    public const string Espelhamento = "Espelhamento";
    public const string Parar = "Parar";

    /// <summary>
    /// Ends with the ellipsis character, like Estabelecendo and AutorizeNoAparelho below. Each of
    /// these needs the same character in its Todas key.
    /// </summary>
    public const string PedindoOEspelho = "Pedindo o espelho…";
    public const string AutorizeACamera = "Autorize no aparelho — ele vai pedir para usar a câmera.";
    /// <summary>
    /// An em dash again. The English entry keeps the dash so the sentence reads the same way.
    /// </summary>
    public const string AutorizeACaptura =
        "Autorize no aparelho — o Android pede a captura no próprio sistema.";
    public const string Estabelecendo = "Estabelecendo a conexão de vídeo…";
    public const string AoVivo = "Ao vivo";
    public const string EspelhamentoEncerrado = "Espelhamento encerrado.";
    public const string Controlar = "Controlar";
    public const string PararControle = "Parar controle";
    public const string AutorizeNoAparelho = "Autorize no aparelho…";
    public const string RecusouOEspelho = "O aparelho recusou o espelhamento.";
    public const string CapturaNaoAutorizada = "A captura de tela não foi autorizada no aparelho.";
    public const string NaoSabeEspelhar = "Este aparelho não sabe espelhar a tela.";
    public const string JaHaEspelho = "Já existe um espelhamento em andamento.";
    /// <summary>
    /// Two pieces joined with +. The space at the join is part of the key, and Todas holds the
    /// sentence on one line.
    /// </summary>
    public const string TelaBloqueou =
        "O Android encerrou o espelhamento quando a tela bloqueou. Desbloqueie o "
        + "aparelho e clique em Espelhar tela.";
    public const string CapturaEncerrada = "A captura foi encerrada pelo sistema do aparelho.";
    public const string ConexaoCaiu = "A conexão caiu.";
    public const string EspelhoFalhouNoAparelho = "O espelhamento falhou no aparelho.";
    public const string OfertaVazia = "a oferta chegou vazia";
    /// <summary>
    /// A lowercase fragment like the other video-setup messages around it. Its English entry keeps
    /// "H.264" unchanged.
    /// </summary>
    public const string SemH264 = "este aparelho não oferece H.264, que é o que o Windows sabe decodificar";
    public const string VideoNaoSeEstabeleceu = "a conexão de vídeo não se estabeleceu";
    public const string DecodificadorSoNoWindows = "o decodificador de vídeo só existe no Windows";

    // Controle. Frases inteiras, não fragmentos: em Inglês a ordem das palavras muda, e fatiar uma frase para encaixar num idioma as quebraria no outro.
    public const string RecusouOControle = "O aparelho recusou o controle.";
    /// <summary>
    /// Uses "›" to separate steps in a settings path. That character must match exactly in Todas,
    /// as in MostrarNotificacoesApoio.
    /// </summary>
    public const string LigueAAcessibilidade = "Ligue o Obvevo em Configurações › Acessibilidade no aparelho.";
    public const string SemEspelhoSemControle = "Sem espelhamento não há controle.";
    public const string ControleSoNaRede = "O controle só funciona na mesma rede local.";
    public const string NaoSabeSerControlado = "Este aparelho não sabe ser controlado.";
    public const string AcessibilidadeDesligada = "O serviço de acessibilidade foi desligado no aparelho.";
    /// <summary>
    /// Contains an em dash between the two parts. The English entry keeps the same structure as a
    /// whole sentence.
    /// </summary>
    public const string EventosDemais = "Eventos demais, rápido demais — o aparelho cortou o controle.";
    public const string ControleTerminou = "O controle terminou.";
    public const string EspelhoParouPorErro = "O espelhamento parou por um erro; o diagnóstico tem os detalhes.";
    /// <summary>
    /// One %s slot; F turns it into "To %s".
    /// </summary>
    public const string Para = "Para %s";

    // Área de transferência
    public const string AreaDeTransferencia = "Área de transferência";
    /// <summary>
    /// No final period, so the exact text without one is the key.
    /// </summary>
    public const string SoNoWindows = "A área de transferência só é lida no Windows";
    /// <summary>
    /// A single lowercase word, "aparelho", with its own pair. T("Aparelho") with a capital would
    /// not match and would come back unchanged.
    /// </summary>
    public const string Aparelho = "aparelho";

    /// <summary>
    /// Like the other labels, found by exact text. Its pair in Todas is "Where to save received
    /// files".
    /// </summary>
    public const string OndeGravar = "Onde gravar os arquivos recebidos";
    public const string EnviarPorObvevo = "Enviar por Obvevo";

    /// <summary>
    /// This sentence and the next share their start but are different keys. Each needs its own
    /// pair.
    /// </summary>
    public const string SoArquivos = "O Obvevo envia arquivos.";
    public const string ArquivosNaoPastas = "O Obvevo envia arquivos, não pastas.";
    public const string NaoRecebeu = "O Obvevo não conseguiu receber os arquivos.";
    public const string DemorouDemais = "O Obvevo demorou demais para receber os arquivos.";

    /// <summary>
    /// The edit-menu words Cut, Copy and Paste each have their own entry in Todas, found by exact
    /// text.
    /// </summary>
    public const string Recortar = "Recortar";
    public const string Copiar = "Copiar";
    public const string Colar = "Colar";

    /// <summary>
    /// Looks only at the dictionary and ignores ScreenTextos.EmIngles. It is true for pairs whose
    /// English equals the Portuguese, such as DeviceId. It is false for a template whose %s slots
    /// are already filled.
    /// </summary>
    public static bool Tem(string pt) => Ingles.ContainsKey(pt);

    /// <summary>
    /// Reads ScreenTextos.EmIngles on every call, so the result follows whatever that reports at
    /// the moment of the call. Example: with English on, T(Voltar) gives "Back". With English off,
    /// or for a text absent from Todas, the argument comes back as is.
    /// </summary>
    public static string T(string pt) =>
        ScreenTextos.EmIngles && Ingles.TryGetValue(pt, out var en) ? en : pt;

    /// <summary>
    /// Translation comes before filling, because the dictionary is keyed by the template with its
    /// %s slots. Example: F(EnviandoPara, name) looks up "Enviando para %s", gets "Sending to %s"
    /// in English, and only then hands it and the values to ScreenTextos.Preencher.
    /// </summary>
    public static string F(string pt, params object[] valores) =>
        ScreenTextos.Preencher(T(pt), valores);

    /// <summary>Em Inglês, a tradução de <paramref name="pt"/>; sem ela, a de <paramref name="generico"/>.</summary>
    public static string OuGenerico(string pt, string generico) =>
        !ScreenTextos.EmIngles ? pt : Ingles.TryGetValue(pt, out var en) ? en : T(generico);

    /// <summary>
    /// Compares Motivo by exact string equality. "faixa-2.4" chooses the 2.4 GHz band text; any
    /// other value, including null, chooses the measured-speed text. The chosen constant then goes
    /// through T, so the language follows ScreenTextos.EmIngles.
    /// </summary>
    public static string CorpoDaRedeLenta(DecisaoRedeLenta decisao) =>
        T(decisao.Motivo == "faixa-2.4" ? RedeLentaFaixa : RedeLentaMedido);

    /// <summary>Tudo que está em <see cref="Ingles"/>.</summary>
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        // Ajustes
        new("", "Ajustes do Obvevo", "Obvevo Settings"),
        new("", "ESTE PC", "THIS PC"),
        new("", "Nome", "Name"),
        new("", "É o nome que aparece no aparelho.", "This is the name shown on the device."),
        new("", "É o nome que aparece no celular.", "This is the name shown on the phone."),
        new("", "Recebidos em", "Saved to"),
        new("", "Escolher…", "Choose…"),
        new("", "Aceitar arquivos sem perguntar", "Accept files without asking"),
        new("", "Vale só para aparelhos já pareados. Parear continua exigindo confirmação.",
            "Only for devices already paired. Pairing still requires confirmation."),
        new("", "Abrir o Obvevo com o Windows", "Open Obvevo when Windows starts"),
        new("", "Sem isto, o celular só encontra este PC depois de você abrir o app à mão.",
            "Without this, the phone only finds this PC after you open the app yourself."),
        new("", "Abrir o Explorador no arquivo recebido", "Show the received file in File Explorer"),
        new("", "Uma janela por transferência, com o arquivo já selecionado.", "One window per transfer, with the file already selected."),
        new("", "Área de transferência universal", "Universal clipboard"),
        new("", "O que você copia aqui vai para todos os aparelhos conectados, e o que eles copiam chega aqui.",
            "What you copy here goes to every connected device, and what they copy arrives here."),
        new("", "Mostrar as notificações do celular", "Show phone notifications"),
        new("", "Aparecem no canto da tela, somem sozinhas e não ficam guardadas. No celular, ligue também em Obvevo › Ajustes › Notificações no Mac.",
            "They appear in the corner of the screen, disappear on their own and aren't stored. On the phone, also turn it on in Obvevo › Settings › Notifications on the Mac."),
        new("", "LICENÇA", "LICENCE"),
        new("", "Código", "Code"),
        new("", "Código da licença", "Licence key"),
        new("", "Uma licença vale para dois aparelhos — Macs, PCs, ou um de cada.", "One licence covers two devices — Macs, PCs, or one of each."),
        new("", "Ativar", "Activate"),
        new("", "Comprar licença", "Buy a licence"),
        new("", "Desativar este PC", "Deactivate this PC"),
        new("", "Solta a vaga desta licença para usá-la em outro Mac ou PC.", "Frees this licence's slot so you can use it on another Mac or PC."),
        new("", "APARELHOS PAREADOS", "PAIRED DEVICES"),
        new("", "Nenhum. Use “Parear aparelho” na bandeja.", "None. Use “Pair device” in the tray."),
        new("", "Esquecer", "Forget"),
        new("", "Remove a confiança neste aparelho. Para voltar a usá-lo será preciso parear de novo.", "Removes trust in this device. To use it again you will have to pair it once more."),
        new("", "NA REDE AGORA", "ON THE NETWORK NOW"),
        new("", "Limpar a lista e procurar de novo", "Clear the list and search again"),
        new("", "Nenhum aparelho encontrado.", "No device found."),
        new("", "Parear", "Pair"),
        new("", "IDENTIDADE", "IDENTITY"),
        new("", "deviceId", "deviceId"),
        new("", "fingerprint do certificado", "certificate fingerprint"),
        new("", "É este valor que o celular confere no handshake. Não há autoridade certificadora: só ele decide se este PC é este PC.",
            "This is the value the phone checks during the handshake. There is no certificate authority: it alone decides whether this PC is this PC."),
        new("", "pareado · conectado", "paired · connected"),
        new("", "pareado", "paired"),
        new("", "não pareado", "not paired"),
        new("", "%s · pareado em %s", "%s · paired on %s"),

        new("", "IDIOMA", "LANGUAGE"),
        new("", "Idioma", "Language"),
        new("", "Idioma do sistema", "System language"),
        new("", "Português (Brasil)", "Português (Brasil)"),
        new("", "English", "English"),
        new("", "O novo idioma vale quando o Obvevo reiniciar.", "The new language applies when Obvevo restarts."),
        new("", "Reiniciar agora", "Restart now"),
        new("", "Reiniciar agora interrompe o que está em andamento.", "Restarting now interrupts what is in progress."),
        // Parear
        new("", "Parear aparelho", "Pair device"),
        new("", "Abra o Obvevo no celular e aponte a câmera.", "Open Obvevo on the phone and point the camera."),
        new("", "Voltar", "Back"),
        new("", "Receber arquivos?", "Receive files?"),
        new("", "Serão gravados em", "They will be saved to"),
        new("", "Recusar", "Refuse"),
        new("", "Receber", "Receive"),
        // Espelhar
        new("", "Enviar para qual aparelho?", "Send to which device?"),
        new("", "Os dois estão conectados agora.", "Both are connected now."),
        new("", "Cancelar", "Cancel"),
        // Janela principal
        new("", "Só celulares aparecem aqui.", "Only phones appear here."),
        new("", "Enviar, receber e espelhar ficam parados até a licença ser ativada. Parear e ver aparelhos continuam funcionando.",
            "Sending, receiving and mirroring are paused until the licence is activated. Pairing and seeing devices keep working."),
        new("", "Chegou no e-mail da compra. Uma licença vale para dois aparelhos — Macs, PCs, ou um de cada.",
            "It came in the purchase email. One licence covers two devices — Macs, PCs, or one of each."),
        new("", "Pareando", "Pairing"),
        new("", "Confira se o outro computador mostra o mesmo número.", "Check that the other computer shows the same number."),
        new("", "Parear com este PC?", "Pair with this PC?"),
        new("", "Aceite só se o outro computador mostrar este mesmo número.", "Accept only if the other computer shows this same number."),
        new("", "de %s", "from %s"),
        new("", "o código expirou", "the code expired"),
        new("", "expira em %s", "expires in %s"),
        new("", "conectando…", "connecting…"),
        new("", "confirme em %s", "confirm on %s"),
        new("", "%s recusou", "%s declined"),
        new("", "esse computador ainda não aceita pareamento sem QR", "that computer doesn't accept pairing without a QR code yet"),
        new("", "não deu para conectar: %s", "couldn't connect: %s"),
        new("", "o certificado não confere com o anunciado", "the certificate doesn't match the announced one"),
        new("", "o diagnóstico tem os detalhes", "the diagnostics have the details"),
        new("", "Espelhar qual aparelho?", "Mirror which device?"),
        new("", "Usar a câmera de qual aparelho?", "Use which device's camera?"),
        new("", "Licença ativa", "Licence active"),
        new("", "A licença não pôde ser lida", "The licence couldn't be read"),
        new("", "Ative o Obvevo", "Activate Obvevo"),
        new("", "Abra %s no navegador.", "Open %s in your browser."),
        new("", "Digite o código que chegou por e-mail.", "Type the key that came by email."),
        new("", "Abrir a pasta de recebidos", "Open the received files folder"),
        new("", "Arraste arquivos para cá", "Drag files here"),
        new("", "Tirar da lista", "Remove from the list"),
        new("", "Soltar para enviar", "Drop to send"),
        new("", "Enviando para %s", "Sending to %s"),
        new("", "%s aparelhos conectados", "%s devices connected"),
        new("", "Ou use “Escolher arquivos…”. O que você receber também aparece aqui.",
            "Or use “Choose files…”. What you receive shows up here too."),
        new("", "Conecte um aparelho para começar a enviar.", "Connect a device to start sending."),
        new("", "%s · de %s", "%s · from %s"),
        new("", "enviado", "sent"),
        new("", "Rede lenta", "Slow network"),
        new("", "Este aparelho está no Wi-Fi de 2,4\u00A0GHz. Uma rede de 5\u00A0GHz é bem mais rápida, mas trocar agora interrompe a transferência.",
            "This device is on 2.4\u00A0GHz Wi-Fi. A 5\u00A0GHz network is much faster, but switching now interrupts this transfer."),
        new("", "Uma rede de 5\u00A0GHz ou ficar mais perto do roteador costuma ajudar, mas trocar de rede agora interrompe a transferência.",
            "A 5\u00A0GHz network or moving closer to the router usually helps, but switching networks now interrupts this transfer."),
        new("", "o arquivo chegou diferente do que saiu", "the file arrived different from what was sent"),
        new("", "o aparelho se desconectou", "the device disconnected"),
        new("", "não foi possível gravar no disco", "couldn't write to the disk"),
        new("", "o antivírus do Windows bloqueou o arquivo", "Windows antivirus blocked the file"),
        new("", "o arquivo ficou preso por outro programa (antivírus?)", "another program held on to the file (antivirus?)"),
        new("", "o arquivo sumiu da pasta antes de terminar (antivírus?)", "the file disappeared from the folder before it finished (antivirus?)"),
        new("", "o arquivo mudou no aparelho durante o envio", "the file changed on the device while it was being sent"),
        new("", "cancelado", "cancelled"),
        new("", "recusado", "declined"),
        new("", "não há espaço no disco", "there's no space left on the disk"),
        new("", "o aparelho não está conectado", "the device isn't connected"),
        new("", "a transferência falhou; o diagnóstico tem os detalhes", "the transfer failed; the diagnostics have the details"),
        new("", "o par encerrou a conexão", "the other side closed the connection"),
        new("", "o aparelho não respondeu", "the device didn't respond"),
        // Espelhamento
        new("", "Espelhamento", "Mirroring"),
        new("", "Parar", "Stop"),
        new("", "Pedindo o espelho…", "Requesting the mirror…"),
        new("", "Autorize no aparelho — ele vai pedir para usar a câmera.",
            "Authorise on the device — it will ask to use the camera."),
        new("", "Autorize no aparelho — o Android pede a captura no próprio sistema.",
            "Authorise on the device — Android asks for the capture in its own system prompt."),
        new("", "Estabelecendo a conexão de vídeo…", "Setting up the video connection…"),
        new("", "Ao vivo", "Live"),
        new("", "Espelhamento encerrado.", "Mirroring ended."),
        new("", "Controlar", "Control"),
        new("", "Parar controle", "Stop control"),
        new("", "Autorize no aparelho…", "Authorise on the device…"),
        new("", "O aparelho recusou o espelhamento.", "The device refused mirroring."),
        new("", "A captura de tela não foi autorizada no aparelho.", "Screen capture was not authorised on the device."),
        new("", "Este aparelho não sabe espelhar a tela.", "This device cannot mirror its screen."),
        new("", "Já existe um espelhamento em andamento.", "A mirroring session is already running."),
        new("", "O Android encerrou o espelhamento quando a tela bloqueou. Desbloqueie o aparelho e clique em Espelhar tela.",
            "Android ended the mirroring when the screen locked. Unlock the device and click Mirror screen."),
        new("", "A captura foi encerrada pelo sistema do aparelho.", "The device’s system ended the capture."),
        new("", "A conexão caiu.", "The connection dropped."),
        new("", "O espelhamento falhou no aparelho.", "Mirroring failed on the device."),
        new("", "a oferta chegou vazia", "the offer arrived empty"),
        new("", "este aparelho não oferece H.264, que é o que o Windows sabe decodificar", "this device doesn't offer H.264, which is what Windows can decode"),
        new("", "a conexão de vídeo não se estabeleceu", "the video connection couldn't be set up"),
        new("", "o decodificador de vídeo só existe no Windows", "the video decoder only exists on Windows"),
        // Controle — frases inteiras, não fragmentos: em Inglês a ordem das palavras muda.
        new("", "O aparelho recusou o controle.", "The device refused control."),
        new("", "Ligue o Obvevo em Configurações › Acessibilidade no aparelho.",
            "Turn on Obvevo in Settings › Accessibility on the device."),
        new("", "Sem espelhamento não há controle.", "Without mirroring there's no control."),
        new("", "O controle só funciona na mesma rede local.", "Control only works on the same local network."),
        new("", "Este aparelho não sabe ser controlado.", "This device can't be controlled."),
        new("", "O serviço de acessibilidade foi desligado no aparelho.", "The accessibility service was switched off on the device."),
        new("", "Eventos demais, rápido demais — o aparelho cortou o controle.", "Too many events, too fast — the device cut off control."),
        new("", "O controle terminou.", "Control ended."),
        new("", "O espelhamento parou por um erro; o diagnóstico tem os detalhes.",
            "Mirroring stopped because of an error; the diagnostics have the details."),
        new("", "Para %s", "To %s"),
        new("", "Área de transferência", "Clipboard"),
        new("", "A área de transferência só é lida no Windows", "The clipboard can only be read on Windows"),
        new("", "aparelho", "device"),
        new("", "Imagem e arquivos precisam da licença", "Images and files need a licence"),
        // Área de transferência
        new("", "Nada copiado", "Nothing copied"),
        new("", "A área de transferência está ocupada por outro programa. Tente de novo.", "The clipboard is in use by another program. Try again."),
        new("", "Grande demais (%s MB, máx. %s MB)", "Too large (%s MB, max. %s MB)"),
        new("", "Pastas não atravessam. Copie os arquivos de dentro delas.", "Folders can't be sent across. Copy the files inside them."),
        new("", "No máximo %s arquivos de uma vez", "At most %s files at a time"),
        new("", "O que está copiado não atravessa", "What's copied can't be sent across"),
        new("", "Só o começo do texto (%s) está na área de transferência do %s", "Only the beginning of the text (%s) is on %s's clipboard"),
        new("", "Na área de transferência do %s", "On %s's clipboard"),
        new("", "%s, sem confirmação. Num Obvevo anterior ao %s, só chega com a área de transferência universal ligada lá.", "%s, not confirmed. On Obvevo before %s, it only arrives with universal clipboard turned on there."),
        new("", "%s, sem confirmação. Só chega com a área de transferência universal ligada lá.", "%s, not confirmed. It only arrives with universal clipboard turned on there."),
        new("", "%s, sem confirmação", "%s, not confirmed"),
        new("", "O %s recusou: desligado para este PC lá", "%s declined: turned off for this PC there"),
        new("", "Grande demais para a área de transferência do %s. Ela vai como arquivo, se for aceita lá.", "Too large for %s's clipboard. It goes as a file, if it's accepted there."),
        new("", "O %s não põe esta imagem na área de transferência. Ela vai como arquivo, se for aceita lá.", "%s doesn't put this image on its clipboard. It goes as a file, if it's accepted there."),
        new("", "O %s não pôs na área de transferência: conteúdo que não atravessa", "%s didn't put it on its clipboard: content that can't be sent across"),
        new("", "O %s recusou", "%s declined"),
        new("", "O %s não conseguiu pôr na área de transferência", "%s couldn't put it on its clipboard"),
        new("", "O %s não está conectado", "%s isn't connected"),
        new("", "Não saiu para o %s: %s", "Didn't go out to %s: %s"),
        new("", "erro desconhecido", "unknown error"),
        new("", "Só o começo do texto (%s) foi enviado ao %s", "Only the beginning of the text (%s) was sent to %s"),
        new("", "Enviado ao %s", "Sent to %s"),
        new("", "O %s precisa do Obvevo 1.2 para receber imagem. Envie como arquivo.", "%s needs Obvevo 1.2 to receive images. Send it as a file."),
        new("", "O %s ainda não recebe imagem na área de transferência. Envie como arquivo.", "%s can't receive images on its clipboard yet. Send it as a file."),
        new("", "O %s precisa do Obvevo %s para receber senha", "%s needs Obvevo %s to receive passwords"),
        new("", "O %s não recebe senha", "%s can't receive passwords"),
        new("", "Onde gravar os arquivos recebidos", "Where to save received files"),
        new("", "Enviar por Obvevo", "Send with Obvevo"),
        new("", "O Obvevo envia arquivos.", "Obvevo sends files."),
        new("", "O Obvevo envia arquivos, não pastas.", "Obvevo sends files, not folders."),
        new("", "O Obvevo não conseguiu receber os arquivos.", "Obvevo couldn't receive the files."),
        new("", "O Obvevo demorou demais para receber os arquivos.", "Obvevo took too long to receive the files."),
        new("", "Recortar", "Cut"),
        new("", "Copiar", "Copy"),
        new("", "Colar", "Paste"),
    ];

    /// <summary>
    /// Static initializers run in textual order. Todas sits above this field and is already filled
    /// when ToDictionary runs; moved below it, Todas would still be null and type initialization
    /// would fail. ToDictionary also throws on a repeated Pt, so every Portuguese text in Todas
    /// must appear only once. Pairs with no constant above, such as the clipboard phrases,
    /// translate the same way, since lookup goes by text alone.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles =
        Todas.ToDictionary(f => f.Pt, f => f.En, StringComparer.Ordinal);

    /// <summary>
    /// The delegate is created once, during type initialization, and points at T. Each call through
    /// it therefore checks ScreenTextos.EmIngles at that moment, the same as calling T directly.
    /// </summary>
    public static readonly Func<string, string> Tradutor = T;
}
