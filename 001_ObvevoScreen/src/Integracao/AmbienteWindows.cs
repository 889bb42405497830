using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.Display;
using Obvevo.Screen.Sessao;
using static Obvevo.Screen.Display.Win32Tela;

namespace Obvevo.Screen.Integracao;

/// <summary>
/// O PC em volta das sessões no Windows. Uma janela escondida, na sua própria thread,
/// recebe os avisos da sessão (bloqueio, console) e do estado da tela, e cada mudança
/// sai em <see cref="Mudou"/> nessa thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AmbienteWindows : IAmbienteDoPc, IDisposable
{
    private const uint WmClose = 0x0010;
    private const uint WmDestroy = 0x0002;
    private const uint WmPowerBroadcast = 0x0218;
    private const uint WmWtsSessionChange = 0x02B1;
    private const int PbtPowerSettingChange = 0x8013;
    private const int WtsSessionLock = 7;
    private const int WtsSessionUnlock = 8;
    private static readonly Guid EstadoDaTelaDaConsole = new("6FE69556-704A-47A0-8F24-C28D936FDA47");

    private readonly Thread _thread;
    private readonly ManualResetEventSlim _pronta = new();
    private readonly WndProc _procedimento;
    private nint _janela;
    private nint _avisoDaTela;
    private volatile bool _bloqueado;
    private volatile bool _foraDaConsole;
    private volatile bool _telaApagada;

    /// <summary>
    /// The lock and console states are read before the thread starts. The display state starts as
    /// lit and is corrected by the notification that arrives right after registering. Wait returns
    /// once Rodar has registered, or has failed to.
    /// </summary>
    public AmbienteWindows()
    {
        _bloqueado = LerBloqueio();
        _foraDaConsole = LerForaDaConsole();
        // This is kept in a field so the delegate lives as long as the instance. The function
        // pointer given to the window class does not keep it alive.
        _procedimento = Procedimento;
        _thread = new Thread(Rodar) { IsBackground = true, Name = "Obvevo ambiente do PC" };
        _thread.Start();
        _pronta.Wait();
    }

    public bool Bloqueado => _bloqueado;

    public bool TelaApagada => _telaApagada;

    public bool ForaDaConsole => _foraDaConsole;

    public event Action<EventoDoPc>? Mudou;

    public PixelRect AreaDeTrabalhoVirtual()
    {
        // These calls run per-monitor aware, so positions and sizes come in physical pixels
        // whatever the caller's own awareness.
        var anterior = Win32Tela.SetThreadDpiAwarenessContext(Win32Tela.PER_MONITOR_AWARE_V2);
        try
        {
            return new PixelRect(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));
        }
        finally
        {
            if (anterior != 0) Win32Tela.SetThreadDpiAwarenessContext(anterior);
        }
    }

    public AlvoDeCaptura TelaPrincipal()
    {
        var anterior = Win32Tela.SetThreadDpiAwarenessContext(Win32Tela.PER_MONITOR_AWARE_V2);
        try
        {
            // MONITOR_DEFAULTTOPRIMARY: the primary display is the one at (0, 0).
            var monitor = MonitorFromPoint(new POINT(), 1);
            var info = new MONITORINFOEXW { cbSize = (uint)Marshal.SizeOf<MONITORINFOEXW>() };
            if (!GetMonitorInfoW(monitor, ref info))
                throw new InvalidOperationException($"GetMonitorInfo falhou (erro {Marshal.GetLastPInvokeError()})");
            var r = info.rcMonitor;
            // Right and bottom are exclusive: a primary at (0, 0, 2560, 1440) gives 2560 by 1440.
            return new AlvoDeCaptura(info.szDevice, new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top));
        }
        finally
        {
            if (anterior != 0) Win32Tela.SetThreadDpiAwarenessContext(anterior);
        }
    }

    /// <summary>
    /// Pede a tela acesa e mexe o mouse um pixel para lá e para cá: é o que acende um
    /// monitor que o Windows apagou.
    /// </summary>
    public void AcordarTela()
    {
        SetThreadExecutionState(0x00000002); // ES_DISPLAY_REQUIRED
        // Two relative moves of +1 and -1 cancel each other, so the cursor ends where it was.
        var entradas = new[]
        {
            new INPUT { type = 0, mi = new MOUSEINPUT { dx = 1, dwFlags = 0x0001 } },
            new INPUT { type = 0, mi = new MOUSEINPUT { dx = -1, dwFlags = 0x0001 } },
        };
        SendInput((uint)entradas.Length, entradas, Marshal.SizeOf<INPUT>());
    }

    public void Dispose()
    {
        // Posted, not sent, because the window belongs to the other thread, where WM_CLOSE leads
        // to WM_DESTROY and the quit that ends the loop. Dispose returns after two seconds even if
        // that thread is still running.
        if (_janela != 0) PostMessageW(_janela, WmClose, 0, 0);
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Rodar()
    {
        // Declared outside the try so the class name is still at hand to unregister after the
        // loop.
        var classe = new WNDCLASSEXW();
        try
        {
            classe = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_procedimento),
                hInstance = GetModuleHandleW(null),
                // One class per instance, so a class never points at another instance's procedure.
                lpszClassName = "ObvevoAmbienteDoPc" + Guid.NewGuid().ToString("N"),
            };
            RegisterClassExW(ref classe);
            _janela = CreateWindowExW(0, classe.lpszClassName, "", 0, 0, 0, 0, 0, 0, 0, classe.hInstance, 0);
            // With no window there is no loop and no unregister; the constructor still returns
            // through the finally.
            if (_janela == 0) return;
            WTSRegisterSessionNotification(_janela, 0); // NOTIFY_FOR_THIS_SESSION
            // The display state arrives once right after registering, and on every change.
            var guid = EstadoDaTelaDaConsole;
            _avisoDaTela = RegisterPowerSettingNotification(_janela, ref guid, 0); // DEVICE_NOTIFY_WINDOW_HANDLE
        }
        finally
        {
            // Set in finally so the constructor's Wait never hangs, even when registration throws.
            _pronta.Set();
        }

        while (GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
        UnregisterClassW(classe.lpszClassName, classe.hInstance);
    }

    private nint Procedimento(nint janela, uint mensagem, nint w, nint l)
    {
        switch (mensagem)
        {
            case WmWtsSessionChange:
                AoMudarASessao((int)w);
                return 0;
            // The DWORD is read 16 (GUID) + 4 (DataLength) = 20 bytes into lParam.
            case WmPowerBroadcast when (int)w == PbtPowerSettingChange:
                // POWERBROADCAST_SETTING: the GUID, the data size, then the DWORD (0 off, 1 on, 2 dimmed).
                if (Marshal.PtrToStructure<Guid>(l) == EstadoDaTelaDaConsole)
                    AoMudarATela(Marshal.ReadInt32(l, 20) == 0);
                return 1;
            case WmClose:
                // DestroyWindow works only on the owning thread, and the WM_CLOSE posted by
                // Dispose arrives here on that thread.
                DestroyWindow(janela);
                return 0;
            case WmDestroy:
                // Both notifications are dropped while the handle is still valid, before the quit
                // ends the loop.
                WTSUnRegisterSessionNotification(janela);
                if (_avisoDaTela != 0) UnregisterPowerSettingNotification(_avisoDaTela);
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProcW(janela, mensagem, w, l);
    }

    private void AoMudarASessao(int motivo)
    {
        // Each case compares with the current state, so a repeated lock or unlock raises no second
        // event.
        if (motivo == WtsSessionLock && !_bloqueado)
        {
            _bloqueado = true;
            Mudou?.Invoke(EventoDoPc.Bloqueou);
        }
        else if (motivo == WtsSessionUnlock && _bloqueado)
        {
            _bloqueado = false;
            Mudou?.Invoke(EventoDoPc.Desbloqueou);
        }
        else if (motivo is >= 1 and <= 4)
        {
            // Console or remote connect/disconnect: whether this session holds the console is
            // read again.
            var fora = LerForaDaConsole();
            if (fora == _foraDaConsole) return;
            _foraDaConsole = fora;
            Mudou?.Invoke(fora ? EventoDoPc.PerdeuConsole : EventoDoPc.VoltouConsole);
        }
    }

    private void AoMudarATela(bool apagada)
    {
        if (apagada == _telaApagada) return;
        _telaApagada = apagada;
        Mudou?.Invoke(apagada ? EventoDoPc.TelaApagou : EventoDoPc.TelaAcendeu);
    }

    /// <summary>WTSSessionInfoEx: SessionFlags 0 é WTS_SESSIONSTATE_LOCK.</summary>
    private static bool LerBloqueio()
    {
        // Arguments are the current server, the current session (-1) and WTSSessionInfoEx. Any
        // failure is reported as unlocked.
        if (!WTSQuerySessionInformationW(0, -1, 25, out var dados, out _)) return false;
        try
        {
            // WTSINFOEXW: Level, then SessionId, SessionState and SessionFlags.
            return Marshal.ReadInt32(dados, 12) == 0;
        }
        finally
        {
            WTSFreeMemory(dados);
        }
    }

    /// <summary>
    /// A failed lookup counts as being at the console. With no session on the console,
    /// WTSGetActiveConsoleSessionId returns 0xFFFFFFFF, so every session counts as outside it.
    /// </summary>
    private static bool LerForaDaConsole()
        => ProcessIdToSessionId((uint)Environment.ProcessId, out var sessao) && sessao != WTSGetActiveConsoleSessionId();

    private delegate nint WndProc(nint janela, uint mensagem, nint w, nint l);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// 4 + 16 + 16 + 4 + 64 = 104 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEXW
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int indice);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT ponto, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFOEXW info);
    [DllImport("user32.dll")] private static extern nint RegisterPowerSettingNotification(nint destino, ref Guid ajuste, uint flags);
    [DllImport("user32.dll")] private static extern bool UnregisterPowerSettingNotification(nint aviso);
    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint estado);
    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern bool ProcessIdToSessionId(uint processo, out uint sessao);
    [DllImport("wtsapi32.dll")] private static extern bool WTSRegisterSessionNotification(nint janela, uint flags);
    [DllImport("wtsapi32.dll")] private static extern bool WTSUnRegisterSessionNotification(nint janela);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)] private static extern bool WTSQuerySessionInformationW(nint servidor, int sessao, int classe, out nint dados, out uint bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memoria);
}
