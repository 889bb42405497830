/*
 * Holds the Portuguese texts of the tablet-as-display feature, a registry that pairs each one with
 * a policy ID and its English text, and helpers that pick the language and fill the %s markers. T
 * takes one of the Portuguese constants and, when English is active, looks that exact text up in a
 * dictionary built once from Todas. If there is no entry, it returns the Portuguese unchanged. F
 * does the same lookup and then passes the chosen text to Preencher, which replaces each %s in
 * order. EmIngles decides the language on every call, from the ForcarIngles override or else
 * IdiomaDoApp.SistemaEmIngles. Marcadores counts markers in the same left-to-right way that
 * Preencher consumes them.
 */
using System.Globalization;
using System.Text;

namespace Obvevo.App.ViewModels;

/// <summary>O texto do Obvevo Screen em português-BR com o equivalente em inglês.</summary>
public static class ScreenTextos
{
    /// <summary>
    /// Each constant's value is both the Portuguese text shown and the key T uses to find the
    /// English. The matching Frase in Todas refers to the constant itself, not a copy of its text,
    /// so editing a Portuguese string here keeps the pair linked. A constant whose text matches no
    /// entry in Todas is always shown in Portuguese.
    /// </summary>
    public const string UsarComoMonitor = "Usar o tablet como monitor";
    public const string UsarQualTablet = "Usar qual tablet como monitor?";
    public const string NenhumTablet = "Nenhum tablet conectado";
    /// <summary>
    /// The single marker is filled by F with its first value. For example, F(MonitorPeloCabo,
    /// "iPad") gives "Monitor: iPad pelo cabo", or "Display: iPad via cable" when EmIngles is true,
    /// because T picks the template before Preencher fills it.
    /// </summary>
    public const string MonitorPeloCabo = "Monitor: %s pelo cabo";
    public const string MonitorPeloWifi = "Monitor: %s pelo Wi-Fi";
    public const string Preparando = "Preparando o monitor…";
    /// <summary>
    /// The marker takes a count of seconds. F(Pausado, 60) gives "Monitor pausado. O tablet pode
    /// voltar em até 60 s". Values are turned into text with the invariant culture, so a number
    /// prints the same whatever the PC's regional settings are.
    /// </summary>
    public const string Pausado = "Monitor pausado. O tablet pode voltar em até %s s";
    public const string TrazerJanelas = "Trazer as janelas para a tela principal";
    public const string Desconectar = "Desconectar o monitor";
    public const string EspelharPrincipal = "Espelhar a tela principal";
    public const string UsarOutroMonitor = "Usar outro monitor do PC";
    /// <summary>
    /// This text is registered in Todas with an empty ID. It still translates, because the lookup
    /// in T uses only the Portuguese text and never the ID.
    /// </summary>
    public const string EscolherMonitor = "Escolher monitor";
    public const string OrganizarMonitores = "Organizar monitores…";
    /// <summary>
    /// Two pieces of text are joined by a middle dot, and the one marker is filled by F. Calling T
    /// alone on this constant would leave the literal %s in the text.
    /// </summary>
    public const string MonitorBloqueado = "Monitor: %s · PC bloqueado";
    public const string AguardandoResposta = "%s está esperando a sua resposta";
    public const string SemOutroMonitor = "Nenhum outro monitor neste PC";
    /// <summary>
    /// A long paragraph with no markers, so T is enough to show it. Its English entry in Todas must
    /// be kept in step by hand when this wording changes.
    /// </summary>
    public const string FraseDoAdaptador = "Sem outro monitor ligado, o tablet espelha a tela principal. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como um monitor de verdade, sem instalar nada. Depois escolha Usar outro monitor do PC.";
    public const string TituloDoAdaptador = "O tablet está espelhando a tela principal";
    /// <summary>
    /// The three markers are filled in order. F(ItemDeMonitor, "Monitor 2", 1920, 1080) gives
    /// "Monitor 2 · 1920×1080". The English template is the same, so the result is identical in
    /// both languages. With only two values the last marker becomes empty: "Monitor 2 · 1920×".
    /// </summary>
    public const string ItemDeMonitor = "%s · %s×%s";
    public const string TelaPrincipal = "Tela principal";
    /// O aviso quando o tablet pede um PC que já está servindo outro aparelho.
    public const string Ocupado = "O PC já está usando %s como monitor";
    /// <summary>
    /// Has no marker, so it is meant for T. Passing values to F anyway leaves the text unchanged,
    /// because Preencher ignores values that have no marker to fill.
    /// </summary>
    public const string TabletDesatualizado = "Atualize o Obvevo no tablet para usar o monitor";
    public const string DesbloqueieOTablet = "Desbloqueie o tablet para continuar";
    public const string LicencaAcabou = "A licença do Obvevo acabou";
    public const string AbrirAjustes = "Abrir Ajustes";
    public const string ErroInterno = "O monitor parou por um erro. Tente de novo; o diagnóstico tem os detalhes.";
    public const string EstendidoIndisponivel = "O monitor estendido não está disponível neste PC. O espelho continua disponível.";
    /// <summary>
    /// The marker is filled by F. A null value is written through Convert.ToString with the
    /// invariant culture, which gives an empty string for null, so the result would read "Chamando
    /// …".
    /// </summary>
    public const string Chamando = "Chamando %s…";
    public const string ConviteRecusado = "%s recusou o convite";
    public const string TabletOcupado = "%s está ocupado agora";
    public const string NaoChamou = "Não foi possível chamar o tablet. Abra o Obvevo nele e tente de novo.";
    public const string MotorIndisponivel = "O monitor não está disponível nesta versão do app.";
    public const string TituloDaJanela = "Monitor do PC";
    /// <summary>
    /// One of a pair with ConsentimentoEspelhar. Both take one value through F and share the PC20
    /// ID in Todas, along with the body texts and buttons that follow.
    /// </summary>
    public const string ConsentimentoEstender = "%s quer ser monitor deste PC";
    public const string CorpoEstender = "Ele vai mostrar o que estiver nesse monitor e, com o toque ligado, poderá mover o cursor e clicar.";
    public const string ConsentimentoEspelhar = "%s quer espelhar a tela principal deste PC";
    public const string CorpoEspelhar = "Ele vai mostrar tudo o que aparece na tela do PC e, com o toque ligado, poderá mover o cursor e clicar em qualquer lugar.";
    public const string MonitorMostrado = "Monitor: %s";
    public const string Recusar = "Recusar";
    public const string Permitir = "Permitir";
    /// <summary>
    /// The marker takes the number of seconds before the request is declined.
    /// F(PrazoDoConsentimento, 30) gives "Sem resposta em 30 s, o pedido é recusado."
    /// </summary>
    public const string PrazoDoConsentimento = "Sem resposta em %s s, o pedido é recusado.";
    public const string PausadoTitulo = "Monitor do tablet pausado";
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
    public const string ApoioDosAjustes = "Use um tablet Android ou um iPad como monitor deste PC, pelo Wi-Fi ou, no iPad, também pelo cabo. Incluso na sua licença.";
    public const string Modo = "Modo";
    public const string Monitor = "Monitor";
    public const string ToqueControlaOPc = "O toque no tablet controla o PC";
    public const string GerarDiagnostico = "Gerar diagnóstico do monitor";
    /// <summary>
    /// The marker receives a file path. A string value passes through Convert.ToString unchanged,
    /// so backslashes and spaces in the path appear exactly as given.
    /// </summary>
    public const string DiagnosticoGerado = "Diagnóstico gravado em %s";
    public const string DiagnosticoIndisponivel = "O diagnóstico do monitor ainda não está disponível nesta versão do app.";
    public const string SecaoMonitor = "MONITOR";
    public const string CaboPergunta = "%s ligado no cabo. Usar este tablet como monitor?";
    public const string SempreNesteTablet = "Sempre neste tablet";
    public const string SoAgora = "Só agora";
    public const string AgoraNao = "Agora não";
    public const string NaoPerguntar = "Não perguntar para este aparelho";
    public const string CaboSemServicoDaApple = "Para usar o iPad pelo cabo, instale o app Dispositivos Apple da Microsoft Store e abra-o uma vez com o iPad ligado.";
    public const string AbrirMicrosoftStore = "Abrir a Microsoft Store";
    public const string CaboSoNoX64 = "Pelo cabo, o iPad só funciona em PCs x64 por enquanto. Pelo Wi-Fi, funciona.";
    public const string IPadLigadoNoCabo = "iPad ligado no cabo";
    public const string IPadConectadoPeloCabo = "iPad conectado pelo cabo";
    public const string EsquecerEsteCabo = "Esquecer este cabo";
    public const string AjustarMonitorVirtual = "Ajustar o monitor virtual a este iPad";
    /// <summary>
    /// This text is identical to CriarMonitorVirtualApoio and has no entry of its own in Todas.
    /// Because T looks up by text, it still gets that entry's English. Giving it a separate entry
    /// would make ToDictionary throw on the duplicate key.
    /// </summary>
    public const string AjustarMonitorVirtualApoio = "O Windows vai pedir permissão uma vez: responda Sim (e Instalar, se ele perguntar).";
    public const string AjustandoMonitorVirtual = "Ajustando o monitor virtual…";
    public const string MonitorVirtualAjustado = "Monitor virtual ajustado a este iPad.";
    public const string MonitorVirtualAjusteReiniciar = "Reinicie o PC para terminar de ajustar o monitor virtual.";
    public const string MonitorVirtualAjusteRecusado = "O monitor virtual ficou como estava: a permissão foi recusada.";
    public const string MonitorVirtualAjusteDaPessoa = "O monitor virtual deste PC não foi instalado pelo Obvevo, e o Obvevo não mexe na configuração dele.";
    public const string MonitorVirtualAjusteErro = "Não foi possível ajustar o monitor virtual; o diagnóstico tem os detalhes.";
    public const string CriarMonitorVirtual = "Criar monitor virtual";
    /// <summary>
    /// This is the registered copy of the permission hint. Its MV1 entry supplies the English for
    /// every constant with the same Portuguese wording.
    /// </summary>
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
    /// <summary>
    /// Contains product and tool names that the English entry repeats word for word. Changing them
    /// here needs the same change in the MV1 entry of Todas.
    /// </summary>
    public const string MonitorVirtualDaPessoa = "Este PC já tem o Virtual Display Driver, mas o monitor dele está desligado. Ligue-o no VDD Control ou no Gerenciador de Dispositivos.";
    public const string MonitorVirtualDaPessoaSemDriver = "Este PC tem uma instalação do Virtual Display Driver que não terminou (o dispositivo ficou sem driver), e o Obvevo não mexe no que não instalou. Peça a quem cuida do PC para removê-la no Gerenciador de Dispositivos — o diagnóstico diz qual é — e tente de novo, ou ligue um adaptador HDMI “fantasma” (dummy plug).";
    public const string MonitorVirtualPronto = "Monitor virtual pronto. Ele aparece quando o tablet estender a tela.";
    public const string ItemDoMonitorVirtual = "Monitor virtual";
    public const string RemoverMonitorVirtual = "Remover monitor virtual";
    public const string RemoverMonitorVirtualApoio = "Tira o monitor virtual que o Obvevo instalou. O Windows vai pedir permissão.";
    public const string RemovendoMonitorVirtual = "Removendo o monitor virtual…";
    public const string MonitorVirtualRemovido = "Monitor virtual removido.";
    public const string MonitorVirtualRemovidoReiniciar = "Monitor virtual removido. Reinicie o PC para terminar.";
    public const string MonitorVirtualRemocaoRecusada = "O monitor virtual continua: a permissão foi recusada.";
    public const string MonitorVirtualNaoRemovido = "Não foi possível remover o monitor virtual; o diagnóstico tem os detalhes.";

    /// Força o idioma inglês ou o português; nulo, vale o idioma do sistema.
    public static bool? ForcarIngles { get; set; }

    /// <summary>
    /// Read again on every call to T, so setting ForcarIngles takes effect on the next lookup with
    /// no cache to clear. Null falls back to IdiomaDoApp.SistemaEmIngles, true forces English, and
    /// false forces Portuguese.
    /// </summary>
    public static bool EmIngles => ForcarIngles ?? IdiomaDoApp.SistemaEmIngles;

    /// O texto no idioma desta sessão; sem equivalente para ele, o português da folha.
    public static string T(string pt)
        => EmIngles && Ingles.TryGetValue(pt, out string? en) ? en : pt;

    /// Como <see cref="T"/>, com os marcadores %s preenchidos na ordem.
    public static string F(string pt, params object[] valores)
        => Preencher(T(pt), valores);

    /// Troca os marcadores %s pelos valores, em ordem; os que faltam ficam vazios.
    internal static string Preencher(string modelo, params object[] valores)
    {
        // The extra 32 characters are only an initial capacity for the filled values. The builder
        // grows when the values are longer, so this number does not limit the output.
        StringBuilder texto = new(modelo.Length + 32);
        // Counts every marker met, including markers past the end of valores. This keeps marker
        // number n paired with value number n.
        int usados = 0;
        for (int i = 0; i < modelo.Length; i++)
        {
            // Only the exact pair "%s" is a marker. A '%' followed by another character, or a '%'
            // as the last character, is copied as it is. There is no escape, so "%%s" keeps the
            // first '%' and still replaces the "%s" after it.
            if (modelo[i] == '%' && i + 1 < modelo.Length && modelo[i + 1] == 's')
            {
                // Markers beyond the supplied values become empty, and values beyond the markers
                // are ignored. The invariant culture keeps numbers such as 1.5 written as "1.5"
                // rather than a locale form like "1,5".
                texto.Append(usados < valores.Length ? Convert.ToString(valores[usados], CultureInfo.InvariantCulture) : string.Empty);
                usados++;
                // Skips the 's' of the marker so it is not copied on the next pass of the loop.
                i++;
            }
            else texto.Append(modelo[i]);
        }
        // For a template with no markers, this returns a copy equal to the template, which is the
        // same result T alone would give.
        return texto.ToString();
    }

    /// Os marcadores %s de uma frase.
    public static int Marcadores(string frase)
    {
        // Gives the same count as the number of values Preencher would use for the same text.
        // Comparing Marcadores(f.Pt) with Marcadores(f.En) shows whether both languages of a Frase
        // take the same number of values.
        int quantos = 0;
        // Each search restarts two characters past the last match. Since '%' and 's' differ, two
        // "%s" can never overlap, so nothing is skipped. For "%s · %s×%s" it finds positions 0, 5
        // and 8 and returns 3. An empty string or one without markers returns 0.
        for (int i = frase.IndexOf("%s", StringComparison.Ordinal); i >= 0; i = frase.IndexOf("%s", i + 2, StringComparison.Ordinal)) quantos++;
        return quantos;
    }

    /// O registro: cada entrada é o ID da política, o português da página e o inglês dela.
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        new Frase("PC1", UsarComoMonitor, "Use tablet as a display"),
        new Frase("PC1", UsarQualTablet, "Use which tablet as a display?"),
        new Frase("PC1", NenhumTablet, "No tablet connected"),
        new Frase("PC2", MonitorPeloCabo, "Display: %s via cable"),
        new Frase("PC3", MonitorPeloWifi, "Display: %s via Wi-Fi"),
        new Frase("PC4", Preparando, "Preparing the display…"),
        new Frase("PC5", Pausado, "Display paused. The tablet can come back within %s s"),
        new Frase("PC6", TrazerJanelas, "Bring windows to the main screen"),
        new Frase("PC7", Desconectar, "Disconnect display"),
        new Frase("PC9", EspelharPrincipal, "Mirror the main screen"),
        new Frase("PC8", UsarOutroMonitor, "Use another PC display"),
        new Frase("", EscolherMonitor, "Choose display"),
        new Frase("PC11", OrganizarMonitores, "Arrange displays…"),
        new Frase("", MonitorBloqueado, "Display: %s · PC locked"),
        new Frase("", AguardandoResposta, "%s is waiting for your answer"),
        new Frase("PC19", SemOutroMonitor, "No other display on this PC"),
        new Frase("PC19", FraseDoAdaptador, "With no other display connected, the tablet mirrors the main screen. To extend, plug in an HDMI “dummy plug” adapter: Windows sees it as a real display, with nothing to install. Then choose Use another PC display."),
        new Frase("PC19", TituloDoAdaptador, "The tablet is mirroring the main screen"),
        new Frase("", ItemDeMonitor, "%s · %s×%s"),
        new Frase("", TelaPrincipal, "Main screen"),
        new Frase("PC22", Ocupado, "The PC is already using %s as a display"),
        new Frase("PC23", TabletDesatualizado, "Update Obvevo on the tablet to use it as a display"),
        new Frase("PC24", DesbloqueieOTablet, "Unlock the tablet to continue"),
        new Frase("PC25", LicencaAcabou, "Obvevo's licence has ended"),
        new Frase("PC25", AbrirAjustes, "Open Settings"),
        new Frase("", ErroInterno, "The display stopped because of an error. Try again; the diagnostics have the details."),
        new Frase("PC19", EstendidoIndisponivel, "Extended display isn't available on this PC. Mirroring is still available."),
        new Frase("", Chamando, "Calling %s…"),
        new Frase("", ConviteRecusado, "%s declined the invitation"),
        new Frase("", TabletOcupado, "%s is busy right now"),
        new Frase("", NaoChamou, "Couldn't reach the tablet. Open Obvevo on it and try again."),
        new Frase("", MotorIndisponivel, "The display isn't available in this version of the app."),
        new Frase("PC20", TituloDaJanela, "PC display"),
        new Frase("PC20", ConsentimentoEstender, "%s wants to be a display for this PC"),
        new Frase("PC20", CorpoEstender, "It will show whatever is on that display and, with touch on, can move the pointer and click."),
        new Frase("PC20", ConsentimentoEspelhar, "%s wants to mirror this PC's main screen"),
        new Frase("PC20", CorpoEspelhar, "It will show everything on the PC's screen and, with touch on, can move the pointer and click anywhere."),
        new Frase("PC20", MonitorMostrado, "Display: %s"),
        new Frase("PC20", Recusar, "Refuse"),
        new Frase("PC20", Permitir, "Allow"),
        new Frase("PC20", PrazoDoConsentimento, "With no answer in %s s, the request is declined."),
        new Frase("PC21", PausadoTitulo, "Tablet display paused"),
        new Frase("PC21", PausadoCorpo, "The tablet can come back within 60 s without asking again."),
        new Frase("PC21", EncerrarAgora, "End now"),
        new Frase("", Fechar, "Close"),
        new Frase("G0", PrepararTitulo, "Set up the display"),
        new Frase("G0", PrepararApoio, "Nothing to install on Windows."),
        new Frase("G1", OutroMonitorTitulo, "Another PC display"),
        new Frase("G1", OutroMonitorTexto, "To extend the desktop, the tablet shows a display the PC already has besides the main one. Without a second display, use an HDMI “dummy plug” adapter: Windows sees it as a real display, with no driver. Mirroring works without it."),
        new Frase("G1", Encontrado, "Found: %s"),
        new Frase("G3", ToqueTitulo, "Touch"),
        new Frase("G3", ToqueTexto, "Touching the tablet moves the pointer and clicks. It can't reach windows opened as administrator or Windows permission prompts."),
        new Frase("G4", Pronto, "Done"),
        new Frase("G0", PrepararMenu, "Set up the display…"),
        new Frase("A1", SecaoScreen, "OBVEVO SCREEN"),
        new Frase("A1", ApoioDosAjustes, "Use an Android tablet or an iPad as a display for this PC, over Wi-Fi or, with an iPad, by cable too. Included in your licence."),
        new Frase("A1", Modo, "Mode"),
        new Frase("A1", Monitor, "Display"),
        new Frase("A1", ToqueControlaOPc, "Touching the tablet controls the PC"),
        new Frase("A1", GerarDiagnostico, "Export display diagnostics"),
        new Frase("A1", DiagnosticoGerado, "Diagnostics saved to %s"),
        new Frase("A1", DiagnosticoIndisponivel, "Display diagnostics aren't available in this version of the app yet."),
        new Frase("", SecaoMonitor, "DISPLAY"),
        new Frase("PC14", CaboPergunta, "%s is connected by cable. Use this tablet as a display?"),
        new Frase("PC14", SempreNesteTablet, "Always on this tablet"),
        new Frase("PC14", SoAgora, "Just this time"),
        new Frase("PC14", AgoraNao, "Not now"),
        new Frase("PC14", NaoPerguntar, "Don't ask for this device"),
        new Frase("G2", CaboSemServicoDaApple, "To use an iPad by cable, install the Apple Devices app from the Microsoft Store and open it once with the iPad connected."),
        new Frase("G2", AbrirMicrosoftStore, "Open Microsoft Store"),
        new Frase("G3", CaboSoNoX64, "By cable, the iPad only works on x64 PCs for now. Over Wi-Fi, it works."),
        new Frase("", IPadLigadoNoCabo, "iPad connected by cable"),
        new Frase("", IPadConectadoPeloCabo, "iPad in use by cable"),
        new Frase("A1", EsquecerEsteCabo, "Forget this cable"),
        new Frase("MV3", AjustarMonitorVirtual, "Fit the virtual display to this iPad"),
        new Frase("MV3", AjustandoMonitorVirtual, "Fitting the virtual display…"),
        new Frase("MV3", MonitorVirtualAjustado, "Virtual display fitted to this iPad."),
        new Frase("MV3", MonitorVirtualAjusteReiniciar, "Restart the PC to finish fitting the virtual display."),
        new Frase("MV3", MonitorVirtualAjusteRecusado, "The virtual display stayed as it was: permission was refused."),
        new Frase("MV3", MonitorVirtualAjusteDaPessoa, "This PC's virtual display wasn't installed by Obvevo, and Obvevo doesn't change its settings."),
        new Frase("MV3", MonitorVirtualAjusteErro, "Couldn't fit the virtual display; the diagnostics have the details."),
        new Frase("MV1", CriarMonitorVirtual, "Create virtual display"),
        new Frase("MV1", CriarMonitorVirtualApoio, "Windows will ask for permission once: answer Yes (and Install, if it asks)."),
        new Frase("MV1", CriandoMonitorVirtual, "Creating the virtual display…"),
        new Frase("MV1", MonitorVirtualCriado, "Virtual display created: the tablet can now extend the screen."),
        new Frase("MV1", MonitorVirtualReiniciar, "Restart the PC to finish creating the virtual display."),
        new Frase("MV1", MonitorVirtualNaoApareceu, "The virtual display was created, but Windows didn't turn it on. Open Arrange displays… and choose Extend these displays."),
        new Frase("MV1", MonitorVirtualAssinatura, "Windows on this PC didn't accept the virtual display driver. To extend, plug in an HDMI “dummy plug” adapter: Windows sees it as a real display."),
        new Frase("MV1", MonitorVirtualRecusado, "The virtual display wasn't created because permission was refused. Try again and answer Yes (and Install, if Windows asks)."),
        new Frase("MV1", MonitorVirtualBloqueado, "This PC's rules don't allow installing drivers. Ask whoever looks after the PC, or plug in an HDMI “dummy plug” adapter."),
        new Frase("MV1", MonitorVirtualPacote, "The virtual display files are missing or damaged. Reinstall Obvevo and try again."),
        new Frase("MV1", MonitorVirtualErro, "Couldn't create the virtual display; the diagnostics have the details. To extend without it, plug in an HDMI “dummy plug” adapter."),
        new Frase("MV1", MonitorVirtualDaPessoa, "This PC already has the Virtual Display Driver, but its display is turned off. Turn it on in VDD Control or Device Manager."),
        new Frase("MV1", MonitorVirtualDaPessoaSemDriver, "This PC has a Virtual Display Driver installation that didn't finish (the device was left without a driver), and Obvevo doesn't touch what it didn't install. Ask whoever looks after the PC to remove it in Device Manager — the diagnostics say which one — and try again, or plug in an HDMI “dummy plug” adapter."),
        new Frase("", MonitorVirtualPronto, "Virtual display ready. It appears when the tablet extends the screen."),
        new Frase("", ItemDoMonitorVirtual, "Virtual display"),
        new Frase("MV2", RemoverMonitorVirtual, "Remove virtual display"),
        new Frase("MV2", RemoverMonitorVirtualApoio, "Removes the virtual display that Obvevo installed. Windows will ask for permission."),
        new Frase("MV2", RemovendoMonitorVirtual, "Removing the virtual display…"),
        new Frase("MV2", MonitorVirtualRemovido, "Virtual display removed."),
        new Frase("MV2", MonitorVirtualRemovidoReiniciar, "Virtual display removed. Restart the PC to finish."),
        new Frase("MV2", MonitorVirtualRemocaoRecusada, "The virtual display is still there: permission was refused."),
        new Frase("MV2", MonitorVirtualNaoRemovido, "Couldn't remove the virtual display; the diagnostics have the details."),
    ];

    /// <summary>
    /// Ordinal comparison means the key must match exactly, including accents, the ellipsis
    /// character and typographic quotes. The dictionary is built once when the class is first used.
    /// Static initializers run in text order, so this field must stay below Todas; above it, Todas
    /// would still be null. ToDictionary throws on a repeated Portuguese text, which would make the
    /// class's type initialization fail and break every later use of ScreenTextos.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles =
        Todas.ToDictionary(f => f.Pt, f => f.En, StringComparer.Ordinal);
}

/// Uma frase do Obvevo Screen: o ID da política, o português da página e o inglês equivalente.
public sealed record Frase(string Id, string Pt, string En);

/// Um tablet: o ID do aparelho e o nome mostrado.
public sealed record ScreenTabletItem(string DeviceId, string DisplayName);
