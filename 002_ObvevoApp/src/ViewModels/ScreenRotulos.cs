/*
 * Holds the labels for the Screen section of Settings and for the tray menu. Each one is a
 * read-only property that passes its Portuguese source text to ScreenTextos.T. The getters are
 * expression-bodied, so T runs again on every read and nothing is cached in this class. A binding
 * that reads a property again gets whatever T returns at that moment.
 */
namespace Obvevo.App.ViewModels;

/// <summary>
/// O texto da seção Screen nos Ajustes e do menu na bandeja.
/// </summary>
public sealed class ScreenRotulos
{
    public string UsarComoMonitor => ScreenTextos.T("Usar o tablet como monitor");
    public string UsarQualTablet => ScreenTextos.T("Usar qual tablet como monitor?");
    public string NenhumTablet => ScreenTextos.T("Nenhum tablet conectado");
    public string Desconectar => ScreenTextos.T("Desconectar o monitor");
    public string TrazerJanelas => ScreenTextos.T("Trazer as janelas para a tela principal");
    public string EspelharPrincipal => ScreenTextos.T("Espelhar a tela principal");

    // O menu dos dois jeitos: espelhar a principal serve em qualquer PC, e ligar outro monitor do Windows
    // ("Estender") é o jeito de ter a área de trabalho inteira no tablet sem baixar nada.
    public string UsarOutroMonitor => ScreenTextos.T("Usar outro monitor do PC");
    /// <summary>
    /// EscolherMonitor, OrganizarMonitores and SemOutroMonitor go with the "Usar outro monitor do
    /// PC" entry explained above. SemOutroMonitor is the wording for a PC that has only its main
    /// display.
    /// </summary>
    public string EscolherMonitor => ScreenTextos.T("Escolher monitor");
    /// <summary>
    /// The source text ends in the single ellipsis character '…', as PrepararMenu's text does.
    /// Typing three periods instead would pass a different string to T.
    /// </summary>
    public string OrganizarMonitores => ScreenTextos.T("Organizar monitores…");
    public string SemOutroMonitor => ScreenTextos.T("Nenhum outro monitor neste PC");

    public string MonitorVirtualPronto => ScreenTextos.T("Monitor virtual pronto. Ele aparece quando o tablet estender a tela.");

    /// <summary>
    /// The curly quotes around “fantasma” are literal characters of the source text.
    /// OutroMonitorTexto repeats the same dummy-plug advice with the same quote characters, so
    /// editing the wording in one leaves the other unchanged.
    /// </summary>
    public string FraseDoAdaptador => ScreenTextos.T("Sem outro monitor ligado, o tablet espelha a tela principal. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como um monitor de verdade, sem instalar nada. Depois escolha Usar outro monitor do PC.");
    public string LicencaAcabou => ScreenTextos.T("A licença do Obvevo acabou");
    public string AbrirAjustes => ScreenTextos.T("Abrir Ajustes");
    public string TituloDaJanela => ScreenTextos.T("Monitor do PC");
    public string Recusar => ScreenTextos.T("Recusar");
    public string Permitir => ScreenTextos.T("Permitir");
    public string Fechar => ScreenTextos.T("Fechar");
    public string PrepararTitulo => ScreenTextos.T("Preparar o monitor");
    public string PrepararApoio => ScreenTextos.T("Nada para instalar no Windows.");
    public string PrepararMenu => ScreenTextos.T("Preparar o monitor…");
    public string OutroMonitorTitulo => ScreenTextos.T("Outro monitor do PC");
    public string OutroMonitorTexto => ScreenTextos.T("Para estender a área de trabalho, o tablet mostra um monitor que já existe no PC além do principal. Sem um segundo monitor, use um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como monitor de verdade, sem driver. O espelho funciona sem isso.");
    public string ToqueTitulo => ScreenTextos.T("Toque");
    public string ToqueTexto => ScreenTextos.T("O toque no tablet move o cursor e clica. Ele não alcança janelas abertas como administrador nem os pedidos de permissão do Windows.");
    public string Pronto => ScreenTextos.T("Pronto");

    // A seção Screen dos Ajustes.
    public string SecaoScreen => ScreenTextos.T("OBVEVO SCREEN");
    /// <summary>
    /// The text offers Wi-Fi for both tablets and the cable only for the iPad. CaboSoNoX64 below
    /// further limits the cable to x64 PCs.
    /// </summary>
    public string ApoioDosAjustes => ScreenTextos.T("Use um tablet Android ou um iPad como monitor deste PC, pelo Wi-Fi ou, no iPad, também pelo cabo. Incluso na sua licença.");
    public string Modo => ScreenTextos.T("Modo");
    public string Monitor => ScreenTextos.T("Monitor");
    public string ToqueControlaOPc => ScreenTextos.T("O toque no tablet controla o PC");
    public string GerarDiagnostico => ScreenTextos.T("Gerar diagnóstico do monitor");

    // O bloco de monitor virtual dos Ajustes.
    public string SecaoMonitor => ScreenTextos.T("MONITOR");
    /// <summary>
    /// CriarMonitorVirtual and RemoverMonitorVirtual each have an "Apoio" hint right after them.
    /// Both hints warn that Windows will ask for permission.
    /// </summary>
    public string CriarMonitorVirtual => ScreenTextos.T("Criar monitor virtual");
    public string CriarMonitorVirtualApoio => ScreenTextos.T("O Windows vai pedir permissão uma vez: responda Sim (e Instalar, se ele perguntar).");
    public string RemoverMonitorVirtual => ScreenTextos.T("Remover monitor virtual");
    public string RemoverMonitorVirtualApoio => ScreenTextos.T("Tira o monitor virtual que o Obvevo instalou. O Windows vai pedir permissão.");
    public string SempreNesteTablet => ScreenTextos.T("Sempre neste tablet");
    public string SoAgora => ScreenTextos.T("Só agora");
    public string AgoraNao => ScreenTextos.T("Agora não");

    // O iPad pelo cabo: o serviço que fala com ele, o link de instalar e a recusa fora do x64.
    public string CaboSemServicoDaApple => ScreenTextos.T("Para usar o iPad pelo cabo, instale o app Dispositivos Apple da Microsoft Store e abra-o uma vez com o iPad ligado.");
    public string AbrirMicrosoftStore => ScreenTextos.T("Abrir a Microsoft Store");
    public string CaboSoNoX64 => ScreenTextos.T("Pelo cabo, o iPad só funciona em PCs x64 por enquanto. Pelo Wi-Fi, funciona.");
    public string EsquecerEsteCabo => ScreenTextos.T("Esquecer este cabo");

    // O ajuste dos tamanhos do monitor virtual a um iPad conectado.
    public string AjustarMonitorVirtual => ScreenTextos.T("Ajustar o monitor virtual a este iPad");
    /// <summary>
    /// The source text is identical to CriarMonitorVirtualApoio's. Changing only one of the two
    /// strings makes the two hints read differently.
    /// </summary>
    public string AjustarMonitorVirtualApoio => ScreenTextos.T("O Windows vai pedir permissão uma vez: responda Sim (e Instalar, se ele perguntar).");
}
