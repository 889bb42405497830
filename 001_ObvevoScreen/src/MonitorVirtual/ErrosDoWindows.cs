using System.Globalization;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// Os códigos de erro que a instalação do driver pode devolver, e o que cada
/// um significa para este programa.
/// </summary>
public static class ErrosDoWindows
{
    /// <summary>
    /// O HRESULT de um erro do SetupAPI: <c>0x800F_xxxx</c> vira o código
    /// <c>0xE000_xxxx</c> do próprio SetupAPI.
    /// </summary>
    private const uint HresultDoSetupApi = 0x800F_0000;

    /// <summary>
    /// O HRESULT de um erro Win32: <c>0x8007_xxxx</c> vira o erro Win32 puro.
    /// </summary>
    private const uint HresultDoWin32 = 0x8007_0000;

    /// <summary>O código puro, sem a embalagem de HRESULT.</summary>
    public static uint Normalizar(int codigo)
    {
        // The cast keeps the bits, so negative HRESULTs become their 0x8xxx_xxxx form.
        var puro = (uint)codigo;
        // For example, 0x800F_0248 becomes 0xE000_0248 (ERROR_DEVICE_INSTALL_BLOCKED).
        if ((puro & 0xFFFF_0000) == HresultDoSetupApi) return 0xE000_0000 | (puro & 0xFFFF);
        // For example, 0x8007_04C7 becomes 1223 (ERROR_CANCELLED). Only the low 16 bits survive.
        if ((puro & 0xFFFF_0000) == HresultDoWin32) return puro & 0xFFFF;
        // Other codes, such as 0x800B_0100, pass through unchanged, so the table holds them in
        // full.
        return puro;
    }

    /// <summary>
    /// Os códigos conhecidos, já normalizados: os que não estão aqui caem em
    /// <see cref="TipoDeErroDoWindows.Outro"/>.
    /// </summary>
    private static readonly Dictionary<uint, (string Nome, TipoDeErroDoWindows Tipo)> Tabela = new()
    {
        [0x800B_0100] = ("TRUST_E_NOSIGNATURE", TipoDeErroDoWindows.Assinatura),
        [0x800B_0101] = ("CERT_E_EXPIRED", TipoDeErroDoWindows.Assinatura),
        [0x800B_0109] = ("CERT_E_UNTRUSTEDROOT", TipoDeErroDoWindows.Assinatura),
        [0x800B_010A] = ("CERT_E_CHAINING", TipoDeErroDoWindows.Assinatura),
        [0x800B_010C] = ("CERT_E_REVOKED", TipoDeErroDoWindows.Assinatura),
        [0x800B_0111] = ("TRUST_E_EXPLICIT_DISTRUST", TipoDeErroDoWindows.Assinatura),
        [0x8009_6010] = ("TRUST_E_BAD_DIGEST", TipoDeErroDoWindows.Assinatura),
        [0x800B_0003] = ("TRUST_E_SUBJECT_FORM_UNKNOWN", TipoDeErroDoWindows.Assinatura),
        [0x8009_2026] = ("CRYPT_E_SECURITY_SETTINGS", TipoDeErroDoWindows.Bloqueado),
        [0xE000_022F] = ("ERROR_NO_CATALOG_FOR_OEM_INF", TipoDeErroDoWindows.Assinatura),
        [0xE000_023F] = ("ERROR_NO_AUTHENTICODE_CATALOG", TipoDeErroDoWindows.Assinatura),
        [0xE000_0240] = ("ERROR_AUTHENTICODE_DISALLOWED", TipoDeErroDoWindows.Assinatura),
        [0xE000_0242] = ("ERROR_AUTHENTICODE_TRUST_NOT_ESTABLISHED", TipoDeErroDoWindows.Assinatura),
        [0xE000_0243] = ("ERROR_AUTHENTICODE_PUBLISHER_NOT_TRUSTED", TipoDeErroDoWindows.Recusado),
        [0xE000_0244] = ("ERROR_SIGNATURE_OSATTRIBUTE_MISMATCH", TipoDeErroDoWindows.Assinatura),
        [0xE000_0245] = ("ERROR_ONLY_VALIDATE_VIA_AUTHENTICODE", TipoDeErroDoWindows.Assinatura),
        [0xE000_0246] = ("ERROR_DEVICE_INSTALLER_NOT_READY", TipoDeErroDoWindows.Outro),
        [0xE000_0247] = ("ERROR_DRIVER_STORE_ADD_FAILED", TipoDeErroDoWindows.Outro),
        [0xE000_0248] = ("ERROR_DEVICE_INSTALL_BLOCKED", TipoDeErroDoWindows.Bloqueado),
        [0xE000_0249] = ("ERROR_DRIVER_INSTALL_BLOCKED", TipoDeErroDoWindows.Bloqueado),
        [0xE000_024B] = ("ERROR_FILE_HASH_NOT_IN_CATALOG", TipoDeErroDoWindows.Assinatura),
        [0xE000_023D] = ("ERROR_INF_IN_USE_BY_DEVICES", TipoDeErroDoWindows.Outro),
        [0xE000_020B] = ("ERROR_NO_SUCH_DEVINST", TipoDeErroDoWindows.Outro),
        [0xE000_0203] = ("ERROR_NO_DRIVER_SELECTED", TipoDeErroDoWindows.Outro),
        [0xE000_0228] = ("ERROR_NO_COMPAT_DRIVERS", TipoDeErroDoWindows.Outro),
        [0xE000_0235] = ("ERROR_IN_WOW64", TipoDeErroDoWindows.Outro),
        [5u] = ("ERROR_ACCESS_DENIED", TipoDeErroDoWindows.Outro),
        [2u] = ("ERROR_FILE_NOT_FOUND", TipoDeErroDoWindows.Outro),
        [80u] = ("ERROR_FILE_EXISTS", TipoDeErroDoWindows.Outro),
        [577u] = ("ERROR_INVALID_IMAGE_HASH", TipoDeErroDoWindows.Assinatura),
        [1223u] = ("ERROR_CANCELLED", TipoDeErroDoWindows.Recusado),
        [1275u] = ("ERROR_DRIVER_BLOCKED", TipoDeErroDoWindows.Bloqueado),
        [1260u] = ("ERROR_ACCESS_DISABLED_BY_POLICY", TipoDeErroDoWindows.Bloqueado),
        [3010u] = ("ERROR_SUCCESS_REBOOT_REQUIRED", TipoDeErroDoWindows.Outro),
    };

    /// <summary>O tipo do erro, pela normalização - <see cref="TipoDeErroDoWindows.Outro"/> fora da tabela.</summary>
    public static TipoDeErroDoWindows Tipo(int codigo)
    {
        // The lookup uses the normalized code, so the wrapped and bare forms of the same error get
        // the same type.
        return Tabela.TryGetValue(Normalizar(codigo), out var erro)
            ? erro.Tipo : TipoDeErroDoWindows.Outro;
    }

    /// <summary>Número e nome, quando acham na tabela.</summary>
    public static string Descrever(int codigo)
    {
        // The number shown is the code as received, not normalized. Only the name comes from the
        // normalized lookup.
        var puro = (uint)codigo;
        // Codes up to 0xFFFF print in decimal and larger ones in hex. For example, 1223 gives
        // "1223 ERROR_CANCELLED" and 0x8007_04C7 gives "0x800704C7 ERROR_CANCELLED".
        var numero = puro <= 0xFFFF
            ? puro.ToString(CultureInfo.InvariantCulture)
            : $"0x{puro:X8}";
        // A code outside the table gives only the number, with no name.
        return Tabela.TryGetValue(Normalizar(codigo), out var erro) ? $"{numero} {erro.Nome}" : numero;
    }

    /// <summary>
    /// A saída do ajudante para um erro da instalação do driver.
    /// </summary>
    public static SaidaDoAjudante SaidaDaInstalacao(int codigo) => Tipo(codigo) switch
    {
        TipoDeErroDoWindows.Assinatura => SaidaDoAjudante.AssinaturaRecusada,
        TipoDeErroDoWindows.Recusado => SaidaDoAjudante.PermissaoRecusada,
        TipoDeErroDoWindows.Bloqueado => SaidaDoAjudante.InstalacaoBloqueada,
        _ => SaidaDoAjudante.FalhaNaInstalacao,
    };
}
