namespace Obvevo.App.ViewModels;

/// <summary>
/// The mode picker's two choices.
/// </summary>
public enum EscolhaDeModo
{
    /// <summary>
    /// Espelhar is the first member and therefore the default value of an unset choice.
    /// </summary>
    Espelhar,
    OutroMonitor,
}
