using Obvevo.Core.Screen.Api;

namespace Obvevo.Screen.Sessao;

/// <summary>
/// O vídeo de uma tela aberta, em três peças que a sessão liga ela mesma: a fonte de quadros, o
/// conversor para NV12 e o codificador.
/// </summary>
public interface IVideoDaTela : IAsyncDisposable
{
    IFrameSource Fonte { get; }

    IVideoEncoder Codificador { get; }

    IConversorDaTela Conversor { get; }
}

/// <summary>Leva o quadro da captura ao formato do codificador (NV12), na GPU.</summary>
public interface IConversorDaTela
{
    GpuFrame Converter(in GpuFrame quadro);
}
