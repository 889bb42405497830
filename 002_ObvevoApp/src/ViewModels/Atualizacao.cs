/*
 * Holds the update screen's Portuguese texts and turns them into English when the app is set to
 * English. Each text is a constant whose Portuguese wording is also its lookup key. Todas pairs
 * every constant with its English version, Ingles indexes those pairs, and T, F and Falha all go
 * through that lookup. AtualizacaoRotulos exposes some of the texts as bindable properties.
 * PedidoDaAtualizacao carries a version, a setup string and a reopen flag together.
 */
namespace Obvevo.App.ViewModels;

using Obvevo.Core.Atualizacao;
using Obvevo.Core.Novidades;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed record PedidoDaAtualizacao(
    VersaoDeMarketing Versao,
    string Setup,
    bool Reabrir);

// Os rótulos da tela, dados.
public sealed class AtualizacaoRotulos
{
    /// <summary>
    /// Each property calls T on every read. A binding that refreshes after a language switch
    /// therefore gets the other language without this object being rebuilt.
    /// </summary>
    public string SecaoAtualizacoes => AtualizacaoTextos.T("ATUALIZAÇÕES");
    public string ProcurarAutomaticamente => AtualizacaoTextos.T(AtualizacaoTextos.ProcurarAutomaticamente);
    public string ProcurarAutomaticamenteApoio => AtualizacaoTextos.T(AtualizacaoTextos.ProcurarAutomaticamenteApoio);
    public string InstalarSozinho => AtualizacaoTextos.T(AtualizacaoTextos.InstalarSozinho);
    public string InstalarSozinhoApoio => AtualizacaoTextos.T(AtualizacaoTextos.InstalarSozinhoApoio);
    public string ProcurarAgora => AtualizacaoTextos.T(AtualizacaoTextos.ProcurarAgora);
}

public static class AtualizacaoTextos
{
    public const string SecaoAtualizacoes = "ATUALIZAÇÕES";
    public const string ProcurarAutomaticamente = "Procurar atualizações automaticamente";
    public const string ProcurarAutomaticamenteApoio = "Uma vez por dia, com o app aberto.";
    public const string InstalarSozinho = "Baixar e instalar as próximas atualizações sozinho";
    public const string InstalarSozinhoApoio = "A versão nova é baixada e conferida em segundo plano e instalada quando nada estiver em andamento; o Obvevo fecha e abre de novo sozinho. Desligado, ela só é instalada quando você pedir.";
    public const string ProcurarAgora = "Procurar atualizações";
    /// <summary>
    /// Here %s marks where F puts a value. The English entry in Todas keeps the same number of %s
    /// marks, so the same arguments fit either template.
    /// </summary>
    public const string VersaoInstalada = "Versão instalada: %s";
    public const string Procurando = "Procurando atualizações…";
    public const string EstaAtualizado = "Você já tem a versão mais nova.";
    public const string VersaoNovaDisponivel = "A versão %s está disponível.";
    public const string PrecisaDeWindowsNovo = "A versão %s precisa de um Windows mais novo que o deste PC.";
    public const string NaoDeuParaProcurar = "Não deu para procurar atualizações agora. Tente de novo mais tarde.";
    public const string TituloDaJanela = "Atualização do Obvevo";
    public const string HaVersaoNova = "Há uma versão nova do Obvevo";
    public const string NovaEAtual = "A versão %s está disponível. Você tem a %s.";
    public const string SemNovidades = "As novidades desta versão estão na página do Obvevo.";
    public const string InstalarEReiniciar = "Instalar e reiniciar";
    public const string Depois = "Depois";
    public const string PularEstaVersao = "Pular esta versão";
    public const string Baixando = "Baixando a versão %s… %s%";
    public const string AbrindoOInstalador = "Abrindo o instalador…";
    public const string NaoDeuParaBaixar = "Não deu para baixar a atualização. Confira a internet e tente de novo.";
    public const string NaoDeuParaGravar = "Não deu para gravar a atualização no disco. Confira o espaço livre e tente de novo.";
    public const string NaoPassouNaConferencia = "A atualização baixada não passou na conferência de segurança e foi apagada. Nada foi instalado.";
    public const string NaoServeParaEstePc = "Esta atualização não serve para este PC. Nada foi instalado.";
    public const string InstaladorNaoAbriu = "O instalador não abriu. O Obvevo continua na versão %s.";
    public const string EsperandoOMonitor = "A instalação começa quando o monitor do %s for desligado.";
    public const string InstalarAgora = "Instalar agora";
    public const string VerificarAtualizacoes = "Verificar atualizações…";
    public const string VerDetalhes = "Ver detalhes";

    /// <summary>
    /// When the app is not in English, or the text has no entry, this returns the Portuguese text
    /// itself, so a caller always gets a usable string. The lookup is ordinal: the argument must
    /// match the constant's wording character for character for the English to be found.
    /// </summary>
    public static string T(string pt)
        => ScreenTextos.EmIngles && Ingles.TryGetValue(pt, out var en) ? en : pt;

    /// <summary>
    /// The text is translated before it is filled, so the values land in the English template when
    /// one exists instead of in the Portuguese one.
    /// </summary>
    public static string F(string pt, params object[] valores)
        => ScreenTextos.Preencher(T(pt), valores);

    public static string Falha(DesfechoDoDownload desfecho)
    {
        // Version, signature and size mismatches all get one message, because the user can act on
        // them the same way. Any outcome not listed, including ones added later, falls back to the
        // generic download message.
        var texto = desfecho switch
        {
            DesfechoDoDownload.VersaoDiferente
                or DesfechoDoDownload.AssinaturaInvalida
                or DesfechoDoDownload.TamanhoErrado => NaoPassouNaConferencia,
            DesfechoDoDownload.Recusado => NaoServeParaEstePc,
            DesfechoDoDownload.FalhaNoDisco => NaoDeuParaGravar,
            _ => NaoDeuParaBaixar,
        };
        // Example: FalhaNoDisco picks NaoDeuParaGravar, and in English mode this returns "Couldn't
        // save the update to disk. Check your free disk space and try again."
        return T(texto);
    }

    /// <summary>
    /// Every constant above has exactly one entry here, Portuguese first and English second. A
    /// constant added without an entry would show in Portuguese even in English mode, because T
    /// falls back to its key.
    /// </summary>
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        new Frase("", SecaoAtualizacoes, "UPDATES"),
        new Frase("", ProcurarAutomaticamente, "Check for updates automatically"),
        new Frase("", ProcurarAutomaticamenteApoio, "Once a day, while the app is open."),
        new Frase("", InstalarSozinho, "Automatically download and install updates in the future"),
        new Frase("", InstalarSozinhoApoio, "The new version is downloaded and checked in the background and installed when nothing is in progress; Obvevo closes and opens again by itself. When off, it's only installed when you ask."),
        new Frase("", ProcurarAgora, "Check for updates"),
        new Frase("", VersaoInstalada, "Installed version: %s"),
        new Frase("", Procurando, "Checking for updates…"),
        new Frase("", EstaAtualizado, "You already have the latest version."),
        new Frase("", VersaoNovaDisponivel, "Version %s is available."),
        new Frase("", PrecisaDeWindowsNovo, "Version %s needs a newer version of Windows than this PC has."),
        new Frase("", NaoDeuParaProcurar, "Couldn't check for updates right now. Try again later."),
        new Frase("", TituloDaJanela, "Obvevo update"),
        new Frase("", HaVersaoNova, "A new version of Obvevo is available"),
        new Frase("", NovaEAtual, "Version %s is available. You have %s."),
        new Frase("", SemNovidades, "The release notes for this version are on the Obvevo website."),
        new Frase("", InstalarEReiniciar, "Install and restart"),
        new Frase("", Depois, "Later"),
        new Frase("", PularEstaVersao, "Skip this version"),
        new Frase("", Baixando, "Downloading version %s… %s%"),
        new Frase("", AbrindoOInstalador, "Starting the installer…"),
        new Frase("", NaoDeuParaBaixar, "Couldn't download the update. Check your internet connection and try again."),
        new Frase("", NaoDeuParaGravar, "Couldn't save the update to disk. Check your free disk space and try again."),
        new Frase("", NaoPassouNaConferencia, "The downloaded update failed the security check and was deleted. Nothing was installed."),
        new Frase("", NaoServeParaEstePc, "This update isn't meant for this PC. Nothing was installed."),
        new Frase("", InstaladorNaoAbriu, "The installer didn't open. Obvevo is still on version %s."),
        new Frase("", EsperandoOMonitor, "Installation starts when the display on %s is turned off."),
        new Frase("", InstalarAgora, "Install now"),
        new Frase("", VerificarAtualizacoes, "Check for updates…"),
        new Frase("", VerDetalhes, "See details"),
    ];

    /// <summary>
    /// This is built once from Todas when the class is first used. It must stay below Todas,
    /// because static initializers run in source order and moving it above would read Todas before
    /// it is set. Two entries with the same Portuguese text would make ToDictionary throw, and the
    /// class would then fail to initialize.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles =
        Todas.ToDictionary(static f => f.Pt, static f => f.En, StringComparer.Ordinal);
}
