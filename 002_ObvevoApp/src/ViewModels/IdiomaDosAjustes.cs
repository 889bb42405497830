using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>
/// A escolha de idioma dentro dos Ajustes. <see cref="MostrarReinicio" /> diz se
/// a escolha de agora precisa de reinício para valer por completo, e
/// <see cref="MostrarAvisoDeAndamento" /> diz o mesmo enquanto um envio está no ar.
/// </summary>
public sealed partial class IdiomaDosAjustes : ObservableObject
{
    private readonly Action<EscolhaDeIdioma> _gravar;
    private readonly bool _naTelaEmIngles;
    private readonly bool _sistemaEmIngles;

    public AppRotulos R { get; } = new AppRotulos();

    /// <param name="guardada">A escolha já gravada.</param>
    /// <param name="naTelaEmIngles">Se a tela está em inglês agora.</param>
    /// <param name="sistemaEmIngles">Se o Windows está em inglês.</param>
    /// <param name="gravar">Grava o que foi escolhido.</param>
    public IdiomaDosAjustes(
        EscolhaDeIdioma guardada,
        bool naTelaEmIngles,
        bool sistemaEmIngles,
        Action<EscolhaDeIdioma> gravar)
    {
        // The backing field is set directly so that OnEscolhaChanged does not run and the saved
        // choice is not written back while the object is being built.
        _escolha = guardada;
        _naTelaEmIngles = naTelaEmIngles;
        _sistemaEmIngles = sistemaEmIngles;
        _gravar = gravar;
    }

    /// <summary>Os três rádios leem o que foi pedido, e não o idioma que o app
    /// está falando.</summary>
    public bool Sistema { get => Escolha == EscolhaDeIdioma.Sistema; set { if (value) Escolha = EscolhaDeIdioma.Sistema; } }
    /// <summary>
    /// False is ignored because a radio that turns off when a sibling turns on must not clear the
    /// choice; only the radio being checked sets it.
    /// </summary>
    public bool Portugues { get => Escolha == EscolhaDeIdioma.Portugues; set { if (value) Escolha = EscolhaDeIdioma.Portugues; } }
    public bool Ingles { get => Escolha == EscolhaDeIdioma.Ingles; set { if (value) Escolha = EscolhaDeIdioma.Ingles; } }

    /// <summary>Diz se a escolha de agora precisa de reinício para valer por
    /// completo. Calculado na hora, não guardado, para acompanhar cada troca.</summary>
    public bool MostrarReinicio => IdiomaDoApp.PrecisaReiniciar(Escolha, _naTelaEmIngles, _sistemaEmIngles);

    /// <summary>Só aparece quando o reinício é preciso e um envio está em
    /// andamento.</summary>
    public bool MostrarAvisoDeAndamento => MostrarReinicio && EmAndamento;

    /// <summary>
    /// This list must name every property read from Escolha. MostrarReinicio is computed and not
    /// stored, so without a notice here the restart notice would go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Sistema), nameof(Portugues), nameof(Ingles),
        nameof(MostrarReinicio), nameof(MostrarAvisoDeAndamento))]
    private EscolhaDeIdioma _escolha;

    /// <summary>Se um envio está no ar agora.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarAvisoDeAndamento))]
    private bool _emAndamento;

    /// <summary>
    /// The generated setter skips a value equal to the current one, so picking the radio that is
    /// already on does not save again.
    /// </summary>
    partial void OnEscolhaChanged(EscolhaDeIdioma value)
    {
        _gravar(value);
    }

    /// <summary>Pedido de reinício; quem ouve decide quando reiniciar.</summary>
    public event Action? ReinicioPedido;

    /// <summary>
    /// This only raises the event; with no subscriber the command does nothing.
    /// </summary>
    [RelayCommand]
    private void Reiniciar() => ReinicioPedido?.Invoke();
}
