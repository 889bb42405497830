using System.Diagnostics;
using System.Runtime.Versioning;
using Obvevo.App.ViewModels;
using Obvevo.Core;
using Microsoft.Win32;

namespace Obvevo.App;

/// <summary>
/// Um subcomando no menu (Mostrar mais opções) para qualquer arquivo:
/// Enviar por Obvevo chama o app com <c>--enviar &lt;caminho&gt;</c>,
/// que entrega o arquivo à janela já aberta (ver <see cref="InstanciaUnica"/>).
/// </summary>
/// <remarks>
/// HKCU\Software\Classes\*\shell — sem admin.
/// Como no Python: mesmo texto, mesma instância única.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class MenuDoExplorador
{
    private const string Caminho = @"Software\Classes\*\shell\Obvevo";

    /// <summary>O texto do item no idioma ligado.</summary>
    private static string Rotulo => AppTextos.T("Enviar por Obvevo");

    /// <summary>
    /// Padrão do Explorador: <c>HKEY_CURRENT_USER\Software\Classes\&lt;specifier&gt;\Command</c>,
    /// com <c>*</c> valendo para todo tipo de arquivo
    /// (https://learn.microsoft.com/windows/win32/shell/context-menu-handlers).
    /// </summary>
    public static void Registrar()
    {
        // Without an executable path nothing is written, so no command with an empty program is
        // ever registered.
        string exe = Executavel();
        if (exe.Length == 0)
        {
            return;
        }
        try
        {
            using var chave = Registry.CurrentUser.CreateSubKey(Caminho);
            // The label is resolved in the active language at registration time; after a language
            // change the entry keeps its old text until this runs again.
            chave.SetValue(null, Rotulo);
            // ",0" selects the first icon resource of the executable.
            chave.SetValue("Icon", $"\"{exe}\",0");
            using var comando = chave.CreateSubKey("command");
            // %1 é o arquivo sob o cursor — a mesma ideia do %1 da associação de
            // tipo, mas no lugar onde o Explorador tira o item do botão direito
            // (ver https://learn.microsoft.com/windows/win32/shell/context-menu-handlers).
            comando.SetValue(null, $"\"{exe}\" {InstanciaUnica.Verbo} \"%1\"");
            Diagnostico.Escrever("menu do Explorador registrado");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            Diagnostico.Escrever($"menu do Explorador não registrado: {ex.Message}");
        }
    }

    public static void Remover()
    {
        try
        {
            // Removing an entry that was never registered is not an error, and the "removed" line
            // is still logged.
            Registry.CurrentUser.DeleteSubKeyTree(Caminho, throwOnMissingSubKey: false);
            Diagnostico.Escrever("menu do Explorador removido");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            Diagnostico.Escrever($"menu do Explorador não removido: {ex.Message}");
        }
    }

    private static string Executavel()
    {
        // Single-file: o caminho físico, não o virtual de dentro do bundle.
        return Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath ?? string.Empty;
    }
}
