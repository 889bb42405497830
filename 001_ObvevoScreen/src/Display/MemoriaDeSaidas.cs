using System.Text.Json;
using System.Text.Json.Serialization;
using Obvevo.Core;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Display;

/// <summary>Por <c>deviceId</c>: o que o tablet pediu e a saída que o PC lhe deu, em arquivo.</summary>
public sealed class MemoriaDeSaidas
{
    private readonly string _arquivo;

    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Lock _trava = new();
    /// <summary>
    /// Device ids are matched ordinally, so ids that differ only in case are different tablets.
    /// </summary>
    private Dictionary<string, EscolhaDoTablet> _escolhas = new(StringComparer.Ordinal);

    /// <param name="arquivo">
    /// Caminho do arquivo. <c>null</c> é o caminho real, <see cref="CaminhoPadrao"/>.
    /// </param>
    public MemoriaDeSaidas(string? arquivo = null)
    {
        _arquivo = arquivo ?? CaminhoPadrao;
        Carregar();
    }

    /// <summary>
    /// O arquivo da escolha: mora na pasta de dados do topo (<see cref="PastaDeDados.Roaming"/>).
    /// </summary>
    public static string CaminhoPadrao => Path.Combine(
        PastaDeDados.Roaming, "Obvevo", "screen-monitores.json");

    /// <summary>A escolha deste tablet, ou <c>null</c> se nunca houve uma.</summary>
    public EscolhaDoTablet? Ler(string deviceId)
    {
        lock (_trava) return _escolhas.GetValueOrDefault(deviceId);
    }

    public void Gravar(string deviceId, EscolhaDoTablet escolha)
    {
        lock (_trava)
        {
            _escolhas[deviceId] = escolha;
            // Saving inside the lock keeps two writers from sharing the same .tmp file. If the
            // write fails, the exception reaches the caller with the dictionary already changed.
            Salvar();
        }
    }

    /// <summary>Tira uma escolha.</summary>
    public void Esquecer(string deviceId)
    {
        lock (_trava)
        {
            // Removing an id that has no entry skips the write.
            if (!_escolhas.Remove(deviceId)) return;
            Salvar();
        }
    }

    private void Carregar()
    {
        // A missing file means no stored choices and raises no error, as on a first run.
        if (!File.Exists(_arquivo)) return;
        try
        {
            var arquivo = JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(_arquivo), Opcoes);
            foreach (var (id, gravada) in arquivo?.Tablets ?? [])
            {
                if (gravada is null) continue;
                // An entry whose mode name matches no ScreenMode is skipped, and the remaining
                // entries still load.
                if (ModoDoFio(gravada.Modo) is not { } modo) continue;

                var s = gravada.Saida;
                // A saída is kept only when both chave and gdi are present. A missing nome falls
                // back to gdi, and edid may stay null.
                SaidaLembrada? saida = s is { Chave: { } ch, Gdi: { } gdi }
                    ? new SaidaLembrada(ch, s.Edid, gdi, s.Nome ?? gdi)
                    : null;
                _escolhas[id] = new EscolhaDoTablet(modo, saida);
            }
        }
        catch (Exception erro) when (erro is JsonException or IOException or UnauthorizedAccessException)
        {
            // Arquivo ilegível não pode derrubar o serviço inteiro: começa sem lembrança, como na
            // primeira execução.
            Console.Error.WriteLine($"[screen] escolhas de monitor ilegíveis, começando do zero: {erro.Message}");
            // Entries already added before the failure are dropped, so a bad file never leaves a
            // partial memory.
            _escolhas.Clear();
        }
    }

    /// <summary>
    /// The stored name is matched against each mode's wire name. A name that matches none yields
    /// null.
    /// </summary>
    private static ScreenMode? ModoDoFio(string nome) =>
        Enum.GetValues<ScreenMode>().Select(m => (ScreenMode?)m)
            .FirstOrDefault(m => ScreenWireNames.Of(m!.Value) == nome);

    // Grava num temporário e troca, para um arquivo pela metade nunca ficar no lugar.
    private void Salvar()
    {
        var arquivo = new Arquivo(_escolhas.ToDictionary(
            kv => kv.Key,
            kv => new EscolhaGravada(
                ScreenWireNames.Of(kv.Value.Modo),
                kv.Value.Saida is { } s ? new SaidaGravada(s.Chave, s.Edid, s.Gdi, s.Nome) : null)));

        Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
        var temporario = _arquivo + ".tmp";
        File.WriteAllText(temporario, JsonSerializer.Serialize(arquivo, Opcoes));
        // The overwrite replaces the old file in one move, so a reader sees either the old content
        // or the new.
        File.Move(temporario, _arquivo, overwrite: true);
    }

    private sealed record Arquivo(
        [property: JsonPropertyName("tablets")] Dictionary<string, EscolhaGravada> Tablets);

    private sealed record EscolhaGravada(
        [property: JsonPropertyName("modo")] string Modo,
        [property: JsonPropertyName("saida")] SaidaGravada? Saida);

    private sealed record SaidaGravada(
        [property: JsonPropertyName("chave")] string? Chave,
        [property: JsonPropertyName("edid")] string? Edid,
        [property: JsonPropertyName("gdi")] string? Gdi,
        [property: JsonPropertyName("nome")] string? Nome);
}
