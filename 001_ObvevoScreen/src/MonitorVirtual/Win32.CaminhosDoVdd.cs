using System;
using System.Collections.Generic;
using System.Linq;
using static Obvevo.Screen.Display.Win32Tela;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// A conta dos caminhos que tiram o VDD de uma topologia montada a partir da atual,
/// ou que o religam a ela.
/// </summary>
internal static class CaminhosDoVdd
{
    /// <summary>
    /// Bit 0 de flags: o caminho está em uso.
    /// </summary>
    public const uint Ativo = 0x00000001;

    /// <summary>
    /// Os caminhos das outras telas, sem os do VDD, com os índices de modo
    /// reindexados para a nova tabela de modos.
    /// </summary>
    public static (DISPLAYCONFIG_PATH_INFO[] Caminhos, PrincipalDoWindows.ModoDoCcd[] Modos) Sem(DISPLAYCONFIG_PATH_INFO[] caminhos, PrincipalDoWindows.ModoDoCcd[] modos, IReadOnlyList<bool> doVdd)
    {
        var novosCaminhos = new List<DISPLAYCONFIG_PATH_INFO>(caminhos.Length);
        var novosModos = new List<PrincipalDoWindows.ModoDoCcd>(modos.Length);
        // Maps an old mode index to a new one, so a mode shared by several kept paths is copied
        // once. Example: kept paths using old indices 4, 1, 4 get 0, 1, 0, and two modes survive.
        var mapa = new Dictionary<uint, uint>();

        uint Mapear(uint indice)
        {
            // The no-mode marker stays as it is, and an out-of-range index also becomes the marker
            // rather than a dangling reference.
            if (indice == PrincipalDoWindows.IndiceInvalido || indice >= (uint)modos.Length)
                return PrincipalDoWindows.IndiceInvalido;
            if (!mapa.TryGetValue(indice, out var novo))
            {
                novo = (uint)novosModos.Count;
                novosModos.Add(modos[indice]);
                mapa[indice] = novo;
            }
            return novo;
        }

        for (var i = 0; i < caminhos.Length; i++)
        {
            // doVdd is indexed in step with caminhos. Modes used only by VDD paths are dropped,
            // since Mapear never sees them.
            if (doVdd[i])
                continue;
            var caminho = caminhos[i];
            caminho.sourceInfo.modeInfoIdx = Mapear(caminho.sourceInfo.modeInfoIdx);
            caminho.targetInfo.modeInfoIdx = Mapear(caminho.targetInfo.modeInfoIdx);
            novosCaminhos.Add(caminho);
        }

        return (novosCaminhos.ToArray(), novosModos.ToArray());
    }

    // O religamento: os caminhos ativos continuam como estão, e o primeiro caminho
    // disponível do VDD cuja fonte nenhum caminho ativo usa entra como ativo.
    /// <returns>Null se o VDD já estiver ativo ou se não houver caminho livre para ele.</returns>
    public static (DISPLAYCONFIG_PATH_INFO[] Caminhos, PrincipalDoWindows.ModoDoCcd[] Modos)? ComOVdd(
        DISPLAYCONFIG_PATH_INFO[] todos, PrincipalDoWindows.ModoDoCcd[] modos, IReadOnlyList<bool> doVdd, out bool jaAtivo)
    {
        jaAtivo = false;

        for (var i = 0; i < todos.Length; i++)
        {
            if (doVdd[i] && (todos[i].flags & Ativo) != 0)
                jaAtivo = true;
        }
        // A null with jaAtivo true means "already active"; a null with it false means "no free
        // path".
        if (jaAtivo)
            return null;

        var origens = todos.Where(p => (p.flags & Ativo) != 0).ToArray();
        var semVdd = Sem(origens, modos, new bool[origens.Length]);
        var caminhos = semVdd.Caminhos;
        var novosModos = semVdd.Modos;
        // The VDD must get a source that no active path is already using.
        var emUso = origens.Select(p => (p.sourceInfo.adapterId.Valor, p.sourceInfo.id)).ToHashSet();

        for (var i = 0; i < todos.Length; i++)
        {
            var caminho = todos[i];
            if (!doVdd[i] || caminho.targetInfo.targetAvailable == 0
                || emUso.Contains((caminho.sourceInfo.adapterId.Valor, caminho.sourceInfo.id)))
                continue;
            // Replaces all the flags, so only the active bit is left set.
            caminho.flags = Ativo;
            // The added path refers to no mode, so novosModos holds only the other displays'
            // modes.
            caminho.sourceInfo.modeInfoIdx = PrincipalDoWindows.IndiceInvalido;
            caminho.targetInfo.modeInfoIdx = PrincipalDoWindows.IndiceInvalido;
            // O caminho do VDD entra no fim da lista.
            return ([.. caminhos, caminho], novosModos);
        }
        return null;
    }

    /// <returns>
    /// Índice do primeiro caminho do VDD cuja fonte nenhum caminho das outras
    /// telas usa, ou -1 se não houver.
    /// </returns>
    public static int FonteSoDoVdd(DISPLAYCONFIG_PATH_INFO[] caminhos, IReadOnlyList<bool> doVdd)
    {
        // Counts sources of every non-VDD path, whether active or not.
        var outros = caminhos.Where((_, i) => !doVdd[i])
            .Select(p => (p.sourceInfo.adapterId.Valor, p.sourceInfo.id)).ToHashSet();
        for (var i = 0; i < caminhos.Length; i++)
            if (doVdd[i] && !outros.Contains((caminhos[i].sourceInfo.adapterId.Valor, caminhos[i].sourceInfo.id)))
                return i;
        return -1;
    }
}
