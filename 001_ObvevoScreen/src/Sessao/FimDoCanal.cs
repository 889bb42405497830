namespace Obvevo.Screen.Sessao;

/// <summary>Por que a leitura do canal acabou.</summary>
public abstract record FimDoCanal
{
    private FimDoCanal()
    {
    }

    /// <summary>O tablet fechou o fluxo.</summary>
    public sealed record Eof : FimDoCanal;

    /// <summary>A leitura falhou.</summary>
    public sealed record Erro(string Texto) : FimDoCanal;

    /// <summary>O fio trouxe um quadro fora dos limites do protocolo.</summary>
    public sealed record Protocolo(string Texto) : FimDoCanal;
}
