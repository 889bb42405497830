using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Obvevo.App.Arrasto;
using Obvevo.App.ViewModels;
using Obvevo.Core;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Obvevo.App.Views;

// A tela toda, transparente, desenhando por cima do resto: os pedaços de foto que andam, o brilho de
// cada entrada e o clarão. Não recebe clique nenhum, nem ativa nada: está com `IsHitTestVisible`
// desligado e o Win32 reforça no estilo estendido.
public sealed class Sobreposicao : Window, IPalcoDeTela
{
    private readonly Canvas _raiz;
    private readonly Panel _brilho;
    private readonly Border _luzDoBrilho;
    private readonly Dictionary<string, Peca> _fotos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TimeSpan> _fimDaEntrada = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Desenho> _desenhos = new(StringComparer.Ordinal);
    private Control? _rotuloDoAviso;
    private int _pousadas;
    private readonly Stopwatch _relogio = Stopwatch.StartNew();
    private readonly List<Animacao> _animacoes = [];
    private readonly DispatcherTimer _quadro;
    private IDisposable? _apagarBrilho;
    private IDisposable? _recolher;
    private TimeSpan _ocupadaAte;
    private AvisoDoExplorador? _avisoDoExplorador;
    private bool _fechada;
    private DragSide _bordaDoBrilho;
    // A folga do halo escuro em volta da luz vem de um fator sobre o tamanho dela: a sobra é a mesma
    // nos quatro lados.
    private const double FolgaDoHalo = 1.25;
    public TelaDoArrasto Geometria { get; private set; }

    private static readonly TimeSpan DuracaoDoVoo = TimeSpan.FromSeconds(0.55);

    private Sobreposicao(TelaDoArrasto tela)
    {
        _raiz = new Canvas { IsHitTestVisible = false };
        Geometria = tela;
        Title = "Obvevo";
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        CanResize = false;
        Focusable = false;
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        SizeToContent = SizeToContent.Manual;
        // Fundo transparente, estilo estendido que não recebe clique e canto sem arredondar no Windows 11.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        if (OperatingSystem.IsWindows())
        {
            Win32Properties.AddWindowStylesCallback(this, (estilo, estendido) => Win32DoArrasto.QueNaoRecebeClique(estilo, estendido));
        }
        Win32Properties.SetWindowCornerPreference(this, Win32Properties.WindowCornerPreference.DoNotRound);

        // O brilho da borda: a luz colorida no meio de um halo escuro um pouco maior (`FolgaDoHalo`).
        {
            _luzDoBrilho = new Border { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = BrilhoNaCor(CorDaBorda.Lilac) };
            _brilho = new Grid
            {
                Opacity = 0,
                IsHitTestVisible = false,
                Background = HaloEscuro,
                Children = { _luzDoBrilho },
            };
            _raiz.Children.Add(_brilho);
        }
        Content = _raiz;

        // Um quadro a cada 15 ms avança todas as animações de uma vez, em vez de um timer por curva.
        _quadro = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Render, (_, _) => Quadro());
        // Fitted once now and again after opening and on every scale change, since the window may
        // open on a monitor with a different scale.
        Encaixar();
        MedirBrilho(DragSide.Left);
        Opened += (_, _) =>
        {
            if (OperatingSystem.IsWindows())
            {
                Win32DoArrasto.Compor(this);
            }
            Encaixar();
        };
        ScalingChanged += (_, _) => Encaixar();
    }

    internal static Sobreposicao Em(TelaDoArrasto tela)
    {
        var sobreposicao = new Sobreposicao(tela);
        Diagnostico.Escrever($"arrasto: sobreposição em {(tela.Nome.Length > 0 ? tela.Nome + ", " : "")}{tela.Pixels.Width}x{tela.Pixels.Height} px, {tela.Milimetros.WidthMm:0}x{tela.Milimetros.HeightMm:0} mm, escala {tela.Escala:0.##}");
        return sobreposicao;
    }

    public bool Conhece(string dragId) => _desenhos.ContainsKey(dragId);

    public void Inicio(string dragId, string nome, byte[] miniatura, int quantos, IReadOnlyList<byte[]> pilha)
    {
        // As próximas no monte por baixo: só as duas que aparecem, até a primeira que não decodifica.
        var debaixo = pilha.Take(2).Select(Imagem).TakeWhile(b => b is not null).Cast<Bitmap>().ToList();
        // Any count below 1 is treated as a single file.
        _desenhos[dragId] = new Desenho(miniatura is null ? null : Imagem(miniatura), ArrastoTextos.RotuloDoTipo(nome), debaixo, Math.Max(1, quantos));
    }

    public void Acende(TelaDoArrasto.Entrada entrada, double intensidade, CorDaBorda cor)
    {
        // O brilho apaga sozinho depois do silêncio, se nada o acender de novo.
        Mostrar(ModeloDoArrasto.Silencio + TimeSpan.FromSeconds(0.5));
        // A fade still running would overwrite the new opacity on its next frame.
        Parar(_brilho, "opacidade");
        MedirBrilho(entrada.Borda);
        _luzDoBrilho.Background = BrilhoNaCor(cor);
        Canvas.SetLeft(_brilho, entrada.X - _brilho.Width / 2);
        Canvas.SetTop(_brilho, entrada.Y - _brilho.Height / 2);
        // Intensity is clamped to 0–1 and scaled, so the glow never goes past 0.9 opacity.
        _brilho.Opacity = Math.Clamp(intensidade, 0, 1) * 0.9;
        _apagarBrilho?.Dispose();
        // Each call disposes the pending fade timer and starts a new one, so a glow that keeps
        // being lit never fades.
        _apagarBrilho = DispatcherTimer.RunOnce(ApagaBrilho, ModeloDoArrasto.Silencio);
    }

    public void ApagaBrilho()
    {
        _apagarBrilho?.Dispose();
        _apagarBrilho = null;
        // The fade starts from the opacity at this moment; at zero there is nothing to fade.
        var brilho = _brilho.Opacity;
        if (brilho <= 0) { return; }
        Animar(_brilho, "opacidade", TimeSpan.FromSeconds(0.25), t => _brilho.Opacity = brilho * (1 - t));
    }

    public void Lanca(string dragId, TelaDoArrasto.Entrada entrada, double larguraMm, double velocidadeMmPorS, CorDaBorda cor)
    {
        ApagaBrilho();
        // Onze segundos vivos: a foto entra, espera e ainda voa até o monte.
        Mostrar(TimeSpan.FromSeconds(11));
        var escala = Geometria.DipPorMm;
        var largura = Geometria.LarguraDaFoto(larguraMm);
        var foto = PecaDoArrasto(dragId, largura);
        var semiPassagem = (entrada.AndaNaVertical ? foto.Tamanho.Height : foto.Tamanho.Width) / 2;
        // The card starts half its length along the travel axis behind the entry point, so it
        // slides in from the edge. It stops 50 mm inside.
        var inicio = entrada.ParaDentro(-semiPassagem);
        var fim = entrada.ParaDentro(50 * escala);
        // A relaunch with the same id fades the previous piece instead of leaving it orphaned on
        // the canvas.
        if (_fotos.Remove(dragId, out var antiga)) { Sumir(antiga.Controle); }
        Inserir(foto.Controle);
        _fotos[dragId] = foto;
        // O que a foto anda até parar dentro da tela; a duração sai da velocidade da entrada, com limites.
        var ida = 50 + semiPassagem / escala;
        // With 30 mm of half length, the run is 80 mm; at 400 mm/s that takes 2·80/400 = 0.4 s.
        // Speeds under 80 mm/s count as 80, and the result stays between 0.32 and 0.85 s.
        var duracao = TimeSpan.FromSeconds(Math.Clamp(2 * ida / Math.Max(80, velocidadeMmPorS), 0.32, 0.85));
        // Tilt keys in degrees: 0.18 rad (about 10.3°) times `Dentro`, then a small −0.05 rad
        // swing back, then upright.
        var graus = new[] { entrada.Dentro * 0.18 * 180 / Math.PI, entrada.Dentro * -0.05 * 180 / Math.PI, 0 };
        double[] escalas = [0.92, 1.06, 1];
        foto.Centro = inicio;
        foto.Graus = graus[0];
        foto.Escala = escalas[0];
        foto.Aplicar();
        Animar(foto, "entra", duracao, t =>
        {
            var pos = CurvaDoArrasto.Entrada.Em(t);
            foto.Centro = new Point(inicio.X + (fim.X - inicio.X) * pos, inicio.Y + (fim.Y - inicio.Y) * pos);
            foto.Graus = QuadrosDoArrasto.Valor(t, graus, [0, 0.7, 1]);
            foto.Escala = QuadrosDoArrasto.Valor(t, escalas, [0, 0.75, 1]);
            foto.Aplicar();
        });
        // Read by `Pousa` so the flight waits for the slide-in to finish.
        _fimDaEntrada[dragId] = _relogio.Elapsed + duracao;
        Luz(new Point(entrada.X, entrada.Y), cor);
        // Se o outro lado nunca avisar do fim, a foto nao fica eterna na tela: dez segundos depois
        // ela se recolhe.
        DispatcherTimer.RunOnce(() =>
        {
            // Runs only if this exact piece is still the live one. A later launch with the same
            // id, or a flight that already took it, must not be faded by this old timer.
            if (!_fotos.TryGetValue(dragId, out var viva) || !ReferenceEquals(viva, foto)) { return; }
            _fotos.Remove(dragId);
            Sumir(foto.Controle);
        }, TimeSpan.FromSeconds(10));
    }

    public void Pousa(string dragId, IReadOnlyList<string> caminhos)
    {
        // Sem nada aceito, a foto some onde esta.
        if (caminhos.Count == 0)
        {
            Descarta(dragId);
            return;
        }
        // O voo espera o fim da entrada da foto, para ela não voar no meio do caminho.
        var espera = _fimDaEntrada.Remove(dragId, out var fim) ? fim - _relogio.Elapsed : TimeSpan.Zero;
        if (espera < TimeSpan.Zero) { espera = TimeSpan.Zero; }
        // Keeps the window up through the wait, the flight and the rest at the corner.
        Mostrar(espera + TimeSpan.FromSeconds(4));
        if (espera == TimeSpan.Zero)
        {
            Voar(dragId, caminhos);
            return;
        }
        DispatcherTimer.RunOnce(() => Voar(dragId, caminhos), espera);
    }

    public void Descarta(string dragId)
    {
        // Clears all three maps, so later calls for this id find nothing left.
        if (_fotos.Remove(dragId, out var foto)) { Sumir(foto.Controle); }
        _fimDaEntrada.Remove(dragId);
        _desenhos.Remove(dragId);
    }

    /// <summary>
    /// A glow on the way out is always at full intensity.
    /// </summary>
    public void BrilhoSaindo(DragSide lado, double posDip, CorDaBorda cor) => Acende(Geometria.NaBorda(lado, posDip), 1, cor);

    public void Clarao(DragSide lado, double posDip, CorDaBorda cor)
    {
        // O brilho da borda tem que apagar antes do clarão, nunca empilhar em cima dele.
        ApagaBrilho();
        // Covers the 0.9 s flash.
        Mostrar(TimeSpan.FromSeconds(1));
        var ponto = Geometria.NaBorda(lado, posDip).Ponto;
        Luz(ponto, cor);
    }

    public void Aviso(string texto, DragSide lado, double posDip)
    {
        Mostrar(TimeSpan.FromSeconds(3));
        // Only one hint is on screen at a time.
        if (_rotuloDoAviso is not null) { _raiz.Children.Remove(_rotuloDoAviso); }
        var rotulo = new Border
        {
            Background = new SolidColorBrush(ComAlfa(Nocturne.Surfaces.Raised, 0.94), 1),
            BorderBrush = Nocturne.Neutral.S800Brush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6),
            Child = new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeight.Medium, Foreground = Nocturne.Text.PrimaryBrush },
        };
        _raiz.Children.Add(rotulo);
        // Measured first so `DesiredSize` is known before placing it along the edge.
        rotulo.Measure(Size.Infinity);
        var lugar = Geometria.LugarDoAvisoNaBorda(lado, posDip, rotulo.DesiredSize);
        Canvas.SetLeft(rotulo, lugar.X);
        Canvas.SetTop(rotulo, lugar.Y);
        _rotuloDoAviso = rotulo;
        // Fica um instante e se recolhe.
        DispatcherTimer.RunOnce(() =>
        {
            // Only the most recent hint removes itself; an older timer finding a newer label does
            // nothing.
            if (!ReferenceEquals(_rotuloDoAviso, rotulo)) { return; }
            _rotuloDoAviso = null;
            Sumir(rotulo);
        }, TimeSpan.FromSeconds(2.5));
    }

    private void Voar(string dragId, IReadOnlyList<string> caminhos)
    {
        // Landings cycle through six corner slots; the seventh reuses slot 0.
        var slot = _pousadas % 6;
        _pousadas++;
        var destino = Geometria.Canto(slot);
        if (!_fotos.Remove(dragId, out var foto))
        {
            // A entrada nunca foi mostrada: a foto aparece já no canto, que é onde ela vai ficar.
            foto = PecaDoArrasto(dragId, PilhaDoArrasto.LarguraNoCanto);
            foto.Centro = destino;
            foto.Controle.Opacity = 0;
            foto.Aplicar();
            Inserir(foto.Controle);
        }
        // A carta encolhe até 64 de largura no canto.
        var escalaFinal = PilhaDoArrasto.LarguraNoCanto / Math.Max(1, foto.Tamanho.Width);
        // Se a entrada ainda corre, para, e a foto voa de onde está.
        Parar(foto, "entra");
        var partida = foto.Centro;
        var escala0 = foto.Escala;
        var graus0 = foto.Graus;
        var opacidade0 = foto.Controle.Opacity;
        Animar(foto, "pousa", DuracaoDoVoo, t =>
        {
            var pos = CurvaDoArrasto.Voo.Em(t);
            foto.Centro = new Point(partida.X + (destino.X - partida.X) * pos, partida.Y + (destino.Y - partida.Y) * pos);
            foto.Escala = escala0 + (escalaFinal - escala0) * pos;
            foto.Graus = graus0 * (1 - pos);
            foto.Controle.Opacity = opacidade0 + (1 - opacidade0) * pos;
            foto.Aplicar();
        });
        SeloAcompanha(foto, escalaFinal);
        // O tamanho com que a carta aterra, para o aviso do explorador ao lado dela.
        var aterrada = new Size(foto.Tamanho.Width * escalaFinal, foto.Tamanho.Height * escalaFinal);
        // Only one file-location popup at a time; the previous one closes.
        _avisoDoExplorador?.Fechar();
        _avisoDoExplorador = new AvisoDoExplorador(caminhos, Geometria, destino, aterrada);
        _avisoDoExplorador.Show();
        // Ela fica um pouco pousada e some.
        DispatcherTimer.RunOnce(() => Sumir(foto.Controle), TimeSpan.FromSeconds(3.5));
        // After the flight the drawing is forgotten, so `Conhece` returns false for this id.
        _desenhos.Remove(dragId);
    }

    // O selo ganha a escala e a posição que tem no canto, e anda até lá pelo mesmo tempo e curva
    // da foto.
    private void SeloAcompanha(Peca foto, double escala)
    {
        // The badge moves only for a real stack that placed a badge and has a corner position for
        // it.
        if (foto.Total <= 1 || foto.SeloDeEntrada is not { } entrada || new PilhaDoArrasto(foto.Total, foto.Tamanho).SeloNoCanto(escala) is not { } noCanto) { return; }
        // The badge scales relative to the size it was given in the stack. `AplicarSelo` keeps
        // positioning it by that entry diameter and lets the transform do the growth.
        var cresce = noCanto.Diametro / Math.Max(1, entrada.Diametro);
        Animar(foto.Selo!, "pousa", DuracaoDoVoo, t =>
        {
            var pos = CurvaDoArrasto.Voo.Em(t);
            foto.AplicarSelo(new Point(entrada.Centro.X + (noCanto.Centro.X - entrada.Centro.X) * pos, entrada.Centro.Y + (noCanto.Centro.Y - entrada.Centro.Y) * pos), 1 + (cresce - 1) * pos);
        });
    }

    // O que viaja: uma carta só, ou o monte quando são vários.
    private Peca PecaDoArrasto(string dragId, double largura)
    {
        _desenhos.TryGetValue(dragId, out var desenho);
        var capa = desenho?.Capa;
        // Sem capa, a carta é quadrada.
        var proporcao = capa is null ? 1.0 : (double)capa.PixelSize.Height / Math.Max(1, capa.PixelSize.Width);
        var tamanho = new Size(largura, largura * proporcao);
        if (desenho is null || desenho.Total <= 1)
        {
            var unica = Carta(capa, desenho?.Rotulo ?? "•••", tamanho, false);
            unica.BoxShadow = Sombra;
            return new Peca(unica, tamanho, 1);
        }
        return PecaDaPilha(desenho, tamanho);
    }

    private static Peca PecaDaPilha(Desenho desenho, Size tamanho)
    {
        var pilha = new PilhaDoArrasto(desenho.Total, tamanho);
        var canvas = new Canvas { Width = tamanho.Width, Height = tamanho.Height, IsHitTestVisible = false };
        foreach (var carta in pilha.Cartas)
        {
            // Card 0 is the cover. Cards 1 to `Debaixo.Count` use the images underneath; any
            // further card gets the placeholder label without an image.
            var (imagem, rotulo) = carta.Indice == 0
                ? (desenho.Capa, desenho.Rotulo)
                : carta.Indice <= desenho.Debaixo.Count
                    ? (desenho.Debaixo[carta.Indice - 1], "")
                    : (null, "•••");
            var controle = Carta(imagem, rotulo, tamanho, true);
            controle.BoxShadow = SombraDaCarta;
            controle.RenderTransformOrigin = RelativePoint.Center;
            controle.RenderTransform = new RotateTransform(carta.Graus);
            Canvas.SetLeft(controle, carta.Centro.X - tamanho.Width / 2);
            Canvas.SetTop(controle, carta.Centro.Y - tamanho.Height / 2);
            canvas.Children.Add(controle);
        }
        // O selo com o total do monte, por cima das cartas.
        Border? selo = null;
        if (pilha.SeloDoTotal is { } marca)
        {
            selo = new Border
            {
                Width = marca.Diametro, Height = marca.Diametro,
                CornerRadius = new CornerRadius(marca.Diametro / 2),
                Background = Nocturne.Accent.S600Brush,
                BorderBrush = new SolidColorBrush(Color.FromArgb(242, 255, 255, 255)), BorderThickness = new Thickness(1.5),
                RenderTransformOrigin = RelativePoint.Center,
                Child = new TextBlock { Text = marca.Texto, FontSize = marca.Fonte, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            Canvas.SetLeft(selo, marca.Centro.X - marca.Diametro / 2);
            Canvas.SetTop(selo, marca.Centro.Y - marca.Diametro / 2);
            canvas.Children.Add(selo);
        }
        return new Peca(canvas, tamanho, desenho.Total) { Selo = selo, SeloDeEntrada = pilha.SeloDoTotal };
    }

    // Uma carta: a miniatura, ou, sem ela, o ícone de arquivo com o rótulo do tipo.
    private static Border Carta(Bitmap? imagem, string rotulo, Size tamanho, bool borda)
    {
        var carta = new Border
        {
            Width = tamanho.Width, Height = tamanho.Height, CornerRadius = new CornerRadius(10),
            Background = imagem is not null ? new ImageBrush(imagem) { Stretch = Stretch.UniformToFill } : Nocturne.Surfaces.SurfaceBrush,
            BorderBrush = borda ? new SolidColorBrush(Color.FromArgb(230, 255, 255, 255), 1) : null,
            BorderThickness = new Thickness(borda ? 1.5 : 0),
            IsHitTestVisible = false,
        };
        // With an image, or with an empty label, the card shows only its background and no icon.
        if (imagem is null && rotulo.Length > 0)
        {
            carta.Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = tamanho.Width * 0.05,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M0,0 L14,0 L20,6 L20,26 L0,26 Z M14,0 L14,6 L20,6"), Stroke = Nocturne.Accent.S300Brush, StrokeThickness = 1.6, StrokeJoin = PenLineJoin.Round, Stretch = Stretch.Uniform, Width = tamanho.Width * 0.28, Height = tamanho.Width * 0.36, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = rotulo, FontSize = Math.Max(8, tamanho.Width * 0.13), FontWeight = FontWeight.SemiBold, Foreground = Nocturne.Text.SecondaryBrush, HorizontalAlignment = HorizontalAlignment.Center },
                },
            };
        }
        return carta;
    }

    private void Luz(Point ponto, CorDaBorda cor)
    {
        // 260 mm across at this screen's scale; the dark halo is 1.25 times that.
        var diametro = 260 * Geometria.DipPorMm;
        var margem = diametro * FolgaDoHalo;
        var clarao = new Grid
        {
            Width = margem, Height = margem, Opacity = 0, IsHitTestVisible = false,
            RenderTransformOrigin = RelativePoint.Center,
            Background = HaloEscuro,
            Children = { new Border { Width = diametro, Height = diametro, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = ClaraoNaCor(cor) } },
        };
        Canvas.SetLeft(clarao, ponto.X - margem / 2);
        Canvas.SetTop(clarao, ponto.Y - margem / 2);
        Inserir(clarao);
        // Opacidade em quatro chaves (0% 0 / 15% 0,95 / 45% 0,5 / 100% 0): sobe cedo e cai devagar.
        Animar(clarao, "clarao", TimeSpan.FromSeconds(0.9), t =>
        {
            var brilho = CurvaDoArrasto.Saida.Em(t);
            // The keys are applied to the eased value, not to raw time, so the peak lands earlier
            // than 15% of 0.9 s.
            clarao.Opacity = QuadrosDoArrasto.Valor(brilho, [0, 0.95, 0.5, 0], [0, 0.15, 0.45, 1]);
            // 0,35 → 1,25.
            var cresce = 0.35 + 0.9 * brilho;
            clarao.RenderTransform = new ScaleTransform(cresce, cresce);
        }, () => _raiz.Children.Remove(clarao));
    }

    private void Sumir(Control elemento)
    {
        // A animação de entrada pode ainda estar correndo: sem parar, ela ressuscitaria a peça.
        Parar(elemento, "entra");
        var opacidade = elemento.Opacity;
        // Fades from whatever opacity the element has now, then removes it from the canvas.
        Animar(elemento, "some", TimeSpan.FromSeconds(0.5), t => elemento.Opacity = opacidade * (1 - CurvaDoArrasto.Padrao.Em(t)), () => _raiz.Children.Remove(elemento));
    }

    private void Inserir(Control elemento)
    {
        var indice = _raiz.Children.IndexOf(_brilho);
        // Fotos e clarões ficam por baixo do brilho da borda.
        _raiz.Children.Insert(Math.Max(0, indice), elemento);
    }

    // O tamanho do brilho segue a borda: mais largo ao longo dela, mais estreito na travessia.
    private void MedirBrilho(DragSide borda)
    {
        _bordaDoBrilho = borda;
        var escala = Geometria.DipPorMm;
        var horizontal = DragSides.BordaHorizontal(borda);
        // Along a horizontal edge the light is 110 × 46 mm, across a vertical one 46 × 110 mm.
        // With `FolgaDoHalo` the halo is 137.5 × 57.5 mm.
        _luzDoBrilho.Width = (horizontal ? 110 : 46) * escala;
        _luzDoBrilho.Height = (horizontal ? 46 : 110) * escala;
        _brilho.Width = _luzDoBrilho.Width * FolgaDoHalo;
        _brilho.Height = _luzDoBrilho.Height * FolgaDoHalo;
    }

    // Um gradiente de brilho por cor da borda, na ordem de CoresDaBorda.Todas.
    private static readonly IBrush[] Brilhos = CoresDaBorda.Todas.Select(cor => (IBrush)Radial(
        (Color.FromArgb(242, 255, 255, 255), 0.0),
        (CoresNaTela.ComAlfa(CoresNaTela.Cor(cor), 0.55), 0.35),
        (CoresNaTela.ComAlfa(CoresNaTela.Cor(cor), 0.0), 1.0)).ToImmutable()).ToArray();
    private static IBrush BrilhoNaCor(CorDaBorda cor) => Brilhos[Indice(cor)];
    // Uma cor fora da tabela cai na primeira.
    private static int Indice(CorDaBorda cor) => (int)cor is >= 0 and var i && i < CoresDaBorda.Todas.Count ? i : 0;

    // O clarão: branco no centro, a cor da borda em volta, sumindo até a beirada.
    private static readonly IBrush[] Claroes = CoresDaBorda.Todas.Select(cor => (IBrush)Radial(
        (Colors.White, 0.0),
        (CoresNaTela.ComAlfa(CoresNaTela.Cor(cor), 0.6), 0.30),
        (CoresNaTela.ComAlfa(CoresNaTela.Cor(cor), 0.0), 1.0)).ToImmutable()).ToArray();
    private static readonly IBrush HaloEscuro = Radial(
        (Color.FromArgb(56, 0, 0, 0), 0.0),
        (Color.FromArgb(41, 0, 0, 0), 0.55),
        (Color.FromArgb(0, 0, 0, 0), 1.0)).ToImmutable();
    private static IBrush ClaraoNaCor(CorDaBorda cor) => Claroes[Indice(cor)];

    // A sombra suave dos cartões de foto.
    private static readonly BoxShadows Sombra = BoxShadows.Parse("0 6 18 0 #73000000");
    private static readonly BoxShadows SombraDaCarta = BoxShadows.Parse("0 3 10 0 #59000000");

    // A miniatura que veio do outro lado; null se ela não decodifica.
    private static Bitmap? Imagem(byte[] jpeg)
    {
        try
        {
            using var stream = new MemoryStream(jpeg, writable: false);
            return new Bitmap(stream);
        }
        catch (Exception erro) when (erro is not OutOfMemoryException)
        {
            return null;
        }
    }

    // Um gradiente radial centrado, com raio de meia caixa.
    private static RadialGradientBrush Radial(params (Color Cor, double Posicao)[] paradas)
    {
        var brush = new RadialGradientBrush
        {
            Center = RelativePoint.Center, GradientOrigin = RelativePoint.Center,
            RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
        };
        foreach (var (cor, posicao) in paradas) { brush.GradientStops.Add(new GradientStop(cor, posicao)); }
        return brush;
    }

    private static Color ComAlfa(Color cor, double alfa) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alfa, 0, 1) * 255), cor.R, cor.G, cor.B);

    private sealed record Desenho(Bitmap? Capa, string Rotulo, IReadOnlyList<Bitmap> Debaixo, int Total);

    private sealed class Peca(Control controle, Size tamanho, int total)
    {
        public Control Controle { get; } = controle;
        public Size Tamanho { get; } = tamanho;
        public int Total { get; } = total;
        public Border? Selo { get; init; }
        // O selo como foi posto no monte, de onde ele parte no voo até o canto.
        public PilhaDoArrasto.Selo? SeloDeEntrada { get; init; }
        public Point Centro { get; set; }
        public double Graus { get; set; }
        public double Escala { get; set; } = 1;

        public void Aplicar()
        {
            Canvas.SetLeft(Controle, Centro.X - Tamanho.Width / 2);
            Canvas.SetTop(Controle, Centro.Y - Tamanho.Height / 2);
            // Scale and rotation go into a single transform, with the piece placed by its center
            // in the lines above.
            Controle.RenderTransform = new MatrixTransform(Matrix.CreateScale(Escala, Escala) * Matrix.CreateRotation(Graus * Math.PI / 180));
        }

        public void AplicarSelo(Point centro, double escala)
        {
            if (Selo is null || SeloDeEntrada is null) { return; }
            Canvas.SetLeft(Selo, centro.X - SeloDeEntrada.Diametro / 2);
            Canvas.SetTop(Selo, centro.Y - SeloDeEntrada.Diametro / 2);
            Selo.RenderTransform = new ScaleTransform(escala, escala);
        }
    }

    private sealed class Animacao
    {
        public required object Dono { get; init; }
        public required string Chave { get; init; }
        public required TimeSpan Inicio { get; init; }
        public required TimeSpan Duracao { get; init; }
        public required Action<double> Passo { get; init; }
        public Action? Fim { get; init; }
    }

    private void Animar(object dono, string chave, TimeSpan duracao, Action<double> passo, Action? fim = null)
    {
        // Each owner has at most one animation per key; a new one replaces the running one.
        Parar(dono, chave);
        _animacoes.Add(new Animacao { Dono = dono, Chave = chave, Inicio = _relogio.Elapsed, Duracao = duracao, Passo = passo, Fim = fim });
        // The first state is applied at once, so nothing shows the old state until the next 15 ms
        // frame.
        passo(0);
        if (!_quadro.IsEnabled) { _quadro.Start(); }
    }

    private void Parar(object dono, string chave) => _animacoes.RemoveAll(a => ReferenceEquals(a.Dono, dono) && a.Chave == chave);

    private void Quadro()
    {
        var agora = _relogio.Elapsed;
        // Iterates over a copy because a step or end action may call `Animar` or `Parar` and
        // change the list.
        foreach (var animacao in _animacoes.ToList())
        {
            // Skips an animation that an earlier callback in this same frame stopped.
            if (!_animacoes.Contains(animacao)) { continue; }
            // A zero or negative duration jumps straight to the end, which also avoids dividing by
            // zero.
            var progresso = animacao.Duracao <= TimeSpan.Zero ? 1 : Math.Clamp((agora - animacao.Inicio) / animacao.Duracao, 0, 1);
            animacao.Passo(progresso);
            if (progresso >= 1)
            {
                // Removed before `Fim` runs, so an end action can start a new animation under the
                // same owner and key without losing it.
                _animacoes.Remove(animacao);
                animacao.Fim?.Invoke();
            }
        }
        if (_animacoes.Count == 0) { _quadro.Stop(); }
    }

    // Leva todas as animações ao fim de uma vez e para o quadro.
    private void TerminarAnimacoes()
    {
        // Loops until the list is empty, so an animation added by an end action is also finished.
        while (_animacoes.Count > 0)
        {
            var animacao = _animacoes[0];
            _animacoes.RemoveAt(0);
            animacao.Passo(1);
            animacao.Fim?.Invoke();
        }
        _quadro.Stop();
    }

    // Aparece e recolhe: cada pedido adia o recolher até o fim do mais longo.
    private void Mostrar(TimeSpan por)
    {
        // A closed overlay is never shown again.
        if (_fechada) { return; }
        var ate = _relogio.Elapsed + por;
        if (ate > _ocupadaAte) { _ocupadaAte = ate; }
        if (!IsVisible)
        {
            // Fitted before `Show`, so the window first appears on its own monitor at the right
            // size.
            Encaixar();
            Show();
            if (OperatingSystem.IsWindows())
            {
                // Depois de visível, a janela é composta de novo e posta na frente das outras.
                Win32DoArrasto.Compor(this);
                Win32DoArrasto.NaFrente(this);
            }
        }
        // Only one collapse timer exists at a time. A longer request made while it is pending only
        // raises `_ocupadaAte`, and `Recolher` waits out the rest. For example, Mostrar(1 s) at 0
        // s and then Mostrar(11 s) at 0.5 s: the timer fires at 1 s, finds 10.5 s left and re-arms
        // for that.
        _recolher ??= DispatcherTimer.RunOnce(Recolher, por);
    }

    private void Recolher()
    {
        _recolher = null;
        var falta = _ocupadaAte - _relogio.Elapsed;
        // Not done yet, so re-arm for exactly the time left instead of hiding.
        if (falta > TimeSpan.Zero) { _recolher = DispatcherTimer.RunOnce(Recolher, falta); return; }
        // Animations are driven to their end before hiding, so their end actions run and flashes
        // and faded pieces leave `_raiz` instead of freezing mid-way.
        TerminarAnimacoes();
        if (_rotuloDoAviso is not null) { _raiz.Children.Remove(_rotuloDoAviso); _rotuloDoAviso = null; }
        Hide();
    }

    private void Encaixar()
    {
        var geometria = Geometria;
        // Only while visible, and only when the real render scale differs from the geometry's by
        // more than 0.01. The geometry is then rebuilt with that scale and the glow resized to
        // match.
        if (IsVisible && Math.Abs(RenderScaling - geometria.Escala) > 0.01)
        {
            geometria = new TelaDoArrasto(geometria.Pixels, RenderScaling, geometria.Milimetros, geometria.AreaUtil) { Id = geometria.Id, Nome = geometria.Nome };
            Geometria = geometria;
            MedirBrilho(_bordaDoBrilho);
        }
        // The position is in device pixels, while the width and height are in DIPs from the
        // geometry.
        Position = new PixelPoint(geometria.Pixels.X, geometria.Pixels.Y);
        Width = geometria.Tamanho.Width;
        Height = geometria.Tamanho.Height;
    }

    public void Reposicionar(TelaDoArrasto nova)
    {
        // Does nothing once closed or when the new geometry equals the current one.
        if (_fechada || nova == Geometria) { return; }
        Geometria = nova;
        Encaixar();
        MedirBrilho(_bordaDoBrilho);
        Diagnostico.Escrever($"arrasto: a sobreposição de {(nova.Nome.Length > 0 ? nova.Nome : "uma tela")} mudou: {nova.Pixels.Width}x{nova.Pixels.Height} px, {nova.Milimetros.WidthMm:0}x{nova.Milimetros.HeightMm:0} mm");
    }

    public void Fechar()
    {
        // Safe to call twice; only the first call closes.
        if (_fechada) { return; }
        _fechada = true;
        _apagarBrilho?.Dispose();
        _apagarBrilho = null;
        _recolher?.Dispose();
        _recolher = null;
        // O aviso do explorador fecha junto com a sobreposição.
        _avisoDoExplorador?.Fechar();
        _avisoDoExplorador = null;
        // Animations finish before `Close` so their end actions still run on a live window.
        TerminarAnimacoes();
        Close();
        var tela = Geometria;
        Diagnostico.Escrever($"arrasto: a tela {(tela.Nome.Length > 0 ? tela.Nome : $"em ({tela.Pixels.X}, {tela.Pixels.Y})")} sumiu, a sobreposição dela fechou");
    }
}
