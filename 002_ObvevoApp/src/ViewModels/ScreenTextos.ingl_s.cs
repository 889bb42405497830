/*
 * Builds the ordinal Portuguese-to-English table that T uses from Todas.
 */
namespace Obvevo.App.ViewModels;

public static partial class ScreenTextos
{
    private static readonly Dictionary<string, string> Ingles =
        Todas.ToDictionary(f => f.Pt, f => f.En, StringComparer.Ordinal);
}
