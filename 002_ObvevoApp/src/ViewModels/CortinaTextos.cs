/*
 * Holds the tray curtain's phrases, with each Portuguese constant serving as both the text and its
 * own lookup key. T returns the Portuguese as given unless ScreenTextos.EmIngles is set and the
 * phrase has an English entry in the Ingles dictionary, which is built once from Todas. F runs T
 * first and then hands the chosen text and the values to ScreenTextos.Preencher to fill the %s
 * slots. A phrase that is missing from Todas is never an error and simply stays in Portuguese.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obvevo.App.ViewModels;

/// <summary>
/// As frases da cortina, em português e inglês. <c>T</c> traduz conforme o idioma escolhido
/// e <c>F</c> traduz e preenche os valores.
/// </summary>
public static class CortinaTextos
{
    /// <summary>
    /// Keys are compared ordinally, so a caller passing literal text must match these characters
    /// exactly, including the single ellipsis character.
    /// </summary>
    public const string Iniciando = "iniciando…";
    public const string ForaDoAr = "fora do ar";
    /// <summary>
    /// The %s takes the port number from Cortina.LinhaDeEstado, and the English pair keeps the same
    /// slot.
    /// </summary>
    public const string NoArSemPareados = "no ar na porta %s — nenhum aparelho pareado";
    public const string NoArNadaConectado = "no ar na porta %s — nada conectado";
    public const string MesmaRede = "Mesma rede";
    public const string VariosAparelhos = "%s aparelhos";
    public const string Reconectar = "Reconectar — fecha e refaz a conexão com os aparelhos";
    public const string Ajustes = "Ajustes";
    /// <summary>
    /// The hour count fills %s, and the h that follows is part of the text in both languages.
    /// </summary>
    public const string AvaliacaoTerminaEm = "A avaliação termina em %sh";
    public const string AvaliacaoTerminou = "A avaliação terminou — ative para continuar";
    public const string AbrirAjustesDeLicenca = "Abrir os ajustes de licença";
    /// <summary>
    /// These licence notices reach the screen through Cortina.AvisoDeLicenca, which calls T on
    /// whatever string it is handed. They therefore appear in English only when that string equals
    /// one of these constants.
    /// </summary>
    public const string LicencaReembolsada = "Licença reembolsada";
    public const string LicencaContestada = "Licença contestada";
    public const string PcDesativado = "Este PC foi desativado";
    public const string LicencaInativa = "A licença não está mais ativa";
    public const string EscolherArquivos = "Escolher arquivos…";
    public const string NenhumAparelhoConectado = "Nenhum aparelho conectado";
    public const string ConecteNaMesmaRede = "conecte o aparelho na mesma rede";
    public const string EmAndamento = "EM ANDAMENTO";
    public const string Recentes = "RECENTES";
    public const string VariosArquivos = "%s arquivos";
    public const string Abrir = "Abrir";
    public const string CopiarCaminho = "Copiar caminho";
    public const string CliqueParaAbrir = "Clique para abrir";
    public const string ParearAparelho = "Parear aparelho…";
    public const string Transferencias = "Transferências";
    public const string EnviarAreaDeTransferencia = "Enviar área de transferência";
    public const string TodosOsConectados = "Todos os conectados";
    public const string EspelharTela = "Espelhar tela";
    public const string UsarACamera = "Usar a câmera do celular";
    public const string SoOAndroid = "Só o Android manda a tela e a câmera; computador e iPhone não.";
    public const string SobreOObvevo = "Sobre o Obvevo";
    public const string Sair = "Sair";
    public const string Versao = "Versão %s";
    /// <summary>
    /// This maps to itself in Todas, so the English screen shows the same text.
    /// </summary>
    public const string Direitos = "© 2026 Fenteto Serviços Tech";
    public const string EstePc = "este PC · %s";
    public const string ComoInstalar = "Como instalar e usar";
    public const string TermosDeUso = "Termos de uso";
    public const string Privacidade = "Privacidade";
    public const string SoftwareDeTerceiros = "Software de terceiros";
    public const string Fechar = "Fechar";

    // Par de linguagens da cortina.
    public static string T(string pt) => ScreenTextos.EmIngles && Ingles.TryGetValue(pt, out string en) ? en : pt;
    /// <summary>
    /// F translates before filling the slots. For example, F(VariosAparelhos, 3) with English on
    /// passes "%s devices" and 3 to Preencher, so the slot sits in the translated sentence.
    /// </summary>
    public static string F(string pt, params object[] valores) => ScreenTextos.Preencher(T(pt), valores);
    /// <summary>
    /// Each entry pairs a constant with its English text. Referring to the constants rather than
    /// copying the text keeps a pair intact when the Portuguese wording changes.
    /// </summary>
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        new("", Iniciando, "starting…"),
        new("", ForaDoAr, "offline"),
        new("", NoArSemPareados, "up on port %s — no device paired"),
        new("", NoArNadaConectado, "up on port %s — nothing connected"),
        new("", MesmaRede, "Same network"),
        new("", VariosAparelhos, "%s devices"),
        new("", Reconectar, "Reconnect — closes and reopens the connection with your devices"),
        new("", Ajustes, "Settings"),
        new("", AvaliacaoTerminaEm, "Trial ends in %sh"),
        new("", AvaliacaoTerminou, "Trial over — activate to keep going"),
        new("", AbrirAjustesDeLicenca, "Open licence settings"),
        new("", LicencaReembolsada, "Licence refunded"),
        new("", LicencaContestada, "Licence disputed"),
        new("", PcDesativado, "This PC was deactivated"),
        new("", LicencaInativa, "The licence is no longer active"),
        new("", EscolherArquivos, "Choose files…"),
        new("", NenhumAparelhoConectado, "No device connected"),
        new("", ConecteNaMesmaRede, "connect the device to the same network"),
        new("", EmAndamento, "IN PROGRESS"),
        new("", Recentes, "RECENT"),
        new("", VariosArquivos, "%s files"),
        new("", Abrir, "Open"),
        new("", CopiarCaminho, "Copy path"),
        new("", CliqueParaAbrir, "Click to open"),
        new("", ParearAparelho, "Pair device…"),
        new("", Transferencias, "Transfers"),
        new("", EnviarAreaDeTransferencia, "Send clipboard"),
        new("", TodosOsConectados, "All connected"),
        new("", EspelharTela, "Mirror screen"),
        new("", UsarACamera, "Use the phone's camera"),
        new("", SoOAndroid, "Only Android can send its screen and camera; computers and iPhones can't."),
        new("", SobreOObvevo, "About Obvevo"),
        new("", Sair, "Quit"),
        new("", Versao, "Version %s"),
        new("", Direitos, Direitos),
        new("", EstePc, "this PC · %s"),
        new("", ComoInstalar, "How to install and use"),
        new("", TermosDeUso, "Terms of use"),
        new("", Privacidade, "Privacy"),
        new("", SoftwareDeTerceiros, "Third-party software"),
        new("", Fechar, "Close"),
    ];
    /// <summary>
    /// This must stay below Todas, because static initializers run in textual order and Todas would
    /// still be null here otherwise. ToDictionary throws on a repeated Portuguese key, so adding
    /// the same phrase twice breaks the type's initialization.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles = Todas.ToDictionary(f => f.Pt, f => f.En, System.StringComparer.Ordinal);
}
