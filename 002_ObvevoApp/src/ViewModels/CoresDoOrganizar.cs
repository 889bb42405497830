using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Obvevo.App.Arrasto;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Uma cor numa fileira: o quadrado, o nome e uma marca de "esta é a que está na
/// tela".
/// </summary>
public sealed class AmostraDaCor : ObservableObject
{
    private readonly SeletorDaCor _seletor;

    internal AmostraDaCor(CorDaBorda cor, bool atual, SeletorDaCor seletor)
    {
        Cor = cor;
        Atual = atual;
        _seletor = seletor;
    }

    public CorDaBorda Cor { get; }

    public string Nome => ArrastoTextos.NomeDaCor(Cor);

    public IBrush Pincel => CoresNaTela.Pincel(Cor);

    /// <summary>
    /// Every swatch of one selector reports that selector's group, so they act as one set.
    /// </summary>
    public string Grupo => _seletor.Grupo;

    public bool Atual { get; private set; }

    public void Escolher() => _seletor.Escolher(Cor);

    internal void Refletir(CorDaBorda cor)
    {
        var atual = cor == Cor;
        // Raises the change only when the mark actually flips, so refreshing every swatch with the
        // same colour leaves the unchanged ones silent.
        if (atual == Atual)
        {
            return;
        }

        Atual = atual;
        OnPropertyChanged(nameof(Atual));
    }
}

/// <summary>Uma opção do botão "colar": para que borda levar a tela clicada.</summary>
public sealed partial class OpcaoDaBorda : ObservableObject
{
    public OpcaoDaBorda(ZonaDoOrganizar zona, string texto)
    {
        Zona = zona;
        Texto = texto;
    }

    public ZonaDoOrganizar Zona { get; }

    public string Texto { get; }

    /// <summary>
    /// Starts enabled; only this assembly can change it.
    /// </summary>
    [ObservableProperty]
    public partial bool Habilitada { get; internal set; } = true;

    public override string ToString() => Texto;
}
