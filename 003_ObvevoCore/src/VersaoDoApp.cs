using System.Reflection;

namespace Obvevo.Core;

/// <summary>A versão deste build, sem os metadados depois do '+'.</summary>
public static class VersaoDoApp
{
    public static string Atual { get; } = Ler();

    private static string Ler()
    {
        // Without an entry assembly, this library's own version is used.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(VersaoDoApp).Assembly;
        var texto = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // For example, "1.4.2+abc123" gives "1.4.2".
        var corte = texto.IndexOf('+');
        return corte >= 0 ? texto[..corte] : texto;
    }
}
