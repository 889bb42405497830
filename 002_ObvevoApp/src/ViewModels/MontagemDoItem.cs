using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvevo.App.ViewModels;

/// <summary>Uma entrada do menu da bandeja: o id, o rótulo, se está habilitada e, se vier, a dica.</summary>
public sealed record OpcaoDoItem(string Id, string Rotulo, bool Habilitado = true, string Dica = null);

/// <summary>O que um item da bandeja é: um que age de primeira, um que pergunta <i>para quem</i> primeiro (o rabicho), ou um apagado com a dica do porquê.</summary>
public sealed record MontagemDoItem(bool Habilitado, string Dica, string Direto, IReadOnlyList<OpcaoDoItem> Lista)
{
    /// <summary>Item apagado, com a dica do porquê.</summary>
    public static MontagemDoItem Apagado(string dica) => new(false, dica, null, Array.Empty<OpcaoDoItem>());

    /// <summary>Uma opção e nada mais a escolher: o item age nela de cara.</summary>
    public static MontagemDoItem Para(string id) => new(true, null, id, Array.Empty<OpcaoDoItem>());

    /// <summary>Mais de uma, e a lista diz todas as destinações do item.</summary>
    public static MontagemDoItem Em(IReadOnlyList<OpcaoDoItem> lista) => new(true, null, null, lista);

    /// <summary>
    /// Only Em gives a non-empty list, because Apagado and Para pass an empty array. So Lista is
    /// never null from the factories. Em with an empty list yields an enabled item that has neither
    /// a list nor a direct id.
    /// </summary>
    public bool EhLista => Lista.Count > 0;
}

/// <summary>
/// As montagens da bandeja e da cortina: a linha de estado, o glifo e os tons do cabeçalho,
/// e os itens do menu.
/// </summary>
public static class Cortina
{
    /// <summary>O id da opção que manda para todos os conectados.</summary>
    public const string Todos = "all";

    /// <summary>
    /// This is the most finished transfers OsRecentes returns. It is unrelated to the "RECENTES"
    /// label in CortinaTextos.
    /// </summary>
    public const int Recentes = 3;

    /// <summary>
    /// Names sort case-insensitively in the current culture, and DeviceId breaks ties so equal
    /// names keep a fixed order. For example, "pixel"/b2 and "Pixel"/a1 come out a1 then b2. The
    /// result is copied into a list so the input is enumerated only once.
    /// </summary>
    public static IReadOnlyList<SendTargetItem> NaOrdem(IEnumerable<SendTargetItem> conectados) =>
        new List<SendTargetItem>(conectados.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                                          .ThenBy(c => c.DeviceId, StringComparer.Ordinal));

    /// <summary>
    /// O nome do primeiro aparelho na ordem, ou o nome do produto quando não há nenhum.
    /// </summary>
    public static string Titulo(IEnumerable<SendTargetItem> conectados) =>
        NaOrdem(conectados).FirstOrDefault()?.DisplayName ?? "Obvevo";

    /// <summary>A linha de estado do topo da cortina.</summary>
    public static string LinhaDeEstado(FaseDoServidor fase, int porta, int pareados, int conectados) => fase switch
    {
        FaseDoServidor.Iniciando => CortinaTextos.T(CortinaTextos.Iniciando),
        FaseDoServidor.ForaDoAr => CortinaTextos.T(CortinaTextos.ForaDoAr),
        _ when conectados == 0 && pareados == 0 => CortinaTextos.F(CortinaTextos.NoArSemPareados, porta),
        _ when conectados == 0 => CortinaTextos.F(CortinaTextos.NoArNadaConectado, porta),
        _ when conectados == 1 => CortinaTextos.T(CortinaTextos.MesmaRede),
        _ => CortinaTextos.T(CortinaTextos.MesmaRede) + " · " + CortinaTextos.F(CortinaTextos.VariosAparelhos, conectados),
    };

    /// <summary>
    /// Iniciando and ForaDoAr ignore the count. Once past both, the glyph only tells zero connected
    /// apart from one or more.
    /// </summary>
    public static string GlifoDoCabecalho(FaseDoServidor fase, int conectados) => fase switch
    {
        FaseDoServidor.Iniciando => "\uE895",
        FaseDoServidor.ForaDoAr  => "\uE7BA",
        _                        => conectados == 0 ? "\uE8EA" : "\uEBDE",
    };

    /// <summary>
    /// This must stay in step with TomDoPonto over the same cases, but the tones differ. While
    /// starting, the glyph is Apagado and the dot is Aviso. With zero connected, the glyph is
    /// Neutro and the dot is Aviso.
    /// </summary>
    public static TomDaCortina TomDoGlifo(FaseDoServidor fase, int conectados) => fase switch
    {
        FaseDoServidor.Iniciando => TomDaCortina.Apagado,
        FaseDoServidor.ForaDoAr  => TomDaCortina.Negativo,
        _                        => conectados == 0 ? TomDaCortina.Neutro : TomDaCortina.Acento,
    };

    /// <summary>
    /// A server that is up with nothing connected gets the same warning dot as one still starting.
    /// </summary>
    public static TomDaCortina TomDoPonto(FaseDoServidor fase, int conectados) => fase switch
    {
        FaseDoServidor.Iniciando => TomDaCortina.Aviso,
        FaseDoServidor.ForaDoAr  => TomDaCortina.Negativo,
        _                        => conectados == 0 ? TomDaCortina.Aviso : TomDaCortina.Positivo,
    };

    /// <summary>
    /// O rabicho do "Enviar área de transferência". Sem aparelho: diz por que, em vez de um item que aparece e não responde. Um só: o item sozinho.
    /// Vários: um item por aparelho e, por último, o que pede os conectados de uma vez só.
    /// </summary>
    public static MontagemDoItem Clipboard(IEnumerable<SendTargetItem> conectados)
    {
        var itens = BandejaDoClipboard.Montar(conectados);
        // A disabled result becomes a greyed item whose hint says no device is connected, instead
        // of an item that shows and does nothing.
        if (!itens.Habilitado)
            return MontagemDoItem.Apagado(CortinaTextos.T(CortinaTextos.NenhumAparelhoConectado));

        var submenu = itens.Submenu;
        // A null Submenu means a single target, so the item acts on its DeviceId without asking.
        if (submenu == null)
            return MontagemDoItem.Para(itens.DeviceId);

        var lista = new List<OpcaoDoItem>();
        lista.AddRange(submenu.Select(d => new OpcaoDoItem(d.DeviceId, d.Rotulo)));
        lista.Add(new OpcaoDoItem(Todos, CortinaTextos.T(CortinaTextos.TodosOsConectados)));

        return MontagemDoItem.Em(lista);
    }

    /// <summary>
    /// O "Espelhar tela", só para o Android. Um aparelho e o item age nele de cara; vários e ele pergunta qual.
    /// Nenhum Android: diz o que falta.
    /// </summary>
    public static MontagemDoItem Espelho(IEnumerable<SendTargetItem> androids, int conectados)
    {
        // This uses the same order as Titulo and the clipboard list, so menus and header agree.
        var naOrdem = NaOrdem(androids);
        // With no Android, the hint depends on the total count. For example, conectados 2 with no
        // Android gives SoOAndroid, and conectados 0 gives NenhumAparelhoConectado.
        return naOrdem.Count switch
        {
            0 => MontagemDoItem.Apagado(CortinaTextos.T(conectados > 0 ? CortinaTextos.SoOAndroid : CortinaTextos.NenhumAparelhoConectado)),
            1 => MontagemDoItem.Para(naOrdem[0].DeviceId),
            _ => MontagemDoItem.Em(naOrdem.Select(a => new OpcaoDoItem(a.DeviceId, a.DisplayName)).ToList()),
        };
    }

    /// <summary>O item do Monitor na bandeja. Nenhum tablet: diz por que o item não responde; convidando: fica apagado;
    /// um tablet: o item age nele de cara; vários: um item por tablet.</summary>
    public static MontagemDoItem Monitor(IEnumerable<ScreenTabletItem> tablets, bool convidando)
    {
        // Same ordering rule as NaOrdem, written out because the items are ScreenTabletItem.
        var tabletsNaOrdem = tablets
            .OrderBy(t => t.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(t => t.DeviceId, StringComparer.Ordinal)
            .ToList();
        // The empty check runs before convidando, so "no tablet" wins over inviting.
        if (tabletsNaOrdem.Count == 0)
            return MontagemDoItem.Apagado(ScreenTextos.T("Nenhum tablet conectado"));
        // While inviting, the item is disabled with a null hint, even when tablets are present.
        if (convidando)
            return MontagemDoItem.Apagado(null);
        // A single tablet is acted on directly, with no submenu.
        if (tabletsNaOrdem.Count == 1)
            return MontagemDoItem.Para(tabletsNaOrdem[0].DeviceId);

        var lista = new List<OpcaoDoItem>();
        lista.AddRange(tabletsNaOrdem.Select(t => new OpcaoDoItem(t.DeviceId, t.DisplayName)));

        return MontagemDoItem.Em(lista);
    }

    /// <summary>O alerta do Monitor na bandeja: a linha aparece quando a sessão falhou ou quando há mensagem.</summary>
    public static string AlertaDoMonitor(Obvevo.Core.Screen.Api.ScreenPhase fase, string mensagem, string linha) =>
        fase is Obvevo.Core.Screen.Api.ScreenPhase.Failed || mensagem.Length > 0 ? linha : string.Empty;

    /// <summary>O tom da sessão do Monitor na bandeja: positivo ao transmitir; aviso se travada, pausada ou aguardando
    /// o consentimento; acento no resto.</summary>
    public static TomDaCortina TomDaSessao(Obvevo.Core.Screen.Api.ScreenPhase fase) => fase switch
    {
        Obvevo.Core.Screen.Api.ScreenPhase.Streaming => TomDaCortina.Positivo,
        Obvevo.Core.Screen.Api.ScreenPhase.Locked or
        Obvevo.Core.Screen.Api.ScreenPhase.Paused or
        Obvevo.Core.Screen.Api.ScreenPhase.AwaitingConsent => TomDaCortina.Aviso,
        _ => TomDaCortina.Acento,
    };

    /// <summary>O destaque do <c>Organizar</c>: vazio quando nenhum aparelho ficou sem borda, senão quantos ficaram.</summary>
    public static string DestaqueDoOrganizar(int semBorda) => semBorda switch
    {
        <= 0 => string.Empty,
        1    => ArrastoTextos.T("1 aparelho sem borda"),
        _    => ArrastoTextos.F("%s aparelhos sem borda", semBorda),
    };

    /// <summary>O aviso de estado da licença, traduzido pelas frases da cortina.</summary>
    public static string AvisoDeLicenca(string aviso) => CortinaTextos.T(aviso);

    /// <summary>O título de uma linha de Transferência: a contagem quando vieram dois ou mais arquivos, senão o título do arquivo.</summary>
    public static string TituloDaTransferencia(string titulo, int arquivos) =>
        arquivos > 1 ? CortinaTextos.F(CortinaTextos.VariosArquivos, arquivos) : titulo;

    /// <summary>As últimas Transferências da bandeja: as primeiras <see cref="Recentes"/> das terminadas.</summary>
    public static IReadOnlyList<T> OsRecentes<T>(IEnumerable<T> terminadas)
    {
        var lista = new List<T>();
        // Input order is kept. Fewer than Recentes items, or none, gives a shorter or empty list.
        lista.AddRange(terminadas.Take(Recentes));

        return lista;
    }
}
