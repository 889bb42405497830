using System.Text.Json;
using System.Text.Json.Serialization;
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Memória de última escolha: com que modo falar com cada aparelho, em qual
/// monitor ele entrou, se o toque ficou ligado. O caminho é de quem chama; sem caminho
/// a memória vive só na RAM.
/// </summary>
public sealed class ScreenAjustes
{
    public const string Todos = "*";

    /// <summary>
    /// A memória mora em <see cref="PastaDeDados.Roaming"/>.
    /// </summary>
    public static string DefaultPath =>
        Path.Combine(PastaDeDados.Roaming, "Obvevo", "screen.json");

    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string? _arquivo;
    private readonly Lock _trava = new();

    /// <summary>Que fazer por aparelho; a chave <see cref="Todos"/> vale pra todo mundo.</summary>
    private Dictionary<string, EscolhaDeModo> _modos = new(StringComparer.Ordinal);

    private MonitorLembrado? _monitor;
    /// <summary>
    /// This is stored inverted so that the bool default, false, means touch stays on, both in
    /// memory and in a file without the field.
    /// </summary>
    private bool _toqueDesligado;

    /// <summary>
    /// O tamanho de tela do tablet da <b>última</b> sessão. <c>null</c> = o arquivo não tinha.
    /// </summary>
    private TamanhoDoTablet? _tamanhoDoTablet;

    public ScreenAjustes(string? arquivo)
    {
        _arquivo = arquivo;
        Carregar();
    }

    /// <summary>Com que modo falar com esse aparelho (<c>null</c> = ainda não escolheu).</summary>
    public EscolhaDeModo? ModoDe(string? deviceId)
    {
        // The device's own choice wins. Otherwise the wildcard applies, and a null id always falls
        // through to the wildcard.
        using (_trava.EnterScope())
            return deviceId is not null && _modos.TryGetValue(deviceId, out var m) ? m
                 : _modos.TryGetValue(Todos, out var tudo) ? tudo
                 : null;
    }

    /// <summary>Grava o modo; <paramref name="deviceId"/> nulo = pra todos de uma vez.</summary>
    public void DefinirModo(string? deviceId, EscolhaDeModo modo)
    {
        using (_trava.EnterScope())
        {
            // Setting with a null id writes the wildcard and then overwrites every per-device
            // entry too, so an earlier per-device choice no longer takes precedence over the new
            // global one.
            _modos[deviceId ?? Todos] = modo;
            if (deviceId is null)
                foreach (var chave in _modos.Keys.Where(k => k != Todos).ToList())
                    _modos[chave] = modo;
        }
        Gravar();
    }

    /// <summary>Esquece o modo de um aparelho.</summary>
    public void Esquecer(string deviceId)
    {
        bool mudou;
        using (_trava.EnterScope())
            mudou = deviceId != Todos && _modos.Remove(deviceId);
        if (mudou) Gravar();
    }

    /// <summary>Em qual monitor o cliente pediu pra entrar (por <c>GdiName</c>); <c>null</c> = não escolheu.</summary>
    public MonitorLembrado? Monitor
    {
        get { using (_trava.EnterScope()) return _monitor; }
        set { using (_trava.EnterScope()) _monitor = value; Gravar(); }
    }

    /// <summary>
    /// Se o toque do celular no monitor fica ligado; o padrão é ligado.
    /// </summary>
    public bool ToqueLigado
    {
        get { using (_trava.EnterScope()) return !_toqueDesligado; }
        set { using (_trava.EnterScope()) _toqueDesligado = !value; Gravar(); }
    }

    /// <summary>O tamanho de tela do tablet desta máquina (última sessão); <c>null</c> = sem valor ainda.</summary>
    public TamanhoDoTablet? TamanhoDoTablet
    {
        get { using (_trava.EnterScope()) return _tamanhoDoTablet; }
        set
        {
            using (_trava.EnterScope())
            {
                // Assigning the same size skips the save, since records compare by value.
                if (_tamanhoDoTablet == value) return;
                _tamanhoDoTablet = value;
            }
            Gravar();
        }
    }

    private void Carregar()
    {
        if (_arquivo is null || !File.Exists(_arquivo)) return;
        try
        {
            var guardado = JsonSerializer.Deserialize<Guardado>(File.ReadAllText(_arquivo), Opcoes);
            if (guardado is null) return;
            // Unknown mode strings are dropped silently, and a missing "modos" object counts as
            // empty.
            foreach (var (id, o) in guardado.Modos ?? [])
                if (o == "espelhar") _modos[id] = EscolhaDeModo.Espelhar;
                else if (o == "outro") _modos[id] = EscolhaDeModo.OutroMonitor;
            // An empty or absent GDI name means no monitor was picked. A missing readable name
            // becomes an empty string.
            if (!string.IsNullOrEmpty(guardado.MonitorGdi))
                _monitor = new MonitorLembrado(guardado.MonitorGdi, guardado.MonitorNome ?? string.Empty);
            _toqueDesligado = guardado.ToqueDesligado;
            // The size is restored only when both width and height are present; either one alone
            // is ignored.
            if (guardado.TabletLargura is { } lar && guardado.TabletAltura is { } alt)
            {
                var t = new TamanhoDoTablet(lar, alt);
                // A saved size that isn't plausible is discarded, so a bad file can't bring back
                // an impossible tablet resolution.
                if (t.Plausivel) _tamanhoDoTablet = t;
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // arquivo corrompido ou sumido por acidente: recomeça do zero.
            Diagnostico.Escrever($"screen.json ilegível, usando o padrão: {e.Message}");
        }
    }

    private void Gravar()
    {
        // With no path, the choices live only in memory and nothing touches the disk.
        if (_arquivo is null) return;
        Guardado guardado;
        // The snapshot is taken under the lock, but the disk write happens outside it, so a slow
        // disk never blocks the readers of ModoDe or Monitor.
        using (_trava.EnterScope())
            guardado = new Guardado(
                _modos.ToDictionary(p => p.Key, p => p.Value == EscolhaDeModo.Espelhar ? "espelhar" : "outro", StringComparer.Ordinal),
                _monitor?.GdiName, _monitor?.Nome, _toqueDesligado,
                _tamanhoDoTablet?.Largura, _tamanhoDoTablet?.Altura);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            // grava por inteiro num arquivo ao lado e só depois troca, assim um desligue no meio não deixa
            // o json pela metade
            var temp = _arquivo + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(guardado, Opcoes));
            // The rename with overwrite replaces the old file in one step, so a reader sees either
            // the old JSON or the new one, never a half-written file.
            File.Move(temp, _arquivo, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diagnostico.Escrever($"não gravou screen.json: {e.Message}");
        }
    }

    private sealed record Guardado(
        [property: JsonPropertyName("modos")] Dictionary<string, string> Modos,
        [property: JsonPropertyName("monitorGdi")] string? MonitorGdi,
        [property: JsonPropertyName("monitorNome")] string? MonitorNome,
        [property: JsonPropertyName("toqueDesligado")] bool ToqueDesligado,
        [property: JsonPropertyName("tabletLargura")] int? TabletLargura = null,
        [property: JsonPropertyName("tabletAltura")] int? TabletAltura = null);
}

/// <summary>Uma saída de vídeo do desktop, do jeito que o painel fala.</summary>
public sealed record SaidaDeVideo(string GdiName, string Nome, PixelRect Bounds, bool Principal, string? Modelo = null)
{
    /// <summary>É o monitor virtual de tablet (<see cref="OfertaDoMonitorVirtual"/>)?</summary>
    public bool DoVdd => OfertaDoMonitorVirtual.EMonitorDoVdd(Modelo);
}

/// <summary>O monitor lembrado: nome GDI e nome legível.</summary>
public sealed record MonitorLembrado(string GdiName, string Nome);

/// <summary>
/// O destino decidido: o modo da tela, a saída de vídeo e, em <see cref="SemOutroMonitor"/>,
/// se o aparelho quis ir a outro monitor mas não havia outro.
/// </summary>
public sealed record AlvoDoMonitor(ScreenMode Modo, SaidaDeVideo Saida, bool SemOutroMonitor);
