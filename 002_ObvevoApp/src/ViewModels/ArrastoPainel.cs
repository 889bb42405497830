using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obvevo.Core.Drag;
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>Lista dos aparelhos pareados que arrastam com este computador, pronta pra renderizar
/// na tela de Ajustes.</summary>
public sealed partial class ArrastoPainel : ObservableObject
{
    private readonly ArrastoAjustes _ajustes;

    public ArrastoRotulos R { get; } = new();
    public ObservableCollection<ArrastoAparelho> Aparelhos { get; } = new();

    public ArrastoPainel(ArrastoAjustes ajustes)
    {
        _ajustes = ajustes;
        // Never detached, so ajustes keeps this panel reachable. A settings change rebuilds the
        // rows only when the list differs.
        ajustes.Mudou += () => Refazer();
    }

    /// <summary>
    /// Computed from Aparelhos, so it raises no change of its own; Refazer announces it after each
    /// rebuild.
    /// </summary>
    public bool TemAparelhos => Aparelhos.Count > 0;
    private IReadOnlyList<TrustedPeer> _pareados = Array.Empty<TrustedPeer>();

    /// <summary>Os que arrastam com este computador, em ordem, um por aparelho.</summary>
    internal static IReadOnlyList<TrustedPeer> QueArrastam(IEnumerable<TrustedPeer> pareados, ArranjoDasBordas arranjo)
        => pareados
            .Where(p => EhCelular(p) || (EhMac(p) && arranjo.EhComputador(p.DeviceId)))
            .GroupBy(p => p.DeviceId, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(p => p.PairedAt).First())
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Platform is compared ignoring case ("iOS" and "ios" both match) and must not be null, since
    /// Equals is called on it.
    /// </summary>
    internal static bool EhCelular(TrustedPeer par) => par.Platform.Equals("android", StringComparison.OrdinalIgnoreCase)
                                                       || par.Platform.Equals("ios", StringComparison.OrdinalIgnoreCase);

    internal static bool EhMac(TrustedPeer par) => par.Platform.Equals("macos", StringComparison.OrdinalIgnoreCase);

    /// <summary>Celular arrasta sempre; Mac, só quando anuncia drag.computer.</summary>
    internal static bool ArrastaCom(TrustedPeer par, IReadOnlySet<string> capacidades)
        => EhCelular(par) || (EhMac(par) && DragProtocol.ArrastaComComputador(capacidades));

    /// <summary>Só deixa chegar a mensagem de aparelho pareado que arrasta com este computador. Mac
    /// que não anuncia drag.computer fica de fora com rastro no log, menos quando a mensagem é a
    /// borda.</summary>
    internal static bool DeixaChegar(TrustedPeer? par, IReadOnlySet<string> capacidades, DragMessage mensagem,
                                     Action<string> log)
    {
        if (par == null)
            return false;
        if (ArrastaCom(par, capacidades))
            return true;
        // A DragEdge from a Mac without drag.computer is dropped without a log line, and so is
        // anything from a platform that is neither phone nor Mac.
        if (mensagem is not DragEdge && EhMac(par))
            log($"arrasto: {mensagem.Type} de {par.DisplayName} ignorado: o Mac não anuncia drag.computer");
        return false;
    }

    /// <summary>O arranjo só chega do Mac que anuncia drag.computer; o resto fica de fora, sempre
    /// com rastro no log.</summary>
    internal static bool DeixaChegarOEspelho(TrustedPeer? par, IReadOnlySet<string> capacidades, Action<string> log)
    {
        // Phones pass ArrastaCom but not this check: only a Mac may send the arrangement.
        if (par is not null && EhMac(par) && DragProtocol.ArrastaComComputador(capacidades))
            return true;
        log($"arrasto: drag.arrange de {par?.DisplayName ?? "aparelho não pareado"} ignorado: só vale do Mac que "
            + "anuncia drag.computer");
        return false;
    }

    /// <summary>Pedido de abrir a tela de organizar aparelhos.</summary>
    public event Action? OrganizarPedido;

    public void Atualizar(IEnumerable<TrustedPeer> pareados)
    {
        _pareados = pareados.ToList();
        // Forced: the rows are rebuilt even when ids and names match the current ones.
        Refazer(true);
    }

    private void Refazer(bool sempre = false)
    {
        // One row per DeviceId, keeping the newest PairedAt, then sorted by name ignoring case.
        // Two pairings P1 and a newer P2 of one phone leave only P2.
        var arranjo = QueArrastam(_pareados, _ajustes.Arranjo);
        // Uma lista refeita sem mudança tirava o cursor da mão do usuário no meio do Organizar
        // aparelhos: só refaz quando a lista mudou.
        if (!sempre && Aparelhos.Select(a => (a.DeviceId, a.DisplayName))
                                .SequenceEqual(arranjo.Select(p => (p.DeviceId, p.DisplayName))))
            return;
        Aparelhos.Clear();
        foreach (var par in arranjo)
            Aparelhos.Add(new(par.DeviceId, par.DisplayName, _ajustes));
        OnPropertyChanged(nameof(TemAparelhos));
    }

    /// <summary>
    /// Generates OrganizarCommand for the view to bind.
    /// </summary>
    [RelayCommand]
    private void Organizar() => OrganizarPedido?.Invoke();

}
