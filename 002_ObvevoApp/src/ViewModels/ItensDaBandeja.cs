/*
 * Builds the tray menu entries for the drag feature and for sending the clipboard to connected
 * devices. Each Montar turns the current devices into an immutable record that the tray renders.
 */
namespace Obvevo.App.ViewModels;

using Obvevo.Core.Drag;
using System;
using System.Collections.Generic;
using System.Linq;

public static class BandejaDoArrasto
{
    public static BandejaDoArrasto.Item Montar(int aparelhos, IReadOnlyList<ArranjoDasBordas.Alvo> alvos, ArranjoDasBordas arranjo)
    {
        // With no devices the item is hidden and SemBordaContagem is not called. The label is then
        // built for a count of 0.
        var semBorda = aparelhos > 0 ? arranjo.SemBordaContagem(alvos) : 0;
        return new(Visivel: aparelhos > 0,
                   Rotulo: ArrastoTextos.ItemDaBandeja(semBorda),
                   SemBorda: semBorda);
    }

    public sealed record Item(bool Visivel, string Rotulo, int SemBorda);
}

public sealed record ItemDaBandeja(string Rotulo, bool Habilitado, string? DeviceId = null, string? Dica = null, IReadOnlyList<ItemDaBandeja>? Submenu = null);

public static class BandejaDoClipboard
{
    public const string Rotulo = "Enviar área de transferência";

    public const string NinguemConectado = "Nenhum aparelho conectado";

    public static ItemDaBandeja Montar(IEnumerable<SendTargetItem> conectados)
    {
        // Names are ordered ignoring case, and the device id breaks ties so that two devices with
        // the same name keep a fixed order. For example, "beta" and "Alfa" are listed as Alfa,
        // then beta.
        var devs = conectados
            .OrderBy(static d => d.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(static d => d.DeviceId, StringComparer.Ordinal)
            .ToList();
        var rotulo = CortinaTextos.T(Rotulo);
        // With no devices the item is disabled and shows a hint. With one device the item itself
        // carries that device's id. With more, the parent has no id and each submenu entry carries
        // its own.
        return devs.Count switch
        {
            0 => new ItemDaBandeja(rotulo, false, Dica: CortinaTextos.T("Nenhum aparelho conectado")),
            // Um aparelho só não merece uma página de menu: clica-se e segue.
            1 => new ItemDaBandeja(rotulo, true, devs[0].DeviceId, Dica: AppTextos.F("Para %s", devs[0].DisplayName)),
            _ => new ItemDaBandeja(rotulo, true, Submenu: [.. devs.Select(static d => new ItemDaBandeja(d.DisplayName, true, d.DeviceId))]),
        };
    }
}
