using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O Windows do ajudante do monitor virtual: o registro (a marca do Obvevo e a chave do VDD),
/// os arquivos da pasta da configuração e o SetupAPI para o pacote, o dispositivo e o driver.
/// Os códigos devolvidos são os do GetLastError (0 deu certo).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SistemaDoMonitorVirtualWin32 : ISistemaDoMonitorVirtual
{
    private const string ChaveDoVdd = @"SOFTWARE\MikeTheTech\VirtualDisplayDriver";
    private const string ValorDoCaminhoDoVdd = "VDDPATH";

    /// <summary>A classe Display, a do INF do MttVDD.</summary>
    private static readonly Guid ClasseDisplay = new("4d36e968-e325-11ce-bfc1-08002be10318");

    private const uint DigcfAllClasses = 0x4;
    private const uint SpdrpHardwareId = 0x1;
    private const uint SpdrpDriver = 0x9;
    private const uint DicdGenerateId = 0x1;
    private const uint DifRegisterDevice = 0x19;
    private const uint SpostPath = 1;
    private const uint SpCopyNoOverwrite = 0x8;
    private const uint SpCopyNoBrowse = 0x100;
    private const uint InstallFlagForce = 0x1;
    private const uint InstallFlagNonInteractive = 0x4;
    private const int ErrorFileExists = 80;
    /// <summary>
    /// INVALID_HANDLE_VALUE, which the SetupDi list calls return on failure.
    /// </summary>
    private static readonly nint Invalido = -1;

    public ArquiteturaDoPc Arquitetura => PcDoWindows.Arquitetura();

    /// <summary>Windows no modo S: só apps da Loja, e nenhum driver de fora.</summary>
    public bool ModoS
    {
        get
        {
            // A missing key, or a value that isn't the DWORD 1, means not S mode.
            using var politica = Maquina().OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy");
            return politica?.GetValue("SkuPolicyRequired") is int valor && valor == 1;
        }
    }

    public bool Administrador
    {
        get
        {
            using var identidade = WindowsIdentity.GetCurrent();
            // Under UAC a filtered token is not in the Administrators role, so this is true only
            // when the process runs elevated.
            return new WindowsPrincipal(identidade).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public string PastaDaConfiguracao =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obvevo", "MonitorVirtual");

    public MarcaDoObvevo? LerMarca()
    {
        using var chave = Maquina().OpenSubKey(MarcaDoObvevo.Chave);
        // Dispositivo is the one value the mark can't do without. The others fall back to empty or
        // false, and a DWORD counts as true when nonzero.
        if (chave?.GetValue(nameof(MarcaDoObvevo.Dispositivo)) is not string dispositivo) return null;
        return new MarcaDoObvevo(
            dispositivo,
            chave.GetValue(nameof(MarcaDoObvevo.PacotePublicado)) as string ?? "",
            chave.GetValue(nameof(MarcaDoObvevo.PacoteJaExistia)) is int ja && ja != 0,
            chave.GetValue(nameof(MarcaDoObvevo.ChaveDoVddNossa)) is int nossa && nossa != 0,
            chave.GetValue(nameof(MarcaDoObvevo.Pasta)) as string ?? "",
            chave.GetValue(nameof(MarcaDoObvevo.Versao)) as string ?? "",
            chave.GetValue(MarcaDoObvevo.ValorDoApp) as string ?? "");
    }

    public void GravarMarca(MarcaDoObvevo marca)
    {
        // CreateSubKey opens the key if it exists, so every value is overwritten. Booleans go as
        // DWORD 0 or 1, which LerMarca reads back as int.
        using var chave = Maquina().CreateSubKey(MarcaDoObvevo.Chave);
        chave.SetValue(nameof(MarcaDoObvevo.Dispositivo), marca.Dispositivo);
        chave.SetValue(nameof(MarcaDoObvevo.PacotePublicado), marca.PacotePublicado);
        chave.SetValue(nameof(MarcaDoObvevo.PacoteJaExistia), marca.PacoteJaExistia ? 1 : 0, RegistryValueKind.DWord);
        chave.SetValue(nameof(MarcaDoObvevo.ChaveDoVddNossa), marca.ChaveDoVddNossa ? 1 : 0, RegistryValueKind.DWord);
        chave.SetValue(nameof(MarcaDoObvevo.Pasta), marca.Pasta);
        chave.SetValue(nameof(MarcaDoObvevo.Versao), marca.Versao);
        chave.SetValue(MarcaDoObvevo.ValorDoApp, marca.App);
    }

    public void ApagarMarca() => Maquina().DeleteSubKeyTree(MarcaDoObvevo.Chave, throwOnMissingSubKey: false);

    /// <summary>Todos os dispositivos com o id de hardware do MttVDD, presentes ou não.</summary>
    public IReadOnlyList<DispositivoVdd> DispositivosDoVdd()
    {
        var achados = new List<DispositivoVdd>();
        // With no class and without DIGCF_PRESENT, this lists every device the system knows,
        // including ones not plugged in.
        var lista = SetupDiGetClassDevsW(0, null, 0, DigcfAllClasses);
        if (lista == Invalido) throw new InvalidOperationException($"SetupDiGetClassDevs falhou (erro {Marshal.GetLastPInvokeError()})");
        try
        {
            var dados = NovoDevInfo();
            for (uint i = 0; SetupDiEnumDeviceInfo(lista, i, ref dados); i++)
            {
                // The hardware ids come as a NUL-separated multi-string. Empty pieces are dropped,
                // and a missing property gives no ids.
                var ids = Propriedade(lista, ref dados, SpdrpHardwareId)?.Split('\0', StringSplitOptions.RemoveEmptyEntries) ?? [];
                if (!ids.Any(id => id.Equals(ManifestoDoVdd.IdDeHardware, StringComparison.OrdinalIgnoreCase)
                                   || id.Equals(ManifestoDoVdd.IdDeHardwareAlternativo, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A device that isn't plugged in has no devnode: CM_Get_DevNode_Status fails.
                var presente = CM_Get_DevNode_Status(out _, out _, dados.DevInst, 0) == 0;
                // The Driver property names the driver's key; empty or missing means no driver is
                // installed.
                var comDriver = !string.IsNullOrEmpty(Propriedade(lista, ref dados, SpdrpDriver));
                achados.Add(new DispositivoVdd(Instancia(lista, ref dados) ?? "", presente, comDriver));
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(lista);
        }
        return achados;
    }

    public void RecriarPasta(string pasta)
    {
        // Delete, then create, so nothing from before is left in the folder.
        ApagarPasta(pasta);
        Directory.CreateDirectory(pasta);
    }

    public void ApagarPasta(string pasta)
    {
        if (Directory.Exists(pasta)) Directory.Delete(pasta, recursive: true);
    }

    public void Copiar(string de, string para)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(para)!);
        File.Copy(de, para, overwrite: true);
    }

    public void Gravar(string arquivo, string texto)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        File.WriteAllText(arquivo, texto);
    }

    /// <summary>
    /// A missing file gives null; read errors still reach the caller.
    /// </summary>
    public string? LerTexto(string arquivo) => File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;

    public bool ChaveDoVddExiste()
    {
        using var chave = Maquina().OpenSubKey(ChaveDoVdd);
        return chave is not null;
    }

    public string? CaminhoDoVdd()
    {
        using var chave = Maquina().OpenSubKey(ChaveDoVdd);
        return chave?.GetValue(ValorDoCaminhoDoVdd) as string;
    }

    public void GravarCaminhoDoVdd(string pasta)
    {
        using var chave = Maquina().CreateSubKey(ChaveDoVdd);
        chave.SetValue(ValorDoCaminhoDoVdd, pasta);
    }

    public void ApagarChaveDoVdd() => Maquina().DeleteSubKeyTree(ChaveDoVdd, throwOnMissingSubKey: false);

    /// <summary>O oemNN.inf de %windir%\INF ainda traz o id de hardware do MttVDD.</summary>
    public bool PacotePublicadoEDoVdd(string publicado)
    {
        // Only the file name is kept, so the lookup always happens inside %windir%\INF.
        var inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", Path.GetFileName(publicado));
        return LerTexto(inf) is { } texto && texto.Contains(ManifestoDoVdd.IdDeHardware, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copia o INF para o repositório de drivers. O mesmo pacote já publicado não é copiado de
    /// novo: vem o nome que ele já tem, com <paramref name="jaExistia"/>.
    /// </summary>
    public int PublicarPacote(string inf, bool interativo, out string publicado, out bool jaExistia)
    {
        var destino = new char[260];
        // SpCopyNoBrowse keeps the call from prompting for files when not interactive.
        var certo = SetupCopyOEMInfW(inf, null, SpostPath, SpCopyNoOverwrite | (interativo ? 0 : SpCopyNoBrowse),
            destino, (uint)destino.Length, out _, out _);
        // Read right after the call, before anything else can overwrite the last error.
        var codigo = certo ? 0 : Marshal.GetLastPInvokeError();
        // The buffer starts zeroed, so on any other failure publicado comes out empty.
        publicado = Path.GetFileName(new string(destino).TrimEnd('\0'));
        jaExistia = codigo == ErrorFileExists;
        return jaExistia ? 0 : codigo;
    }

    public int RemoverPacote(string publicado) => SetupUninstallOEMInfW(publicado, 0, 0) ? 0 : Marshal.GetLastPInvokeError();

    /// <summary>Um dispositivo raiz novo com esse id de hardware, registrado no PnP (como o devcon install).</summary>
    public int CriarDispositivo(string idDeHardware, out string instancia)
    {
        instancia = "";
        var classe = ClasseDisplay;
        var lista = SetupDiCreateDeviceInfoList(ref classe, 0);
        if (lista == Invalido) return Marshal.GetLastPInvokeError();
        try
        {
            var dados = NovoDevInfo();
            // DICD_GENERATE_ID builds a unique instance id from the name "Display" under the root
            // enumerator.
            if (!SetupDiCreateDeviceInfoW(lista, "Display", ref classe, null, 0, DicdGenerateId, ref dados))
                return Marshal.GetLastPInvokeError();
            // A multi-string in UTF-16: the id, its NUL and the closing NUL. An id of 10
            // characters gives (10 + 2) × 2 = 24 bytes.
            var ids = Encoding.Unicode.GetBytes(idDeHardware + "\0\0");
            // The hardware id must be set before DIF_REGISTERDEVICE, because an element that isn't
            // registered disappears with the list.
            if (!SetupDiSetDeviceRegistryPropertyW(lista, ref dados, SpdrpHardwareId, ids, (uint)ids.Length)
                || !SetupDiCallClassInstaller(DifRegisterDevice, lista, ref dados))
                return Marshal.GetLastPInvokeError();
            instancia = Instancia(lista, ref dados) ?? "";
            return 0;
        }
        finally
        {
            // Destroying the list doesn't remove a device that was registered.
            SetupDiDestroyDeviceInfoList(lista);
        }
    }

    public int RemoverDispositivo(string instancia, out bool precisaReiniciar)
    {
        precisaReiniciar = false;
        var lista = SetupDiCreateDeviceInfoList(0, 0);
        if (lista == Invalido) return Marshal.GetLastPInvokeError();
        try
        {
            var dados = NovoDevInfo();
            // Because of the short-circuit, the error read below comes from whichever call failed.
            if (!SetupDiOpenDeviceInfoW(lista, instancia, 0, 0, ref dados)
                || !DiUninstallDevice(0, lista, ref dados, 0, out precisaReiniciar))
                return Marshal.GetLastPInvokeError();
            return 0;
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(lista);
        }
    }

    /// <summary>
    /// INSTALLFLAG_FORCE installs the INF even when the current driver ranks as good or better, and
    /// it applies to every present device with that id.
    /// </summary>
    public int InstalarDriver(string idDeHardware, string inf, bool interativo, out bool precisaReiniciar)
        => UpdateDriverForPlugAndPlayDevicesW(0, idDeHardware, inf, InstallFlagForce | (interativo ? 0 : InstallFlagNonInteractive), out precisaReiniciar)
            ? 0
            : Marshal.GetLastPInvokeError();

    /// <summary>O HKLM na vista de 64 bits, a mesma que o driver e o ajudante leem.</summary>
    private static RegistryKey Maquina() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static SP_DEVINFO_DATA NovoDevInfo() => new() { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };

    private static string? Propriedade(nint lista, ref SP_DEVINFO_DATA dados, uint propriedade)
    {
        // The first call, with no buffer, only learns the size, so its failure is expected. A size
        // of zero means the property isn't there.
        SetupDiGetDeviceRegistryPropertyW(lista, ref dados, propriedade, out _, null, 0, out var tamanho);
        if (tamanho == 0) return null;
        var bytes = new byte[tamanho];
        // Trailing NULs are trimmed; the inner NULs of a multi-string stay for the split.
        return SetupDiGetDeviceRegistryPropertyW(lista, ref dados, propriedade, out _, bytes, tamanho, out _)
            ? Encoding.Unicode.GetString(bytes).TrimEnd('\0')
            : null;
    }

    private static string? Instancia(nint lista, ref SP_DEVINFO_DATA dados)
    {
        // The returned size counts the closing NUL, hence the -1; Math.Max keeps a zero from going
        // negative.
        var texto = new char[512];
        return SetupDiGetDeviceInstanceIdW(lista, ref dados, texto, (uint)texto.Length, out var tamanho)
            ? new string(texto, 0, (int)Math.Max(0, tamanho - 1))
            : null;
    }

    /// <summary>
    /// 4 + 16 + 4 plus a pointer: 32 bytes in a 64-bit process, 28 in a 32-bit one. cbSize must
    /// match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public nint Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(nint classe, string? enumerador, nint janela, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiCreateDeviceInfoList(ref Guid classe, nint janela);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiCreateDeviceInfoList(nint classe, nint janela);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint lista);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint lista, uint indice, ref SP_DEVINFO_DATA dados);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(nint lista, ref SP_DEVINFO_DATA dados, uint propriedade,
        out uint tipo, byte[]? buffer, uint tamanho, out uint necessario);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(nint lista, ref SP_DEVINFO_DATA dados, uint propriedade, byte[] buffer, uint tamanho);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(nint lista, ref SP_DEVINFO_DATA dados, char[] texto, uint tamanho, out uint necessario);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiCreateDeviceInfoW(nint lista, string nome, ref Guid classe, string? descricao, nint janela, uint flags, ref SP_DEVINFO_DATA dados);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfoW(nint lista, string instancia, nint janela, uint flags, ref SP_DEVINFO_DATA dados);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint funcao, nint lista, ref SP_DEVINFO_DATA dados);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupCopyOEMInfW(string inf, string? midia, uint tipoDeMidia, uint estilo,
        char[] destino, uint tamanho, out uint necessario, out nint nomeNoDestino);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupUninstallOEMInfW(string inf, uint flags, nint reservado);

    /// <summary>
    /// Returns a CONFIGRET, 0 on success, and sets no last error.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(out uint estado, out uint problema, uint devInst, uint flags);

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(nint janela, string idDeHardware, string inf, uint flags, out bool precisaReiniciar);

    [DllImport("newdev.dll", SetLastError = true)]
    private static extern bool DiUninstallDevice(nint janela, nint lista, ref SP_DEVINFO_DATA dados, uint flags, out bool precisaReiniciar);
}
