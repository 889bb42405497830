/*
 * Lets a test script drive the app through a folder instead of clicks. When the environment
 * variable names a folder, a dispatcher timer checks it every half second for cmd-*.txt files,
 * takes them in ordinal name order, deletes each one and runs its text through the same view-model
 * commands the buttons use. After every command, estado.txt is rewritten with a snapshot of
 * tablets, pairings, arrangement, colors, drag targets and destinations, so the script can read
 * back the result. Argument lines are split by Palavras, and the drag commands schedule short
 * timed sequences on the overlay view.
 */
using System.Linq;
using System.Text.Json;
using Obvevo.App.Arrasto;
using Obvevo.App.ViewModels;
using Obvevo.Core;
using Obvevo.Core.Pairing;
using Obvevo.Core.Protocol;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App;

/// <summary>
/// Comandos que um script de teste escreve numa pasta e este programa cumpre pelos
/// mesmos caminhos do botão, em vez de clicar na tela. Sem a variável, não faz nada.
/// </summary>
internal static partial class ComandosDeTeste
{
    /// <summary>
    /// The value of this variable is the folder that gets watched for command files and receives
    /// link.txt and estado.txt.
    /// </summary>
    public const string Variavel = "OBVEVO_TESTE_COMANDOS";

    public static void Ligar(MainViewModel modelo, Action sair)
    {
        var pasta = Environment.GetEnvironmentVariable(Variavel);
        // Both conditions must hold: without a folder name, or when PastaDeDados.Desviada is
        // false, no folder is created and no timer starts.
        if (string.IsNullOrWhiteSpace(pasta) || !PastaDeDados.Desviada)
        {
            return;
        }

        Directory.CreateDirectory(pasta);
        Diagnostico.Escrever("teste: comandos em " + pasta);
        // Avalonia's DispatcherTimer ticks on the UI thread, so the commands touch the view models
        // from the thread that owns them.
        var temporizador = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        temporizador.Tick += (_, _) =>
        {
            // Ordinal ordering lets a script sequence several pending commands by name, e.g.
            // cmd-001.txt runs before cmd-002.txt within the same tick.
            foreach (var comando in Directory.GetFiles(pasta, "cmd-*.txt")
                .OrderBy(c => c, StringComparer.Ordinal))
            {
                string linha;
                try
                {
                    // The file is deleted right after reading so the next tick does not run it
                    // again; if either step throws IOException, the file stays where it is and is
                    // tried again on the next tick.
                    linha = File.ReadAllText(comando).Trim();
                    File.Delete(comando);
                }
                catch (IOException)
                {
                    continue; // ainda a escrita: fica para o próximo tique
                }

                // Commands run synchronously inside the tick, one after another, each followed by
                // its own estado.txt snapshot.
                Executar(modelo, pasta, linha, sair);
            }
        };
        temporizador.Start();
    }

    /// <summary>
    /// Bare words map straight to commands, and prefixed words carry arguments. A line that matches
    /// nothing still refreshes the tablets and rewrites estado.txt.
    /// </summary>
    private static void Executar(MainViewModel modelo, string pasta, string comando, Action sair)
    {
        Diagnostico.Escrever("teste: comando " + comando);
        var tablets = modelo.ScreenUi;
        try
        {
            switch (comando)
            {
                case "parear":
                    modelo.StartPairingCommand.Execute(null);
                    // link.txt is written only if starting the pairing left a current invitation;
                    // otherwise any earlier link.txt is left untouched.
                    if (modelo.ConviteAtual is { } convite)
                    {
                        File.WriteAllText(Path.Combine(pasta, "link.txt"),
                            PairingUri.BuildUri(convite));
                    }
                    break;
                case "convidar":
                    // The list is refreshed first so that UsarTabletCommand works on the tablets
                    // present at this moment.
                    tablets.Atualizar();
                    tablets.UsarTabletCommand.Execute(null);
                    break;
                case "desconectar":
                    tablets.DesconectarMonitorCommand.Execute(null);
                    break;
                case "espelhar":
                    tablets.UsarEspelhoCommand.Execute(null);
                    break;
                case "outro-monitor":
                    tablets.UsarOutroMonitorCommand.Execute(null);
                    break;
                case "sair":
                    sair();
                    break;
                case "arrasto-demo":
                    DemonstrarArrasto(modelo, pasta);
                    break;
                case "organizar":
                    modelo.ArrastoUi.OrganizarCommand.Execute(null);
                    break;
                default:
                    // Each prefix includes its trailing space, so a bare "arrastar" falls through
                    // to nothing. The slice removes the prefix: "colocar tab1 direita 20" becomes
                    // the words tab1, direita, 20.
                    if (comando.StartsWith("arrastar ", StringComparison.Ordinal))
                    {
                        Arrastar(modelo, comando["arrastar ".Length..]);
                    }
                    else if (comando.StartsWith("colocar ", StringComparison.Ordinal))
                    {
                        Colocar(modelo, Palavras(comando["colocar ".Length..]));
                    }
                    else if (comando.StartsWith("espelho ", StringComparison.Ordinal))
                    {
                        Espelho(modelo, Palavras(comando["espelho ".Length..]));
                    }
                    else if (comando.StartsWith("pintar ", StringComparison.Ordinal))
                    {
                        Pintar(modelo, Palavras(comando["pintar ".Length..]));
                    }
                    else if (comando.StartsWith("abriu ", StringComparison.Ordinal))
                    {
                        // Everything after the prefix, trimmed, goes to MandarEstadoAoMac as a
                        // single string, without being split into words.
                        modelo.MandarEstadoAoMac(comando["abriu ".Length..].Trim());
                    }
                    else if (comando == "chegada-notebook"
                        || comando.StartsWith("chegada-notebook ", StringComparison.Ordinal))
                    {
                        // O notebook chega por uma borda pintada, como chegaria de verdade.
                        ChegadaDoNotebook(modelo, Palavras(comando["chegada-notebook".Length..]));
                    }
                    break;
            }
        }
        catch (Exception erro)
        {
            // A failing command is only logged; the state snapshot below is still written, so the
            // script always gets an answer.
            Diagnostico.Escrever("teste: comando " + comando + " falhou: " + erro.Message);
        }

        // estado.txt holds one key=value per line and is overwritten after every command. Device
        // colors are sorted by key for stable output, and a side with no destination shows "-".
        tablets.Atualizar();
        var estado = Path.Combine(pasta, "estado.txt");
        File.WriteAllText(estado,
            $"fase={tablets.Fase}\nlinha={tablets.LinhaDeEstado}\nmensagem={tablets.Mensagem}\n" +
            $"tablets={string.Join(",", tablets.Tablets.Select(t => t.DisplayName + "(" + t.DeviceId + ")"))}\n" +
            $"outros-monitores={tablets.Monitores.Count}\nmodo={tablets.ModoAtual}\n" +
            $"pareados={string.Join(",", modelo.Devices.Select(d => d.DisplayName + ":" + (d.IsPaired ? "pareado" : "-")))}\n" +
            $"arranjo={modelo.Arrasto.Ajustes.Arranjo.Resumo()}\n" +
            $"computadores={modelo.Arrasto.Ajustes.Arranjo.ResumoDosComputadores()}\n" +
            $"cores={modelo.Arrasto.Ajustes.Cores}\n" +
            $"cores-dos-aparelhos={string.Join(",", modelo.Arrasto.Ajustes.CoresDosAparelhos().OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + ":" + CoresDaBorda.ParaFio(c.Value)))}\n" +
            $"alvos={string.Join(",", modelo.AlvosDoArrasto().Select(a => a.Id + (a.Computador ? "(computador)" : "") + (a.Bordas4 ? "(4 bordas)" : "")))}\n" +
            $"destinos={string.Join(",", DragSides.Todas.Select(l => DragSides.ParaFio(l) + ":" + (modelo.SaidaDoArrasto.Destino(l) ?? "-")))}\n");
    }

    /// <summary>
    /// Invariant culture makes "12.5" parse the same on every locale; text that does not parse
    /// gives null rather than throwing.
    /// </summary>
    private static double? Numero(string texto)
        => double.TryParse(texto, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out var valor)
            ? valor : null;

    /// <summary>
    /// Põe um aparelho numa borda da tela, numa posição opcional, ou o deixa sem borda.
    /// </summary>
    private static void Colocar(MainViewModel modelo, List<string> palavras)
    {
        // Expects a deviceId, a side and an optional position. A side that LerBorda reads as null
        // takes the SemBorda branch instead of placing the device.
        if (palavras.Count < 2 || !LerBorda(palavras[1], out var lado))
        {
            Diagnostico.Escrever("teste: colocar <deviceId> <esquerda|direita|cima|baixo|sem-borda> [posição]");
            return;
        }

        var ajustes = modelo.Arrasto.Ajustes;
        if (lado is { } l)
        {
            // The position falls back to 0 both when it is missing and when it does not parse,
            // e.g. "colocar tab direita abc" places the device at 0.
            ajustes.Colocar(palavras[0], l,
                palavras.Count > 2 ? Numero(palavras[2]) ?? 0 : 0);
        }
        else
        {
            ajustes.SemBorda(palavras[0]);
        }

        Diagnostico.Escrever($"teste: colocar {palavras[0]}: {ajustes.Arranjo.Resumo()}; {ajustes.Arranjo.ResumoDosComputadores()}");
    }

    /// <summary>
    /// Pinta uma aresta da tela com uma cor.
    /// </summary>
    private static void Pintar(MainViewModel modelo, List<string> palavras)
    {
        // The color must survive a round trip from text to color and back to the same text, so
        // unknown or differently spelled names are rejected. A side that reads as null is rejected
        // too.
        if (palavras.Count < 2 || !LerBorda(palavras[0], out var lado)
            || lado is not { } l
            || CoresDaBorda.ParaFio(CoresDaBorda.LerTexto(palavras[1])) != palavras[1])
        {
            Diagnostico.Escrever("teste: pintar <esquerda|direita|cima|baixo> "
                + "<white|red|orange|yellow|green|blue|lilac|pink>");
            return;
        }

        var cor = CoresDaBorda.LerTexto(palavras[1]);
        var ajustes = modelo.Arrasto.Ajustes;
        ajustes.Pintar(l, cor);
        Diagnostico.Escrever($"teste: pintar {DragSides.ParaFio(l)} de {CoresDaBorda.ParaFio(cor)}: "
            + $"{ajustes.Cores}; {ajustes.Arranjo.ResumoDosComputadores()}");
    }

    /// <summary>
    /// Entrega ao modelo o arranjo espelhado que um aparelho mandaria: a borda, o
    /// deslocamento e a revisão. Com larguraMm e alturaMm usa essa tela; sem eles
    /// presume a do notebook.
    /// </summary>
    private static void Espelho(MainViewModel modelo, List<string> palavras)
    {
        // The revision is parsed as a double and must lie between 1 and int.MaxValue, which keeps
        // the cast to int at the end from overflowing; "2.5" passes and becomes revision 2.
        if (palavras.Count < 4
            || !LerBorda(palavras[1], out var lado)
            || Numero(palavras[2]) is not { } offsetMm
            || Numero(palavras[3]) is not { } revisao || revisao is < 1 or > int.MaxValue)
        {
            Diagnostico.Escrever("teste: espelho <deviceId> "
                + "<esquerda|direita|cima|baixo|nenhuma> <offsetMm> <rev> "
                + "[larguraMm alturaMm]");
            return;
        }

        // Both extra numbers must parse, or else the 301.8 × 196 mm reference screen is used.
        var tela = palavras.Count >= 6 && Numero(palavras[4]) is { } largura
            && Numero(palavras[5]) is { } altura
            ? new DragScreen(largura, altura)
            : new DragScreen(301.8, 196); // o notebook de referência

        // lado is passed on exactly as read, so it may be null here.
        modelo.ReceberEspelho(palavras[0], new DragArrange(lado, offsetMm, tela, (int)revisao));
    }

    /// <summary>
    /// Faz o notebook entrar pela borda pintada de um dos aparelhos, na posição
    /// equivalente do próprio lado.
    /// </summary>
    private static void ChegadaDoNotebook(MainViewModel modelo, List<string> palavras)
    {
        // The first word is consumed only when it reads as a real side; otherwise borda stays at
        // the enum default and that word is taken as the device id. The notebook arrives on the
        // wall opposite borda.
        DragSide borda = default;
        if (palavras.Count > 0 && LerBorda(palavras[0], out var chegada) && chegada is { } lida)
        {
            borda = lida;
            palavras.RemoveAt(0);
        }

        var vista = modelo.Arrasto.Vista;
        if (vista?.NaParede(DragSides.Oposta(borda)) is not { } tela)
        {
            Diagnostico.Escrever("teste: chegada-notebook sem sobreposição");
            return;
        }

        var notebook = new DragScreen(300, 195);
        // The offset comes from the arrangement for the named device and falls back to 0 when no
        // device is given or no value exists.
        var emMilimetros = palavras.Count > 0
            ? modelo.Arrasto.Ajustes.Arranjo.DeslocamentoNaEntradaMm(palavras[0], borda) ?? 0
            : 0d;
        var dragId = Guid.NewGuid().ToString();
        var entrada = tela.EntradaDe(0.5, borda, notebook, emMilimetros);
        var cor = modelo.Arrasto.Ajustes.Cores[DragSides.Oposta(borda)];
        // Sequence: start the drag, light the edge at once in the color painted on the opposite
        // wall, launch at 900 ms, and discard the drag at 3 s.
        vista.Inicio(dragId, "notebook.jpg", null, 1, []);
        // A borda acende primeiro, por um instante, onde o notebook vai chegar.
        vista.Acende(tela, entrada, 1, cor);
        DispatcherTimer.RunOnce(() => vista.Lanca(tela, dragId, entrada, 30, 150, cor),
            TimeSpan.FromMilliseconds(900));
        DispatcherTimer.RunOnce(() => vista.Descarta(dragId), TimeSpan.FromSeconds(3));
        Diagnostico.Escrever(FormattableString.Invariant(
            $"teste: chegada-notebook pela borda {DragSides.ParaFio(DragSides.Oposta(borda))} de {tela.Nome}, ajuste {emMilimetros:0.##} mm, em {entrada.X:0},{entrada.Y:0} DIP"));
    }

    private static void DemonstrarArrasto(MainViewModel modelo, string pasta)
    {
        var vista = modelo.Arrasto.Vista;
        // The demo always uses the right-hand wall, with a 70 × 156 tablet entering through its
        // left side.
        if (vista?.NaParede(DragSide.Right) is not { } tela)
        {
            Diagnostico.Escrever("teste: arrasto-demo sem sobreposição");
            return;
        }

        var dragId = Guid.NewGuid().ToString();
        var tablet = new DragScreen(70, 156);
        var entrada = tela.EntradaDe(0.5, DragSide.Left, tablet);
        var carimbo = Path.Combine(pasta, "arrasto-demo.txt");
        // O arquivo tem de existir: é o que a demonstração pousa.
        File.WriteAllText(carimbo, "arrasto-demo\n");
        // Three copies of the same path, matching the count of 3 given to Inicio.
        var caminhos = new[] { carimbo, carimbo, carimbo };

        var cor = modelo.Arrasto.Ajustes.Cores[DragSide.Right];
        // A borda acende e a notinha entra um instante depois, como entraria com o
        // aparelho ali.
        vista.Inicio(dragId, "demonstracao.jpg", null, 3, []);
        vista.Acende(tela, entrada, 1, cor);
        DispatcherTimer.RunOnce(() => vista.Lanca(tela, dragId, entrada, 30, 180, cor),
            TimeSpan.FromMilliseconds(900));
        // At 2.2 s, after the 900 ms launch, the drop lands the files.
        DispatcherTimer.RunOnce(
            () => vista.Pousa(dragId, caminhos), TimeSpan.FromSeconds(2.2));
        Diagnostico.Escrever(
            $"teste: arrasto-demo na tela {(tela.Nome.Length > 0 ? tela.Nome + ", " : "")}"
            + $"{tela.Pixels.Width}x{tela.Pixels.Height}");
    }

    /// <summary>O arrasto de verdade, para exercitar a aresta sem o cursor do Mac.</summary>
    private static void Arrastar(MainViewModel modelo, string argumentos)
    {
        var palavras = Palavras(argumentos);
        var lado = DragSide.Right;
        // The side defaults to Right; a leading side word is removed so that the remaining words
        // are file paths.
        if (palavras.Count > 0 && palavras[0] is "esquerda" or "direita" or "cima" or "baixo")
        {
            lado = palavras[0] switch
            {
                "esquerda" => DragSide.Left,
                "cima" => DragSide.Top,
                "baixo" => DragSide.Bottom,
                _ => DragSide.Right,
            };
            palavras.RemoveAt(0);
        }

        var saida = modelo.SaidaDoArrasto;
        var tela = modelo.Arrasto.Vista?.NaParede(lado);
        if (tela is null)
        {
            Diagnostico.Escrever("teste: arrastar sem sobreposição");
            return;
        }

        // Only paths that exist are kept, turned into absolute paths; the log shows how many
        // survived, e.g. "2 de 3".
        var caminhos = palavras.Where(File.Exists).Select(Path.GetFullPath).ToList();
        Diagnostico.Escrever($"teste: arrastar {caminhos.Count} de {palavras.Count} arquivo(s) pela borda {DragSides.ParaFio(lado)}");

        // The drag starts at the middle of the wall in DIPs. If Encostou refuses, nothing more is
        // scheduled.
        var meio = tela.ComprimentoDip(lado) / 2;
        if (!saida.Encostou(lado, caminhos, meio, tela))
        {
            return;
        }

        // Five moves, 100 ms apart, each 4 DIP further: with a length of 800, meio is 400, the
        // moves go 404…420 and the drop at 600 ms lands at 420.
        for (var i = 1; i <= 5; i++)
        {
            // posDip is declared inside the loop, so each scheduled lambda keeps its own value.
            var posDip = meio + i * 4;
            DispatcherTimer.RunOnce(
                () => saida.Andou(lado, posDip, tela),
                TimeSpan.FromMilliseconds(100 * i));
        }

        DispatcherTimer.RunOnce(() =>
        {
            if (saida.PodeSoltar(lado))
            {
                // Fire and forget: SoltarAsync catches and logs its own failures, so nothing
                // escapes into the timer.
                _ = SoltarAsync(saida, lado, caminhos, meio + 20, tela);
            }
        }, TimeSpan.FromMilliseconds(600));
    }

    /// <summary>
    /// Awaits the drop and logs either completion or the exception message, never rethrowing.
    /// </summary>
    private static async Task SoltarAsync(
        SaidaPelaBorda saida, DragSide lado, IReadOnlyList<string> caminhos, double posDip, TelaDoArrasto tela)
    {
        try
        {
            await saida.SoltouAsync(lado, caminhos, posDip, tela);
            Diagnostico.Escrever("teste: arrastar terminou");
        }
        catch (Exception erro)
        {
            Diagnostico.Escrever("teste: arrastar falhou: " + erro.Message);
        }
    }

    /// <summary>Quebra a linha em palavras, respeitando aspas.</summary>
    internal static List<string> Palavras(string texto)
    {
        // Quotes toggle quoted mode and are dropped; whitespace inside quotes stays in the word.
        // For example, a "b c" "" gives a, b c and an empty word. An unclosed quote runs to the
        // end of the text.
        var palavras = new List<string>();
        var atual = new System.Text.StringBuilder();
        var citada = false;
        var temPalavra = false; // aspas vazias também são palavra
        foreach (var caractere in texto)
        {
            if (caractere == '"')
            {
                citada = !citada;
                temPalavra = true;
            }
            else if (char.IsWhiteSpace(caractere) && !citada)
            {
                if (temPalavra)
                {
                    palavras.Add(atual.ToString());
                    atual.Clear();
                    temPalavra = false;
                }
            }
            else
            {
                atual.Append(caractere);
                temPalavra = true;
            }
        }

        if (temPalavra)
        {
            palavras.Add(atual.ToString());
        }

        return palavras;
    }
}
