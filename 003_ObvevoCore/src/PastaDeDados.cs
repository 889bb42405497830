namespace Obvevo.Core;

/// <summary>
/// As pastas de dados do sistema. Com <c>OBVEVO_PASTA_DE_DADOS</c> definida, as duas apontam para
/// essa pasta isolada e <see cref="Desviada"/> fica verdadeira (os ganchos de teste do app dependem disso).
/// </summary>
public static class PastaDeDados
{
    private static string? Desvio => Environment.GetEnvironmentVariable("OBVEVO_PASTA_DE_DADOS") is { Length: > 0 } pasta ? pasta : null;

    public static bool Desviada => Desvio is not null;

    public static string Roaming => Desvio ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static string Local => Desvio ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
