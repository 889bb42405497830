using System.Diagnostics;

namespace Obvevo.Tests;

/// <summary>The built program, started under Xvfb with an isolated profile and a command folder.</summary>
public sealed class ProgramaTests
{
    [Fact]
    public async Task TheProgramShowsWhatsNewPairsByLinkAndQuitsOnCommand()
    {
        var pasta = Directory.CreateTempSubdirectory("obvevo-programa-").FullName;
        var comandos = Path.Combine(pasta, "comandos");
        var dados = Path.Combine(pasta, "dados");
        Directory.CreateDirectory(comandos);
        // An upgrade from an older version, with no network: the news come from the embedded copy.
        Directory.CreateDirectory(Path.Combine(dados, "Obvevo"));
        File.WriteAllText(Path.Combine(dados, "Obvevo", "settings.json"), """{ "novidades.ultimaVista": "0.9.0" }""");
        // The -a option has xvfb-run pick a free display number, so runs at the same time do not
        // fight over one display.
        var inicio = new ProcessStartInfo("xvfb-run", ["-a", "dotnet", Path.Combine(AppContext.BaseDirectory, "Obvevo.dll")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        inicio.Environment["OBVEVO_PASTA_DE_DADOS"] = dados;
        inicio.Environment["OBVEVO_TESTE_COMANDOS"] = comandos;
        using var programa = Process.Start(inicio)!;
        // Standard error is read from the start so the pipe cannot fill and stall the program; its
        // text becomes the failure message if the exit code is not 0.
        var saida = programa.StandardError.ReadToEndAsync();
        try
        {
            Comando(comandos, "cmd-01.txt", "parear");
            var link = Path.Combine(comandos, "link.txt");
            await Esperar(() => File.Exists(link) && File.Exists(Path.Combine(comandos, "estado.txt")));
            Assert.StartsWith("obvevo://pair?", File.ReadAllText(link));

            var log = Path.Combine(dados, "Obvevo", "diagnostico.log");
            await Esperar(() => File.ReadAllText(log).Contains("novidades: mostrando "));

            Comando(comandos, "cmd-02.txt", "sair");
            using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // After 60 seconds this throws, and the finally block kills what is still running.
            await programa.WaitForExitAsync(prazo.Token);
            Assert.True(programa.ExitCode == 0, await saida);
            Assert.Contains("app iniciado", File.ReadAllText(log));
        }
        finally
        {
            // xvfb-run starts dotnet as a child, so killing only the first process could leave the
            // program running.
            if (!programa.HasExited) programa.Kill(entireProcessTree: true);
            Directory.Delete(pasta, recursive: true);
        }
    }

    /// <summary>Written under another name and moved, so the program never reads half a command.</summary>
    private static void Comando(string pasta, string nome, string texto)
    {
        var temporario = Path.Combine(pasta, nome + ".tmp");
        File.WriteAllText(temporario, texto);
        File.Move(temporario, Path.Combine(pasta, nome));
    }

    private static async Task Esperar(Func<bool> condicao)
    {
        // The condition is checked before the limit, so a condition that turns true just at the
        // deadline still passes. Polling every 250 ms gives about 360 checks in the 90 seconds.
        var limite = DateTime.UtcNow.AddSeconds(90);
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < limite, "o programa não respondeu a tempo");
            await Task.Delay(250);
        }
    }
}
