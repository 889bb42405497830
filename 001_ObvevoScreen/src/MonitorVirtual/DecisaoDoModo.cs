namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O que fazer com o modo em que o monitor virtual está.
/// </summary>
public abstract record DecisaoDoModo
{
    /// <summary>
    /// The private constructor means only the three nested records can derive from this type.
    /// </summary>
    private DecisaoDoModo() { }

    public sealed record Ficar(string Motivo) : DecisaoDoModo;

    public sealed record Trocar(TamanhoDoTablet Modo) : DecisaoDoModo;

    public sealed record FaltaNaLista(TamanhoDoTablet Modo) : DecisaoDoModo;
}

/// <summary>
/// A comparação do modo do VDD com o que o app pediu - em pura: o modo,
/// as duas alternativas e a lista vêm todos parâmetros.
/// </summary>
public static class TrocaDeModoDoVdd
{
    /// <summary>
    /// O quanto duas proporções podem diferir para contarem como as mesmas.
    /// </summary>
    public const double Tolerancia = 0.01;

    /// <summary>
    /// <see langword="true"/> quando dois tamanhos têm a mesma proporção
    /// - largura ÷ altura -, mesmo sendo de tamanho diferente.
    /// </summary>
    public static bool MesmaProporcao(TamanhoDoTablet a, TamanhoDoTablet b)
        => Math.Abs((double)a.Largura / a.Altura - (double)b.Largura / b.Altura) < Tolerancia;

    /// <summary>
    /// A decisão: fica quando o monitor não disse o modo, está em retrato,
    /// já está na proporção do fluxo, ou está num modo que não é do app.
    /// <para>
    /// O último é a que importa: o modo em que o VDD está pode ser escolha da
    /// pessoa, no Windows, e nesse caso não se mexe.
    /// </para>
    /// </summary>
    /// <param name="atual">O modo real de saída do monitor.</param>
    /// <param name="fluxo">O que o fluxo entrega.</param>
    /// <param name="lista">O que o VDD oferece.</param>
    /// <param name="postoPeloApp">O tamanho que o app pôs pela última vez, quando pôs.</param>
    /// <param name="padraoDoVdd">O modo padrão do VDD.</param>
    /// <param name="doIPad">O tablet destinado é iPad.</param>
    public static DecisaoDoModo Decidir(
        (int Largura, int Altura) atual,
        TamanhoDoTablet fluxo, IReadOnlyCollection<TamanhoDoTablet> lista,
        TamanhoDoTablet? postoPeloApp, TamanhoDoTablet? padraoDoVdd, bool doIPad)
    {
        // This runs first because it also keeps a zero height away from the ratio division in
        // MesmaProporcao.
        if (atual.Largura <= 0 || atual.Altura <= 0)
            return new DecisaoDoModo.Ficar("o monitor não disse o modo");
        // A square mode is not portrait and goes on to the checks below.
        if (atual.Largura < atual.Altura)
            // Retrato: foi a pessoa quem girou o monitor.
            return new DecisaoDoModo.Ficar("o monitor está em retrato: foi a pessoa quem girou");

        var emUso = new TamanhoDoTablet(atual.Largura, atual.Altura);
        // For example, 2560x1440 and a 1920x1080 stream both give about 1.778, so the monitor
        // stays. 1920x1200 gives 1.6 and goes on.
        if (MesmaProporcao(emUso, fluxo))
            return new DecisaoDoModo.Ficar($"{emUso} já tem a proporção do fluxo {fluxo}");

        // O que o app pôs é dele, e o padrão do VDD também pode ser trocado;
        // qualquer outro modo foi escolha da pessoa no Windows, e fica.
        var nossoAnterior = postoPeloApp == emUso;
        // A null postoPeloApp or padraoDoVdd never matches. With neither known, every landscape
        // mode in the wrong ratio is kept.
        if (!nossoAnterior && emUso != padraoDoVdd)
            return new DecisaoDoModo.Ficar(
                $"{emUso} não é o padrão do VDD nem o que o app pôs: a pessoa escolheu no Windows");

        // On Android only a mode the app set earlier gets changed. Here that means the VDD default
        // stays.
        if (!doIPad && !nossoAnterior)
            // Fora do iPad, o padrão do VDD fica como está.
            return new DecisaoDoModo.Ficar(
                $"{emUso} é o padrão do VDD, e o Android segue como sempre");

        // The exact stream size takes precedence over any fallback.
        if (lista.Contains(fluxo)) return new DecisaoDoModo.Trocar(fluxo);

        // Only Android falls back to the VDD default. iPad never does and gets FaltaNaLista below.
        if (!doIPad)
        {
            // Sem o fluxo na lista, serve o padrão do VDD, quando tem a mesma
            // proporção do fluxo e está na lista.
            if (padraoDoVdd is { } padrao
                && MesmaProporcao(padrao, fluxo) && lista.Contains(padrao))
                return new DecisaoDoModo.Trocar(padrao);
            return new DecisaoDoModo.Ficar($"a lista do VDD não tem {fluxo}");
        }

        return new DecisaoDoModo.FaltaNaLista(fluxo);
    }
}
