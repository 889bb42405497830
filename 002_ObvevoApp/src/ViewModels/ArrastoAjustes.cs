/*
 * Keeps the settings for dragging between devices: which devices are switched off, the edge
 * arrangement, the edge colours and each device's screen size. They sit behind one lock and are
 * loaded once from a JSON file in the constructor. The change methods either edit local state
 * under the lock or pass the request to the ArranjoDasBordas, and when something really changed
 * they call GravarEAvisar. That rewrites the file, raises Mudou and hands the per-device colours
 * to EntregarCores. Mirrors returned by the arrangement are coloured with the current edge colours
 * and sent out through Espelhar.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Obvevo.Core;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// Os ajustes do arrasto entre aparelhos: o arranjo das bordas, as cores das bordas, os aparelhos
/// desligados e as telas de cada aparelho. São lidos do arrasto.json ao nascer e gravados nele a cada
/// mudança, que é avisada à janela e entregue aos aparelhos.
public sealed class ArrastoAjustes
{
    /// <summary>
    /// When null, nothing is ever read or written: Carregar and Gravar both return at once.
    /// </summary>
    private readonly string? _arquivo;
    /// <summary>
    /// Guards _desligados, _telas and _cores, and the reads of _arranjo. Calls into the arrangement
    /// and GravarEAvisar are made only after it is released, so event handlers never run while it
    /// is held.
    /// </summary>
    private readonly Lock _trava = new();

    /// <summary>
    /// A device counts as on unless its id is in this set, so ids never seen before are on. Ids are
    /// compared exactly, without case folding.
    /// </summary>
    private readonly HashSet<string> _desligados = new(StringComparer.Ordinal);
    private ArranjoDasBordas _arranjo = new();
    private readonly Dictionary<string, DragScreen> _telas = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays white when the file is missing or its "cores" field cannot be read.
    /// </summary>
    private CoresDasBordas _cores = CoresDasBordas.Brancas;

    public ArrastoAjustes(string? arquivo)
    {
        _arquivo = arquivo;
        // Runs before any handler can subscribe, so loading raises no Mudou and writes nothing
        // back.
        Carregar();
    }

    public static string DefaultPath => Path.Combine(PastaDeDados.Roaming, "Obvevo", "arrasto.json");

    /// O arranjo corrente.
    public ArranjoDasBordas Arranjo { get { lock (_trava) { return _arranjo; } } }

    /// As cores correntes das bordas.
    public CoresDasBordas Cores { get { lock (_trava) { return _cores; } } }

    /// Avisa que algo do arrasto mudou.
    public event Action? Mudou;

    /// Entrega os espelhos do arranjo que devem ir aos aparelhos, já com as cores das bordas.
    public event Action<IReadOnlyList<ArranjoDasBordas.Espelho>>? Espelhar;

    /// Quem entrega a cada aparelho as cores das bordas.
    public Func<IReadOnlyDictionary<string, CorDaBorda>, Task>? EntregarCores { get; set; }

    /// <summary>
    /// Maps each place in the current arrangement to its colour. Cores and Arranjo each take the
    /// lock separately.
    /// </summary>
    public IReadOnlyDictionary<string, CorDaBorda> CoresDosAparelhos() => Cores.CoresDosAparelhos(Arranjo.Agora().Lugares);

    public Task EntregarCoresAsync()
    {
        // Copies the delegate first so that a handler set to null after the check cannot be
        // invoked as null.
        var entrega = EntregarCores;
        if (entrega is null)
        {
            return Task.CompletedTask;
        }

        // Only a synchronous throw from the delegate or from building the colours is caught here.
        // What happens inside the returned task stays with that task.
        try
        {
            return entrega(CoresDosAparelhos());
        }
        catch (Exception e)
        {
            Diagnostico.Escrever("arrasto: as cores não foram entregues ao servidor: " + e.GetType().Name + ": " + e.Message);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A null id counts as switched off.
    /// </summary>
    public bool Ligado(string? deviceId) { lock (_trava) { return deviceId is not null && !_desligados.Contains(deviceId); } }

    public void DefinirLigado(string deviceId, bool ligado)
    {
        lock (_trava)
        {
            // Remove or Add return false when the set is already in the requested state, so a
            // repeated call neither saves nor notifies. For example, turning device "a" off twice
            // saves only on the first call.
            if (!(ligado ? _desligados.Remove(deviceId) : _desligados.Add(deviceId)))
            {
                return;
            }
        }

        GravarEAvisar();
    }

    // ── O arranjo entre aparelhos — os pedidos passam ao ArranjoDasBordas ──

    /// O usuário colocou o aparelho numa borda, numa posição.
    public void Colocar(string deviceId, DragSide borda, double posicao)
    {
        // The arrangement reports whether it changed and gives mirrors in either case. Mirrors are
        // sent even when there is nothing to save.
        if (Arranjo.Colocar(deviceId, borda, posicao, out var espelhos))
        {
            GravarEAvisar();
        }

        Mandar(espelhos);
    }

    public void SemBorda(string deviceId)
    {
        if (Arranjo.SemBorda(deviceId, out var espelhos))
        {
            GravarEAvisar();
        }

        Mandar(espelhos);
    }

    public void Chegou(string deviceId, DragSide side, IReadOnlyList<ArranjoDasBordas.Alvo> alvos)
    {
        if (Arranjo.Chegou(deviceId, side, alvos))
        {
            GravarEAvisar();
        }
    }

    public void Saiu(string deviceId, DragSide borda, IReadOnlyList<ArranjoDasBordas.Alvo> alvos)
    {
        if (Arranjo.Saiu(deviceId, borda, alvos))
        {
            GravarEAvisar();
        }
    }

    /// Volta ao retrato dado, mantendo as cores correntes.
    public void Restaurar(ArranjoDasBordas.Retrato retrato) => Restaurar(retrato, Cores);

    /// Volta ao retrato e às cores dados; as bordas cuja cor mudou vão ao Desfazer.
    public void Restaurar(ArranjoDasBordas.Retrato retrato, CoresDasBordas cores)
    {
        HashSet<DragSide> bordasPintadas;
        lock (_trava)
        {
            bordasPintadas = new HashSet<DragSide>();
            // The repainted edges are collected by comparing the old colours with the target
            // colours, so this must happen before _cores is replaced.
            foreach (var borda in DragSides.Todas.Where(borda => _cores[borda] != cores[borda])) { bordasPintadas.Add(borda); }

            _cores = cores;
        }

        // The non-short-circuit | makes Desfazer run even when colours changed. For example, with
        // an identical portrait and one edge in a new colour, Desfazer returns false but the count
        // is 1, so the state is still saved.
        if (Arranjo.Desfazer(retrato, bordasPintadas, out var espelhos) | bordasPintadas.Count > 0)
        {
            GravarEAvisar();
        }

        Mandar(espelhos);
    }

    public void Pintar(DragSide borda, CorDaBorda cor)
    {
        lock (_trava)
        {
            // Painting an edge its current colour returns before the arrangement or the file is
            // touched.
            if (_cores[borda] == cor)
            {
                return;
            }

            _cores = _cores.Com(borda, cor);
        }

        // The arrangement is told which edge changed colour and returns the mirrors to resend.
        // Saving is unconditional because the colour did change.
        var espelhos = Arranjo.MudouACor(borda);
        GravarEAvisar();
        Mandar(espelhos);
    }

    public void Lembrar(string deviceId)
    {
        if (Arranjo.Lembrar(deviceId))
        {
            GravarEAvisar();
        }
    }

    /// Um aparelho mandou o seu espelho do arranjo; se ele trouxe as cores, elas passam a valer aqui.
    public void ReceberEspelho(string deviceId, DragArrange espelho, string? eu, IReadOnlyList<ArranjoDasBordas.Alvo> alvos)
    {
        // The colours are taken from the mirror only when aplicou is set. A change to them
        // alone is also enough to save.
        var mudou = Arranjo.ReceberEspelho(deviceId, espelho, eu, alvos, out var espelhos, out var aplicou);
        if (aplicou)
        {
            lock (_trava)
            {
                var cores = _cores.ComEspelho(espelho);
                mudou |= !cores.Equals(_cores);
                _cores = cores;
            }
        }

        if (mudou)
        {
            GravarEAvisar();
        }

        Mandar(espelhos);
    }

    /// O aparelho abriu: recebe os espelhos que o arranjo tem para ele.
    public void Abriu(string deviceId) => Mandar(Arranjo.Abriu(deviceId));

    public void InicioDoPar(string deviceId, DragSide side, DragScreen tela)
    {
        if (Arranjo.Inicio(deviceId, side, tela))
        {
            GravarEAvisar();
        }
    }

    public void DefinirParedes(IReadOnlyDictionary<DragSide, DragScreen> paredes)
    {
        if (Arranjo.DefinirParedes(paredes))
        {
            GravarEAvisar();
        }
    }

    private void Mandar(IReadOnlyList<ArranjoDasBordas.Espelho> espelhos)
    {
        // An empty list raises no Espelhar event at all.
        if (espelhos.Count == 0)
        {
            return;
        }

        // The colours are read once, so every mirror in one batch gets the same colours. Each
        // mirror is copied with `with`, leaving the list from the arrangement untouched.
        var cores = Cores;
        Espelhar?.Invoke(espelhos.Select(e => e with { Mensagem = cores.Colorindo(e.Mensagem) }).ToList());
    }

    // ── As telas dos aparelhos ──

    public DragScreen? TelaDe(string deviceId) { lock (_trava) { return _telas.GetValueOrDefault(deviceId); } }

    public void GuardarTela(string deviceId, DragScreen tela)
    {
        lock (_trava)
        {
            // A screen equal to the stored one changes nothing and causes no save.
            if (_telas.TryGetValue(deviceId, out var guardada) && guardada == tela)
            {
                return;
            }

            _telas[deviceId] = tela;
        }

        GravarEAvisar();
    }

    public void Esquecer(string deviceId)
    {
        // The device is dropped from the off set, the screens and the arrangement.
        // Arranjo.Esquecer runs even when the local sets already changed, and one save covers all
        // three.
        bool mudou;
        lock (_trava)
        {
            mudou = _desligados.Remove(deviceId);
            mudou |= _telas.Remove(deviceId);
        }

        mudou |= Arranjo.Esquecer(deviceId);
        if (!mudou)
        {
            return;
        }

        GravarEAvisar();
    }

    /// <summary>
    /// The order is: write the file, notify the window, then push the colours. The task from
    /// EntregarCoresAsync is not awaited.
    /// </summary>
    private void GravarEAvisar()
    {
        Gravar();
        Mudou?.Invoke();
        EntregarCoresAsync();
    }

    // ── A leitura e a gravação no arrasto.json ──

    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The file shape of one screen, in millimetres.
    /// </summary>
    private sealed record TelaGuardada(
        [property: System.Text.Json.Serialization.JsonPropertyName("widthMm")] double WidthMm,
        [property: System.Text.Json.Serialization.JsonPropertyName("heightMm")] double HeightMm);

    /// <summary>
    /// Null fields are left out of the file because of WhenWritingNull. For that reason Gravar
    /// passes null for telas when there are no screens.
    /// </summary>
    private sealed record Guardado(
        [property: System.Text.Json.Serialization.JsonPropertyName("desligados")] List<string>? Desligados,
        [property: System.Text.Json.Serialization.JsonPropertyName("arranjo")] JsonObject? Arranjo,
        [property: System.Text.Json.Serialization.JsonPropertyName("telas")] Dictionary<string, TelaGuardada>? Telas,
        [property: System.Text.Json.Serialization.JsonPropertyName("cores")] JsonObject? Cores);

    private void Carregar()
    {
        if (_arquivo is null || !File.Exists(_arquivo))
        {
            return;
        }

        JsonObject objeto;
        try
        {
            // A top level that is not an object, such as an array or a number, leaves every
            // setting at its default.
            if (JsonNode.Parse(File.ReadAllText(_arquivo)) is not JsonObject lido)
            {
                Diagnostico.Escrever("arrasto.json não é um objeto, usando o padrão");
                return;
            }

            objeto = lido;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever($"arrasto.json ilegível, usando o padrão: {e.Message}");
            return;
        }

        // Items that are not non-empty JSON strings are skipped one by one.
        LerCampo("desligados", () =>
        {
            if (objeto["desligados"] is not JsonArray lista)
            {
                return;
            }

            foreach (var item in lista)
            {
                if (Texto(item) is { Length: > 0 } id)
                {
                    _desligados.Add(id);
                }
            }
        });

        // The default arrangement is replaced only if ArranjoDasBordas.De returns without
        // throwing.
        LerCampo("arranjo", () => _arranjo = ArranjoDasBordas.De(objeto["arranjo"]));
        LerCampo("cores", () => _cores = CoresDasBordas.Ler(objeto["cores"]));
        LerCampo("telas", () =>
        {
            if (objeto["telas"] is not JsonObject telas)
            {
                return;
            }

            foreach (var (id, no) in telas)
            {
                // Both sides must be finite numbers in the range (0, 2000]. For example,
                // {"widthMm":300,"heightMm":0} is skipped because its height is not above 0, and
                // so is a device id that is an empty string.
                if (id.Length > 0 && no is JsonObject quadro
                    && Numero(quadro["widthMm"]) is > 0 and <= 2000 and var w
                    && Numero(quadro["heightMm"]) is > 0 and <= 2000 and var h)
                {
                    _telas[id] = new DragScreen(w, h);
                }
            }
        });
    }

    /// Um campo ilegível não tira os outros: é descartado e anotado.
    private static void LerCampo(string nome, Action ler)
    {
        // Only the listed exception types are caught; any other type escapes from the constructor.
        // Whatever the action had already stored before throwing is kept.
        try
        {
            ler();
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            Diagnostico.Escrever($"arrasto.json: o campo {nome} está ilegível e ficou de fora: {e.Message}");
        }
    }

    /// <summary>
    /// Only JSON strings are accepted: a number such as 5 gives null, not "5".
    /// </summary>
    private static string? Texto(JsonNode? no) => no is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// NaN and infinities are rejected, and so are numbers that cannot be read as a double.
    /// </summary>
    private static double? Numero(JsonNode? no) => no is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<double>(out var d) && double.IsFinite(d)
        ? d
        : null;

    private void Gravar()
    {
        if (_arquivo is null)
        {
            return;
        }

        Guardado guardado;
        lock (_trava)
        {
            // The snapshot is built under the lock with ids sorted ordinally, so the same state
            // always produces the same file content.
            guardado = new Guardado(
                _desligados.Order(StringComparer.Ordinal).ToList(),
                _arranjo.ParaJson(),
                _telas.Count == 0 ? null : _telas.OrderBy(t => t.Key, StringComparer.Ordinal).ToDictionary(
                    t => t.Key, t => new TelaGuardada(t.Value.WidthMm, t.Value.HeightMm), StringComparer.Ordinal),
                _cores.ParaJson());
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);

            // The JSON is written to a side file and then moved over the real one. If the write
            // throws, the previous arrasto.json stays unchanged.
            var temporario = _arquivo + ".tmp";
            File.WriteAllText(temporario, JsonSerializer.Serialize(guardado, Opcoes));
            File.Move(temporario, _arquivo, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed write is only logged. The state in memory is kept, and the next change
            // writes it all again.
            Diagnostico.Escrever($"não gravou arrasto.json: {e.Message}");
        }
    }
}
