using Avalonia;
using Obvevo.App.Arrasto;
using Obvevo.App.ViewModels;
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transfers;
using Obvevo.Screen.Display;
using PixelRect = Obvevo.Core.Screen.Api.PixelRect;
using SaidaDeVideo = Obvevo.Screen.Display.SaidaDeVideo;

namespace Obvevo.Tests;

public sealed class ArrastoTests
{
    private sealed class Relogio : TimeProvider
    {
        public DateTimeOffset Agora { get; set; } = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Agora;
    }

    private static readonly DragScreen Celular = new(70, 150);

    private static DragStart Inicio(string dragId, int quantos = 1) => new(dragId, "foto.jpg", 10, Celular, count: quantos);

    private static TransferOffer Oferta(string transferId, string dragId, string de, int arquivos) => new(
        transferId, "Pixel", [.. Enumerable.Range(0, arquivos).Select(i => new OfferedFile($"{i}.jpg", 1, "image/jpeg", ""))],
        arquivos, "drag", de, dragId);

    [Fact]
    public void IncomingDragIsAcceptedWrittenAndLandsOnce()
    {
        var modelo = new ModeloDoArrasto(new Relogio());
        Assert.Null(modelo.DecidirInicio(Inicio("d1", 2), "tel", ligado: true, licenciado: true, out var substituidos));
        Assert.Empty(substituidos);
        Assert.Null(modelo.Sinal("d1", "outro"));
        Assert.False(modelo.AceitarSemPergunta(Oferta("t1", "d1", "tel", 2), true, true)); // antes do drag.launch

        Assert.Same(modelo.Lancou("d1", "tel"), modelo.Sinal("d1", "tel"));
        Assert.False(modelo.AceitarSemPergunta(Oferta("t1", "d1", "tel", 3), true, true)); // mais do que anunciou
        Assert.True(modelo.AceitarSemPergunta(Oferta("t1", "d1", "tel", 2), true, true));
        Assert.True(modelo.EhDoArrasto("t1"));

        Assert.Null(modelo.Gravou("t1", "a.jpg"));
        var pronta = modelo.Gravou("t1", "b.jpg");
        Assert.NotNull(pronta);
        Assert.Equal(["a.jpg", "b.jpg"], pronta.Gravados);
        Assert.True(pronta.Pousou);
        Assert.Same(pronta, modelo.Terminou("t1"));
        Assert.False(modelo.EmCurso);
    }

    [Fact]
    public void IncomingDragFromAnotherDeviceIsBusyAndARestartSupersedes()
    {
        var modelo = new ModeloDoArrasto(new Relogio());
        modelo.DecidirInicio(Inicio("d1"), "tel", true, true, out _);
        Assert.Equal(DragRefuseReason.Busy, modelo.DecidirInicio(Inicio("d2"), "tablet", true, true, out _));
        Assert.Equal(DragRefuseReason.Disabled, modelo.DecidirInicio(Inicio("d3"), "tel", false, true, out _));

        Assert.Null(modelo.DecidirInicio(Inicio("d4"), "tel", true, true, out var substituidos));
        Assert.Equal(["d1"], substituidos);
        Assert.Null(modelo.Sinal("d1", "tel"));
    }

    [Fact]
    public void CancelledAndStaleArrivalsAreForgotten()
    {
        var relogio = new Relogio();
        var modelo = new ModeloDoArrasto(relogio);
        modelo.DecidirInicio(Inicio("d1"), "tel", true, true, out _);
        modelo.Lancou("d1", "tel");
        Assert.False(modelo.Cancelou("d1", "outro"));
        Assert.True(modelo.Cancelou("d1", "tel"));
        Assert.False(modelo.AceitarSemPergunta(Oferta("t1", "d1", "tel", 1), true, true));
        Assert.False(modelo.EmCurso);

        modelo.DecidirInicio(Inicio("d2"), "tel", true, true, out _);
        relogio.Agora += TimeSpan.FromSeconds(14);
        Assert.Empty(modelo.EsquecerVelhos());
        relogio.Agora += TimeSpan.FromSeconds(1);
        Assert.Equal(["d2"], modelo.EsquecerVelhos());
        Assert.Null(modelo.Lancou("d2", "tel"));
    }

    [Fact]
    public void OutgoingDragStartsThrottlesEdgesAndEndsOrIsRefused()
    {
        var relogio = new Relogio();
        var modelo = new ModeloDoArrasto(relogio);
        modelo.ComecouSaida("s1", "tel", DragSide.Right, 1);
        Assert.True(modelo.EmCurso);
        Assert.False(modelo.PodeMandarEdge()); // antes do drag.start

        modelo.SaidaIniciada("s1");
        Assert.True(modelo.SaidaAtual!.Iniciado);
        Assert.True(modelo.PodeMandarEdge());
        Assert.False(modelo.PodeMandarEdge());
        relogio.Agora += DragProtocol.EdgeMinInterval;
        Assert.True(modelo.PodeMandarEdge());

        modelo.SaidaRecusada("outro");
        Assert.False(modelo.SaidaAtual.Recusada);
        modelo.SaidaRecusada("s1");
        Assert.True(modelo.SaidaAtual.Recusada);
        relogio.Agora += DragProtocol.EdgeMinInterval;
        Assert.False(modelo.PodeMandarEdge());

        modelo.Usou("tel");
        var saida = modelo.TerminouSaida();
        Assert.Equal(("s1", "tel", DragSide.Right), (saida!.DragId, saida.DeviceId, saida.Lado));
        Assert.Null(modelo.SaidaAtual);
        Assert.Equal("tel", modelo.UltimoAparelho);
        Assert.False(modelo.EmCurso);
    }

    [Fact]
    public void TwoScreensSideBySideWithDifferentScalesGiveEachWallItsOwnGeometry()
    {
        var telas = ConjuntoDeTelas.De(
        [
            new SaidaDeVideo { GdiName = @"\\.\DISPLAY1", Nome = "A", Bounds = new PixelRect(0, 0, 1920, 1080), Principal = true },
            new SaidaDeVideo { GdiName = @"\\.\DISPLAY2", Nome = "B", Bounds = new PixelRect(1920, 0, 2560, 1440), Principal = false, EscalaPercent = 150 },
        ])!;

        var a = telas.NaParede(DragSide.Left)!.Value.Tela;
        var (paredeB, b) = telas.NaParede(DragSide.Right)!.Value;
        Assert.Equal(("A", 1.0, "B", 1.5), (a.Nome, a.Escala, b.Nome, b.Escala));
        Assert.Equal(new Size(2560 / 1.5, 960), b.Tamanho);
        Assert.Equal(254, b.ComprimentoMm(DragSide.Right), 6);
        Assert.Equal(a.DipPorMm, b.DipPorMm, 6);
        Assert.Equal(new PixelRect(4477, 0, 3, 1440), FaixasDaBorda.Quadro(paredeB, b));

        // A foto que sai pela borda esquerda do celular entra pela direita de B, alinhada ao centro.
        var entrada = b.EntradaDe(0.5, DragSide.Left, Celular);
        Assert.Equal((DragSide.Right, 2560 / 1.5, 480.0, -1.0), (entrada.Borda, entrada.X, entrada.Y, entrada.Dentro));
        Assert.Equal(new Point(2560 / 1.5 - 10, 480), entrada.ParaDentro(10));
        Assert.Equal(new PixelPoint(4480, 720), b.ParaPixels(entrada.Ponto));
        Assert.Equal(720, b.EntradaDe(0.5, DragSide.Left, Celular, b.AjusteDaPosicao(DragSide.Left, 0.25)).Y, 6);

        var emA = a.EntradaDe(1, DragSide.Right, Celular);
        Assert.Equal((DragSide.Left, 0.0, 540 + 75 * a.DipPorMm, 1.0), (emA.Borda, emA.X, emA.Y, emA.Dentro));
        Assert.Equal(0.5, a.Fracao(DragSide.Top, 960));
    }

    [Fact]
    public void TheDragListHoldsEachPhoneAndOnlyTheMacsThatDragWithThisComputer()
    {
        var ajustes = new ArrastoAjustes(null);
        var painel = new ArrastoPainel(ajustes);
        painel.Atualizar([.. new[] { ("tel", "android"), ("mac", "macos"), ("outro-mac", "macos") }
            .Select(p => new TrustedPeer(p.Item1, "", p.Item1, p.Item2, DateTimeOffset.UnixEpoch))]);
        Assert.Equal(["tel"], painel.Aparelhos.Select(a => a.DeviceId));

        ajustes.Lembrar("mac");
        Assert.Equal(["mac", "tel"], painel.Aparelhos.Select(a => a.DeviceId));
    }

    private static OrganizarAparelhos Organizar() => new(
        new ArrastoAjustes(null),
        () => [new AparelhoDoOrganizar("tel", "Pixel", "android", true, true, Celular)],
        () => new HashSet<string> { "tel" },
        () => "PC",
        acao => acao());

    [Theory]
    [InlineData(100, 240, DragSide.Left, 98, 196)]
    [InlineData(520, 240, DragSide.Right, 476, 196)]
    [InlineData(310, 60, DragSide.Top, 287, 38)]
    [InlineData(310, 420, DragSide.Bottom, 287, 374)]
    public void DroppingADeviceOnTheStagePutsItOnThatEdge(double x, double y, DragSide borda, double xDaPeca, double yDaPeca)
    {
        var organizar = Organizar();
        organizar.ComecarArrasto("tel", new Point(310, 590));
        organizar.MoverArrasto(new Point(x, y), 620);
        Assert.Equal(GeometriaDoOrganizar.Zona(borda), organizar.Zona);
        organizar.SoltarArrasto(new Point(x, y), 620);
        Assert.Equal(borda, organizar.BordaDe("tel"));
        Assert.Equal("tel", organizar.DonoDe(borda)?.DeviceId);
        Assert.Equal(new Point(xDaPeca, yDaPeca),
            GeometriaDoOrganizar.NaBorda(TipoDeAparelho.Celular, borda, organizar.PosicaoDe("tel"), 620));
    }

    [Fact]
    public void DroppingInTheTrayOrOffTheStageLeavesTheDeviceOffEveryEdge()
    {
        var organizar = Organizar();
        Assert.True(organizar.Colocar("tel", ZonaDoOrganizar.Esquerda, 0.2));
        Assert.Equal(0.2, organizar.PosicaoDe("tel"));

        foreach (var fora in new Point[] { new(310, 240), new(700, 240) }) // em cima do PC; fora do palco
        {
            organizar.ComecarArrasto("tel", new Point(100, 240));
            organizar.MoverArrasto(fora, 620);
            organizar.SoltarArrasto(fora, 620);
            Assert.Equal(DragSide.Left, organizar.BordaDe("tel"));
        }

        organizar.ComecarArrasto("tel", new Point(100, 240));
        organizar.MoverArrasto(new Point(310, 600), 620);
        Assert.Equal(ZonaDoOrganizar.SemBorda, organizar.Zona);
        organizar.SoltarArrasto(new Point(310, 600), 620);
        Assert.Null(organizar.BordaDe("tel"));
        Assert.Equal(new Point(287, 538), GeometriaDoOrganizar.NaBandeja(TipoDeAparelho.Celular, 0, 1, 620));
    }
}
