using System.Text;
using System.Text.Json.Nodes;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Drag;

/// <summary>
/// Os aparelhos do grupo dispostos numa borda do celular. As bordas e os computadores
/// compartilham a própria borda: o escolhido encosta o celular e fica do lado do
/// computador, e qualquer outro aparelho pode cair nele (o estilo 4 viaja pelo
/// desenho do mundo). O resto viaja pelo estilo "na borda", numa mensagem posterior.
/// </summary>
public sealed class ArranjoDasBordas
{
    /// <summary>Versão do formato que viaja e é guardada no disco.</summary>
    public const int Versao = 1;

    /// <summary>
    /// O mínimo que dois aparelhos da mesma borda ocupam quando sobrepostos, em milímetros.
    /// Uma borda de computador também precisa respeitar as minhas duas margens de 20 mm.
    /// </summary>
    public const double SobreposicaoMinimaMm = 20;

    /// <summary>
    /// A borda magnética: a menos que isso do centro, quando o centro é permitido, ou
    /// de encostar em uma das duas margens, a posição vai para a parada.
    /// </summary>
    public const double ImaDoComputadorMm = 6;

    /// <summary>
    /// A borda magnética pro celular: abaixo de 6% do tamanho da borda a posição vira o centro.
    /// </summary>
    public const double ImaDoCentro = 0.06;

    /// <summary>A posição máxima de um celular numa borda, como fração do tamanho dela.</summary>
    public const double PosicaoMaxima = 0.5;

    /// <summary>
    /// Every public member that touches the fields below takes this lock. The SemTrava helpers
    /// assume the caller already holds it.
    /// </summary>
    private readonly Lock _trava = new();
    /// <summary>
    /// Each edge has at most one device, and VoltarAo and Aprender keep each device on at most one
    /// edge.
    /// </summary>
    private readonly Dictionary<DragSide, string> _lugares = [];
    /// <summary>
    /// Only non-zero positions are stored, as Posicionar enforces. A missing entry reads as the
    /// centre.
    /// </summary>
    private readonly Dictionary<string, double> _posicoes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _escolhidos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Computador> _computadores = new(StringComparer.Ordinal);
    /// <summary>
    /// These are the screens of each edge. Without one, a computer's millimetres cannot be turned
    /// into a fraction and EspelhoDe builds no message.
    /// </summary>
    private readonly Dictionary<DragSide, DragScreen> _paredes = [];

    /// <summary>Um arranjo vazio, do jeito que a gente salva a primeira vez.</summary>
    public ArranjoDasBordas()
    {
    }

    /// <summary>Um arranjo trazido do disco, exatamente do jeito que ele foi visto.</summary>
    /// <param name="inicial">O que a gente mostrava quando fechou.</param>
    public ArranjoDasBordas(Retrato inicial) => Restaurar(inicial);

    /// <param name="posicao">Lida do que veio da rede.</param>
    /// <returns>A posição certa: finita, nas duas pontas, e um zero que dá pra ler.</returns>
    public static double NormalizarPosicao(double posicao)
    {
        if (!double.IsFinite(posicao))
        {
            return 0;
        }

        // Example: 0.73 becomes 0.5, -0.123 becomes -0.12, and 0.05 falls under the 0.06 pull and
        // becomes 0. Returning the literal 0 also drops a negative zero.
        var restringido = Math.Round(
            Math.Clamp(posicao, -PosicaoMaxima, PosicaoMaxima), 2, MidpointRounding.AwayFromZero);
        return Math.Abs(restringido) < ImaDoCentro ? 0 : restringido;
    }

    /// <summary>
    /// Em que ponto do meu lado a mensagem pousa: a distância pelo destino menos a
    /// posição, dividida pelo meu lado. Quando o meu lado não é positivo ou a distância
    /// não é finita, o ponto cai no centro.
    /// </summary>
    /// <param name="dMm">A distância do encontro pelo destino.</param>
    /// <param name="ladoMm">O meu lado, em milímetros.</param>
    /// <param name="posicao">A posição de quem manda.</param>
    /// <returns>Onde a mensagem pousa, na escala do meu lado.</returns>
    public static double YDaSaida(double dMm, double ladoMm, double posicao)
    {
        // !(ladoMm > 0) is also true for NaN.
        if (!(ladoMm > 0) || !double.IsFinite(dMm))
        {
            return 0.5;
        }

        // Example: dMm 80, ladoMm 160 and posicao 0.25 give (80 - 40) / 160 = 0.25. The result is
        // clamped to 0..1.
        return Math.Clamp((dMm - (posicao * ladoMm)) / ladoMm, 0, 1);
    }

    /// <summary>
    /// A computer's position is ignored, so the landing point is measured as if it sat at the
    /// centre.
    /// </summary>
    public static double YDaSaida(double dMm, double ladoMm, double posicao, bool computador) =>
        YDaSaida(dMm, ladoMm, computador ? 0 : posicao);

    /// <summary>Arredonda em duas casas, sem deixar um zero negativo.</summary>
    public static double Arredondar(double valor)
    {
        var arredondado = Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        // -0 == 0 holds, so a value such as -0.004 that rounds to -0 is returned as 0.
        return arredondado == 0 ? 0 : arredondado;
    }

    /// <summary>O comprimento da borda em que ela vai.</summary>
    public static double Comprimento(DragScreen tela, DragSide borda) =>
        DragSides.BordaHorizontal(borda) ? tela.WidthMm : tela.HeightMm;

    /// <summary>O limite de um celular dentro da borda de um computador, por célula.</summary>
    /// <param name="lc">O comprimento da borda do computador.</param>
    /// <param name="lp">O do celular, ou nulo quando não se sabe.</param>
    public static double LimiteDoComputador(double lc, double? lp) =>
        lp is not { } lpReal
            ? 1
            : Math.Max(0, Math.Floor(((lc + lpReal - (2 * SobreposicaoMinimaMm)) * 50.0 / lc) + 1e-9)) / 100.0;

    /// <summary>O que o celular pode ter dentro da borda de um computador, em milímetros.</summary>
    /// <param name="posicao">O pedido do celular, na escala da borda dele.</param>
    /// <param name="lc">O comprimento da borda de um computador.</param>
    /// <param name="lp">O do celular, ou nulo quando não se sabe.</param>
    /// <param name="ima">Se a posição magnetiza nas paradas que fazem sentido.</param>
    public static double NormalizarComputador(double posicao, double lc, double? lp, bool ima)
    {
        // !(lc > 0) also rejects NaN, which PosicaoDoComputador passes when the edge has no wall.
        // The result is then the centre.
        if (!double.IsFinite(posicao) || !(lc > 0))
        {
            return 0;
        }

        // The limit is (lc + lp - 40) / (2·lc), floored to hundredths. That is the largest offset
        // that still leaves 20 mm of overlap between the two edges, and the 1e-9 keeps float error
        // from dropping an exact hundredth. Example: lc 300 and lp 150 give 410·50/300 = 68.33, so
        // ±0.68. Without lp the limit is 1.
        var limite = LimiteDoComputador(lc, lp);
        var p = Arredondar(Math.Clamp(posicao, -limite, limite));
        if (ima)
        {
            // The stops are the centre and the two offsets where one end of the phone edge lines
            // up with one end of the computer edge. Example: lc 300 and lp 150 give 0 and ±0.25.
            double[] paradas = lp is { } lpReal
                ? [0, (lpReal - lc) / (2.0 * lc), (lc - lpReal) / (2.0 * lc)]
                : [0];
            var melhor = 0.0;
            var menor = double.PositiveInfinity;
            foreach (var parada in paradas)
            {
                // Distances are in millimetres, so the 6 mm pull is the same on any edge length.
                // Ties keep the earlier stop, so the centre wins. Example: 0.26 is 3 mm from 0.25
                // and snaps, while 0.28 is 9 mm away and does not.
                var distancia = Math.Abs(p - parada) * lc;
                if (distancia < menor)
                {
                    menor = distancia;
                    melhor = parada;
                }
            }

            if (menor < ImaDoComputadorMm)
            {
                // The snapped value is clamped again so it also stays inside the overlap limit.
                p = Arredondar(Math.Clamp(melhor, -limite, limite));
            }
        }

        // p == 0 also matches -0, so a negative zero comes out as 0.
        return p == 0 ? 0 : p;
    }

    /// <summary>
    /// Os dois valores de um mesmo encontro, um para cada lado: a medida pelo escolhido
    /// do lado do celular, e o que o celular guarda na borda do computador. ESPELHADOS
    /// em milímetros: o segundo é o primeiro negado, na escala do lado local.
    /// </summary>
    /// <param name="ladoRemetenteMm">O do escolhido.</param>
    /// <param name="posicao">O valor do encontro, na escala do remetente.</param>
    /// <param name="ladoLocalMm">O do celular.</param>
    public static (double OffsetParaDestino, double PosicaoParaOrigem) EspelharPosicao(
        double ladoRemetenteMm, double posicao, double ladoLocalMm)
    {
        // Example: a 200 mm sender edge at 0.1 gives 20 mm. On a 160 mm local edge that is -20/160
        // = -0.125, rounded away from zero to -0.13, with no snapping.
        var pa = Arredondar(posicao * ladoRemetenteMm);
        return (pa, NormalizarComputador(Arredondar(-pa) / ladoLocalMm, ladoLocalMm, ladoRemetenteMm, ima: false));
    }

    /// <summary>
    /// The rev saturates at int.MaxValue instead of wrapping to a negative value, which would then
    /// lose every comparison.
    /// </summary>
    private static int Subir(int rev) => rev < int.MaxValue ? rev + 1 : int.MaxValue;

    /// <summary>
    /// This compares raw UTF-8 bytes, so the order does not depend on the current culture.
    /// </summary>
    private static bool MaiorEmBytes(string x, string y) =>
        Encoding.UTF8.GetBytes(x).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(y)) > 0;

    /// <summary>Um aparelho que eu estou vendo, do jeito que o grupo sai da rede.</summary>
    /// <param name="Id">O identificador dele no grupo.</param>
    /// <param name="Bordas4">Se ele tem a proa nos quatro lados e o estilo 4 chega nele.</param>
    /// <param name="Computador">
    /// Se ele é um computador: a borda dele é uma só, onde ele se mede, e o que cai nela
    /// é a composição dele mesmo. Quem não traz o campo vê como card.
    /// </param>
    public sealed record Alvo(string Id, bool Bordas4, bool Computador = false);

    /// <summary>Um computador do arranjo e o pedido de composição que ele guarda.</summary>
    /// <param name="Rev">A balança da composição dele.</param>
    /// <param name="OffsetMm">
    /// Onde o celular dele fica dentro da borda, em milímetros, do ladinho em que ela
    /// encosta.
    /// </param>
    /// <param name="TelaMm">
    /// O mapa dele, com o que a gente aprendeu na mensagem de rede. A gente calcula a
    /// posição dele por essas medidas.
    /// </param>
    public sealed record Computador(int Rev, double OffsetMm, DragScreen? TelaMm = null);

    /// <summary>Uma mensagem para mandar para um aparelho do grupo.</summary>
    /// <param name="Para">O destino.</param>
    /// <param name="Mensagem">O que ele tem que aplicar.</param>
    public sealed record Espelho(string Para, DragArrange Mensagem);

    /// <summary>
    /// As peças que se guardam no disco: o que está em cada borda e onde, os
    /// aparelhos em borda nenhuma que a gente deixou por último, e os computadores.
    /// </summary>
    /// <param name="Lugares">O aparelho de cada borda.</param>
    /// <param name="Posicoes">Onde cada um fica na borda dele, quando não é o centro.</param>
    /// <param name="Escolhidos">
    /// Os aparelhos em borda nenhuma que a gente deixou por último: aparece primeiro.
    /// </param>
    public sealed record Retrato(
        IReadOnlyDictionary<DragSide, string> Lugares,
        IReadOnlyDictionary<string, double> Posicoes,
        IReadOnlyList<string> Escolhidos)
    {
        /// <param name="lugares">O aparelho de cada borda.</param>
        /// <param name="posicoes">Onde cada um fica na borda dele, quando não é o centro.</param>
        /// <param name="escolhidos">Os aparelhos em borda nenhuma que a gente deixou por último.</param>
        /// <param name="computadores">O que o grupo me preparou pra pôr na borda de um computador.</param>
        public Retrato(
            IReadOnlyDictionary<DragSide, string> lugares,
            IReadOnlyDictionary<string, double> posicoes,
            IReadOnlyList<string> escolhidos,
            IReadOnlyDictionary<string, Computador> computadores)
            : this(lugares, posicoes, escolhidos)
        {
            Computadores = computadores;
        }

        /// <summary>Os computadores do arranjo e o pedido de cada um.</summary>
        public IReadOnlyDictionary<string, Computador> Computadores { get; init; } =
            new Dictionary<string, Computador>(StringComparer.Ordinal);

        /// <summary>Se ele ainda descreve o mesmo arranjo, comparando por conteúdo.</summary>
        public bool Equals(Retrato? outro) =>
            outro is not null &&
            Lugares.Count == outro.Lugares.Count &&
            Lugares.All(l => outro.Lugares.TryGetValue(l.Key, out var o) && o == l.Value) &&
            Posicoes.Count == outro.Posicoes.Count &&
            Posicoes.All(p => outro.Posicoes.TryGetValue(p.Key, out var o) && o == p.Value) &&
            Escolhidos.SequenceEqual(outro.Escolhidos) &&
            Computadores.Count == outro.Computadores.Count &&
            Computadores.All(c => outro.Computadores.TryGetValue(c.Key, out var o) && o == c.Value);

        /// <summary>
        /// Only counts are hashed. This stays consistent with Equals, since equal content always
        /// has equal counts.
        /// </summary>
        public override int GetHashCode() =>
            System.HashCode.Combine(Lugares.Count, Posicoes.Count, Escolhidos.Count, Computadores.Count);

        /// <summary>O mesmo desenho, só com os aparelhos que estão lá.</summary>
        /// <param name="pareados">Quem eu estou vendo.</param>
        public Retrato SoCom(IReadOnlySet<string> pareados)
        {
            // Going through a new instance runs Restaurar, so the result is normalized even when
            // nobody is dropped. That means one edge per device, clamped phone positions and edge
            // computers marked chosen.
            var novo = new ArranjoDasBordas(this);
            foreach (var id in Lugares.Values.Concat(Escolhidos).Concat(Computadores.Keys).ToList()
                         .Where(id => !pareados.Contains(id)))
            {
                novo.Esquecer(id);
            }

            return novo.Agora();
        }

        /// <summary>Um desenho vazio, que não repete o que nasce do código a cada uso.</summary>
        public static Retrato Vazio { get; } = new(
            new Dictionary<DragSide, string>(),
            new Dictionary<string, double>(StringComparer.Ordinal),
            []);
    }

    /// <returns>Uma foto do que está em cada borda e onde, mais os escolhidos.</returns>
    public Retrato Agora()
    {
        lock (_trava)
        {
            return RetratoSemTrava();
        }
    }

    /// <returns>A borda onde esse aparelho está, ou null se estiver em nenhuma.</returns>
    public DragSide? BordaDe(string id)
    {
        lock (_trava)
        {
            return BordaSemTrava(id);
        }
    }

    /// <returns>Quem está na borda, ou null se vazia.</returns>
    public string? Dono(DragSide borda)
    {
        lock (_trava)
        {
            return _lugares.GetValueOrDefault(borda);
        }
    }

    /// <returns>Onde esse aparelho está na borda dele, em fração. Zero é o centro.</returns>
    public double Posicao(string id)
    {
        lock (_trava)
        {
            return _posicoes.GetValueOrDefault(id);
        }
    }

    /// <returns>
    /// Se esse aparelho eu deixei por último, em borda nenhuma: mando o estilo 4 pra
    /// ele aparecer na moldura dos outros.
    /// </returns>
    public bool Escolhido(string id)
    {
        lock (_trava)
        {
            return _escolhidos.Contains(id);
        }
    }

    /// <returns>
    /// Onde o aparelho está na borda, mas só se ela for dele; senão, o centro.
    /// </returns>
    /// <param name="id">O aparelho.</param>
    /// <param name="borda">Onde eu quero computador.</param>
    public double PosicaoNaBorda(string id, DragSide borda)
    {
        lock (_trava)
        {
            // This returns the centre when another device owns the edge, so a position left over
            // from an earlier edge is not applied.
            return _lugares.GetValueOrDefault(borda) == id ? _posicoes.GetValueOrDefault(id) : 0;
        }
    }

    /// <returns>
    /// O ponto de entrada da mensagem: o que importa é o que está na borda oposta.
    /// </returns>
    /// <param name="id">O aparelho de quem veio.</param>
    /// <param name="side">O lado onde a mensagem chegou.</param>
    public double AjusteNaEntrada(string id, DragSide side) =>
        PosicaoNaBorda(id, DragSides.Oposta(side));

    /// <summary>
    /// O deslocamento de saída, em milímetros, quando é nele que esse aparelho aterrissa.
    /// Nulo se ele não é um computador; zero se ele não está na borda oposta.
    /// </summary>
    /// <param name="id">O computador.</param>
    /// <param name="side">O lado onde a mensagem chegou nele.</param>
    public double? DeslocamentoNaEntradaMm(string id, DragSide side)
    {
        lock (_trava)
        {
            if (!_computadores.TryGetValue(id, out var c))
            {
                return null;
            }

            var minha = _lugares.GetValueOrDefault(DragSides.Oposta(side));
            // The result is 0 when the computer is not on the edge facing this side, and null is
            // reserved for non-computers.
            return minha == id ? c.OffsetMm : 0;
        }
    }

    /// <returns>Se esse aparelho é um computador, e por isso monta composição.</returns>
    public bool EhComputador(string id)
    {
        lock (_trava) { return _computadores.ContainsKey(id); }
    }

    /// <summary>O pedido de composição que eu preparei pra esse computador.</summary>
    /// <param name="id">O computador.</param>
    public Computador? ComputadorDe(string id)
    {
        lock (_trava)
        {
            return _computadores.GetValueOrDefault(id);
        }
    }

    /// <returns>A superfície registrada de uma borda, ou nula se ela ainda não foi definida.</returns>
    /// <param name="borda">A borda da qual se quer a superfície.</param>
    public DragScreen? Parede(DragSide borda)
    {
        lock (_trava) { return _paredes.GetValueOrDefault(borda); }
    }

    /// <returns>Os que estão sem borda, na ordem em que aparecem.</returns>
    /// <param name="alvos">Quem eu estou vendo.</param>
    public IReadOnlyList<string> Soltos(IReadOnlyList<Alvo> alvos)
    {
        lock (_trava)
        {
            return SoltosSemTrava(alvos);
        }
    }

    /// <returns>Se ele é um celular sem as quatro bordas parado numa borda horizontal.</returns>
    public bool SoDeLaterais(Alvo alvo)
    {
        lock (_trava)
        {
            return SoDeLateraisSemTrava(alvo);
        }
    }

    /// <returns>
    /// De quantos aparelhos sem borda depende o botão: os celulares soltos contam só
    /// quando há pelo menos dois celulares, e os computadores sem borda contam sempre.
    /// </returns>
    /// <param name="alvos">Quem eu estou vendo.</param>
    public int SemBordaContagem(IReadOnlyList<Alvo> alvos)
    {
        lock (_trava)
        {
            var celulares = alvos.Count(a => !a.Computador);
            var soltos = SoltosSemTrava(alvos).Count;
            // Example: three phones with one loose, plus one computer on no edge and not chosen,
            // give 1 + 1 = 2. With a single phone, loose phones do not count.
            var computadoresSemBorda = alvos.Count(a => a.Computador && !BordaSemTrava(a.Id).HasValue && !_escolhidos.Contains(a.Id));
            return (celulares >= 2 ? soltos : 0) + computadoresSemBorda;
        }
    }

    /// <returns>Se a borda está sem dono, ou com alguém que eu já perdi de vista.</returns>
    public bool Livre(DragSide borda, string id, IReadOnlyList<Alvo> alvos)
    {
        lock (_trava)
        {
            return LivreSemTrava(borda, id, alvos);
        }
    }

    /// <summary>
    /// Em qual aparelho a mensagem aterrissa, sem ainda mandar nada. É o que o dono chama
    /// pra saber onde era pro aparelho ir antes de escrever. Uma borda horizontal só
    /// serve a quem tem as quatro bordas.
    /// </summary>
    /// <param name="borda">O lado de onde a mensagem está saindo.</param>
    /// <param name="alvos">Quem eu estou vendo.</param>
    /// <param name="ultimo">O último que eu vi mudar de borda.</param>
    /// <returns>O aparelho, ou null se nenhum pode ir.</returns>
    public string? Destino(DragSide borda, IReadOnlyList<Alvo> alvos, string? ultimo)
    {
        lock (_trava)
        {
            // An owner that is chosen but no longer seen still holds the edge, and the result is
            // then null rather than another device. Horizontal edges accept only owners with all
            // four edges.
            if (_lugares.TryGetValue(borda, out var dono) && SeguraSemTrava(dono, alvos))
            {
                var donoAlvo = alvos.FirstOrDefault(a => a.Id == dono);
                return donoAlvo is not null && (!DragSides.BordaHorizontal(borda) || donoAlvo.Bordas4) ? dono : null;
            }

            // An unowned horizontal edge takes nobody.
            if (DragSides.BordaHorizontal(borda))
            {
                return null;
            }

            var soltos = SoltosSemTrava(alvos);
            if (soltos.Count == 1)
            {
                return soltos[0];
            }

            if (soltos.Count > 1)
            {
                // Among several loose phones the last one seen moving wins, and otherwise the
                // first in alvos order.
                return ultimo is not null && soltos.Contains(ultimo) ? ultimo : soltos[0];
            }

            var celulares = alvos.Where(a => !a.Computador).ToList();
            // With a single phone that is not loose, it is still taken when it is not chosen.
            if (celulares is [var unico] &&
                (SoDeLateraisSemTrava(unico) || !_escolhidos.Contains(unico.Id)))
            {
                return unico.Id;
            }

            return null;
        }
    }

    /// <summary>
    /// Ponho o aparelho na borda. O que mandava a borda perde ela, e quem estava nela
    /// volta a ser um aparelho qualquer.
    /// </summary>
    /// <param name="id">Quem desce na borda.</param>
    /// <param name="borda">Onde desce.</param>
    /// <param name="posicao">
    /// Onde o celular fica na borda, de menos metade a mais metade; no computador é o
    /// que o computador pediu pra pôr, na escala da periferia dele.
    /// </param>
    /// <returns>Se o arranjo mudou de foto.</returns>
    public bool Colocar(string id, DragSide borda, double posicao) =>
        Colocar(id, borda, posicao, out _);

    /// <summary>
    /// Ponho o aparelho na borda. A segunda parte do retorno são as mensagens do
    /// espelho cruzado da composição, uma por computador cujo lugar mudou.
    /// </summary>
    /// <param name="id">Quem desce na borda.</param>
    /// <param name="borda">Onde desce.</param>
    /// <param name="posicao">Onde o celular fica na borda.</param>
    /// <param name="espelhos">O que mandar a cada par da composição nova.</param>
    public bool Colocar(string id, DragSide borda, double posicao, out IReadOnlyList<Espelho> espelhos)
    {
        lock (_trava)
        {
            var antes = RetratoSemTrava();
            // A composição do computador se tira ANTES do encaixe, pra comparar depois.
            var antesDosLugares = LugaresDosComputadores();
            // On a swap the displaced owner loses its position and takes the newcomer's previous
            // edge, or no edge if there was none. It also becomes chosen, so Aprender will not
            // move it back.
            if (_lugares.TryGetValue(borda, out var dono) && dono != id)
            {
                // O que estava aqui perde o lugar: vai pra borda antiga de quem chega,
                // se houver, e passa a ser escolhido.
                _posicoes.Remove(dono);
                if (BordaSemTrava(id) is { } anterior)
                {
                    _lugares[anterior] = dono;
                }

                _escolhidos.Add(dono);
            }
            else if (BordaSemTrava(id) is { } antiga && antiga != borda)
            {
                // On a plain move the old edge is freed. When id already owns borda nothing is
                // removed and only its position is set again.
                _lugares.Remove(antiga);
            }

            _lugares[borda] = id;
            // A computer's position snaps with the magnet against this edge's wall, and with no
            // wall it ends at the centre. Phones go through NormalizarPosicao.
            Posicionar(id, _computadores.TryGetValue(id, out var computador)
                ? PosicaoDoComputador(computador, borda, posicao, ima: true)
                : NormalizarPosicao(posicao));
            _escolhidos.Add(id);
            // This must run after the new edge and position are in place, because it compares them
            // with the state captured above. For each computer that changed, it bumps the rev and
            // rewrites OffsetMm.
            espelhos = EspelhosDaDecisao(antesDosLugares);
            // The comparison includes those rev bumps, so a computer that changed always reports a
            // change.
            return !RetratoSemTrava().Equals(antes);
        }
    }

    /// <summary>Tiro o aparelho de borda nenhuma.</summary>
    /// <param name="id">Quem sai.</param>
    /// <returns>Se o arranjo mudou de foto.</returns>
    public bool SemBorda(string id) => SemBorda(id, out _);

    /// <summary>Tiro o aparelho de borda nenhuma.</summary>
    /// <param name="id">Quem sai.</param>
    /// <param name="espelhos">O que mandar a cada par da composição nova.</param>
    public bool SemBorda(string id, out IReadOnlyList<Espelho> espelhos)
    {
        lock (_trava)
        {
            var antes = RetratoSemTrava();
            var antesDosLugares = LugaresDosComputadores();
            TirarDaBorda(id);
            _posicoes.Remove(id);
            // The device stays chosen on no edge, so traffic through Aprender will not place it
            // again.
            _escolhidos.Add(id);
            espelhos = EspelhosDaDecisao(antesDosLugares);
            return !RetratoSemTrava().Equals(antes);
        }
    }

    /// <summary>
    /// Tira um aparelho do mapa inteiro: borda, posição, escolha e composição.
    /// </summary>
    /// <param name="id">Quem sai.</param>
    /// <returns>Se alguma coisa mudou de foto.</returns>
    public bool Esquecer(string id)
    {
        lock (_trava)
        {
            // The non-short-circuit | runs all four removals even after one succeeds. With || a
            // device found on an edge would keep its position, its chosen flag and its computer
            // entry.
            return TirarDaBorda(id) | _posicoes.Remove(id) | _escolhidos.Remove(id) | _computadores.Remove(id);
        }
    }

    /// <summary>
    /// Volta o arranjo a um desenho guardado. Os computadores vêm do retrato, e quem
    /// deles está numa borda vira escolhido e tem a posição refeita pelos milímetros.
    /// </summary>
    /// <param name="retrato">O lugar guardado.</param>
    /// <returns>Se o arranjo mudou de foto.</returns>
    public bool Restaurar(Retrato retrato)
    {
        lock (_trava)
        {
            var antes = RetratoSemTrava();
            // Computers are loaded before VoltarAo because it uses _computadores to decide which
            // positions are phone fractions to normalize.
            _computadores.Clear();
            foreach (var (id, computador) in retrato.Computadores)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    _computadores[id] = computador;
                }
            }

            VoltarAo(retrato);
            // When a wall exists for their edge, positions are rebuilt from OffsetMm. Without one,
            // the restored fraction stays.
            foreach (var pareado in _computadores.Keys)
            {
                if (BordaSemTrava(pareado).HasValue)
                {
                    _escolhidos.Add(pareado);
                    RefazerPosicao(pareado);
                }
            }

            return !RetratoSemTrava().Equals(antes);
        }
    }

    /// <summary>Volta ao desenho anterior, sem nenhuma borda pintada.</summary>
    /// <param name="retrato">O anterior.</param>
    /// <param name="espelhos">O que mandar a cada par da composição do retrato.</param>
    public bool Desfazer(Retrato retrato, out IReadOnlyList<Espelho> espelhos) =>
        Desfazer(retrato, SemBordaPintada, out espelhos);

    /// <summary>Volta ao desenho anterior; um computador numa borda pintada manda o espelho mesmo sem mudar.</summary>
    public bool Desfazer(Retrato retrato, IReadOnlySet<DragSide> bordasPintadas, out IReadOnlyList<Espelho> espelhos)
    {
        lock (_trava)
        {
            var antes = RetratoSemTrava();
            var antesDosLugares = LugaresDosComputadores();
            VoltarAo(retrato);
            foreach (var (id, computador) in _computadores.ToList())
            {
                // Na moldura nenhuma o offset é zero; numa borda vale o do retrato,
                // ou o atual quando o retrato não conhece o computador.
                var offset = BordaSemTrava(id) is null
                    ? 0
                    : retrato.Computadores.TryGetValue(id, out var antigo) ? antigo.OffsetMm : computador.OffsetMm;
                _computadores[id] = computador with { OffsetMm = offset };
                RefazerPosicao(id);
            }

            var espelhosListados = new List<Espelho>();
            foreach (var id in _computadores.Keys.Order(StringComparer.Ordinal).ToList())
            {
                var computador = _computadores[id];
                // Every key is present here, since VoltarAo does not touch _computadores and the
                // loop above only replaces records.
                var lugar = antesDosLugares[id];
                var agora = BordaSemTrava(id);
                var pintada = agora is { } p && bordasPintadas.Contains(p);
                // A painted edge forces a rev bump and a mirror even when nothing moved.
                if (agora != lugar.Borda || lugar.OffsetMm != computador.OffsetMm || pintada)
                {
                    _computadores[id] = computador with { Rev = Subir(computador.Rev) };
                    if (EspelhoDe(id) is { } espelho)
                    {
                        espelhosListados.Add(espelho);
                    }
                }
            }

            // This runs after the rev bumps because VoltarAo cleared the chosen set. Every
            // computer that has ever had a request is chosen again, so Aprender will not move it.
            foreach (var (id, computador) in _computadores)
            {
                if (computador.Rev >= 1)
                {
                    _escolhidos.Add(id);
                }
            }

            espelhos = espelhosListados;
            return !RetratoSemTrava().Equals(antes);
        }
    }

    /// <returns>Se desfazer pra esse retrato mudaria a foto, sem mexer neste arranjo.</returns>
    public bool DesfazerMudaria(Retrato retrato) => Copia().Desfazer(retrato, out _);

    /// <summary>
    /// Mudou a cor de uma borda de computador: sobe o rev dele e manda o espelho.
    /// </summary>
    /// <param name="borda">A dele.</param>
    /// <returns>O que mandar pra ela (um item), ou nada se ela não é de computador.</returns>
    public IReadOnlyList<Espelho> MudouACor(DragSide borda)
    {
        lock (_trava)
        {
            if (!_lugares.TryGetValue(borda, out var id) || !_computadores.TryGetValue(id, out var computador))
            {
                return [];
            }

            // The rev is bumped even when no wall exists and no message is returned.
            _computadores[id] = computador with { Rev = Subir(computador.Rev) };
            return EspelhoDe(id) is { } espelho ? [espelho] : [];
        }
    }

    /// <summary>
    /// A mensagem chegou de um lado do meu celular. O parceiro está na borda oposta.
    /// </summary>
    /// <param name="id">O aparelho de quem veio.</param>
    /// <param name="side">O lado onde a mensagem chegou.</param>
    /// <param name="alvos">Quem eu estou vendo.</param>
    /// <returns>Se eu aprendi alguma coisa nova.</returns>
    public bool Chegou(string id, DragSide side, IReadOnlyList<Alvo> alvos)
    {
        return Aprender(id, DragSides.Oposta(side), alvos);
    }

    /// <summary>
    /// A mensagem saiu por uma borda e foi pro aparelho. Se a borda está livre, ele
    /// fica ali.
    /// </summary>
    /// <param name="id">O aparelho de quem saiu.</param>
    /// <param name="borda">Em qual borda ele está.</param>
    /// <param name="alvos">Quem eu estou vendo.</param>
    /// <returns>Se eu aprendi alguma coisa nova.</returns>
    public bool Saiu(string id, DragSide borda, IReadOnlyList<Alvo> alvos)
    {
        return Aprender(id, borda, alvos);
    }

    /// <summary>
    /// Guardo o computador que o grupo me mandou, com um pedido de composição vazio.
    /// </summary>
    /// <param name="id">O aparelho que o grupo me mandou.</param>
    /// <returns>Se guardou ele agora, repetido ou inválido vai dar falso.</returns>
    public bool Lembrar(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        lock (_trava)
        {
            // TryAdd keeps an existing computer's rev, offset and screen.
            return _computadores.TryAdd(id, new Computador(0, 0, TelaMm: null));
        }
    }

    /// <summary>
    /// Guarda a mesma superfície do meu celular em todas as bordas.
    /// </summary>
    /// <param name="tela">A superfície do meu celular, já em milímetros.</param>
    /// <returns>Se a superfície mudou.</returns>
    public bool DefinirParede(DragScreen tela) =>
        DefinirParedes(Enumerable.ToDictionary(DragSides.Todas, borda => borda, _ => tela));

    public bool DefinirParedes(IReadOnlyDictionary<DragSide, DragScreen> paredes)
    {
        lock (_trava)
        {
            // When the walls are unchanged this returns early and leaves every computer fraction
            // as it is.
            if (_paredes.Count == paredes.Count && paredes.All(
                    p => _paredes.TryGetValue(p.Key, out var e) && e == p.Value))
            {
                return false;
            }

            var antes = RetratoSemTrava();
            _paredes.Clear();
            foreach (var (borda, tela) in paredes)
            {
                _paredes[borda] = tela;
            }

            // Os milímetros guardados de cada computador ficam: só a fração é refeita
            // na escala da parede nova.
            foreach (var id in _computadores.Keys.ToList())
            {
                // Example: 30 mm on a 150 mm wall is 0.2, and on a new 200 mm wall it becomes
                // 0.15.
                RefazerPosicao(id);
            }

            return !RetratoSemTrava().Equals(antes);
        }
    }

    /// <summary>Guarda o mapa que o aparelho mandou do dele, em milímetros.</summary>
    /// <param name="id">O aparelho.</param>
    /// <param name="tela">O mapa dele.</param>
    /// <returns>Se o mapa era outro.</returns>
    public bool TelaDoPar(string id, DragScreen tela)
    {
        lock (_trava)
        {
            return TelaDoParSemTrava(id, tela);
        }
    }

    /// <summary>
    /// O mapa que chegou por um lado da mensagem: só vale se o aparelho está em borda
    /// nenhuma ou na borda oposta a esse lado.
    /// </summary>
    /// <param name="id">O aparelho.</param>
    /// <param name="side">O seu lado onde a mensagem chegou.</param>
    /// <param name="tela">O mapa dele.</param>
    /// <returns>Se o mapa era outro.</returns>
    public bool Inicio(string id, DragSide side, DragScreen tela)
    {
        lock (_trava)
        {
            // A screen reported from a side that does not face the device's current edge is
            // ignored.
            if (BordaSemTrava(id) is { } borda && DragSides.Oposta(side) != borda)
            {
                return false;
            }

            return TelaDoParSemTrava(id, tela);
        }
    }

    /// <summary>
    /// Recebe um pedido de composição pela rede. A balança manda: um pedido com rev
    /// maior vence, e com rev igual ao meu vence quando o remetente ordena depois de
    /// mim nos bytes em UTF-8.
    /// </summary>
    /// <param name="de">Quem mandou.</param>
    /// <param name="mensagem">O pedido, com o rev dele.</param>
    /// <param name="eu">Quem sou eu, pra desempatar.</param>
    /// <param name="alvos">Quem eu estou vendo.</param>
    /// <param name="espelhos">O que mandar pra quem ficou na borda que ele tomou.</param>
    /// <returns>Se eu aprendi alguma coisa nova.</returns>
    public bool ReceberEspelho(
        string de, DragArrange mensagem, string eu, IReadOnlyList<Alvo> alvos, out IReadOnlyList<Espelho> espelhos) =>
        ReceberEspelho(de, mensagem, eu, alvos, out espelhos, out _);

    /// <summary>
    /// <see cref="ReceberEspelho(string,DragArrange,string,IReadOnlyList{Alvo},out IReadOnlyList{Espelho})"/>, com um
    /// terceiro resultado: se o pedido aplicou de fato.
    /// </summary>
    /// <param name="aplicou">Se o pedido era o vencedor contra o meu e entrou no mapa.</param>
    public bool ReceberEspelho(
        string de, DragArrange mensagem, string eu, IReadOnlyList<Alvo> alvos,
        out IReadOnlyList<Espelho> espelhos, out bool aplicou)
    {
        espelhos = [];
        aplicou = false;
        lock (_trava)
        {
            // Rev 0 is the state Lembrar creates, meaning no request yet, so only revs of 1 or
            // more are considered.
            if (!EhComputadorSemTrava(de, alvos) || mensagem.Rev < 1)
            {
                return false;
            }

            var antes = RetratoSemTrava();
            var computador = _computadores.GetValueOrDefault(de) ?? new Computador(0, 0);
            // The entry is created first so that a sender known only through alvos can have its
            // screen stored by TelaDoParSemTrava, which ignores ids missing from _computadores.
            _computadores[de] = computador;
            // A higher rev wins. On equal revs the sender wins only if its id sorts after mine as
            // UTF-8 bytes, and equal ids never win. Example: with my rev at 4, an incoming 4 from
            // a greater id applies, and an incoming 3 never does.
            var vence = mensagem.Rev > computador.Rev ||
                (mensagem.Rev == computador.Rev && MaiorEmBytes(de, eu));
            // The sender's screen is kept when its request wins. It is also kept when the request
            // loses but its side faces the edge the sender already holds here. A losing request
            // for another edge leaves the screen alone.
            if (mensagem is { Side: { } mb, Screen: { } tela } &&
                (vence || DragSides.Oposta(mb) == BordaSemTrava(de)))
            {
                TelaDoParSemTrava(de, tela);
            }

            // A losing request may still have changed the stored screen, and the return reports
            // that.
            if (!vence)
            {
                return !RetratoSemTrava().Equals(antes);
            }

            aplicou = true;
            // This re-reads the record because the screen update above may have replaced it with
            // one carrying the new TelaMm. Writing Rev and OffsetMm onto the older copy would drop
            // that screen.
            computador = _computadores[de];
            if (mensagem.Side is not { } ladoDele)
            {
                // Ele foi pra borda nenhuma.
                TirarDaBorda(de);
                _posicoes.Remove(de);
                _escolhidos.Add(de);
                _computadores[de] = computador with { Rev = mensagem.Rev, OffsetMm = 0 };
                return !RetratoSemTrava().Equals(antes);
            }

            // The sender's side is seen from its own screen, so here it sits on the opposite edge.
            var lado = DragSides.Oposta(ladoDele);
            // Na escala física, a espelhada NEGA o offset do remetente.
            _computadores[de] = computador with { Rev = mensagem.Rev, OffsetMm = Arredondar(-mensagem.OffsetMm) };
            var lugarDele = BordaSemTrava(de);
            // Its old edge is remembered only when it differs from the one it now takes, because
            // the displaced holder moves there below.
            DragSide? bordaAntigaDele = lugarDele is { } ld && ld != lado ? ld : null;
            if (bordaAntigaDele is { } velho)
            {
                _lugares.Remove(velho);
            }

            // Quem estava na borda que ele toma vai pra borda antiga dele, se houver.
            var espelhosListados = new List<Espelho>();
            if (_lugares.TryGetValue(lado, out var deslocado) && deslocado != de)
            {
                _lugares.Remove(lado);
                _posicoes.Remove(deslocado);
                if (bordaAntigaDele is { } o)
                {
                    _lugares[o] = deslocado;
                }

                // A displaced computer restarts at offset 0 on the sender's old edge, or on no
                // edge, with a bumped rev and its own mirror. A displaced phone loses its chosen
                // flag, so Aprender can place it again.
                if (EhComputadorSemTrava(deslocado, alvos))
                {
                    var pedido = _computadores.GetValueOrDefault(deslocado) ?? new Computador(0, 0);
                    _computadores[deslocado] = pedido with { Rev = Subir(pedido.Rev), OffsetMm = 0 };
                    _escolhidos.Add(deslocado);
                    if (EspelhoDe(deslocado) is { } espelhoDoDeslocado)
                    {
                        espelhosListados.Add(espelhoDoDeslocado);
                    }
                }
                else
                {
                    _escolhidos.Remove(deslocado);
                }
            }

            _lugares[lado] = de;
            RefazerPosicao(de);
            _escolhidos.Add(de);
            espelhos = espelhosListados;
            return !RetratoSemTrava().Equals(antes);
        }
    }

    /// <summary>
    /// O computador voltou: reenvio o pedido de composição que ele já tem, se houver.
    /// </summary>
    /// <param name="id">O computador, de novo junto comigo.</param>
    public IReadOnlyList<Espelho> Abriu(string id)
    {
        lock (_trava)
        {
            // Rev 0 means no request exists yet, so nothing is resent.
            if (!_computadores.TryGetValue(id, out var c) || c.Rev < 1)
            {
                return [];
            }

            return EspelhoDe(id) is { } espelho ? [espelho] : [];
        }
    }

    /// <summary>A foto toda dentro de um JSON, com as bordas na ordem delas.</summary>
    /// <returns>A foto dentro de um nó.</returns>
    public JsonObject ParaJson()
    {
        var agora = Agora();
        var lugares = new JsonObject();
        foreach (var borda in DragSides.Todas)
        {
            if (agora.Lugares.TryGetValue(borda, out var id))
            {
                lugares[DragSides.ParaFio(borda)] = id;
            }
        }

        var posicoes = new JsonObject();
        // Keys are sorted ordinally so the output is the same on every run. Chosen ids are already
        // sorted by RetratoSemTrava.
        foreach (var (id, posicao) in agora.Posicoes.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            posicoes[id] = posicao;
        }

        var tudo = new JsonObject
        {
            ["versao"] = Versao,
            ["lugares"] = lugares,
            ["posicoes"] = posicoes,
            ["escolhidos"] = new JsonArray(agora.Escolhidos.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray()),
        };
        // The computadores key is left out when empty, and LerRetrato reads its absence as no
        // computers.
        if (agora.Computadores.Count == 0)
        {
            return tudo;
        }

        var computadores = new JsonObject();
        foreach (var (id, pedido) in agora.Computadores.OrderBy(c => c.Key, StringComparer.Ordinal))
        {
            var no = new JsonObject { ["rev"] = pedido.Rev, ["offsetMm"] = pedido.OffsetMm };
            if (pedido.TelaMm is { } tela)
            {
                no["telaMm"] = tela.ParaJson();
            }

            computadores[id] = no;
        }

        tudo["computadores"] = computadores;
        return tudo;
    }

    /// <summary>O que veio de um nó do disco.</summary>
    /// <param name="no">O pedaço de JSON.</param>
    /// <returns>O arranjo, ou vazio se o pedaço não tinha nada.</returns>
    public static Retrato LerRetrato(JsonNode? no)
    {
        if (no is not JsonObject objeto)
        {
            // Anything other than an object, including null, gives the empty layout.
            return Retrato.Vazio;
        }

        var lugares = new Dictionary<DragSide, string>();
        if (objeto["lugares"] is JsonObject l)
        {
            foreach (var par in l)
            {
                if (DragSides.Ler(JsonValue.Create(par.Key)) is { } borda &&
                    ClipboardPush.Texto(par.Value) is { Length: > 0 } id)
                {
                    lugares[borda] = id;
                }
            }
        }

        var posicoes = new Dictionary<string, double>(StringComparer.Ordinal);
        if (objeto["posicoes"] is JsonObject p)
        {
            foreach (var par in p)
            {
                if (par.Key.Length > 0 && DragProtocol.Numero(par.Value) is { } posicao)
                {
                    posicoes[par.Key] = posicao;
                }
            }
        }

        var escolhidos = new List<string>();
        if (objeto["escolhidos"] is JsonArray e)
        {
            foreach (var id in e)
            {
                if (ClipboardPush.Texto(id) is { Length: > 0 } texto)
                {
                    escolhidos.Add(texto);
                }
            }
        }

        var computadores = new Dictionary<string, Computador>(StringComparer.Ordinal);
        if (objeto["computadores"] is JsonObject c)
        {
            foreach (var par in c)
            {
                if (par.Key.Length == 0 || par.Value is not JsonObject pedido)
                {
                    continue;
                }

                var revLido = DragProtocol.Numero(pedido["rev"]);
                // Only whole numbers from 0 to int.MaxValue are kept. Example: 3 gives 3, while
                // 2.5, -1 and 3e9 all give 0. A missing offsetMm reads as 0.
                var rev = revLido is { } real && real == Math.Floor(real) && real is >= 0 and <= int.MaxValue
                    ? (int)real
                    : 0;
                computadores[par.Key] = new Computador(
                    rev,
                    DragProtocol.Numero(pedido["offsetMm"]) ?? 0,
                    DragScreen.Ler(pedido["telaMm"]));
            }
        }

        // Passing through an instance applies the same rules as Restaurar. That means one edge per
        // device, positions only for devices on an edge, and normalized phone positions.
        return new ArranjoDasBordas(new Retrato(lugares, posicoes, escolhidos, computadores)).Agora();
    }

    /// <summary>O que está lá em um só passo.</summary>
    public static ArranjoDasBordas De(JsonNode? no) => new(LerRetrato(no));

    /// <summary>Em uma linha, pra mostrar o arranjo no log e no diagnóstico.</summary>
    public string Resumo()
    {
        var r = Agora();
        if (r.Lugares.Count == 0)
        {
            return "nenhum aparelho em borda nenhuma";
        }

        return string.Join("; ", DragSides.Todas
            .Where(r.Lugares.ContainsKey)
            .Select(borda =>
            {
                var id = r.Lugares[borda];
                // The invariant culture keeps the decimal separator a dot, and "0.##" drops
                // trailing zeros.
                var posicao = r.Posicoes.TryGetValue(id, out var p)
                    ? $" {p.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}"
                    : "";
                return $"{DragSides.ParaFio(borda)} {id}{posicao}{(r.Escolhidos.Contains(id) ? " (escolhido)" : "")}";
            }));
    }

    /// <summary>
    /// Em uma linha, os computadores do arranjo e o pedido que cada um guarda: o rev,
    /// os milímetros e a tela de cada um.
    /// </summary>
    public string ResumoDosComputadores()
    {
        var r = Agora();
        return string.Join("; ", r.Computadores
            .OrderBy(c => c.Key, StringComparer.Ordinal)
            .Select(c => $"{c.Key} rev {c.Value.Rev}, {c.Value.OffsetMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm" +
                (c.Value.TelaMm is { } tela
                    ? $", tela {tela.WidthMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}x" +
                      $"{tela.HeightMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}"
                    : ", sem tela")));
    }

    private bool Aprender(string id, DragSide borda, IReadOnlyList<Alvo> alvos)
    {
        lock (_trava)
        {
            // Computers are never placed from traffic, only through requests or by hand.
            if (EhComputadorSemTrava(id, alvos))
            {
                return false;
            }

            // A chosen device keeps the edge set by hand. Otherwise the edge must be empty,
            // already this device's, or held by one that is neither chosen nor seen.
            if (_escolhidos.Contains(id) || !LivreSemTrava(borda, id, alvos))
            {
                return false;
            }

            if (_lugares.TryGetValue(borda, out var outro))
            {
                if (outro == id)
                {
                    return false;
                }

                // The stale holder is overwritten below with no position and is not marked chosen.
                _posicoes.Remove(outro);
            }

            // The device leaves any other edge first, so it never holds two, and it starts at the
            // centre.
            TirarDaBorda(id);
            _posicoes.Remove(id);
            _lugares[borda] = id;
            return true;
        }
    }

    private bool LivreSemTrava(DragSide borda, string id, IReadOnlyList<Alvo> alvos)
    {
        // An owner holds its edge while it is chosen or still among alvos.
        return !_lugares.TryGetValue(borda, out var dono) || dono == id || !SeguraSemTrava(dono, alvos);
    }

    private bool SeguraSemTrava(string dono, IReadOnlyList<Alvo> alvos)
    {
        return _escolhidos.Contains(dono) || alvos.Any(a => a.Id == dono);
    }

    private DragSide? BordaSemTrava(string id)
    {
        foreach (var (borda, dono) in _lugares)
        {
            if (dono == id)
            {
                return borda;
            }
        }

        return null;
    }

    private bool TirarDaBorda(string id)
    {
        if (BordaSemTrava(id) is not { } borda)
        {
            return false;
        }

        _lugares.Remove(borda);
        return true;
    }

    private void Posicionar(string id, double posicao)
    {
        // Zero is not stored, so the centre and a missing entry read the same through
        // GetValueOrDefault.
        if (posicao == 0)
        {
            _posicoes.Remove(id);
        }
        else
        {
            _posicoes[id] = posicao;
        }
    }

    private List<string> SoltosSemTrava(IReadOnlyList<Alvo> alvos)
    {
        // A phone is loose when it has no edge and is not chosen. It is also loose when it lacks
        // four edges but sits on a horizontal edge, which only serves devices that have all four.
        return alvos
            .Where(a => !a.Computador && (SoDeLateraisSemTrava(a) || (BordaSemTrava(a.Id) is null && !_escolhidos.Contains(a.Id))))
            .Select(a => a.Id)
            .ToList();
    }

    private bool SoDeLateraisSemTrava(Alvo alvo)
    {
        return !alvo.Computador && !alvo.Bordas4 && BordaSemTrava(alvo.Id) is { } borda && DragSides.BordaHorizontal(borda);
    }

    private Retrato RetratoSemTrava()
    {
        // These are copies, so a snapshot does not follow later edits. Chosen ids are sorted
        // because Retrato.Equals compares them in order.
        var lugares = new Dictionary<DragSide, string>(_lugares);
        var posicoes = new Dictionary<string, double>(_posicoes, StringComparer.Ordinal);
        return new Retrato(
            lugares,
            posicoes,
            [.. _escolhidos.Order(StringComparer.Ordinal)],
            new Dictionary<string, Computador>(_computadores, StringComparer.Ordinal));
    }

    private bool EhComputadorSemTrava(string id, IReadOnlyList<Alvo>? alvos)
    {
        if (!_computadores.ContainsKey(id))
        {
            // An id counts as a computer when it is in _computadores or flagged in alvos, even
            // before Lembrar.
            return alvos is not null && alvos.Any(a => a.Id == id && a.Computador);
        }

        return true;
    }

    private void VoltarAo(Retrato retrato)
    {
        _lugares.Clear();
        _posicoes.Clear();
        _escolhidos.Clear();
        // Walking DragSides.Todas in order makes the first edge win when a snapshot puts one
        // device on several edges.
        foreach (var borda in DragSides.Todas)
        {
            if (retrato.Lugares.TryGetValue(borda, out var id) && !string.IsNullOrEmpty(id))
            {
                // Um aparelho fica numa borda só: a primeira que o retrato dá a ele.
                if (BordaSemTrava(id) is null)
                {
                    _lugares[borda] = id;
                }
            }
        }

        // Positions are kept only for devices that ended on an edge. Phone fractions are
        // normalized, while computer fractions only need to be finite.
        foreach (var (id, posicao) in retrato.Posicoes)
        {
            if (BordaSemTrava(id) is not null)
            {
                if (!_computadores.ContainsKey(id))
                {
                    Posicionar(id, NormalizarPosicao(posicao));
                }
                else if (double.IsFinite(posicao))
                {
                    Posicionar(id, posicao);
                }
            }
        }

        foreach (var id in retrato.Escolhidos)
        {
            if (!string.IsNullOrEmpty(id))
            {
                _escolhidos.Add(id);
            }
        }
    }

    private ArranjoDasBordas Copia()
    {
        // The copy is new and unshared, so only the source needs the lock. Walls are copied too,
        // so positions are rebuilt the same way.
        var copia = new ArranjoDasBordas();
        lock (_trava)
        {
            foreach (var (borda, id) in _lugares)
            {
                copia._lugares[borda] = id;
            }

            foreach (var (id, posicao) in _posicoes)
            {
                copia._posicoes[id] = posicao;
            }

            foreach (var id in _escolhidos)
            {
                copia._escolhidos.Add(id);
            }

            foreach (var (id, computador) in _computadores)
            {
                copia._computadores[id] = computador;
            }

            foreach (var (borda, tela) in _paredes)
            {
                copia._paredes[borda] = tela;
            }
        }

        return copia;
    }

    /// <summary>
    /// Antes de trocar o arranjo: onde cada computador estava (em borda nenhuma, com
    /// posição zero, quando não estava), pra comparar depois e emitir o espelho cruzado.
    /// </summary>
    private Dictionary<string, LugarDoComputador> LugaresDosComputadores()
    {
        return _computadores.ToDictionary(
            c => c.Key,
            c => new LugarDoComputador(BordaSemTrava(c.Key), _posicoes.GetValueOrDefault(c.Key), c.Value.OffsetMm, _escolhidos.Contains(c.Key)),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// As mensagens que a nova composição pede: uma para cada computador cuja borda,
    /// posição ou escolha mudou, quando o espelho dele existe.
    /// </summary>
    private List<Espelho> EspelhosDaDecisao(Dictionary<string, LugarDoComputador> antes)
    {
        var espelhos = new List<Espelho>();
        foreach (var id in _computadores.Keys.Order(StringComparer.Ordinal).ToList())
        {
            var lugarAntes = antes.GetValueOrDefault(id);
            var agora = BordaSemTrava(id);
            var posicao = _posicoes.GetValueOrDefault(id);
            var escolhido = _escolhidos.Contains(id);
            // Example: a computer now at fraction 0.2 on an edge with a 150 mm wall gets OffsetMm
            // 30. On an edge without a wall the offset is 0 and EspelhoDe gives no message, though
            // the rev is still bumped.
            if (lugarAntes.Borda != agora || lugarAntes.Posicao != posicao || lugarAntes.Escolhido != escolhido)
            {
                // Na MOLDURA NENHUMA não existe célula: o offset vai a zero.
                var novo = agora is { } b && _paredes.TryGetValue(b, out var tela)
                    ? Arredondar(_posicoes.GetValueOrDefault(id) * Comprimento(tela, b))
                    : 0;
                var computador = _computadores[id];
                _computadores[id] = computador with { Rev = Subir(computador.Rev), OffsetMm = novo };
                if (EspelhoDe(id) is { } espelho)
                {
                    espelhos.Add(espelho);
                }
            }
        }

        return espelhos;
    }

    private Espelho? EspelhoDe(string id)
    {
        var computador = _computadores[id];
        if (BordaSemTrava(id) is not { } borda)
        {
            return new Espelho(id, DragArrange.SemBorda(computador.Rev));
        }

        // A composição se decide nos milímetros e se envia com a tela da borda.
        if (!_paredes.TryGetValue(borda, out var telaDele))
        {
            // Without a wall for its edge no message can be built.
            return null;
        }

        // The screen sent is this edge's wall, not the computer's own screen.
        return new Espelho(id, new DragArrange(borda, computador.OffsetMm, telaDele, computador.Rev));
    }

    /// <summary>
    /// A posição de um computador numa borda, normalizada pelo comprimento da borda e,
    /// quando se sabe, pelo da tela dele.
    /// </summary>
    private double PosicaoDoComputador(Computador computador, DragSide borda, double posicao, bool ima)
    {
        // The length is NaN when the edge has no wall, which NormalizarComputador turns into the
        // centre. The computer's screen is measured along the same edge orientation.
        var l = _paredes.TryGetValue(borda, out var tela) ? Comprimento(tela, borda) : double.NaN;
        return NormalizarComputador(posicao, l, computador.TelaMm is { } tComputador ? Comprimento(tComputador, borda) : null, ima);
    }

    private void RefazerPosicao(string id)
    {
        if (BordaSemTrava(id) is not { } borda ||
            !_computadores.TryGetValue(id, out var computador) || !_paredes.TryGetValue(borda, out var tela))
        {
            return;
        }

        // Millimetres are the stored value, and the fraction is rebuilt from them against this
        // edge's wall. Without an edge, a computer entry or a wall, the position is left
        // untouched.
        Posicionar(id, PosicaoDoComputador(computador, borda, computador.OffsetMm / Comprimento(tela, borda), ima: false));
    }

    private bool TelaDoParSemTrava(string id, DragScreen tela)
    {
        // Only known computers take a screen, and an equal screen changes nothing.
        if (!_computadores.TryGetValue(id, out var computador) || computador.TelaMm == tela)
        {
            return false;
        }

        _computadores[id] = computador with { TelaMm = tela };
        RefazerPosicao(id);
        return true;
    }

    /// <summary>Nenhuma borda pintada: o Desfazer sem cor.</summary>
    private static IReadOnlySet<DragSide> SemBordaPintada { get; } = new HashSet<DragSide>();

    /// <summary>Onde um computador estava antes de uma mudança.</summary>
    /// <param name="Borda">Onde ele estava, ou null se estava em nenhuma.</param>
    /// <param name="Posicao">A fração onde estava.</param>
    /// <param name="OffsetMm">A posição em milímetros na escala dele.</param>
    /// <param name="Escolhido">Se ele estava escolhido.</param>
    private readonly record struct LugarDoComputador(DragSide? Borda, double Posicao, double OffsetMm, bool Escolhido);
}
