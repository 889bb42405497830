using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static Obvevo.Screen.Display.Win32Tela;

namespace Obvevo.Screen.Display;

/// <summary>
/// O <see cref="ISinalDeTela"/> do Windows: uma janela escondida, numa thread própria, que recebe o
/// WM_DISPLAYCHANGE. Tem de ser janela de topo: as janelas só de mensagem não recebem o aviso.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SinalDeTelaWin32 : ISinalDeTela
{
    private const uint WM_DESTROY = 0x0002;
    private const uint WM_CLOSE = 0x0010;
    private const uint WM_DISPLAYCHANGE = 0x007E;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint ProcedimentoDeJanela(nint janela, uint mensagem, nint w, nint l);

    // Guardado num campo: o Windows chama pelo ponteiro dele enquanto a janela existir.
    private readonly ProcedimentoDeJanela _procedimento;
    private readonly ManualResetEventSlim _pronta = new();
    private Thread? _thread;
    private nint _janela;

    public SinalDeTelaWin32() => _procedimento = Procedimento;

    public event Action? Sinal;

    public void Iniciar()
    {
        if (_thread is not null) return;
        _thread = new Thread(Laco) { IsBackground = true, Name = "screen-sinal-de-tela" };
        _thread.Start();
        _pronta.Wait();
    }

    private void Laco()
    {
        // Uma classe por instância: a classe guarda o procedimento de quem a registrou.
        var classe = "ObvevoSinalDeTela-" + Guid.NewGuid().ToString("N");
        var wc = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_procedimento),
            hInstance = GetModuleHandleW(null),
            lpszClassName = classe,
        };
        RegisterClassExW(ref wc);
        _janela = CreateWindowExW(0, classe, "", 0, 0, 0, 0, 0, 0, 0, wc.hInstance, 0);
        _pronta.Set();
        if (_janela == 0) return;
        while (GetMessageW(out var msg, 0, 0, 0) > 0) DispatchMessageW(ref msg);
        UnregisterClassW(classe, wc.hInstance);
    }

    private nint Procedimento(nint janela, uint mensagem, nint w, nint l)
    {
        if (mensagem == WM_DISPLAYCHANGE) Sinal?.Invoke();
        else if (mensagem == WM_DESTROY) PostQuitMessage(0);
        return DefWindowProcW(janela, mensagem, w, l);
    }

    public void Dispose()
    {
        // O WM_CLOSE destrói a janela na thread dela, e o WM_DESTROY encerra o laço.
        if (_janela != 0) PostMessageW(_janela, WM_CLOSE, 0, 0);
        _thread?.Join(2000);
        _pronta.Dispose();
    }
}
