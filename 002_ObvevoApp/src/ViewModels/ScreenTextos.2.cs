/*
 * Holds the Portuguese texts of the virtual-display screens and turns them into the text to show.
 * EmIngles picks the language from ForcarIngles or, when that is null, from the current UI
 * culture. T looks the exact Portuguese string up in an English table built from Todas and returns
 * it unchanged when there is no match. F runs T first and then fills each `%s` marker in order
 * with the next value. Marcadores counts markers the same way F finds them, so the Portuguese and
 * English texts of a phrase can be compared by marker count.
 */
using System.Globalization;
using System.Text;

namespace Obvevo.App.ViewModels;

/// <summary>Textos das telas do monitor virtual, em português, com a versão em
/// inglês de cada um.</summary>
public static partial class ScreenTextos
{
    /// <summary>
    /// Each constant is both the Portuguese text on screen and the key for its English version. The
    /// lookup compares ordinally, so a caller must pass the constant or an identical string. Every
    /// Portuguese text listed in Todas must be distinct, because the table is built with
    /// ToDictionary, which throws on a repeated key while the class is being initialized. After
    /// that, every member of ScreenTextos fails with a TypeInitializationException.
    /// </summary>
    public const string UsarComoMonitor = "Usar o tablet como monitor";
    public const string UsarQualTablet = "Usar qual tablet como monitor?";
    public const string NenhumTablet = "Nenhum tablet conectado";
    /// <summary>
    /// The `%s` is replaced by F with the first value passed, such as the tablet's name. The
    /// English text keeps a single marker too, so both languages take the same arguments.
    /// </summary>
    public const string MonitorPeloCabo = "Monitor: %s pelo cabo";
    public const string MonitorPeloWifi = "Monitor: %s pelo Wi-Fi";
    public const string Preparando = "Preparando o monitor…";
    /// <summary>
    /// The marker takes the number of seconds as a value, so F(Pausado, 45) gives "Monitor pausado.
    /// O tablet pode voltar em até 45 s".
    /// </summary>
    public const string Pausado = "Monitor pausado. O tablet pode voltar em até %s s";
    public const string TrazerJanelas = "Trazer as janelas para a tela principal";
    public const string Desconectar = "Desconectar o monitor";
    public const string EspelharPrincipal = "Espelhar a tela principal";
    public const string UsarOutroMonitor = "Usar outro monitor do PC";
    public const string EscolherMonitor = "Escolher monitor";
    public const string OrganizarMonitores = "Organizar monitores…";
    public const string MonitorBloqueado = "Monitor: %s · PC bloqueado";
    public const string AguardandoResposta = "%s está esperando a sua resposta";
    public const string SemOutroMonitor = "Nenhum outro monitor neste PC";
    public const string FraseDoAdaptador = "Sem outro monitor ligado, o tablet espelha a tela principal. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como um monitor de verdade, sem instalar nada. Depois escolha Usar outro monitor do PC.";
    public const string TituloDoAdaptador = "O tablet está espelhando a tela principal";
    /// <summary>
    /// Three markers are filled in order: name, width, then height. F(ItemDeMonitor, "Tela 2",
    /// 1920, 1080) gives "Tela 2 · 1920×1080". The English text keeps the same order because F
    /// fills markers by position, not by meaning.
    /// </summary>
    public const string ItemDeMonitor = "%s · %s×%s";
    public const string TelaPrincipal = "Tela principal";
    public const string Ocupado = "O PC já está usando %s como monitor";
    public const string TabletDesatualizado = "Atualize o Obvevo no tablet para usar o monitor";
    public const string DesbloqueieOTablet = "Desbloqueie o tablet para continuar";
    public const string LicencaAcabou = "A licença do Obvevo acabou";
    public const string AbrirAjustes = "Abrir Ajustes";
    public const string ErroInterno = "O monitor parou por um erro. Tente de novo; o diagnóstico tem os detalhes.";
    public const string EstendidoIndisponivel = "O monitor estendido não está disponível neste PC. O espelho continua disponível.";
    public const string Chamando = "Chamando %s…";
    public const string ConviteRecusado = "%s recusou o convite";
    public const string TabletOcupado = "%s está ocupado agora";
    public const string NaoChamou = "Não foi possível chamar o tablet. Abra o Obvevo nele e tente de novo.";
    public const string MotorIndisponivel = "O monitor não está disponível nesta versão do app.";
    public const string TituloDaJanela = "Monitor do PC";
    public const string ConsentimentoEstender = "%s quer ser monitor deste PC";
    public const string CorpoEstender = "Ele vai mostrar o que estiver nesse monitor e, com o toque ligado, poderá mover o cursor e clicar.";
    public const string ConsentimentoEspelhar = "%s quer espelhar a tela principal deste PC";
    public const string CorpoEspelhar = "Ele vai mostrar tudo o que aparece na tela do PC e, com o toque ligado, poderá mover o cursor e clicar em qualquer lugar.";
    public const string MonitorMostrado = "Monitor: %s";
    public const string Recusar = "Recusar";
    public const string Permitir = "Permitir";
    public const string PrazoDoConsentimento = "Sem resposta em %s s, o pedido é recusado.";
    public const string PausadoTitulo = "Monitor do tablet pausado";
    /// <summary>
    /// Unlike Pausado, the number of seconds is written into the text itself here, in both
    /// languages, and no value is substituted.
    /// </summary>
    public const string PausadoCorpo = "O tablet pode voltar em até 60 s sem pedir de novo.";
    public const string EncerrarAgora = "Encerrar agora";
    public const string Fechar = "Fechar";
    public const string PrepararTitulo = "Preparar o monitor";
    public const string PrepararApoio = "Nada para instalar no Windows.";
    public const string OutroMonitorTitulo = "Outro monitor do PC";
    public const string OutroMonitorTexto = "Para estender a área de trabalho, o tablet mostra um monitor que já existe no PC além do principal. Sem um segundo monitor, use um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como monitor de verdade, sem driver. O espelho funciona sem isso.";
    public const string Encontrado = "Encontrado: %s";
    public const string ToqueTitulo = "Toque";
    public const string ToqueTexto = "O toque no tablet move o cursor e clica. Ele não alcança janelas abertas como administrador nem os pedidos de permissão do Windows.";
    public const string Pronto = "Pronto";
    public const string PrepararMenu = "Preparar o monitor…";
    public const string SecaoScreen = "OBVEVO SCREEN";
    public const string ApoioDosAjustes = "Use um tablet ou celular Android como monitor deste PC, pelo Wi-Fi. Incluso na sua licença.";
    public const string Modo = "Modo";
    public const string Monitor = "Monitor";
    public const string ToqueControlaOPc = "O toque no tablet controla o PC";
    public const string GerarDiagnostico = "Gerar diagnóstico do monitor";
    public const string DiagnosticoGerado = "Diagnóstico gravado em %s";
    public const string DiagnosticoIndisponivel = "O diagnóstico do monitor ainda não está disponível nesta versão do app.";
    public const string SecaoMonitor = "MONITOR";
    public const string CaboPergunta = "%s ligado no cabo. Usar este tablet como monitor?";
    public const string SempreNesteTablet = "Sempre neste tablet";
    public const string SoAgora = "Só agora";
    public const string AgoraNao = "Agora não";
    public const string NaoPerguntar = "Não perguntar para este aparelho";
    public const string CriarMonitorVirtual = "Criar monitor virtual";
    public const string CriarMonitorVirtualApoio = "O Windows vai pedir permissão uma vez: responda Sim (e Instalar, se ele perguntar).";
    public const string CriandoMonitorVirtual = "Criando o monitor virtual…";
    public const string MonitorVirtualCriado = "Monitor virtual criado: o tablet já pode estender a tela.";
    public const string MonitorVirtualReiniciar = "Reinicie o PC para terminar de criar o monitor virtual.";
    public const string MonitorVirtualNaoApareceu = "O monitor virtual foi criado, mas o Windows não o ligou. Abra Organizar monitores… e escolha Estender estas telas.";
    public const string MonitorVirtualAssinatura = "O Windows deste PC não aceitou o driver do monitor virtual. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como monitor de verdade.";
    public const string MonitorVirtualRecusado = "O monitor virtual não foi criado porque a permissão foi recusada. Tente de novo e responda Sim (e Instalar, se o Windows perguntar).";
    public const string MonitorVirtualBloqueado = "As regras deste PC não deixam instalar drivers. Peça a quem cuida do PC, ou ligue um adaptador HDMI “fantasma” (dummy plug).";
    public const string MonitorVirtualPacote = "Os arquivos do monitor virtual estão faltando ou danificados. Reinstale o Obvevo e tente de novo.";
    public const string MonitorVirtualErro = "Não foi possível criar o monitor virtual; o diagnóstico tem os detalhes. Para estender sem ele, ligue um adaptador HDMI “fantasma” (dummy plug).";
    public const string MonitorVirtualDaPessoa = "Este PC já tem o Virtual Display Driver, mas o monitor dele está desligado. Ligue-o no VDD Control ou no Gerenciador de Dispositivos.";
    public const string MonitorVirtualDaPessoaSemDriver = "Este PC tem uma instalação do Virtual Display Driver que não terminou (o dispositivo ficou sem driver), e o Obvevo não mexe no que não instalou. Peça a quem cuida do PC para removê-la no Gerenciador de Dispositivos — o diagnóstico diz qual é — e tente de novo, ou ligue um adaptador HDMI “fantasma” (dummy plug).";
    public const string RemoverMonitorVirtual = "Remover monitor virtual";
    public const string RemoverMonitorVirtualApoio = "Tira o monitor virtual que o Obvevo instalou. O Windows vai pedir permissão.";
    public const string RemovendoMonitorVirtual = "Removendo o monitor virtual…";
    public const string MonitorVirtualRemovido = "Monitor virtual removido.";
    public const string MonitorVirtualRemovidoReiniciar = "Monitor virtual removido. Reinicie o PC para terminar.";
    public const string MonitorVirtualRemocaoRecusada = "O monitor virtual continua: a permissão foi recusada.";
    public const string MonitorVirtualNaoRemovido = "Não foi possível remover o monitor virtual; o diagnóstico tem os detalhes.";

    /// <summary>Força o idioma: <c>true</c> para inglês, <c>false</c> para
    /// português, <c>null</c> para seguir o idioma do Windows.</summary>
    public static bool? ForcarIngles { get; set; }

    /// <summary>Inglês sempre que o idioma da interface não for o português,
    /// a menos que <see cref="ForcarIngles"/> diga outra coisa.</summary>
    public static bool EmIngles
    {
        get
        {
            // The property is read once into a local, so the HasValue check and the returned value
            // come from the same setting.
            var forcado = ForcarIngles;
            // With nothing forced, only a UI culture whose two-letter code is "pt" keeps
            // Portuguese. That means pt-BR and pt-PT stay in Portuguese, while en-US, es-ES and
            // the invariant culture (code "iv") all switch to English.
            if (!forcado.HasValue)
                return !string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "pt", StringComparison.OrdinalIgnoreCase);
            // A forced true selects English and a forced false selects Portuguese, whatever the
            // Windows language is.
            return forcado.GetValueOrDefault();
        }
    }

    /// <summary>A frase no idioma da interface; sem tradução, fica a original.</summary>
    public static string T(string pt)
    {
        // The text comes back unchanged in two cases: Portuguese is active, or the string is not a
        // key in the table. The second case covers any string typed elsewhere that differs by even
        // one character, such as "..." written instead of "…" or straight quotes instead of curly
        // ones.
        if (!EmIngles || !Ingles.TryGetValue(pt, out var en))
            return pt;
        return en;
    }

    /// <summary>Traduz a frase e troca cada <c>%s</c> pelo valor seguinte;
    /// marcador sem valor vira vazio.</summary>
    public static string F(string pt, params object[] valores)
    {
        // Translation happens before substitution, so the markers are read from the English text
        // when English is active. The values must therefore appear in the same order in both
        // versions.
        var texto = T(pt);
        // The extra 32 characters are only an initial capacity hint for the inserted values; the
        // builder grows past it if needed.
        var saida = new StringBuilder(texto.Length + 32);
        var proximo = 0;
        for (var i = 0; i < texto.Length; i++)
        {
            // Only a `%` directly followed by `s` counts as a marker. A lone `%`, a `%` at the
            // very end (the i + 1 check guards the index), or a sequence like `%d` is copied as it
            // is. There is no escape, so a literal "%s" can't be shown.
            if (texto[i] == '%' && i + 1 < texto.Length && texto[i + 1] == 's')
            {
                // Values are formatted with the invariant culture, so numbers never pick up the
                // user's group or decimal separators. A null value becomes an empty string. A
                // marker with no value left also becomes empty, and extra values beyond the last
                // marker are ignored. For example, F("%s e %s", "A") gives "A e ".
                saida.Append(proximo < valores.Length
                    ? Convert.ToString(valores[proximo], CultureInfo.InvariantCulture)
                    : string.Empty);
                // The value index moves forward even when the marker was filled with empty. Each
                // marker therefore uses up exactly one position.
                proximo++;
                // This skips the `s`, so the loop's own increment resumes right after the marker
                // and the letter is never copied.
                i++;
            }
            else
            {
                // Every character that is not part of a marker, including Unicode ones such as "…"
                // or "×", is copied in order.
                saida.Append(texto[i]);
            }
        }
        return saida.ToString();
    }

    /// <summary>Quantos <c>%s</c> a frase tem.</summary>
    public static int Marcadores(string frase)
    {
        var total = 0;
        // The search is ordinal and resumes two characters past each match, so matches never
        // overlap. "%s%s" counts 2, "%%s" counts 1, and an empty phrase counts 0. This agrees with
        // how F scans the same text, so the count equals the number of values F will consume.
        for (var i = frase.IndexOf("%s", StringComparison.Ordinal); i >= 0; i = frase.IndexOf("%s", i + 2, StringComparison.Ordinal))
            total++;
        // Only this count is returned. Comparing it between a phrase's Portuguese and English
        // texts is left to the caller.
        return total;
    }

    /// <summary>Todas as frases que o app mostra, para a tarefa de tradução conferir.</summary>
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        new("PC1", UsarComoMonitor, "Use tablet as a display"),
        new("PC1", UsarQualTablet, "Use which tablet as a display?"),
        new("PC1", NenhumTablet, "No tablet connected"),
        new("PC2", MonitorPeloCabo, "Display: %s via cable"),
        new("PC3", MonitorPeloWifi, "Display: %s via Wi-Fi"),
        new("PC4", Preparando, "Preparing the display…"),
        new("PC5", Pausado, "Display paused. The tablet can come back within %s s"),
        new("PC6", TrazerJanelas, "Bring windows to the main screen"),
        new("PC7", Desconectar, "Disconnect display"),
        new("PC9", EspelharPrincipal, "Mirror the main screen"),
        new("PC8", UsarOutroMonitor, "Use another PC display"),
        new("", EscolherMonitor, "Choose display"),
        new("PC11", OrganizarMonitores, "Arrange displays…"),
        new("", MonitorBloqueado, "Display: %s · PC locked"),
        new("", AguardandoResposta, "%s is waiting for your answer"),
        new("PC19", SemOutroMonitor, "No other display on this PC"),
        new("PC19", FraseDoAdaptador, "With no other display connected, the tablet mirrors the main screen. To extend, plug in an HDMI “dummy plug” adapter: Windows sees it as a real display, with nothing to install. Then choose Use another PC display."),
        new("PC19", TituloDoAdaptador, "The tablet is mirroring the main screen"),
        new("", ItemDeMonitor, "%s · %s×%s"),
        new("", TelaPrincipal, "Main screen"),
        new("PC22", Ocupado, "The PC is already using %s as a display"),
        new("PC23", TabletDesatualizado, "Update Obvevo on the tablet to use it as a display"),
        new("PC24", DesbloqueieOTablet, "Unlock the tablet to continue"),
        new("PC25", LicencaAcabou, "Obvevo's licence has ended"),
        new("PC25", AbrirAjustes, "Open Settings"),
        new("", ErroInterno, "The display stopped because of an error. Try again; the diagnostics have the details."),
        new("PC19", EstendidoIndisponivel, "Extended display isn't available on this PC. Mirroring is still available."),
        new("", Chamando, "Calling %s…"),
        new("", ConviteRecusado, "%s declined the invitation"),
        new("", TabletOcupado, "%s is busy right now"),
        new("", NaoChamou, "Couldn't reach the tablet. Open Obvevo on it and try again."),
        new("", MotorIndisponivel, "The display isn't available in this version of the app."),
        new("PC20", TituloDaJanela, "PC display"),
        new("PC20", ConsentimentoEstender, "%s wants to be a display for this PC"),
        new("PC20", CorpoEstender, "It will show whatever is on that display and, with touch on, can move the pointer and click."),
        new("PC20", ConsentimentoEspelhar, "%s wants to mirror this PC's main screen"),
        new("PC20", CorpoEspelhar, "It will show everything on the PC's screen and, with touch on, can move the pointer and click anywhere."),
        new("PC20", MonitorMostrado, "Display: %s"),
        new("PC20", Recusar, "Decline"),
        new("PC20", Permitir, "Allow"),
        new("PC20", PrazoDoConsentimento, "With no answer in %s s, the request is declined."),
        new("PC21", PausadoTitulo, "Tablet display paused"),
        new("PC21", PausadoCorpo, "The tablet can come back within 60 s without asking again."),
        new("PC21", EncerrarAgora, "End now"),
        new("", Fechar, "Close"),
        new("G0", PrepararTitulo, "Set up the display"),
        new("G0", PrepararApoio, "Nothing to install on Windows."),
        new("G1", OutroMonitorTitulo, "Another PC display"),
        new("G1", OutroMonitorTexto, "To extend the desktop, the tablet shows a display the PC already has besides the main one. Without a second display, use an HDMI “dummy plug” adapter: Windows sees it as a real display, with no driver. Mirroring works without it."),
        new("G1", Encontrado, "Found: %s"),
        new("G3", ToqueTitulo, "Touch"),
        new("G3", ToqueTexto, "Touching the tablet moves the pointer and clicks. It can't reach windows opened as administrator or Windows permission prompts."),
        new("G4", Pronto, "Done"),
        new("G0", PrepararMenu, "Set up the display…"),
        new("A1", SecaoScreen, "OBVEVO SCREEN"),
        new("A1", ApoioDosAjustes, "Use an Android tablet or phone as a display for this PC, over Wi-Fi. Included in your licence."),
        new("A1", Modo, "Mode"),
        new("A1", Monitor, "Display"),
        new("A1", ToqueControlaOPc, "Touching the tablet controls the PC"),
        new("A1", GerarDiagnostico, "Export display diagnostics"),
        new("A1", DiagnosticoGerado, "Diagnostics saved to %s"),
        new("A1", DiagnosticoIndisponivel, "Display diagnostics aren't available in this version of the app yet."),
        new("", SecaoMonitor, "DISPLAY"),
        new("PC14", CaboPergunta, "%s is connected by cable. Use this tablet as a display?"),
        new("PC14", SempreNesteTablet, "Always on this tablet"),
        new("PC14", SoAgora, "Just this time"),
        new("PC14", AgoraNao, "Not now"),
        new("PC14", NaoPerguntar, "Don't ask for this device"),
        new("MV1", CriarMonitorVirtual, "Create virtual display"),
        new("MV1", CriarMonitorVirtualApoio, "Windows will ask for permission once: answer Yes (and Install, if it asks)."),
        new("MV1", CriandoMonitorVirtual, "Creating the virtual display…"),
        new("MV1", MonitorVirtualCriado, "Virtual display created: the tablet can now extend the screen."),
        new("MV1", MonitorVirtualReiniciar, "Restart the PC to finish creating the virtual display."),
        new("MV1", MonitorVirtualNaoApareceu, "The virtual display was created, but Windows didn't turn it on. Open Arrange displays… and choose Extend these displays."),
        new("MV1", MonitorVirtualAssinatura, "Windows on this PC didn't accept the virtual display driver. To extend, plug in an HDMI “dummy plug” adapter: Windows sees it as a real display."),
        new("MV1", MonitorVirtualRecusado, "The virtual display wasn't created because permission was refused. Try again and answer Yes (and Install, if Windows asks)."),
        new("MV1", MonitorVirtualBloqueado, "This PC's rules don't allow installing drivers. Ask whoever looks after the PC, or plug in an HDMI “dummy plug” adapter."),
        new("MV1", MonitorVirtualPacote, "The virtual display files are missing or damaged. Reinstall Obvevo and try again."),
        new("MV1", MonitorVirtualErro, "Couldn't create the virtual display; the diagnostics have the details. To extend without it, plug in an HDMI “dummy plug” adapter."),
        new("MV1", MonitorVirtualDaPessoa, "This PC already has the Virtual Display Driver, but its display is turned off. Turn it on in VDD Control or Device Manager."),
        new("MV1", MonitorVirtualDaPessoaSemDriver, "This PC has a Virtual Display Driver installation that didn't finish (the device was left without a driver), and Obvevo doesn't touch what it didn't install. Ask whoever looks after the PC to remove it in Device Manager — the diagnostics say which one — and try again, or plug in an HDMI “dummy plug” adapter."),
        new("MV2", RemoverMonitorVirtual, "Remove virtual display"),
        new("MV2", RemoverMonitorVirtualApoio, "Removes the virtual display that Obvevo installed. Windows will ask for permission."),
        new("MV2", RemovendoMonitorVirtual, "Removing the virtual display…"),
        new("MV2", MonitorVirtualRemovido, "Virtual display removed."),
        new("MV2", MonitorVirtualRemovidoReiniciar, "Virtual display removed. Restart the PC to finish."),
        new("MV2", MonitorVirtualRemocaoRecusada, "The virtual display is still there: permission was refused."),
        new("MV2", MonitorVirtualNaoRemovido, "Couldn't remove the virtual display; the diagnostics have the details."),
    ];
}
