using System.Text.Json;
using System.Text.Json.Serialization;
using Obvevo.Screen.MonitorVirtual;
using Obvevo.Core;

namespace Obvevo.App.ViewModels;

/// <summary>
/// As escolhas de tela guardadas para cada aparelho, e o arquivo em que ficam.
/// </summary>
public sealed class ScreenAjustes
{
    /// <summary>A entrada que vale para todos os aparelhos.</summary>
    public const string Todos = "*";

    private readonly Lock _trava = new();

    /// <summary>A escolha de cada aparelho; <see cref="Todos"/> vale para os demais.</summary>
    private Dictionary<string, EscolhaDeModo> _modos = new(StringComparer.Ordinal);

    private readonly string? _arquivo;
    private MonitorLembrado? _monitor;
    private bool _toqueDesligado;

    /// <summary>O tamanho que o tablet reportou, e o modo posto no monitor virtual.</summary>
    private TamanhoDoTablet? _tamanhoDoTablet;
    private TamanhoDoTablet? _modoPostoNoVdd;

    public ScreenAjustes(string? arquivo)
    {
        _arquivo = arquivo;
        Carregar();
    }

    /// <summary>Na pasta de dados roaming.</summary>
    public static string DefaultPath => Path.Combine(PastaDeDados.Roaming, "Obvevo", "screen.json");

    /// <summary>A escolha do aparelho, ou a de todos; <see langword="null"/> se não houver.</summary>
    public EscolhaDeModo? ModoDe(string? deviceId)
    {
        lock (_trava)
        {
            // A null device goes straight to the shared entry.
            if (deviceId is not null && _modos.TryGetValue(deviceId, out var modo))
            {
                return modo;
            }

            return _modos.TryGetValue(Todos, out var todos) ? todos : null;
        }
    }

    /// <remarks>
    /// Sem aparelho, a escolha vale para todos e substitui a de cada um.
    /// </remarks>
    public void DefinirModo(string? deviceId, EscolhaDeModo modo)
    {
        lock (_trava)
        {
            _modos[deviceId ?? Todos] = modo;
            if (deviceId is null)
            {
                // Setting the choice for all overwrites every remembered device, so no older
                // per-device choice can shadow it. The keys are copied first because changing
                // values while enumerating the live key collection throws.
                foreach (var lembrado in _modos.Keys.Where(k => k != Todos).ToList())
                {
                    _modos[lembrado] = modo;
                }
            }
        }

        // Written after the lock is released; Gravar takes its own snapshot under the lock and
        // does the file work outside it.
        Gravar();
    }

    /// <summary>Esquece a escolha do aparelho.</summary>
    public void Esquecer(string deviceId)
    {
        bool removido;
        lock (_trava)
        {
            // The shared "*" entry cannot be forgotten here, and the file is written only when
            // something was actually removed.
            removido = deviceId != Todos && _modos.Remove(deviceId);
        }

        if (removido)
        {
            Gravar();
        }
    }

    /// <summary>O monitor que o tablet pede de volta no lugar de perguntar, ou <see langword="null"/> para perguntar.</summary>
    public MonitorLembrado? Monitor
    {
        get { lock (_trava) return _monitor; }
        set
        {
            lock (_trava) _monitor = value;
            // Unlike the size setters, this writes the file even when the value did not change.
            Gravar();
        }
    }

    /// <summary>O toque do tablet; começa ligado.</summary>
    public bool ToqueLigado
    {
        // Stored inverted so the field's default false, and a file without the field, both mean
        // touch is on.
        get { lock (_trava) return !_toqueDesligado; }
        set
        {
            lock (_trava) _toqueDesligado = !value;
            Gravar();
        }
    }

    /// <summary>O tamanho do display do tablet tal como ele se reportou, ou o que o arquivo trouxe.</summary>
    public TamanhoDoTablet? TamanhoDoTablet
    {
        get { lock (_trava) return _tamanhoDoTablet; }
        set
        {
            lock (_trava)
            {
                // An unchanged size does not rewrite the file.
                if (_tamanhoDoTablet == value)
                {
                    return;
                }

                _tamanhoDoTablet = value;
            }

            Gravar();
        }
    }

    /// <summary>O modo em que o produto ficou posto no monitor virtual na vez passada.</summary>
    public TamanhoDoTablet? ModoPostoNoVdd
    {
        get { lock (_trava) return _modoPostoNoVdd; }
        set
        {
            lock (_trava)
            {
                if (_modoPostoNoVdd == value)
                {
                    return;
                }

                _modoPostoNoVdd = value;
            }

            Gravar();
        }
    }

    /// <summary>Arquivo que não lê deixa os ajustes como para primeira vez: perder a preferência não é defeito.</summary>
    private void Carregar()
    {
        if (_arquivo is null || !File.Exists(_arquivo))
        {
            return;
        }

        try
        {
            var guardado = JsonSerializer.Deserialize<Guardado>(File.ReadAllText(_arquivo), Opcoes);
            // A file holding only the JSON literal null deserializes to null and keeps the
            // first-run defaults.
            if (guardado is null)
            {
                return;
            }

            // Modos can be absent from the file, which leaves no per-device choices.
            foreach (var (deviceId, modo) in guardado.Modos ?? [])
            {
                // Um nome de escolha que esta versão não conhece não vale.
                if (modo == "espelhar")
                {
                    _modos[deviceId] = EscolhaDeModo.Espelhar;
                }
                else if (modo == "outro")
                {
                    _modos[deviceId] = EscolhaDeModo.OutroMonitor;
                }
            }

            if (!string.IsNullOrEmpty(guardado.MonitorGdi))
            {
                // The monitor is restored only when its GDI name is present; a missing display
                // name becomes empty.
                _monitor = new(guardado.MonitorGdi, guardado.MonitorNome ?? string.Empty);
            }

            _toqueDesligado = guardado.ToqueDesligado;

            // Width and height must both be present and plausible, otherwise the size stays unset.
            if (guardado.TabletLargura is { } lg && guardado.TabletAltura is { } ta)
            {
                var recebido = new TamanhoDoTablet(lg, ta);
                if (recebido.Plausivel)
                {
                    _tamanhoDoTablet = recebido;
                }
            }

            if (guardado.VddLargura is { } vl && guardado.VddAltura is { } va)
            {
                var posto = new TamanhoDoTablet(vl, va);
                if (posto.Plausivel)
                {
                    _modoPostoNoVdd = posto;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever("screen.json ilegível, usando o padrão: " + ex.Message);
        }
    }

    private void Gravar()
    {
        if (_arquivo is null)
        {
            return;
        }

        Guardado guardado;
        lock (_trava)
        {
            var modos = _modos.ToDictionary(
                p => p.Key,
                p => p.Value == EscolhaDeModo.Espelhar ? "espelhar" : "outro",
                StringComparer.Ordinal);
            guardado = new(
                modos, _monitor?.GdiName, _monitor?.Nome, _toqueDesligado,
                _tamanhoDoTablet?.Largura, _tamanhoDoTablet?.Altura,
                _modoPostoNoVdd?.Largura, _modoPostoNoVdd?.Altura);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            // The file is written to a temporary file first and then moved over the real one, so a
            // failed write leaves the previous settings intact.
            var tmp = _arquivo + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(guardado, Opcoes));
            File.Move(tmp, _arquivo, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever("não gravou screen.json: " + ex.Message);
        }
    }

    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record Guardado(
        [property: JsonPropertyName("modos")] Dictionary<string, string> Modos,
        [property: JsonPropertyName("monitorGdi")] string? MonitorGdi,
        [property: JsonPropertyName("monitorNome")] string? MonitorNome,
        [property: JsonPropertyName("toqueDesligado")] bool ToqueDesligado,
        [property: JsonPropertyName("tabletLargura")] int? TabletLargura = null,
        [property: JsonPropertyName("tabletAltura")] int? TabletAltura = null,
        [property: JsonPropertyName("vddLargura")] int? VddLargura = null,
        [property: JsonPropertyName("vddAltura")] int? VddAltura = null);
}
