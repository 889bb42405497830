namespace Obvevo.Core.Screen.Policy;

/// <summary>
/// De onde a ligação chegou, para o servidor da espelhagem.
///
/// Existe porque de redes diferentes resulta regras diferentes: o servidor
/// do computador aceita ligações de qualquer rede, o da espelhagem aceitará
/// de uma só, e um aparelho ligado por ponte USB é o mesmo computador por
/// outra porta. <see cref="Loopback.RemotePort"/> identifica a ligação do
/// outro lado dos postos <c>tcp</c> para quem os abre, isto é, a origem vista
/// a partir do computador reverso.
/// <para>
/// Sem canal USB, só <see cref="Network"/> ocorre, e o código que distingue
/// funciona como sempre funcionou: regra maior e fechamento diferido.
/// </para>
/// </summary>
public abstract record ConnectionOrigin
{
    /// <summary>
    /// The private constructor closes the hierarchy, so Network and Loopback are the only possible
    /// origins and a switch over them is complete.
    /// </summary>
    private ConnectionOrigin()
    {
    }

    /// <summary>Ligação da rede: Wi-Fi ou cabo de rede.</summary>
    public sealed record Network : ConnectionOrigin
    {
        /// <summary>
        /// Network has no fields, so one shared instance serves every network connection.
        /// </summary>
        public static Network Instance { get; } = new();
    }

    /// <summary>
    /// Loopback: o aparelho no outro lado da ponte. Redirigido, não existe
    /// interface de loopback: para o computador é a rede da autorização.
    ///
    /// <para>
    /// <see cref="RemotePort"/> é a porta de origem em TCP. Porta 0 quer dizer
    /// que a origem não se identificou, por exemplo em testes.
    /// </para>
    /// </summary>
    public sealed record Loopback(int RemotePort) : ConnectionOrigin;
}
