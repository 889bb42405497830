using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obvevo.Core.Security;

namespace Obvevo.Core.Settings;

// Ajustes persistentes do aplicativo: nome anunciado na descoberta, pasta de destino
// dos arquivos recebidos e o aceite automático de transferências.
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _arquivo;
    private readonly Lock _trava = new();
    private string? _displayName;
    private string? _downloadsPath;
    private bool _autoAccept;
    private bool _revealOff;
    private bool _clipboardOff;

    public AppSettings(string? arquivo = null)
    {
        _arquivo = arquivo ?? DefaultPath;
        Carregar();
    }

    public static string DefaultPath => Path.Combine(
        PastaDeDados.Roaming, "Obvevo", "settings.json");

    /// <summary>Pasta Downloads do perfil, padrão dos arquivos recebidos.</summary>
    public static string DefaultDownloadsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Obvevo");

    public string DisplayName
    {
        // A blank or whitespace name is treated as unset and never reaches the display; the raw
        // value is still what gets saved.
        get => string.IsNullOrWhiteSpace(_displayName) ? Environment.MachineName : _displayName;
        set
        {
            _displayName = value;
            Gravar();
        }
    }

    public string DownloadsPath
    {
        get => string.IsNullOrWhiteSpace(_downloadsPath) ? DefaultDownloadsPath : _downloadsPath;
        set
        {
            _downloadsPath = value;
            Gravar();
        }
    }

    public bool AutoAccept
    {
        get => _autoAccept;
        set
        {
            _autoAccept = value;
            Gravar();
        }
    }

    /// <summary>
    /// Revelar no gerenciador de arquivos ao receber. Liga por padrão: por baixo grava
    /// <c>revealOff</c>, então ajuste antigo, corrompido ou sem a chave cai no padrão LIGADO.
    /// </summary>
    public bool RevealOnReceive
    {
        get => !_revealOff;
        set
        {
            _revealOff = !value;
            Gravar();
        }
    }

    /// <summary>
    /// Sincronização universal da área de transferência. Mesma convenção negativa de
    /// <c>revealOff</c> (RevealOnReceive): por baixo grava <c>clipboardOff</c>, então
    /// ajuste antigo, corrompido ou sem a chave cai em LIGADO.
    /// </summary>
    public bool UniversalClipboard
    {
        get => !_clipboardOff;
        set
        {
            _clipboardOff = !value;
            Gravar();
        }
    }

    public event Action? Changed;

    private void Carregar()
    {
        // A missing file is not an error: every field keeps its default, so the name falls back to
        // the machine name and both negative flags leave their features on.
        if (!File.Exists(_arquivo)) return;
        try
        {
            var guardado = JsonSerializer.Deserialize<Guardado>(File.ReadAllText(_arquivo), Opcoes);
            // A file holding the JSON literal null deserializes to null; the defaults stay.
            if (guardado is null) return;
            _displayName = guardado.DisplayName;
            _downloadsPath = guardado.DownloadsPath;
            _autoAccept = guardado.AutoAccept;
            _revealOff = guardado.RevealOff;
            _clipboardOff = guardado.ClipboardOff;
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // Ajuste ilegível degrada pros padrões; a próxima gravação sobrescreve o arquivo.
            // O erro vai pro stderr porque este módulo não conhece o registro de diagnóstico.
            Console.Error.WriteLine($"[ajustes] ilegíveis, usando os padrões: {e.Message}");
        }
    }

    /// <summary>
    /// Every setter calls this, so each change rewrites the whole file. The lock only serializes
    /// writers; the fields themselves are assigned outside it.
    /// </summary>
    private void Gravar()
    {
        using (_trava.EnterScope())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            // Writing to a side file and then moving it over the target means a crash mid-write
            // leaves the previous settings.json intact instead of a truncated one.
            var tmp = _arquivo + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(
                new Guardado(_displayName, _downloadsPath, _autoAccept, _revealOff, _clipboardOff),
                Opcoes));
            File.Move(tmp, _arquivo, overwrite: true);
        }
        // Raised after the lock is released, so a handler that sets another property and writes
        // again does not run while this write still holds the lock.
        Changed?.Invoke();
    }

    /// <summary>
    /// The negative names revealOff and clipboardOff make an absent key read as false, which keeps
    /// the feature on; renaming a JSON key would silently reset that setting for existing users.
    /// </summary>
    private sealed record Guardado(
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("downloadsPath")] string? DownloadsPath,
        [property: JsonPropertyName("autoAccept")] bool AutoAccept,
        [property: JsonPropertyName("revealOff")] bool RevealOff,
        [property: JsonPropertyName("clipboardOff")] bool ClipboardOff = false);
}
