/*
 * Holds one transfer row. The constructor fixes the id, the title and the first total, and the
 * observable fields are updated as the transfer runs and ends. Each change hook raises the derived
 * properties that read that field, so progress, glyph, brush and CanOpen stay in step with the
 * view.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

/// Uma entrada na lista de transferências — total, transferido, direção e resultado.
public sealed partial class TransferItem : ObservableObject
{
    public TransferItem(string transferId, string title, long totalBytes)
    {
        TransferId = transferId;
        Title = title;
        // Assigning the backing field directly sets the total without raising a change
        // notification during construction.
        _totalBytes = totalBytes;
    }

    public string TransferId { get; }
    public string Title { get; }
    public bool IsOutgoing { get; init; }

    [ObservableProperty]
    private long _totalBytes;

    [ObservableProperty]
    private long _bytesTransferred;

    [ObservableProperty]
    private bool _isDone;

    [ObservableProperty]
    private bool _failed;

    [ObservableProperty]
    private string? _path;

    [ObservableProperty]
    private string _detail = string.Empty;

    /// Fração 0..1 para a barra de progresso.
    public double Fraction => TotalBytes > 0 ? Math.Min(1d, (double)BytesTransferred / TotalBytes) : 0d;

    /// <summary>
    /// The value is truncated, not rounded. For example, 999 of 1000 bytes gives 0.999 and 99, so
    /// the row shows 100% only when the transfer is complete. Fraction is capped at 1 and is 0 when
    /// the total is 0.
    /// </summary>
    public int Percent => (int)(Fraction * 100);

    public string PercentLabel => $"{Percent}%";

    /// Marca do desfecho da linha.
    public string Glyph => Failed ? "✕" : IsDone ? "✓" : (IsOutgoing ? "↑" : "↓");

    /// <summary>
    /// Failed is checked before IsDone, so a failed row is negative even if it is also marked done.
    /// </summary>
    public IBrush OutcomeBrush => Failed
        ? Nocturne.Semantic.NegativeBrush
        : IsDone ? Nocturne.Semantic.PositiveBrush : Nocturne.Accent.S300Brush;

    /// Só um arquivo recebido de fato tem um caminho que vale abrir.
    public bool CanOpen => !Failed && !IsOutgoing && Path != null;

    private void Recalcular()
    {
        OnPropertyChanged(nameof(Fraction));
        OnPropertyChanged(nameof(Percent));
        OnPropertyChanged(nameof(PercentLabel));
    }

    partial void OnTotalBytesChanged(long value) => Recalcular();

    partial void OnBytesTransferredChanged(long value) => Recalcular();

    /// <summary>
    /// CanOpen is not raised here because it does not read IsDone.
    /// </summary>
    partial void OnIsDoneChanged(bool value)
    {
        OnPropertyChanged(nameof(Glyph));
        OnPropertyChanged(nameof(OutcomeBrush));
    }

    partial void OnFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(Glyph));
        OnPropertyChanged(nameof(OutcomeBrush));
        OnPropertyChanged(nameof(CanOpen));
    }

    partial void OnPathChanged(string? value) => OnPropertyChanged(nameof(CanOpen));

    /// <summary>
    /// Uses 1024-based steps. For example, 1536 gives "1.5 KB" and 1048576 gives "1 MB". GB keeps
    /// two decimals, and the decimal separator follows the current culture.
    /// </summary>
    public static string Tamanho(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}
