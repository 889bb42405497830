namespace Obvevo.Core.Novidades;

/// Um item da lista de novidades — destaque em bold + texto corrido (PROTOCOL.md §13).
public sealed record ItemDaNovidade(string Destaque, string Texto);

/// Texto de novidades de uma versão em um idioma.
public sealed record TextoDaNovidade(
    string Titulo, IReadOnlyList<ItemDaNovidade> Itens);

/// Novidades de uma versão: Pt-BR + En.
public sealed record NovidadeDaVersao(
    VersaoDeMarketing Versao, TextoDaNovidade Pt, TextoDaNovidade En)
{
    /// O texto em Pt-BR ou En conforme `portugues`.
    public TextoDaNovidade No(bool portugues) => portugues ? this.Pt : this.En;
}
