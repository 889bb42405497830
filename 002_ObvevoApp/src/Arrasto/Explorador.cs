using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Obvevo.Core;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Mostrar os arquivos recebidos no Explorador, com a primeira selecionada.
/// </summary>
/// <remarks>
/// Quando vêm vários arquivos da mesma pasta, o <see cref="SelecionarTodos"/> abre
/// o Explorador com todos eles selecionados (<c>SHOpenFolderAndSelectItems</c>);
/// nos outros casos, o <c>/select</c> destaca o primeiro.
/// </remarks>
internal static class Explorador
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string caminho);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(nint pasta, uint quantos, nint[] itens, uint flags);

    /// <summary>
    /// Abre o Explorador mostrando os arquivos: vários de uma vez na mesma pasta, com todos
    /// selecionados; um só (ou pastas diferentes), com o primeiro destacado na pasta
    /// dele.
    /// </summary>
    public static void Revelar(IReadOnlyList<string> caminhos)
    {
        if (caminhos.Count == 0)
        {
            return;
        }

        // The /select fallback covers a non-Windows system, a single file, and a failed
        // multi-select. Only the first file gets highlighted.
        if (!OperatingSystem.IsWindows() || caminhos.Count <= 1 || !SelecionarTodos(caminhos))
        {
            try
            {
                // The path is quoted so that spaces do not split the argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{caminhos[0]}\"") { UseShellExecute = true });
            }
            catch (Exception erro) when (erro is Win32Exception or InvalidOperationException)
            {
                Diagnostico.Escrever("arrasto: o Explorador não abriu: " + erro.Message);
            }
        }
    }

    /// <summary>
    /// Abre o Explorador na pasta com TODOS os caminhos selecionados, com um único
    /// <c>SHOpenFolderAndSelectItems</c>. Só vale para caminhos da mesma pasta (a API
    /// exige um pai só); quando devolve false, o chamador abre com <c>/select,</c>.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool SelecionarTodos(IReadOnlyList<string> caminhos)
    {
        var pasta = Path.GetDirectoryName(caminhos[0]);
        // Folders are compared ignoring case, the way Windows treats paths.
        if (string.IsNullOrEmpty(pasta) ||
            caminhos.Any(c => !string.Equals(Path.GetDirectoryName(c), pasta, StringComparison.OrdinalIgnoreCase)))
        {
            return false; // pastas diferentes: o chamador abre com /select, como sempre.
        }

        var pasta_il = ILCreateFromPathW(pasta);
        // ILCreateFromPathW returns 0 when it cannot resolve the path.
        if (pasta_il == 0)
        {
            return false;
        }

        // Paths that cannot be resolved are dropped, and the rest are still selected.
        var itens = caminhos.Select(ILCreateFromPathW).Where(p => p != 0).ToArray();
        try
        {
            // Only a zero HRESULT (S_OK) counts as success, and any other result falls back to
            // /select.
            return itens.Length > 0 && SHOpenFolderAndSelectItems(pasta_il, (uint)itens.Length, itens, 0) == 0;
        }
        catch (Exception erro) when (erro is COMException or EntryPointNotFoundException)
        {
            Diagnostico.Escrever("arrasto: a seleção no Explorador falhou: " + erro.Message);
            return false;
        }
        finally
        {
            // Every item list created here is freed here, whether the call worked, failed or
            // threw.
            ILFree(pasta_il);
            foreach (var item in itens)
            {
                ILFree(item);
            }
        }
    }
}
