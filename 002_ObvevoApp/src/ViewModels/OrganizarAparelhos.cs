/*
 * This code backs a board where the user places each device at one of the PC's edges (left, right,
 * top or bottom) or leaves it without an edge, and picks a color for each edge. OrganizarAparelhos
 * holds the state: it reads devices, paired ids and the PC name through caller-supplied delegates,
 * and writes placements and colors through ArrastoAjustes. After every change it calls Atualizar,
 * which refreshes one LinhaDoOrganizar per device and one SeletorDaCor per edge, then raises
 * property changes and Redesenhar. A placement comes either from the board's own pointer drag or
 * from a row's index setter; rows and color selectors call back into their owner. Layout and
 * colors captured at construction are what Desfazer restores.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Obvevo.App.Arrasto;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

public sealed partial class OrganizarAparelhos : ObservableObject
{
    /// <summary>
    /// Inputs are delegates, so each Atualizar sees the current device list, paired set and PC name
    /// rather than a copy taken here.
    /// </summary>
    public OrganizarAparelhos(
        ArrastoAjustes ajustes,
        Func<IReadOnlyList<AparelhoDoOrganizar>> aparelhos,
        Func<IReadOnlySet<string>> pareados,
        Func<string> nomeDoPc,
        Action<Action>? adiar = null)
    {
        _ajustes = ajustes;
        _aparelhos = aparelhos;
        _pareados = pareados;
        _nomeDoPc = nomeDoPc;
        // By default a deferred action is posted to Avalonia's UI dispatcher, so it runs after the
        // current handler returns; a caller can pass another scheduler instead.
        _adiar = adiar ?? (acao => Dispatcher.UIThread.Post(acao));

        // como as bordas e as cores estavam quando o quadro abriu: é contra isso que se sabe
        // se a pessoa mudou algo de fato
        _aoAbrir = ajustes.Arranjo.Agora();
        
        _coresAoAbrir = ajustes.Cores;
        // Selectors are built once, one per edge in DragSides.Todas, starting from the colors
        // captured at opening.
        Seletores = [.. DragSides.Todas.Select(borda => new SeletorDaCor(borda, _coresAoAbrir[borda], this))];

        Aparelhos = [];
        // Atualizar must run after Seletores is assigned, because it refreshes every selector; it
        // also replaces the empty Aparelhos list at once.
        Atualizar();
    }

    /// <summary>
    /// Distance is in pointer units, measured as a straight line: a move of (2,2) is about 2.83 and
    /// does not start a drag, while (3,1) is about 3.16 and does.
    /// </summary>
    public const double LimiarDoArrasto = 3d;

    private readonly ArrastoAjustes _ajustes;
    private readonly Func<IReadOnlyList<AparelhoDoOrganizar>> _aparelhos;
    private readonly Func<IReadOnlySet<string>> _pareados;
    private readonly Func<string> _nomeDoPc;
    private readonly Action<Action> _adiar;
    private readonly ArranjoDasBordas.Retrato _aoAbrir;
    private readonly CoresDasBordas _coresAoAbrir;
    private Point _inicio;
    /// <summary>
    /// Ids whose last placement was refused. The set is cleared by any accepted placement and by
    /// Desfazer, so a row's warning lasts only until the next accepted change.
    /// </summary>
    private readonly HashSet<string> _recusados = new(StringComparer.Ordinal);
    public ArrastoRotulos R { get; } = new();

    public ObservableCollection<LinhaDoOrganizar> Linhas { get; } = [];
    public IReadOnlyList<AparelhoDoOrganizar> Aparelhos { get; private set; }
    public string NomeDoPc => _nomeDoPc();
    public string EstePc => ArrastoTextos.T("Este PC");
    public string RotuloSemBorda => ArrastoTextos.T("SEM BORDA");

    public event Action? Redesenhar;
    public DragSide? BordaDe(string id) => _ajustes.Arranjo.BordaDe(id);
    public double PosicaoDe(string id) => _ajustes.Arranjo.Posicao(id);
    /// <summary>
    /// A computer that was never chosen and has no edge; its row shows no selection (index -1)
    /// instead of "no edge".
    /// </summary>
    public bool ComputadorSolto(string id) =>
        _ajustes.Arranjo.EhComputador(id) && !_ajustes.Arranjo.Escolhido(id) && BordaDe(id) is null;

    public AparelhoDoOrganizar? DonoDe(DragSide borda)
    {
        var dono = _ajustes.Arranjo.Dono(borda);
        // Returns null when the arrangement names an owner that is not in the current device list.
        return dono is null ? null : Aparelhos.FirstOrDefault(a => a.DeviceId == dono);
    }

    public IReadOnlyList<AparelhoDoOrganizar> NaBandeja => [.. Aparelhos.Where(a => BordaDe(a.DeviceId) is null)];

    public string? FraseDaBandeja =>
        Aparelhos.Count == 0 ? ArrastoTextos.T("Nenhum aparelho com o arrasto ligado.")
        : NaBandeja.Count == 0 ? ArrastoTextos.T("Todos os aparelhos já têm uma borda.")
        : null;

    public bool ListaVazia => Aparelhos.Count == 0;

    public string RotuloDaZona(DragSide borda)
    {
        var dono = DonoDe(borda);
        // Dropping onto the dragged device's own edge is not a swap, so that zone keeps its plain
        // edge name.
        return dono is null || dono.DeviceId == Arrastado
            ? ArrastoTextos.NomeDaBorda(borda)
            : ArrastoTextos.F("Trocar com %s", dono.Nome);
    }

    public string NomeAcessivel(AparelhoDoOrganizar aparelho)
    {
        var borda = BordaDe(aparelho.DeviceId);
        string local = borda is null
            ? ArrastoTextos.F("%s, sem borda. Arraste para mudar de lugar.", aparelho.Nome)
            : ArrastoTextos.F("%s, na borda %s. Arraste para mudar de lugar.", aparelho.Nome, ArrastoTextos.DaBorda(borda.Value));
        // At most one suffix is added, and "drag off" takes priority over "disconnected".
        if (!aparelho.ArrastoLigado) return $"{local} {ArrastoTextos.T("Arrasto desligado.")}";
        if (!aparelho.Conectado) return $"{local} {ArrastoTextos.T("Desconectado.")}";
        return local;
    }

    public bool Colocar(string id, ZonaDoOrganizar zona, double posicao)
    {
        // Recusou already marks the id and refreshes, so a refusal returns false without touching
        // the layout.
        if (Recusou(id, zona)) return false;

        _recusados.Clear();
        // A zone with no edge (the no-edge zone) removes the device's edge instead of placing it.
        if (GeometriaDoOrganizar.Borda(zona) is { } borda) _ajustes.Colocar(id, borda, posicao);
        else _ajustes.SemBorda(id);
        Atualizar();
        return true;
    }

    // quem só funciona pelas laterais não vai para a borda de cima nem para a de baixo
    public bool NaoPodeIr(string id, ZonaDoOrganizar zona) =>
        GeometriaDoOrganizar.Borda(zona) is { } borda && DragSides.BordaHorizontal(borda) && SoNasLaterais(id);

    internal bool Recusou(string id, ZonaDoOrganizar zona)
    {
        // Refusal applies only to a top or bottom zone for a device flagged as side-only; every
        // other combination is accepted.
        if (!NaoPodeIr(id, zona)) return false;
        // Adding before Atualizar lets the row receive recusado = true and show its warning.
        _recusados.Add(id);
        Atualizar();
        return true;
    }

    internal void Adiar(Action acao) => _adiar(acao);

    private bool SoNasLaterais(string id) =>
        Aparelhos.Any(a => a.DeviceId == id && a.SoNasLaterais);

    [RelayCommand(CanExecute = nameof(PodeDesfazer))]
    private void Desfazer()
    {
        // A drag in progress is dropped first so it cannot land on the restored layout.
        CancelarArrasto();
        _recusados.Clear();

        // The opening layout is filtered to devices paired now, so a device unpaired since opening
        // is not put back.
        _ajustes.Restaurar(AoDesfazer(), _coresAoAbrir);
        Atualizar();
    }

    public bool PodeDesfazer =>
        !_ajustes.Cores.Equals(_coresAoAbrir)
        || _ajustes.Arranjo.DesfazerMudaria(AoDesfazer());

    public IReadOnlyList<SeletorDaCor> Seletores { get; }
    public CorDaBorda CorDe(DragSide borda) => _ajustes.Cores[borda];
    public void Pintar(DragSide borda, CorDaBorda cor)
    {
        // Atualizar afterwards feeds the new color back to every selector and to the rows on that
        // edge.
        _ajustes.Pintar(borda, cor);
        Atualizar();
    }

    // o arranjo de quando o quadro abriu, só com os aparelhos pareados agora
    private ArranjoDasBordas.Retrato AoDesfazer() => _aoAbrir.SoCom(_pareados());

    public void Atualizar()
    {
        Aparelhos = _aparelhos();

        // o aparelho arrastado pode sumir com o quadro aberto: o arrasto dele acaba aqui
        var arrastado = Arrastado;
        // Ending the drag silently is enough here, because the notifications at the end of this
        // method cover it.
        if (arrastado is not null && Aparelhos.All(a => a.DeviceId != arrastado))
            CancelarArrastoSemAviso();

        // as linhas só nascem de novo quando os aparelhos da lista mudam
        if (Linhas.Count != Aparelhos.Count
            || !Linhas.Zip(Aparelhos).All(p => p.First.DeviceId == p.Second.DeviceId))
        {
            Linhas.Clear();
            foreach (var aparelho in Aparelhos)
                Linhas.Add(new LinhaDoOrganizar(aparelho.DeviceId, this));
        }
        
        var cores = _ajustes.Cores;
        for (int i = 0; i < Seletores.Count; i++) Seletores[i].Refletir(cores[Seletores[i].Borda]);
       
        // Rows and devices share indexes here, which the rebuild above guarantees.
        for (var i = 0; i < Aparelhos.Count; i++)
        {          
            var id = Aparelhos[i].DeviceId;
            var borda = BordaDe(id);
            var linha = Linhas[i];
            var aparelho = Aparelhos[i];
            var computadorSolto = ComputadorSolto(id);
            linha.Refletir(aparelho, borda, computadorSolto, _recusados.Contains(id),
                borda is { } b ? cores[b] : null);
        }

        OnPropertyChanged(nameof(Estado));
        OnPropertyChanged(nameof(FraseDaBandeja));
        OnPropertyChanged(nameof(ListaVazia));
        OnPropertyChanged(nameof(NomeDoPc));
        OnPropertyChanged(nameof(PodeDesfazer));
        // PodeDesfazer depends on layout and colors, so the command's enabled state is
        // re-evaluated on every refresh.
        DesfazerCommand.NotifyCanExecuteChanged();
        Redesenhar?.Invoke();
    }

    // O arrasto próprio do quadro: só passar do limiar vale como arrasto.
    public string? Arrastado { get; private set; }
    public Point Ponto { get; private set; }
    public bool Moveu { get; private set; }
    public ZonaDoOrganizar? Zona { get; private set; }
    /// <summary>
    /// A press alone sets Arrastado; only crossing the threshold sets Moveu and makes this true.
    /// </summary>
    public bool Arrastando => Arrastado is not null && Moveu;

    public void ComecarArrasto(string id, Point ponto)
    {
        // An id that is not in the current list starts no drag.
        if (Aparelhos.All(a => a.DeviceId != id)) return;

        Arrastado = id;
        Ponto = ponto;
        _inicio = ponto;
        Moveu = false;  
        Zona = null;
        Avisar();
    }
    /// <summary>
    /// Before the threshold is crossed only Ponto changes, with no zone and no notification. After
    /// that, the zone is recomputed from the point and the board width on every move.
    /// </summary>
    public void MoverArrasto(Point ponto, double largura)
    {
        if (Arrastado is null) return;
        Ponto = ponto;
        if (!Moveu)
        {          
            var d = ponto - _inicio;
            if (Math.Sqrt(d.X * d.X + d.Y * d.Y) <= LimiarDoArrasto) return;
            Moveu = true;
        }
        Zona = GeometriaDoOrganizar.ZonaEm(ponto, largura);
        Avisar();
        
    }
    public void SoltarArrasto(Point ponto, double largura)
    {
        var arrastado = Arrastado;
        if (arrastado is null) return;
        var moveu = Moveu;
        // Drag state is cleared before placing, so the Atualizar inside Colocar never sees a stale
        // drag.
        CancelarArrastoSemAviso();
        // A press released without crossing the threshold, or released outside every zone, only
        // refreshes the message.
        if (!moveu || GeometriaDoOrganizar.ZonaEm(ponto, largura) is not { } zona)
        {
            Avisar();
            return;
        }

        // solto fora das bordas quem já estava sem borda, nada muda
        if (GeometriaDoOrganizar.Borda(zona) is null && BordaDe(arrastado) is null && !ComputadorSolto(arrastado))
        {
            Avisar();
            return;
        }
        // A computer gets the raw position from the geometry; other devices get the one from
        // PosicaoPara.
        Colocar(arrastado, zona,
            _ajustes.Arranjo.EhComputador(arrastado) ? GeometriaDoOrganizar.PosicaoCruaPara(zona, ponto, largura)
            : GeometriaDoOrganizar.PosicaoPara(zona, ponto, largura));
    }
    public void CancelarArrasto()
    {
        if (Arrastado is null) return;
        CancelarArrastoSemAviso();
        Avisar();
    }

    public string Estado
    {
        // The messages pick, in order: no active drag, no zone under the pointer, the no-edge
        // zone, an edge owned by another device (swap), or a free or own edge.
        get
        {
            var arrastado = Arrastando ? Aparelhos.FirstOrDefault(a => a.DeviceId == Arrastado) : null;
            if (arrastado is null)
                return ArrastoTextos.T("Cada borda leva a um aparelho. Arrastar para uma borda ocupada troca os dois de lugar.");

            if (Zona is not { } zona)
                return ArrastoTextos.T("Leve até uma borda do PC.");
            if (GeometriaDoOrganizar.Borda(zona) is not { } borda)
                return ArrastoTextos.F("Solte para deixar %s sem borda.", arrastado.Nome);

            if (DonoDe(borda) is { } dono && dono.DeviceId != arrastado.DeviceId)
                return ArrastoTextos.F("Solte para trocar de lugar com %s.", dono.Nome);
            return ArrastoTextos.F("Solte para usar a borda %s do PC.", ArrastoTextos.DaBorda(borda));
        }
    }

    /// <summary>
    /// Used where a notification follows anyway, or where Atualizar will raise one.
    /// </summary>
    private void CancelarArrastoSemAviso()
    {
        Arrastado = null;
        Moveu = false;
        Zona = null;
    }
    private void Avisar()
    {
        OnPropertyChanged(nameof(Estado));
        Redesenhar?.Invoke();

    }
}

public sealed partial class LinhaDoOrganizar : ObservableObject
{
    private readonly OrganizarAparelhos _organizar;

    /// <summary>
    /// Device data arrives only through Refletir; until then the name is empty, the system is
    /// Android and the row counts as disconnected.
    /// </summary>
    internal LinhaDoOrganizar(string deviceId, OrganizarAparelhos organizar)
    {
        DeviceId = deviceId;
        _organizar = organizar;
    }

    public string DeviceId { get; }
    public string Nome => _aparelho?.Nome ?? "";
    public SistemaDoAparelho Sistema => _aparelho?.Sistema ?? SistemaDoAparelho.Android;
    public bool Conectado => _aparelho?.Conectado ?? false;

    public string Tipo => _aparelho is not { } aparelho ? ""
        : !aparelho.ArrastoLigado ? ArrastoTextos.F("%s ·\u00A0arrasto desligado", aparelho.RotuloDoTipo)
        : !aparelho.Conectado ? ArrastoTextos.F("%s ·\u00A0desconectado", aparelho.RotuloDoTipo)
        : aparelho.RotuloDoTipo;
    public string NomeDaEscolha => ArrastoTextos.F("Borda de %s", Nome);
    public string SemEscolha => ArrastoTextos.T("Sem borda");

    /// <summary>
    /// Options live per row because each row enables them per device, and their order must match
    /// Ordem index by index.
    /// </summary>
    public IReadOnlyList<OpcaoDaBorda> Opcoes { get; } =
    [
        new(ZonaDoOrganizar.Esquerda, ArrastoTextos.NomeDaBorda(DragSide.Left)),
        new(ZonaDoOrganizar.Direita, ArrastoTextos.NomeDaBorda(DragSide.Right)),
        new(ZonaDoOrganizar.EmCima, ArrastoTextos.NomeDaBorda(DragSide.Top)),
        new(ZonaDoOrganizar.Embaixo, ArrastoTextos.NomeDaBorda(DragSide.Bottom)),
        new(ZonaDoOrganizar.SemBorda, ArrastoTextos.T("Sem borda")),
    ];

    private static readonly ZonaDoOrganizar[] Ordem = [
        ZonaDoOrganizar.Esquerda, ZonaDoOrganizar.Direita,
        ZonaDoOrganizar.EmCima, ZonaDoOrganizar.Embaixo, ZonaDoOrganizar.SemBorda];

    /// <summary>
    /// A new row starts on "no edge", index 4.
    /// </summary>
    private int _indice = Array.IndexOf(Ordem, ZonaDoOrganizar.SemBorda);
    public int IndiceDaBorda
    {
        get => _indice;
        set
        {
            // The same value and out-of-range values are ignored, so a refresh that re-sends the
            // current index places nothing.
            if (value == _indice || value < 0 || value >= Ordem.Length) return;

            // um passo sobre uma opção desligada segue até a próxima habilitada na mesma direção
            if (!Opcoes[value].Habilitada && Math.Abs(value - _indice) == 1
                && DepoisDaDesligada(value, value - _indice) is { } habilitada)
            {
                _indice = habilitada;
                _organizar.Colocar(DeviceId, Ordem[habilitada], 0);
                _organizar.Adiar(() => DevolverACaixa(value));
                return;
            }

            // A refused choice keeps the old index, and the deferred reset moves the control back
            // to it.
            if (_organizar.Recusou(DeviceId, Ordem[value]))
            {
                _organizar.Adiar(() => DevolverACaixa(value));
            }
            else
            {
                _indice = value;
                OnPropertyChanged();
                // The list gives no position along the edge, so 0 is used.
                _organizar.Colocar(DeviceId, Ordem[value], 0);
            }
        }
    }

    // Onde o cursor cai depois de uma desligada, na direção do passo; `null` quando não há
    // nenhuma habilitada.
    private int? DepoisDaDesligada(int desligada, int passo)
    {
        // Only the sign of the step matters; the search stops at either end of Ordem.
        passo = Math.Sign(passo);
        for (int i = desligada + passo; i >= 0 && i < Ordem.Length; i += passo)
            if (Opcoes[i].Habilitada) return i;
        return null;
    }

    // O cursor volta ao que estava sem chamar o setter.
    internal void DevolverACaixa(int mostrada)
    {
        // The two notifications first report the value the control shows and then the real one, so
        // the control sees a change and ends on the real index.
        if (mostrada == _indice) return;
        var escolhida = _indice;
        _indice = mostrada;
        OnPropertyChanged(nameof(IndiceDaBorda));
        _indice = escolhida;
        OnPropertyChanged(nameof(IndiceDaBorda));
    }

    /// <summary>
    /// Index -1, a loose computer, reads as "no edge".
    /// </summary>
    public ZonaDoOrganizar Zona => _indice >= 0 ? Ordem[_indice] : ZonaDoOrganizar.SemBorda;

    // Só para quem vai só pelas laterais: com a borda de cima ou de baixo escolhida, ou depois de uma recusada.
    public string? Aviso =>
        _aparelho is { SoNasLaterais: true } && (_recusado || Zona is ZonaDoOrganizar.EmCima or ZonaDoOrganizar.Embaixo)
        ? ArrastoTextos.F("Em cima e embaixo ainda não funcionam com o %s; os arquivos atravessam pelas laterais.", _aparelho.Nome)
        : null;

    public bool TemAviso => Aviso is not null;

    // A cor da borda em que o aparelho está, e o pincel dela.
    public CorDaBorda? Cor { get; private set; }
    public IBrush PincelDaCor => Cor is { } cor ? CoresNaTela.Pincel(cor) : Brushes.Transparent;
    public string NomeDaCor => Cor is { } cor ? ArrastoTextos.NomeDaCor(cor) : "";
    public bool TemCor => Cor is not null;

    private AparelhoDoOrganizar? _aparelho;
    private bool _recusado;

    // chamado do `Atualizar`: o aparelho, a borda e a cor da borda
    internal void Refletir(AparelhoDoOrganizar aparelho, DragSide? borda,
        bool computadorSolto = false, bool recusado = false, CorDaBorda? cor = null)
    {
        _aparelho = aparelho;
        _recusado = recusado;
        // A color left over from an earlier edge is dropped once the device has no edge.
        Cor = borda is null ? null : cor;
        foreach (var opcao in Opcoes)
            opcao.Habilitada = !aparelho.SoNasLaterais || opcao.Zona is not (ZonaDoOrganizar.EmCima or ZonaDoOrganizar.Embaixo);
        // IndexOf works because Ordem covers each zone GeometriaDoOrganizar.Zona can return,
        // including "no edge" for a null edge.
        var indice = computadorSolto ? -1 : Array.IndexOf(Ordem, GeometriaDoOrganizar.Zona(borda));
        if (indice != _indice)
        {
            _indice = indice;
            OnPropertyChanged(nameof(IndiceDaBorda));
        }
        OnPropertyChanged(nameof(Nome));
        OnPropertyChanged(nameof(Sistema));
        OnPropertyChanged(nameof(Conectado));
        OnPropertyChanged(nameof(Tipo));
        OnPropertyChanged(nameof(NomeDaEscolha));
        OnPropertyChanged(nameof(Aviso));
        OnPropertyChanged(nameof(TemAviso));
        OnPropertyChanged(nameof(Cor));
        OnPropertyChanged(nameof(TemCor));
        OnPropertyChanged(nameof(PincelDaCor));
        OnPropertyChanged(nameof(NomeDaCor));
    }
}

/// <summary>
/// One selector per edge, each holding its swatches and reporting choices to the board.
/// </summary>
public sealed class SeletorDaCor : ObservableObject
{
    private readonly OrganizarAparelhos _organizar;

    internal SeletorDaCor(DragSide borda, CorDaBorda cor, OrganizarAparelhos organizar)
    {
        Borda = borda;
        Cor = cor;
        _organizar = organizar;
    
        // One swatch per color in CoresDaBorda.Todas, with the current color marked.
        Amostras = [.. CoresDaBorda.Todas.Select(amostra =>
        new AmostraDaCor(amostra, amostra == cor, this))];
    }

    public DragSide Borda { get; }
    public string Nome => ArrastoTextos.NomeDaBorda(Borda);
    public CorDaBorda Cor { get; private set; }

    public IBrush Pincel => CoresNaTela.Pincel(Cor);

    public string NomeAcessivel => ArrastoTextos.BordaComCor(Borda, Cor);

    public string Titulo => ArrastoTextos.T("Cor da borda");

    // cada borda o seu grupo: num GroupName só, as amostras de todas marcariam a cor umas das outras
    public string Grupo => $"cor-da-borda-{DragSides.ParaFio(Borda)}";

    public IReadOnlyList<AmostraDaCor> Amostras { get; }

    /// <summary>
    /// The choice goes through Pintar, whose Atualizar then calls Refletir here with the stored
    /// color.
    /// </summary>
    internal void Escolher(CorDaBorda cor) => _organizar.Pintar(Borda, cor);

    internal void Refletir(CorDaBorda cor)
    {
        // Swatches are refreshed even when the color is unchanged, so a swatch can be put back
        // after a click that did not stick; the selector's own properties are raised only on a
        // real change.
        foreach (var amostra in Amostras) amostra.Refletir(cor);
        if (Cor == cor) return;
        Cor = cor;
        OnPropertyChanged(nameof(Cor));
        OnPropertyChanged(nameof(Pincel));
        OnPropertyChanged(nameof(NomeAcessivel));
    }
}
