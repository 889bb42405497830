using Obvevo.Core.Protocol;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Um palco por monitor: abre na primeira vez que um aparelho aparece numa tela, acompanha as mudanças
/// dessa tela e fecha quando ela some.
/// </summary>
internal sealed class PalcosPorTela<TPalco> where TPalco : class, IPalcoDeTela
{
    private readonly Func<TelaDoArrasto, TPalco> _criar;
    private readonly List<Palco> _palcos = [];
    public PalcosPorTela(Func<TelaDoArrasto, TPalco> criar) => _criar = criar;

    public IEnumerable<TPalco> Todos => _palcos.Select(p => p.Janela);

    /// <summary>O palco do monitor em que o telefone está — abre um na primeira vez.</summary>
    public TPalco Na(TelaDoArrasto tela)
    {
        // Matching uses MesmaTela, not equality, so a monitor whose scale or layout changed still
        // finds its stage, which is then updated.
        var existente = _palcos.FirstOrDefault(p => MesmaTela(p.Tela, tela));
        if (existente is not null) { Acompanhar(existente, tela); return existente.Janela; }
        var janela = _criar(tela);
        _palcos.Add(new Palco(janela, tela));
        return janela;
    }

    /// <summary>
    /// Os monitores mudaram: fecha o palco de quem sumiu e reposiciona o de quem mudou de lugar
    /// (plugar, desplugar, mudar a disposição, mexer a escala).
    /// </summary>
    public void TelasMudaram(IReadOnlyList<TelaDoArrasto> telas)
    {
        // A copy is iterated because stages are removed from the list inside the loop.
        foreach (var palco in _palcos.ToList())
        {
            var monitor = telas.FirstOrDefault(t => MesmaTela(t, palco.Tela));
            if (monitor is not null) Acompanhar(palco, monitor);
            else { palco.Janela.Fechar(); _palcos.Remove(palco); }
        }
    }

    private static void Acompanhar(Palco palco, TelaDoArrasto nova)
    {
        // A stage is repositioned only when the screen data actually differs.
        if (palco.Tela == nova) return; // sem mudança, nada a reposicionar
        palco.Tela = nova;
        palco.Janela.Reposicionar(nova);
    }

    /// <summary>
    /// If either side has an Id, the Ids must match, ignoring case. Only when neither has one does
    /// resolution decide, so two monitors without Ids at the same resolution share one stage.
    /// </summary>
    internal static bool MesmaTela(TelaDoArrasto a, TelaDoArrasto b) => a.Id.Length > 0 || b.Id.Length > 0
        ? string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
        : a.Pixels == b.Pixels; // sem identificador: a resolução em pixels é a identidade

    private sealed class Palco(TPalco janela, TelaDoArrasto tela)
    {
        public TPalco Janela { get; } = janela;
        /// <summary>
        /// This is settable so that Acompanhar can update the stage in place without recreating the
        /// window.
        /// </summary>
        public TelaDoArrasto Tela { get; set; } = tela;
    }
}
