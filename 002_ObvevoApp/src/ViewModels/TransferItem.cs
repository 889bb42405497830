/*
 * Tracks one transfer's progress for the UI. It starts with an id, title and total size.
 * RegistrarProgresso stores the byte count and feeds it to a MedidorDeRedeLenta, whose decision
 * may set a slow-network notice. Completion clears that notice. Fraction, the glyphs and the
 * brushes are computed, so each field's change hook re-raises notifications for whatever reads
 * that field.
 */
using System.Diagnostics.CodeAnalysis;
using Obvevo.Core.Transfers;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// Uma carga na página Transferências, que aparece ao mandar ou ao receber. Nasce sem arquivo
/// nenhum: o que chega de fora é o andamento e, no fim, o caminho.
public sealed partial class TransferItem : ObservableObject
{
    [ObservableProperty] private long _totalBytes;
    [ObservableProperty] private long _bytesTransferred;
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _failed;
    [ObservableProperty] private string _path;
    /// O aviso de rede lenta desta carga; sai sozinho quando a carga termina.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemAvisoDeRedeLenta))]
    private string _avisoDeRedeLenta;

    /// <summary>
    /// Clears only the notice text. The meter keeps its state.
    /// </summary>
    [RelayCommand]
    private void FecharAvisoDeRedeLenta() => AvisoDeRedeLenta = null;

    /// Quantos arquivos a carga leva.
    public int Arquivos { get; init; } = 1;

    [ObservableProperty] private string _detail = string.Empty;

    /// <summary>
    /// One meter per transfer, fed by RegistrarProgresso only while the transfer is not done.
    /// </summary>
    private readonly MedidorDeRedeLenta _medidorDeRedeLenta = new();

    public TransferItem(string transferId, string title, long totalBytes)
    {
        TransferId = transferId;
        Title = title;
        // Sets the backing field directly, so no change notification fires during construction.
        _totalBytes = totalBytes;
    }

    public string TransferId { get; }
    public string Title { get; }
    public bool IsOutgoing { get; init; }

    public bool TemAvisoDeRedeLenta => AvisoDeRedeLenta is not null;
    public string TituloDoAvisoDeRedeLenta => AppTextos.T("Rede lenta");
    public string FecharDoAvisoDeRedeLenta => CortinaTextos.T("Fechar");

    /// Registra o andamento e, quando o medidor decide, anuncia a rede lenta nessa carga.
    public void RegistrarProgresso(long bytes, long msAgora, bool dividindoARede = false)
    {
        // The byte count is stored even after completion. Returning early on IsDone keeps a
        // finished transfer from getting a new slow-network notice.
        BytesTransferred = bytes;
        if (IsDone) return;
        DecisaoRedeLenta decisao = _medidorDeRedeLenta.Registrar(TotalBytes, bytes, msAgora, dividindoARede);
        if (decisao.Avisar) AvisoDeRedeLenta = AppTextos.CorpoDaRedeLenta(decisao);
    }

    public bool AndandoAgora(long msAgora) => _medidorDeRedeLenta.AndandoAgora(msAgora);

    /// <summary>
    /// The ratio is clamped to 1, and a total of zero yields 0 rather than dividing. For example,
    /// 512 of 2048 bytes gives 0.25, which is Percent 25 and "25%".
    /// </summary>
    public double Fraction => TotalBytes > 0 ? Math.Min(1d, (double)BytesTransferred / TotalBytes) : 0d;

    /// <summary>
    /// The cast truncates, so 0.999 shows as 99 until the ratio reaches 1.
    /// </summary>
    public int Percent => (int)(Fraction * 100d);
    public string PercentLabel => $"{Percent}%";
    /// <summary>
    /// Failure wins over completion, and completion wins over direction.
    /// </summary>
    public string Glyph => Failed ? "✕" : IsDone ? "✓" : IsOutgoing ? "↑" : "↓";

    /// Accent marks progress/ok; only failure is red.
    public IBrush OutcomeBrush => Failed
        ? Nocturne.Semantic.NegativeBrush
        : IsDone ? Nocturne.Semantic.PositiveBrush : Nocturne.Accent.S300Brush;

    /// <summary>
    /// Only a received transfer that has not failed and has a path can be opened.
    /// </summary>
    public bool CanOpen => !Failed && !IsOutgoing && Path is not null;

    public string GlifoDaCortina => Failed ? "\uE783" : IsDone ? "\uE930" : IsOutgoing ? "\uE898" : "\uE896";

    public string TituloDaCortina => Cortina.TituloDaTransferencia(Title, Arquivos);

    public string TituloCurto => ArrastoTextos.Encurtado(TituloDaCortina, 44);

    public IBrush CorDoTituloDaCortina => CanOpen ? Nocturne.Text.PrimaryBrush : Nocturne.Text.SecondaryBrush;

    public string DicaDaCortina => CanOpen ? CortinaTextos.T("Clique para abrir") : null;

    /// <summary>
    /// Refreshes the properties that read CanOpen, plus the drawer glyph, which reads Failed.
    /// </summary>
    private void NotificarAbertura()
    {
        OnPropertyChanged(nameof(CanOpen));
        OnPropertyChanged(nameof(GlifoDaCortina));
        OnPropertyChanged(nameof(CorDoTituloDaCortina));
        OnPropertyChanged(nameof(DicaDaCortina));
    }

    private void Recalcular()
    {
        OnPropertyChanged(nameof(Fraction));
        OnPropertyChanged(nameof(Percent));
        OnPropertyChanged(nameof(PercentLabel));
    }

    partial void OnTotalBytesChanged(long value) => Recalcular();
    partial void OnBytesTransferredChanged(long value) { Recalcular(); }
    /// <summary>
    /// Finishing removes any slow-network notice, which also updates TemAvisoDeRedeLenta through
    /// its attribute.
    /// </summary>
    partial void OnIsDoneChanged(bool value)
    {
        if (value) AvisoDeRedeLenta = null;
        OnPropertyChanged(nameof(Glyph));
        OnPropertyChanged(nameof(OutcomeBrush) );
        OnPropertyChanged(nameof(GlifoDaCortina));
    }

    /// <summary>
    /// Failure changes the glyphs and also blocks opening, so the opening-related properties are
    /// refreshed too.
    /// </summary>
    partial void OnFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(Glyph));
        OnPropertyChanged(nameof(OutcomeBrush) );
        NotificarAbertura();
    }
    partial void OnPathChanged(string value) => NotificarAbertura();

    /// <summary>
    /// Uses binary thresholds with one decimal up to MB and two for GB. For example, 1536 gives
    /// "1.5 KB" and 1_048_576 gives "1 MB". The decimal separator follows the current culture.
    /// </summary>
    public static string Tamanho(long bytes)
        => bytes < 1024 ? $"{bytes} B"
            : bytes < 1_048_576 ? $"{bytes / 1024.0:0.#} KB"
            : bytes < 1_073_741_824 ? $"{bytes / 1_048_576.0:0.#} MB" : $"{bytes / 1_073_741_824.0:0.##} GB";
}
