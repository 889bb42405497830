using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Obvevo.Core.Licensing;

/// <summary>
/// Resolve o identificador durável da máquina — o MachineGuid, não hostname (hostname é
/// mutável e gera dispositivo-fantasma).
/// O servidor só vê o derivado, nunca o valor capturado.
/// </summary>
public static class IdDaMaquina
{
    // Prefixo de domínio da derivação.
    private const string Prefixo = "obvevo-machine-v1:";

    /// <summary>
    /// Derivado irreversível: SHA-256 do guid capturado com prefixo de domínio, URL-safe
    /// base64. Determinístico: o mesmo guid sempre dá o mesmo id.
    /// </summary>
    public static string Calcular(string machineGuid)
        => Base64Url.Codificar(SHA256.HashData(Encoding.UTF8.GetBytes(Prefixo + machineGuid.Trim())));

    /// <summary>
    /// Leitura READ-ONLY: o registro é do sistema e não pertence ao app, então não cria
    /// nem grava nada nele.
    /// </summary>
    public static string? Ler()
    {
        // Other systems get null and never touch the registry.
        if (!OperatingSystem.IsWindows())
            return null;

        // The 64-bit view makes a 32-bit process read the same key instead of the redirected copy.
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = baseKey.OpenSubKey(Chave);
            // A missing key or a non-string value yields null, not an exception.
            string? guid = key?.GetValue(Valor) as string;
            return guid is not null && !string.IsNullOrWhiteSpace(guid) ? Calcular(guid) : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Only these three exception types are swallowed; any other exception propagates.
            Diagnostico.Escrever($"id da máquina indisponível: {e.Message}");
            return null;
        }
    }

    private const string Chave = @"SOFTWARE\Microsoft\Cryptography";
    private const string Valor = "MachineGuid";
}
