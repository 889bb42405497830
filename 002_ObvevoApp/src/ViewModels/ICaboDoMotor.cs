using Obvevo.Core.Screen.Api;

namespace Obvevo.App.ViewModels;

/// <summary>
/// O cabo do iPad como o motor o usa: o estado que a tela mostra, as ligações USB que o host
/// abre, e os avisos que o motor repassa.
/// </summary>
public interface ICaboDoMotor : ICaboDoIPad, IAsyncDisposable
{
    IUsbScreenLinks Ligacoes { get; }

    void Iniciar(int portaDoLoopback);

    void AoCableHint(string deviceId);

    void AoSessaoFalhar(int portaRemota);
}
