using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Settings;

/// <summary>
/// Preferências persistidas (nome de exibição, pasta de recebimento, aceite automático
/// e as prefs de janela), gravadas inteiras num arquivo JSON a cada mudança.
/// </summary>
public sealed class AppSettings
{
  /// <summary>
  /// The file lives under the roaming data folder, so every instance built without a path shares
  /// this one file.
  /// </summary>
  public static string DefaultPath => System.IO.Path.Combine(PastaDeDados.Roaming, "Obvevo", "settings.json");

  private readonly string _arquivo;
  private readonly Lock _trava = new();

  public AppSettings(string? arquivo = null)
  {
    // Nothing is written here; with no file present, the defaults hold until the first setter
    // saves.
    _arquivo = arquivo ?? DefaultPath;
    Carregar();
  }

  /// <summary>Como o telefone me chama; vazio = nome do computador.</summary>
  private string? _displayName;
  public string DisplayName
  {
    // A null, empty or whitespace-only name all fall back to the machine name. That fallback is
    // never written to the file.
    get => string.IsNullOrWhiteSpace(_displayName) ? Environment.MachineName : _displayName;
    set { _displayName = value; Gravar(); }
  }

  /// <summary>
  /// Onde os recebimentos caem quando ninguém diz outra coisa; vazio → a padrão.
  /// </summary>
  private string? _downloadsPath;
  public static string DefaultDownloadsPath =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Obvevo");
  public string DownloadsPath
  {
    get => string.IsNullOrWhiteSpace(_downloadsPath) ? DefaultDownloadsPath : _downloadsPath!;
    set { _downloadsPath = value; Gravar(); }
  }

  /// <summary>Aceita todo envio do telefone automaticamente.</summary>
  private bool _autoAccept;
  public bool AutoAccept { get => _autoAccept; set { _autoAccept = value; Gravar(); } }

  /// <summary>Mostra o que chega do telefone (ligado por padrão).</summary>
  private bool _revealOff;
  /// <summary>
  /// Stored inverted so that a missing or false "revealOff" in the file means on by default.
  /// </summary>
  public bool RevealOnReceive { get => !_revealOff; set { _revealOff = !value; Gravar(); } }

  /// <summary>Área de transferência espelhada entre os aparelhos (ligado por padrão).</summary>
  private bool _clipboardOff;
  /// <summary>
  /// Inverted like RevealOnReceive: an absent "clipboardOff" leaves sharing on.
  /// </summary>
  public bool UniversalClipboard { get => !_clipboardOff; set { _clipboardOff = !value; Gravar(); } }

  /// <summary>A versão das "novidades" vista por último (grava sem avisar).</summary>
  private string? _novidadesUltimaVista;
  /// <summary>
  /// This and the other setters using avisar: false save without raising Changed.
  /// </summary>
  public string? NovidadesUltimaVista { get => _novidadesUltimaVista; set { _novidadesUltimaVista = value; Gravar(avisar: false); } }

  /// <summary>Idioma do app: "sistema" (o do Windows), "pt" ou "en" (grava sem avisar).</summary>
  public const string IdiomaDoSistema = "sistema";
  public const string IdiomaPortugues = "pt";
  public const string IdiomaIngles = "en";

  private string? _idioma;
  public string Idioma
  {
    // O que não bater vira "sistema".
    get => _idioma is IdiomaPortugues or IdiomaIngles ? _idioma! : IdiomaDoSistema;
    // Any value is stored and saved as given, but the getter maps it. For example, "fr" is written
    // to the file and reads back as "sistema".
    set { _idioma = value; Gravar(avisar: false); }
  }

  /// <summary>Atualização automática (ligada por padrão).</summary>
  private bool _atualizacaoDesligada;
  /// <summary>
  /// Inverted flag: an absent "atualizacao.desligada" keeps updates on.
  /// </summary>
  public bool AtualizacaoAutomatica { get => !_atualizacaoDesligada; set { _atualizacaoDesligada = !value; Gravar(avisar: false); } }

  /// <summary>"Agora não": a versão que o usuário pulou por último.</summary>
  private string? _atualizacaoPulada;
  public string? AtualizacaoPulada { get => _atualizacaoPulada; set { _atualizacaoPulada = value; Gravar(avisar: false); } }

  /// <summary>"Instalar sozinho": instala a atualização sem perguntar.</summary>
  private bool _atualizacaoInstalarSozinho;
  public bool AtualizacaoInstalarSozinho { get => _atualizacaoInstalarSozinho; set { _atualizacaoInstalarSozinho = value; Gravar(avisar: false); } }

  /// <summary>Mostrar avisos do app em notificação do Windows (desligado por padrão).</summary>
  private bool _notificacoesMostrar;
  public bool MostrarNotificacoes { get => _notificacoesMostrar; set { _notificacoesMostrar = value; Gravar(avisar: false); } }

  public event Action? Changed;

  /// <summary>
  /// Null strings are left out of the file. On load, an absent property takes the record
  /// parameter's default.
  /// </summary>
  private static readonly JsonSerializerOptions Opcoes = new()
  {
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  private void Carregar()
  {
    if (!File.Exists(_arquivo)) return;
    try
    {
      var lido = JsonSerializer.Deserialize<Guardado>(File.ReadAllText(_arquivo), Opcoes);
      // A file holding just the JSON literal null deserializes to null and leaves every default in
      // place.
      if (lido is null) return;
      _displayName = lido.DisplayName;
      _downloadsPath = lido.DownloadsPath;
      _autoAccept = lido.AutoAccept;
      _revealOff = lido.RevealOff;
      _clipboardOff = lido.ClipboardOff;
      _novidadesUltimaVista = lido.NovidadesUltimaVista;
      _idioma = lido.Idioma;
      _atualizacaoDesligada = lido.AtualizacaoDesligada;
      _atualizacaoPulada = lido.AtualizacaoPulada;
      _atualizacaoInstalarSozinho = lido.AtualizacaoInstalarSozinho;
      _notificacoesMostrar = lido.NotificacoesMostrar;
    }
    catch (Exception e) when (e is JsonException or IOException)
    {
      // The unreadable file is left untouched until the next setter overwrites it with the current
      // values.
      Console.Error.WriteLine($"[ajustes] ilegíveis, usando os padrões: {e.Message}");
    }
  }

  // Grava sob a trava num temporário e troca pelo arquivo; o aviso de mudança sai fora da trava.
  private void Gravar(bool avisar = true)
  {
    using (_trava.EnterScope())
    {
      // Recreated on every save, in case the folder was removed while the app runs.
      Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
      var tmp = _arquivo + ".tmp";
      File.WriteAllText(tmp, JsonSerializer.Serialize(
        new Guardado(_displayName, _downloadsPath, _autoAccept, _revealOff, _clipboardOff,
          _novidadesUltimaVista, _idioma, _atualizacaoDesligada, _atualizacaoPulada, _atualizacaoInstalarSozinho, _notificacoesMostrar), Opcoes));
      // Writing to ".tmp" first and then moving it over means a crash mid-write leaves the
      // previous settings.json whole. A leftover ".tmp" is simply overwritten next time.
      File.Move(tmp, _arquivo, overwrite: true);
    }
    // Raised after the lock is released, so handlers never run while holding it.
    if (avisar) Changed?.Invoke();
  }

  // O formato do arquivo.
  private sealed record Guardado(
    [property: JsonPropertyName("displayName")]
    string? DisplayName,
    [property: JsonPropertyName("downloadsPath")]
    string? DownloadsPath,
    [property: JsonPropertyName("autoAccept")]
    bool AutoAccept,
    [property: JsonPropertyName("revealOff")]
    bool RevealOff,
    [property: JsonPropertyName("clipboardOff")]
    bool ClipboardOff = false,
    [property: JsonPropertyName("novidades.ultimaVista")]
    string? NovidadesUltimaVista = null,
    [property: JsonPropertyName("idioma")]
    [property: JsonConverter(typeof(TextoOuNada))]
    string? Idioma = null,
    [property: JsonPropertyName("atualizacao.desligada")]
    bool AtualizacaoDesligada = false,
    [property: JsonPropertyName("atualizacao.pulada")]
    [property: JsonConverter(typeof(TextoOuNada))]
    string? AtualizacaoPulada = null,
    [property: JsonPropertyName("atualizacao.instalarSozinho")]
    bool AtualizacaoInstalarSozinho = false,
    [property: JsonPropertyName("notificacoes.mostrar")]
    bool NotificacoesMostrar = false)
    ;

  // Lê texto como texto; qualquer outro valor é pulado e vira nulo.
  private sealed class TextoOuNada : JsonConverter<string?>
  {
    /// <summary>
    /// Makes Read run on JSON null tokens too. Then a number, object or null in "idioma" becomes
    /// null rather than failing the whole file load.
    /// </summary>
    public override bool HandleNull => true;
    public override string? Read(ref Utf8JsonReader leitor, Type tipo, JsonSerializerOptions opcoes)
    {
      if (leitor.TokenType == JsonTokenType.String) return leitor.GetString();
      // Skip consumes a whole array or object, leaving the reader past the value.
      leitor.Skip();
      return null;
    }
    public override void Write(Utf8JsonWriter escritor, string? valor, JsonSerializerOptions opcoes)
    {
      if (valor is null) escritor.WriteNullValue();
      else escritor.WriteStringValue(valor);
    }
  }
}
