using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Uma linha da cortina. Pode ser um comando direto (<see cref="Simples" />) ou
/// abrir uma lista de subitens.
/// </summary>
public sealed partial class ItemDaCortina : ObservableObject
{
    private readonly Action<string> _agir;
    private readonly Action<ItemDaCortina>? _aoAbrir;

    /// <summary>O que clicar faz quando <see cref="TemLista" /> é falso.</summary>
    private string _direto;

    /// <param name="glifo">O ícone, Segoe MDL2.</param>
    /// <param name="rotulo">O texto curto.</param>
    /// <param name="agir">O que fazer com a ação que a cortina devolver — o
    /// comando da opção, ou o id do resultado.</param>
    public ItemDaCortina(string glifo, string rotulo,
        Action<string> agir, Action<ItemDaCortina>? aoAbrir = null)
    {
        Glifo = glifo;
        Rotulo = rotulo;
        _agir = agir;
        _aoAbrir = aoAbrir;
        // Until the first Aplicar, clicking a row without a list passes an empty string to agir.
        _direto = string.Empty;
    }

    /// <summary>Item sem resultados: o comando sai sozinho.</summary>
    public static ItemDaCortina Simples(string glifo, string rotulo, Action agir)
        => new(glifo, rotulo, _ => agir());

    /// <summary>Tem subitens para escolher?</summary>
    public bool TemLista => Subitens.Count > 0;

    /// <summary>Tem trecho em outra cor para mostrar na linha?</summary>
    public bool TemDestaque => Destaque.Length > 0;

    public string GlifoDaLista => Expandido ? "\uE70D" : "\uE76C";

    /// <summary>Troca a montagem da cortina. Os subitens só são refeitos quando
    /// a lista mudou.</summary>
    public void Aplicar(MontagemDoItem montagem)
    {
        Habilitado = montagem.Habilitado;
        Dica = montagem.Dica;
        _direto = montagem.Direto;

        // Options are compared in order, using their own equality. When they match, the existing
        // subitems are kept. Any difference, order included, rebuilds them all. An empty list
        // leaves no subitems, so TemLista turns false.
        if (!Subitens.Select(s => s.Opcao).SequenceEqual(montagem.Lista))
        {
            Subitens = [.. montagem.Lista.Select(o => new SubitemDaCortina(o, Escolher))];
        }

        // Sem abertura para opções indisponíveis, nem item sem lista aberto:
        // a troca pode desligar quem estava aberto nos dois casos.
        if (!TemLista || !Habilitado)
        {
            Expandido = false;
        }
    }

    [RelayCommand]
    private void Clicar()
    {
        // A row with a list never runs _direto; a click only opens or closes it.
        if (TemLista)
        {
            Expandido = !Expandido;
            if (Expandido)
            {
                // This runs only when the row opens, never when it closes, and Expandido is
                // already true when it is called.
                _aoAbrir?.Invoke(this);
            }
            return;
        }

        if (_direto is not null)
        {
            _agir(_direto);
        }
    }

    private void Escolher(string id)
    {
        // The row is closed before agir runs, so an agir that calls Aplicar again or reads
        // Expandido sees the row already closed.
        Expandido = false;
        _agir(id);
    }

    /// <summary>
    /// The list is read-only and is always replaced whole. Replacing it is what sends the TemLista
    /// notice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemLista))]
    private IReadOnlyList<SubitemDaCortina> _subitens = [];

    /// <summary>Indica se a linha está aberta mostrando sua lista.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GlifoDaLista))]
    private bool _expandido;

    [ObservableProperty] private string _glifo = string.Empty;
    [ObservableProperty] private string _rotulo = string.Empty;
    [ObservableProperty] private bool _habilitado = true;
    [ObservableProperty] private bool _visivel = true;

    /// <summary>Trecho do texto principal em outra cor; vazio quando
    /// ausente.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemDestaque))]
    private string _destaque = string.Empty;

    /// <summary>A dica da linha (vazia = sem dica).</summary>
    [ObservableProperty] private string _dica;
}

/// <summary>Um resultado dentro da lista de um item; clicar devolve o id da
/// opção.</summary>
public sealed partial class SubitemDaCortina : ObservableObject
{
    private readonly Action<string> _escolher;
    public SubitemDaCortina(OpcaoDoItem opcao, Action<string> escolher)
    {
        this._escolher = escolher;
        Opcao = opcao;
    }

    public OpcaoDoItem Opcao
    {
        get;
    }

    // A opção é o modelo; o subitem só a mostra.
    public string Rotulo => Opcao.Rotulo;
    /// <summary>
    /// These read the option on each get and raise no change notices. A changed option reaches the
    /// view only through the new subitem that Aplicar builds when the list differs.
    /// </summary>
    public bool Habilitado => Opcao.Habilitado;
    public string Dica => Opcao.Dica;

    [RelayCommand]
    private void Clicar() => _escolher(Opcao.Id);
}
