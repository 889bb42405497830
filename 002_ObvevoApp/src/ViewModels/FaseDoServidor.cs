namespace Obvevo.App.ViewModels;

/// <summary>Em que pé está o servidor de controle, para a linha de estado da cortina.</summary>
public enum FaseDoServidor
{
    Iniciando,
    NoAr,
    ForaDoAr,
}
