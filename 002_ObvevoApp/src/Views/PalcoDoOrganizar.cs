using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Obvevo.App.Arrasto;
using Obvevo.App.ViewModels;
using Obvevo.Core.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvevo.App.Views;

/// <summary>
/// O palco do organizar, montado em código sobre um canvas: o pc no centro, as zonas,
/// barras e traços de cada borda, a bandeja e as peças dos aparelhos, todos já
/// posicionados a partir da geometria do organizar.
/// </summary>
public sealed class PalcoDoOrganizar : Canvas
{
    /// <summary>
    /// The opacity of a dimmed device that is not being held.
    /// </summary>
    internal const double OpacidadeApagado = 0.55;

    /// <summary>O traço das zonas e o preenchimento da zona sob o cursor.</summary>
    private static readonly IBrush Tracejado = Nocturne.Neutral.S700Brush;
    /// <summary>
    /// The fill of the zone under the cursor. It is immutable so one static instance serves every
    /// redraw.
    /// </summary>
    private static readonly IBrush FundoQuente = new RadialGradientBrush
    {
        Center = RelativePoint.Center,
        GradientOrigin = RelativePoint.Center,
        RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
        GradientStops =
        [
            new GradientStop(Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF), 0),
            new GradientStop(Color.FromArgb(0x1A, 0xD2, 0xCE, 0xFD), 0.45),
            new GradientStop(Color.FromArgb(0x00, 0x96, 0x8A, 0xE0), 1),
        ],
    }.ToImmutable();
    /// <summary>
    /// The outline and drop shadow of the held piece only.
    /// </summary>
    private static readonly BoxShadows SombraDoPego = BoxShadows.Parse("0 0 0 1 #9397ab, 0 16 40 0 #A6000000");
    private static readonly BoxShadows BrilhoDaBarra = BoxShadows.Parse("0 0 12 3 #8C968AE0");
    /// <summary>
    /// The one curve shared by every glide of pieces and bars.
    /// </summary>
    private static readonly SplineEasing Ease = new(0.25, 0.1, 0.25, 1);

    /// <summary>A peça de um aparelho: a caixa posicionada, o desenho dentro dela e o deslize.</summary>
    private sealed class Peca
    {
        /// <summary>O que separa o desenho de um aparelho do de outro.</summary>
        public required string Id { get; init; }
        /// <summary>
        /// Type and system are kept so a change in either is caught and the piece rebuilt.
        /// </summary>
        public required TipoDeAparelho Tipo { get; init; }
        public required SistemaDoAparelho Sistema { get; init; }
        public required Canvas Caixa { get; init; }
        public required StackPanel Desenho { get; init; }
        public required Border Corpo { get; init; }
        public required TextBlock Nome { get; init; }
        /// <summary>
        /// Assigned to Caixa.Transitions only when the piece should glide, and cleared otherwise.
        /// </summary>
        public required Transitions Deslize { get; init; }
        /// <summary>Se já foi posta no lugar; até lá o deslize não corre.</summary>
        public bool Posta { get; set; }
    }

    /// <summary>A zona de uma borda: a caixa, o contorno tracejado e a frase.</summary>
    private sealed record Zona(Grid Caixa, Avalonia.Controls.Shapes.Rectangle Contorno, TextBlock Frase);

    private readonly Avalonia.Controls.Border _pc;
    private readonly TextBlock _estePc;
    private readonly TextBlock _nomeDoPc;
    private readonly Avalonia.Controls.Border _pescoco, _pe;
    private readonly Dictionary<DragSide, Zona> _zonas = new();
    private readonly Dictionary<DragSide, Avalonia.Controls.Border> _barras = new();
    private readonly Dictionary<DragSide, Avalonia.Controls.Border> _tracos = new();
    private readonly Dictionary<DragSide, Transitions> _deslizeDasBarras = new();
    private readonly Avalonia.Controls.Shapes.Rectangle _linhaDaBandeja;
    private readonly TextBlock _rotuloDaBandeja;
    private readonly TextBlock _fraseDaBandeja;
    /// <summary>
    /// Keyed by DeviceId with exact ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, Peca> _pecas = new(StringComparer.Ordinal);

    private OrganizarAparelhos? _modelo;

    public PalcoDoOrganizar()
    {
        // A transparent background makes the whole canvas hit-testable, not only its children.
        Background = Brushes.Transparent;
        Height = GeometriaDoOrganizar.Altura;
        MinWidth = GeometriaDoOrganizar.LarguraMinima;
        // A piece dragged beyond the edge is cut off instead of drawn over the rest of the window.
        ClipToBounds = true;

        // Onde o aparelho deve encaixar, escondido até começar um arrasto.
        foreach (var borda in DragSides.Todas)
        {
            var caixa = new Avalonia.Controls.Shapes.Rectangle
            {
                RadiusX = 12,
                RadiusY = 12,
                StrokeThickness = 1.5,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 2 },
                Stroke = Tracejado,
                Fill = Brushes.Transparent,
            };
            var frase = new TextBlock
            {
                FontSize = 11.5,
                LineHeight = 15.525,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8),
                Foreground = Nocturne.Text.TertiaryBrush,
            };
            // Zones are added first so they sit beneath the pc, the bars and the pieces. They
            // never take the pointer.
            var zona = new Grid
            {
                IsVisible = false,
                IsHitTestVisible = false,
                Children = { caixa, frase },
            };
            _zonas[borda] = new Zona(zona, caixa, frase);
            Children.Add(zona);
        }

        // Uma barra por borda, mostrada só na borda que tem dono.
        foreach (var borda in DragSides.Todas)
        {
            var barra = new Border
            {
                IsVisible = false,
                IsHitTestVisible = false,
                CornerRadius = new CornerRadius(2),
                Background = Nocturne.Accent.S400Brush,
                BoxShadow = BrilhoDaBarra,
            };
            _barras[borda] = barra;
            // Each border gets its own transition set, created once and reassigned on every pass.
            _deslizeDasBarras[borda] = Deslizar();
            Children.Add(barra);
        }

        _estePc = new TextBlock
        {
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Nocturne.Text.TertiaryBrush,
        };
        _nomeDoPc = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            // Um nome de máquina pode ser enorme e não deve passar da largura do quadro.
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 256,
            Foreground = Nocturne.Text.PrimaryBrush,
        };

        // O monitor do pc, com o logo do sistema, o rótulo e o nome da máquina.
        _pc = new Avalonia.Controls.Border
        {
            Width = GeometriaDoOrganizar.LarguraDoPc,
            Height = GeometriaDoOrganizar.AlturaDoPc,
            BorderThickness = new Thickness(1.5),
            BorderBrush = Nocturne.Neutral.S300Brush,
            CornerRadius = new CornerRadius(GeometriaDoOrganizar.RaioDoPc),
            Background = Nocturne.Surfaces.SurfaceBrush,
            IsHitTestVisible = false,
            Child = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new LogoDoAparelho
                    {
                        Sistema = SistemaDoAparelho.Windows, Width = 32, Height = 32,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    _estePc,
                    _nomeDoPc,
                },
            },
        };
        _pescoco = new Avalonia.Controls.Border
        {
            Width = 36, Height = 14,
            Background = Nocturne.Neutral.S800Brush,
            IsHitTestVisible = false,
        };
        _pe = new Avalonia.Controls.Border
        {
            Width = 128, Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = Nocturne.Neutral.S800Brush,
            IsHitTestVisible = false,
        };
        Children.Add(_pc);
        Children.Add(_pescoco);
        Children.Add(_pe);

        // O traço de cada borda, com a cor que o modelo der.
        foreach (var borda in DragSides.Todas)
        {
            var traco = new Avalonia.Controls.Border
            {
                IsVisible = false,
                IsHitTestVisible = false,
                CornerRadius = new CornerRadius(1),
            };
            _tracos[borda] = traco;
            Children.Add(traco);
        }

        // A bandeja: a linha, o rótulo e a frase da vez.
        _linhaDaBandeja = new Avalonia.Controls.Shapes.Rectangle
        {
            Height = 1,
            Fill = Nocturne.Neutral.S900Brush,
            IsHitTestVisible = false,
        };
        _rotuloDaBandeja = new TextBlock
        {
            FontSize = 10.5, LetterSpacing = 1.05,
            Foreground = Nocturne.Text.TertiaryBrush,
            IsHitTestVisible = false,
        };
        _fraseDaBandeja = new TextBlock
        {
            FontSize = 11.5,
            Foreground = Nocturne.Text.TertiaryBrush,
            TextAlignment = TextAlignment.Center,
            IsHitTestVisible = false,
        };
        Children.Add(_linhaDaBandeja);
        Children.Add(_rotuloDaBandeja);
        Children.Add(_fraseDaBandeja);

        // O palco captura o ponteiro durante o arrasto e repassa os movimentos ao modelo.
        PointerMoved += AoMover;
        PointerReleased += AoSoltar;
        // Losing the capture some other way, for example to another window, cancels the drag
        // through the model.
        PointerCaptureLost += (_, _) => _modelo?.CancelarArrasto();
        // A resize puts everything in place at once, with no glide.
        SizeChanged += (_, _) => Posicionar(animar: false);
        // A DataContext of any other type arrives as null and unhooks the current model.
        DataContextChanged += (_, _) => Ligar(DataContext as OrganizarAparelhos);
    }

    private void Ligar(OrganizarAparelhos? modelo)
    {
        // Setting the same model again does nothing, which keeps Redesenhar from being subscribed
        // twice.
        if (ReferenceEquals(modelo, _modelo)) return;
        // Unhooks the old model so it no longer repositions this stage.
        if (_modelo != null) _modelo.Redesenhar -= Redesenhar;
        _modelo = modelo;
        if (_modelo != null) _modelo.Redesenhar += Redesenhar;
        Posicionar(animar: false);
    }

    /// <summary>
    /// Only changes from the model animate. Binding and resizing place things directly.
    /// </summary>
    private void Redesenhar() => Posicionar(animar: true);

    private void Posicionar(bool animar)
    {
        if (_modelo is not { } m) return;
        // Sem largura medida (ainda não entrou no visual) o cálculo seria sobre 0.
        var largura = Bounds.Width > 0 ? Bounds.Width : GeometriaDoOrganizar.LarguraMinima;

        PorEm(_pc, GeometriaDoOrganizar.QuadroDoPc(largura).TopLeft);
        PorEm(_pescoco, GeometriaDoOrganizar.PescocoDoPc(largura).TopLeft);
        PorEm(_pe, GeometriaDoOrganizar.PeDoPc(largura).TopLeft);
        _estePc.Text = m.EstePc;
        _nomeDoPc.Text = m.NomeDoPc;

        _rotuloDaBandeja.Text = m.RotuloSemBorda;
        // The tray uses fixed heights (508, 520, 580) inside the fixed height of 660.
        PorEm(_rotuloDaBandeja, new Point(18, 520));

        // Leaves an 18 px margin on each side: a width of 620 gives a line of 584.
        _linhaDaBandeja.Width = Math.Max(0, largura - 2 * 18);
        PorEm(_linhaDaBandeja, new Point(18, GeometriaDoOrganizar.TopoDaBandeja));

        _fraseDaBandeja.Text = m.FraseDaBandeja ?? "";
        // A null phrase hides the text block. The empty string only keeps Text from being null.
        _fraseDaBandeja.IsVisible = m.FraseDaBandeja is not null;
        _fraseDaBandeja.Width = largura; // centrada na largura toda do palco
        PorEm(_fraseDaBandeja, new Point(0, 580));

        // The bars and pieces depend on flags kept from the previous pass (IsVisible, Posta), so
        // each call has to run to the end.
        PosicionarTracos(m, largura);
        PosicionarZonas(m, largura);
        PosicionarBarras(m, largura, animar);
        PosicionarAparelhos(m, largura, animar);
    }

    /// <summary>O traço das bordas que têm cor, e só delas.</summary>
    private void PosicionarTracos(OrganizarAparelhos m, double largura)
    {
        foreach (var (borda, traco) in _tracos)
        {
            var cor = m.CorDe(borda);
            traco.IsVisible = cor is not CorDaBorda.White;
            if (!traco.IsVisible) continue;
            var quadro = GeometriaDoOrganizar.QuadroDoTraco(borda, largura);
            traco.Width = quadro.Width;
            traco.Height = quadro.Height;
            traco.Background = CoresNaTela.Pincel(cor);
            PorEm(traco, quadro.TopLeft);
        }
    }

    /// <summary>As zonas de encaixe, visíveis só durante o arrasto; a que está sob o cursor se destaca.</summary>
    private void PosicionarZonas(OrganizarAparelhos m, double largura)
    {
        foreach (var (borda, zona) in _zonas)
        {
            zona.Caixa.IsVisible = m.Arrastando;
            if (!m.Arrastando) continue;
            var quadro = GeometriaDoOrganizar.QuadroDaZona(borda, largura);
            zona.Caixa.Width = quadro.Width;
            zona.Caixa.Height = quadro.Height;
            PorEm(zona.Caixa, quadro.TopLeft);
            // The model's zone is mapped to a border, and only the zone on that border is
            // highlighted.
            var sob = m.Zona is { } z && GeometriaDoOrganizar.Borda(z) == borda;
            zona.Contorno.Stroke = sob ? Nocturne.Accent.S400Brush : Tracejado;
            zona.Contorno.Fill = sob ? FundoQuente : Brushes.Transparent;
            zona.Frase.Foreground = sob ? Nocturne.Text.PrimaryBrush : Nocturne.Text.TertiaryBrush;
            zona.Frase.Text = m.RotuloDaZona(borda);
        }
    }

    /// <summary>As barras das bordas com dono (<see cref="GeometriaDoOrganizar.QuadroDaBarra"/>).</summary>
    private void PosicionarBarras(OrganizarAparelhos m, double largura, bool animar)
    {
        foreach (var (borda, barra) in _barras)
        {
            // Sem dono na borda, ou com o dono sendo arrastado, não há barra.
            var dono = m.DonoDe(borda);
            // The owner being dragged loses its bar while it is held, and the bar returns when the
            // drag ends.
            if (dono is null || (m.Arrastando && dono.DeviceId == m.Arrastado))
            {
                barra.IsVisible = false;
                continue;
            }
            var quadro = GeometriaDoOrganizar.QuadroDaBarra(borda, m.PosicaoDe(dono.DeviceId), largura);
            // Só desliza se já estava à vista; ao surgir vai direto ao lugar.
            barra.Transitions = animar && barra.IsVisible ? _deslizeDasBarras[borda] : null;
            barra.Width = quadro.Width;
            barra.Height = quadro.Height;
            PorEm(barra, quadro.TopLeft);
            barra.IsVisible = true;
        }
    }

    /// <summary>
    /// As peças: a que anda com o cursor, as que estão numa borda e as da bandeja, com o
    /// perfil certo para tipo e sistema, o nome e o rótulo acessível de cada uma.
    /// </summary>
    private void PosicionarAparelhos(OrganizarAparelhos m, double largura, bool animar)
    {
        // Os que sumiram ou trocaram de tipo ou sistema saem e são refeitos.
        foreach (var velha in _pecas.Values.ToList())
        {
            var levado = m.Aparelhos.FirstOrDefault(a => a.DeviceId == velha.Id);
            if (levado is null || levado.Tipo != velha.Tipo || levado.Sistema != velha.Sistema)
            {
                Children.Remove(velha.Caixa);
                _pecas.Remove(velha.Id);
            }
        }

        var bandeja = m.NaBandeja;
        foreach (var aparelho in m.Aparelhos)
        {
            if (!_pecas.TryGetValue(aparelho.DeviceId, out var peca))
            {
                peca = NovaPeca(aparelho);
                _pecas[aparelho.DeviceId] = peca;
                Children.Add(peca.Caixa);
            }

            // Counts as held only while a drag is active and this device is the one dragged.
            var pego = m.Arrastando && m.Arrastado == aparelho.DeviceId;
            var borda = m.BordaDe(aparelho.DeviceId);
            var canto = pego
                ? GeometriaDoOrganizar.NoCursor(peca.Tipo, m.Ponto)
                : borda is { } na
                    ? GeometriaDoOrganizar.NaBorda(peca.Tipo, na, m.PosicaoDe(aparelho.DeviceId), largura)
                    : GeometriaDoOrganizar.NaBandeja(peca.Tipo, IndiceNaBandeja(bandeja, aparelho.DeviceId), bandeja.Count, largura);

            // A peça pega segue o cursor sem deslize, e a recém-criada vai direto ao lugar.
            peca.Caixa.Transitions = animar && !pego && peca.Posta ? peca.Deslize : null;
            PorEm(peca.Caixa, canto);
            peca.Posta = true;
            // Added pieces come after the stage's fixed controls, which have the default ZIndex 0.
            // The dragged piece at 20 also draws above the other pieces at 2.
            peca.Caixa.ZIndex = pego ? 20 : 2;

            peca.Corpo.BorderBrush = pego ? Nocturne.Accent.S400Brush : borda is not null ? Nocturne.Neutral.S300Brush : Nocturne.Neutral.S600Brush;
            peca.Corpo.BoxShadow = pego ? SombraDoPego : default;
            // A held piece is always drawn at full opacity, even when dimmed.
            peca.Desenho.Opacity = aparelho.Apagado && !pego ? OpacidadeApagado : 1;

            peca.Nome.Text = aparelho.Nome;
            // The name goes to its other side only for a piece resting on the left edge. While
            // held, LugarDoNome gets no border.
            var nomeEmCima = borda is DragSide.Left && !pego;
            var lugarDoNome = GeometriaDoOrganizar.LugarDoNome(peca.Tipo, nomeEmCima, pego ? null : borda);
            PorEm(peca.Nome, lugarDoNome);
            AutomationProperties.SetName(peca.Caixa, m.NomeAcessivel(aparelho));
        }
    }

    private static int IndiceNaBandeja(IReadOnlyList<AparelhoDoOrganizar> bandeja, string id)
    {
        for (var i = 0; i < bandeja.Count; i++)
            if (bandeja[i].DeviceId == id) return i;
        // An id that is not in the tray falls back to slot 0.
        return 0;
    }

    private static void PorEm(Control controle, Avalonia.Point canto)
    {
        Canvas.SetLeft(controle, canto.X);
        Canvas.SetTop(controle, canto.Y);
    }

    /// <summary>
    /// Uma peça e o que precisa para ser levada: o corpo com o logo do sistema, o
    /// complemento do tipo (a base do notebook, o pé do pc de mesa), o nome e o
    /// pegador que começa o arrasto.
    /// </summary>
    private Peca NovaPeca(AparelhoDoOrganizar aparelho)
    {
        var tipo = aparelho.Tipo;
        var medidas = GeometriaDoOrganizar.Medidas(tipo);

        var corpo = new Avalonia.Controls.Border
        {
            Width = medidas.Largura,
            Height = medidas.AlturaDaTela,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(medidas.Raio),
            Background = Nocturne.Surfaces.SurfaceBrush,
            Child = new LogoDoAparelho
            {
                Sistema = aparelho.Sistema,
                Width = medidas.Logo,
                Height = medidas.Logo,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var desenho = new StackPanel { Children = { corpo } };
        if (tipo == TipoDeAparelho.Notebook)
        {
            // A base do notebook, logo abaixo da tela.
            desenho.Children.Add(new Avalonia.Controls.Border
            {
                Width = 29 * 4, Height = 6,
                Margin = new Thickness(-8, 0, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 6, 6),
                Background = Nocturne.Neutral.S800Brush,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }
        else if (tipo == TipoDeAparelho.DeMesa)
        {
            // O pé e a base do monitor.
            desenho.Children.Add(new Avalonia.Controls.Border { Width = 16, Height = 7, Background = Nocturne.Neutral.S800Brush });
            desenho.Children.Add(new Avalonia.Controls.Border
            {
                Width = 13 * 4, Height = 5, CornerRadius = new CornerRadius(3), Background = Nocturne.Neutral.S800Brush,
            });
        }

        var nome = new TextBlock
        {
            Width = GeometriaDoOrganizar.LarguraDoNome,
            FontSize = 11.5,
            Foreground = Nocturne.Text.SecondaryBrush,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };

        var caixa = new Canvas
        {
            Width = medidas.Largura, Height = medidas.Altura,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Children = { desenho, nome },
        };
        var id = aparelho.DeviceId;
        // The closure keeps only the id string, not the device object it came from.
        caixa.PointerPressed += (_, e) =>
        {
            if (_modelo is null) return;
            // Only the left button starts a drag.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // O palco fica com o gesto: captura o ponteiro e marca o evento como tratado.
            _modelo.ComecarArrasto(id, e.GetPosition(this));
            // Captures to the stage, not the piece, so moves and the release keep reaching AoMover
            // and AoSoltar while the piece slides under the cursor. Handled keeps ancestors from
            // also acting on the press.
            e.Pointer.Capture(this);
            e.Handled = true;
        };

        return new Peca
        {
            Id = id,
            Tipo = tipo,
            Sistema = aparelho.Sistema,
            Caixa = caixa,
            Desenho = desenho,
            Corpo = corpo,
            Nome = nome,
            Deslize = Deslizar(),
        };
    }

    /// <summary>
    /// Returns a new instance on each call. Each bar and each piece keeps its own, assigned only
    /// when it should slide.
    /// </summary>
    private static Transitions Deslizar() => new()
    {
        // 0,18 s com amaciamento, na horizontal e na vertical.
        new DoubleTransition
        {
            Property = Canvas.LeftProperty,
            Duration = TimeSpan.FromMilliseconds(180),
            Easing = Ease,
        },
        new DoubleTransition
        {
            Property = Canvas.TopProperty,
            Duration = TimeSpan.FromMilliseconds(180),
            Easing = Ease,
        },
    };

    private void AoMover(object? _, PointerEventArgs e)
    {
        // Moves with no device being dragged, such as plain hovering, are ignored.
        if (_modelo is not { Arrastado: not null }) return;
        // Passes the current width so the model measures the drag against this layout.
        _modelo.MoverArrasto(e.GetPosition(this), Bounds.Width);
    }

    private void AoSoltar(object? _, PointerReleasedEventArgs e)
    {
        if (_modelo is not { Arrastado: not null }) return;
        _modelo.SoltarArrasto(e.GetPosition(this), Bounds.Width);
        // The capture is released only after the drop. The capture-lost handler's cancel therefore
        // reaches the model after SoltarArrasto has already run.
        e.Pointer.Capture(null);
    }
}
