namespace Obvevo.App.ViewModels;

/// <summary>Rótulos de Screen na língua do usuário.</summary>
public sealed class ScreenRotulos
{
    /// <summary>"Usar o tablet como monitor".</summary>
    public string UsarComoMonitor => ScreenTextos.T("Usar o tablet como monitor");
    /// <summary>"Usar qual tablet como monitor?".</summary>
    public string UsarQualTablet => ScreenTextos.T("Usar qual tablet como monitor?");
    /// <summary>"Nenhum tablet conectado".</summary>
    public string NenhumTablet => ScreenTextos.T("Nenhum tablet conectado");
    /// <summary>"Desconectar o monitor".</summary>
    public string Desconectar => ScreenTextos.T("Desconectar o monitor");
    /// <summary>"Trazer as janelas para a tela principal".</summary>
    public string TrazerJanelas => ScreenTextos.T("Trazer as janelas para a tela principal");
    /// <summary>"Espelhar a tela principal".</summary>
    public string EspelharPrincipal => ScreenTextos.T("Espelhar a tela principal");
    /// <summary>"Usar outro monitor do PC".</summary>
    public string UsarOutroMonitor => ScreenTextos.T("Usar outro monitor do PC");
    /// <summary>"Escolher monitor".</summary>
    public string EscolherMonitor => ScreenTextos.T("Escolher monitor");
    /// <summary>"Organizar monitores…".</summary>
    public string OrganizarMonitores => ScreenTextos.T("Organizar monitores…");
    /// <summary>"Nenhum outro monitor neste PC".</summary>
    public string SemOutroMonitor => ScreenTextos.T("Nenhum outro monitor neste PC");
    /// <summary>A frase curta do adaptador “fantasma”.</summary>
    public string FraseDoAdaptador => ScreenTextos.T("Sem outro monitor ligado, o tablet espelha a tela principal. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como um monitor de verdade, sem instalar nada. Depois escolha Usar outro monitor do PC.");
    /// <summary>"A licença do Obvevo acabou".</summary>
    public string LicencaAcabou => ScreenTextos.T("A licença do Obvevo acabou");
    /// <summary>"Abrir Ajustes".</summary>
    public string AbrirAjustes => ScreenTextos.T("Abrir Ajustes");
    /// <summary>"Monitor do PC".</summary>
    public string TituloDaJanela => ScreenTextos.T("Monitor do PC");
    /// <summary>"Recusar".</summary>
    public string Recusar => ScreenTextos.T("Recusar");
    /// <summary>"Permitir".</summary>
    public string Permitir => ScreenTextos.T("Permitir");
    /// <summary>"Fechar".</summary>
    public string Fechar => ScreenTextos.T("Fechar");
    /// <summary>"Preparar o monitor".</summary>
    public string PrepararTitulo => ScreenTextos.T("Preparar o monitor");
    /// <summary>"Nada para instalar no Windows.".</summary>
    public string PrepararApoio => ScreenTextos.T("Nada para instalar no Windows.");
    /// <summary>"Preparar o monitor…".</summary>
    public string PrepararMenu => ScreenTextos.T("Preparar o monitor…");
    /// <summary>"Outro monitor do PC".</summary>
    public string OutroMonitorTitulo => ScreenTextos.T("Outro monitor do PC");
    /// <summary>O texto explicando por que o espelho não estende.</summary>
    public string OutroMonitorTexto => ScreenTextos.T("Para estender a área de trabalho, o tablet mostra um monitor que já existe no PC além do principal. Sem um segundo monitor, use um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como monitor de verdade, sem driver. O espelho funciona sem isso.");
    /// <summary>"Toque".</summary>
    public string ToqueTitulo => ScreenTextos.T("Toque");
    /// <summary>O que o toque consegue (e o que não consegue).</summary>
    public string ToqueTexto => ScreenTextos.T("O toque no tablet move o cursor e clica. Ele não alcança janelas abertas como administrador nem os pedidos de permissão do Windows.");
    /// <summary>"Pronto".</summary>
    public string Pronto => ScreenTextos.T("Pronto");
    /// <summary>"OBVEVO SCREEN".</summary>
    public string SecaoScreen => ScreenTextos.T("OBVEVO SCREEN");
    /// <summary>O apoio dos Ajustes: "Use um tablet ou celular Android como monitor deste PC, pelo Wi-Fi. Incluso na sua licença."</summary>
    public string ApoioDosAjustes => ScreenTextos.T("Use um tablet ou celular Android como monitor deste PC, pelo Wi-Fi. Incluso na sua licença.");
    /// <summary>"Modo": o rótulo do seletor espelhar/estender.</summary>
    public string Modo => ScreenTextos.T("Modo");
    /// <summary>"Monitor": o rótulo do seletor de monitor.</summary>
    public string Monitor => ScreenTextos.T("Monitor");
    /// <summary>"O toque no tablet controla o PC": o nome da chave.</summary>
    public string ToqueControlaOPc => ScreenTextos.T("O toque no tablet controla o PC");
    /// <summary>"Gerar diagnóstico do monitor": o link de suporte.</summary>
    public string GerarDiagnostico => ScreenTextos.T("Gerar diagnóstico do monitor");
    /// <summary>"MONITOR": o cabeçalho da seção no modo Ajustes.</summary>
    public string SecaoMonitor => ScreenTextos.T("MONITOR");
    /// <summary>"Criar monitor virtual": o botão da segunda tela virtual.</summary>
    public string CriarMonitorVirtual => ScreenTextos.T("Criar monitor virtual");
    /// <summary>O apoio: a permissão do Windows, e o que o usuário responde.</summary>
    public string CriarMonitorVirtualApoio => ScreenTextos.T("O Windows vai pedir permissão uma vez: responda Sim (e Instalar, se ele perguntar).");
    /// <summary>"Remover monitor virtual".</summary>
    public string RemoverMonitorVirtual => ScreenTextos.T("Remover monitor virtual");
    /// <summary>O apoio dessa remoção.</summary>
    public string RemoverMonitorVirtualApoio => ScreenTextos.T("Tira o monitor virtual que o Obvevo instalou. O Windows vai pedir permissão.");
}
