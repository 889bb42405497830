namespace Obvevo.Screen.Sessao;

/// <summary>
/// O que uma sessão aceita injetar e o que o telefone diz que ainda vê. É um
/// objeto compartilhado: quem o altera e quem o lê usam a mesma instância.
/// </summary>
public sealed class EstadoDoToque
{
    /// <summary>
    /// Each flag is read and written on its own, so reading two of them together can mix an older
    /// value with a newer one.
    /// </summary>
    private volatile bool _ligado;
    private volatile bool _bloqueado;
    private volatile bool _telaApagada;

    /// <summary>
    /// Only Ligado comes from the caller; Bloqueado and TelaApagada start false.
    /// </summary>
    public EstadoDoToque(bool ligado) => _ligado = ligado;

    /// <summary>Se é para injetar toque. <c>volatile</c>, porque o valor pode
    /// ser trocado e lido em threads diferentes.</summary>
    public bool Ligado { get => _ligado; set => _ligado = value; }

    /// <summary>Telefone travado.</summary>
    public bool Bloqueado { get => _bloqueado; set => _bloqueado = value; }

    /// <summary>Tela do telefone apagada.</summary>
    public bool TelaApagada { get => _telaApagada; set => _telaApagada = value; }
}
