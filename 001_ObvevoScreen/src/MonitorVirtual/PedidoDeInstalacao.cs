namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O pedido de instalação do monitor virtual: a pasta do pacote do driver, o tamanho do tablet,
/// se a instalação é interativa e a pasta do app.
/// </summary>
public sealed record PedidoDeInstalacao(
    string PastaDoPacote,
    TamanhoDoTablet? Tablet,
    bool Interativo,
    string PastaDoApp = "");
