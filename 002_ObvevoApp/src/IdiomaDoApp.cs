using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using Obvevo.App.ViewModels;
using Obvevo.Core;
using Obvevo.Core.Settings;
using Microsoft.Win32;

namespace Obvevo.App;

/// <summary>
/// A escolha de idioma da interface: como é guardada, qual está em vigor e como ela
/// chega aos textos.
/// </summary>
public static class IdiomaDoApp
{
    public static EscolhaDeIdioma EmVigor { get; private set; }

    /// <summary>
    /// Anything other than "pt" or "en" reads as Sistema, including null and the "sistema" that
    /// Guardado writes.
    /// </summary>
    public static EscolhaDeIdioma Ler(string? guardado) => guardado switch
    {
        "pt" => EscolhaDeIdioma.Portugues,
        "en" => EscolhaDeIdioma.Ingles,
        _ => EscolhaDeIdioma.Sistema,
    };

    public static string Guardado(EscolhaDeIdioma escolha) => escolha switch
    {
        EscolhaDeIdioma.Portugues => "pt",
        EscolhaDeIdioma.Ingles => "en",
        _ => "sistema",
    };

    /// <summary>
    /// Any UI language other than Portuguese counts as English. For example, Spanish gives true.
    /// </summary>
    public static bool SistemaEmIngles
        => !string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "pt",
            StringComparison.OrdinalIgnoreCase);

    public static bool EmIngles(EscolhaDeIdioma escolha, bool sistemaEmIngles)
        => escolha switch
        {
            EscolhaDeIdioma.Portugues => false,
            EscolhaDeIdioma.Ingles => true,
            _ => sistemaEmIngles,
        };

    /// <summary>Se a escolha muda o idioma que já está na tela.</summary>
    public static bool PrecisaReiniciar(EscolhaDeIdioma escolha, bool naTelaEmIngles, bool sistemaEmIngles)
        => EmIngles(escolha, sistemaEmIngles) != naTelaEmIngles;

    /// <summary>
    /// Liga a força que os textos consultam; "Seguir o sistema" a deixa livre, que segue
    /// a linguagem da interface do Windows.
    /// </summary>
    public static void Aplicar(EscolhaDeIdioma escolha)
    {
        EmVigor = escolha;
        // Null leaves the texts to follow the Windows UI language.
        ScreenTextos.ForcarIngles = escolha switch
        {
            EscolhaDeIdioma.Portugues => false,
            EscolhaDeIdioma.Ingles => true,
            _ => null,
        };
    }

    /// <summary>Na partida: a escolha guardada vira a em vigor, em silêncio.</summary>
    public static EscolhaDeIdioma AplicarGuardado(string? arquivo = null)
    {
        EscolhaDeIdioma escolha;
        try
        {
            // Only these three exceptions fall back to the system language; any other one
            // propagates to startup.
            escolha = Ler(new AppSettings(arquivo).Idioma);
        }
        catch (Exception erro) when (erro is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Os ajustes de uso estão indisponíveis: segue o sistema, em silêncio.
            escolha = EscolhaDeIdioma.Sistema;
        }

        Aplicar(escolha);
        return escolha;
    }
}

/// <summary>
/// Obvevo viver no início do Windows: a entrada Run do usuário atual carrega o
/// executável que está aberto (a conta do usuário basta, sem tocar o HKLM). Se o
/// marcador StartupApproved marca a entrada como inativa, Ativo diz desligado.
/// Definir liga a entrada Run e limpa o marcador no mesmo passo.
/// </summary>
[SuppressMessage("Interoperability", "CA1416", Justification = "Caminho só do Windows")]
[SupportedOSPlatform("windows")]
public static class InicioComOWindows
{
    private const string Execucao = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Nome = "Obvevo";
    private const string Aprovados = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// O que o Windows vai fazer no próximo início: a entrada está cadastrada e o
    /// marcador StartupApproved, se existe, não a marca como inativa. Quem desliga
    /// pelo Gerenciador de Tarefas nunca apaga a entrada Run — só escreve o marcador,
    /// em que o primeiro byte par significa "habilitado" e o ímpar, "desabilitado".
    /// </summary>
    public static bool Ativo
    {
        get
        {
            try
            {
                using var entrada = Registry.CurrentUser.OpenSubKey(Execucao);
                // Only a string value counts as registered. A value of any other type reads as
                // off.
                if (entrada?.GetValue(Nome) is not string)
                {
                    return false;
                }

                using var aprovados = Registry.CurrentUser.OpenSubKey(Aprovados);
                // No StartupApproved key, or a value that isn't binary, counts as approved. For
                // example, a first byte of 02 means enabled and 03 means disabled.
                return aprovados?.GetValue(Nome) is not byte[] estado || Aprovado(estado);
            }
            catch (Exception erro) when (erro is UnauthorizedAccessException or SecurityException)
            {
                // If the registry can't be read, the entry reports off.
                return false;
            }
        }
    }

    /// <summary>
    /// O estado que o Gerenciador de Tarefas escreveria: quem nunca mexeu ali não tem o
    /// marcador, e o bloco vazio também vale como aprovado.
    /// </summary>
    private static bool Aprovado(byte[] estado) => estado.Length == 0 || (estado[0] & 1) == 0;

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "O caminho e os detalhes entram no diagnóstico antes de seguir sem mudar.")]
    public static void Definir(bool ligado)
    {
        try
        {
            if (ligado)
            {
                var caminho = Executavel();
                // With no executable path nothing is written, and the current state is left as it
                // was.
                if (caminho.Length == 0)
                {
                    return;
                }

                using var entrada = Registry.CurrentUser.CreateSubKey(Execucao);
                // The path is quoted so a folder name with spaces isn't split when Windows runs
                // the command line.
                entrada.SetValue(Nome, "\"" + caminho + "\"");
                // Ligar apaga o marcador: se ele trazia a entrada desabilitada, ligar
                // viraria "desligado".
                using var aprovados = Registry.CurrentUser.OpenSubKey(Aprovados, writable: true);
                // If the StartupApproved key doesn't exist, there is no marker to clear.
                aprovados?.DeleteValue(Nome, throwOnMissingValue: false);
                Diagnostico.Escrever("início com o Windows ligado");
            }
            else
            {
                // Only the Run value is deleted. Ativo then reads false because the entry is gone,
                // whatever the marker says.
                using var entrada = Registry.CurrentUser.OpenSubKey(Execucao, writable: true);
                entrada?.DeleteValue(Nome, throwOnMissingValue: false);
                Diagnostico.Escrever("início com o Windows desligado");
            }
        }
        catch (Exception erro) when (erro is UnauthorizedAccessException or SecurityException)
        {
            Diagnostico.Escrever("início com o Windows não alterado: " + erro.Message);
        }
    }

    /// <summary>
    /// Ao abrir, regrava a entrada Run com o executável atual se ela está ativa (o
    /// caminho muda a cada atualização). Não religa o que o usuário desligou.
    /// </summary>
    public static void Reafirmar()
    {
        // Only an active entry is rewritten, so a user's off switch survives the restart.
        if (Ativo)
        {
            Definir(true);
        }
    }

    private static string Executavel()
        => System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath ?? string.Empty;
}
