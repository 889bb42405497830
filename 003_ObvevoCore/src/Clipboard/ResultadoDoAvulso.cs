/*
 * Carries an outcome plus an optional reason text that defaults to null; the constants hold reason
 * strings a caller can pass.
 */
namespace Obvevo.Core.Clipboard;

public sealed record ResultadoDoAvulso(DesfechoDoAvulso Desfecho, string? Motivo = null)
{
    public const string ParAntigo = "old_peer";
    public const string Prazo = "timeout";
    public const string NaoConectado = "not_connected";
    public const string PrecisaAtualizar = "needs_update";
    public const string SenhaSemSuporte = "sensitive_needs_update";

    /// <summary>
    /// Init-only, so it can be set only in an object initializer or a with-expression; it defaults
    /// to false.
    /// </summary>
    public bool Cortado { get; init; }
}
