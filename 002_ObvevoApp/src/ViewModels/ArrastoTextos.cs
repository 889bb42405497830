/*
 * Keeps every Portuguese text of the screen-drag feature as a constant that is both the displayed
 * wording and the key for its English version. Todas pairs each text with its translation, and the
 * Ingles dictionary built from it lets T return English when ScreenTextos.EmIngles is set. F
 * translates first and then fills the %s marks through ScreenTextos.Preencher. The remaining
 * helpers turn drag sides, colours, refusal reasons, counts and file names into display text. Each
 * helper passes its chosen constant through T, so language selection happens in one place.
 */
using System.IO;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>Textos da tela do arrasto, em português; T devolve a versão em inglês quando o
/// sistema está em inglês.</summary>
public static class ArrastoTextos
{
    /// <summary>
    /// T compares each value ordinally against the keys in Ingles. A text is translated only if
    /// Todas carries exactly the same Portuguese, down to case, accents and non-breaking spaces;
    /// otherwise it is shown in Portuguese.
    /// </summary>
    public const string SecaoArrastar = "ARRASTAR ENTRE TELAS";
    /// <summary>
    /// The + only splits the line; concatenating string constants is itself a compile-time
    /// constant, so the joined text still serves as a single key.
    /// </summary>
    public const string ApoioDosAjustes = "Encoste o celular ao lado do PC e arraste uma foto até a borda dele: ela atravessa para a tela "
                                          + "do PC. Daqui para lá, solte o arquivo encostado na borda do conjunto de telas em que o aparelho "
                                          + "está; com um monitor ao lado do PC, na borda de fora do monitor.";
    public const string NenhumAparelho = "Nenhum aparelho que arraste com este PC.";
    public const string PorAparelho = "Por aparelho";
    public const string ApoioDoOrganizar = "Diga em que borda do PC fica cada aparelho: à esquerda, à direita, em cima ou embaixo.";
    public const string OrganizarAparelhos = "Organizar aparelhos…";
    /// <summary>
    /// ItemDaBandeja fills this %s with the count text. With 1 it uses UmSemBorda, and with 3 F
    /// first fills VariosSemBorda with 3 and then places that result here. With 0 or less it uses
    /// the plain OrganizarAparelhos, with no parentheses.
    /// </summary>
    public const string OrganizarComSoltos = "Organizar aparelhos… (%s)";
    public const string UmSemBorda = "1 aparelho sem borda";
    public const string VariosSemBorda = "%s aparelhos sem borda";
    public const string TituloDoOrganizar = "Organizar aparelhos";
    public const string CaminhoDoOrganizar = "AJUSTES · ARRASTAR ENTRE TELAS";
    public const string ApoioDoArranjo = "Arraste cada aparelho para o lado do PC onde ele fica na sua mesa. Cada borda leva a um aparelho: "
                                         + "a foto que você arrastar até ela atravessa para ele, e o que vem dele entra por ela.";
    public const string EstePc = "Este PC";
    public const string RotuloSemBorda = "SEM BORDA";
    public const string TodosComBorda = "Todos os aparelhos já têm uma borda.";
    public const string NenhumLigado = "Nenhum aparelho com o arrasto ligado.";
    public const string ListaDeAparelhos = "APARELHOS";
    public const string Esquerda = "Esquerda";
    public const string Direita = "Direita";
    public const string EmCima = "Em cima";
    public const string Embaixo = "Embaixo";
    public const string SemBorda = "Sem borda";
    /// <summary>
    /// These are the lowercase origin forms used by DaBorda. In English they become the bare side
    /// names left, right, top and bottom.
    /// </summary>
    public const string DaEsquerda = "da esquerda";
    public const string DaDireita = "da direita";
    public const string DeCima = "de cima";
    public const string DeBaixo = "de baixo";
    public const string DicaDoArranjo = "Arrastar para uma borda que já tem aparelho troca os dois de lugar. Ao longo da borda, o aparelho fica "
                                        + "onde você soltar, como em Organizar monitores: é por ali que a foto entra.";
    public const string DesfazerMudancas = "Desfazer mudanças";
    public const string Pronto = "Pronto";
    public const string TrocarCom = "Trocar com %s";
    public const string BordaDe = "Borda de %s";
    public const string AindaSoNasLaterais = "Em cima e embaixo ainda não funcionam com o %s; os arquivos atravessam pelas laterais.";
    public const string EstadoParado = "Cada borda leva a um aparelho. Arrastar para uma borda ocupada troca os dois de lugar.";
    public const string SolteSemBorda = "Solte para deixar %s sem borda.";
    public const string SolteParaTrocar = "Solte para trocar de lugar com %s.";
    public const string SolteNaBorda = "Solte para usar a borda %s do PC.";
    public const string LeveAteUmaBorda = "Leve até uma borda do PC.";
    public const string AparelhoNaBorda = "%s, na borda %s. Arraste para mudar de lugar.";
    public const string AparelhoSemBorda = "%s, sem borda. Arraste para mudar de lugar.";
    /// <summary>
    /// Platform names, one per kind of device. iPhone, iPad and Mac read the same in both languages
    /// but still go through T like every other text.
    /// </summary>
    public const string CelularAndroid = "Celular Android";
    public const string TabletAndroid = "Tablet Android";
    public const string IPhone = "iPhone";
    public const string IPad = "iPad";
    public const string Mac = "Mac";
    public const string PcComWindows = "PC com Windows";
    public const string Desconectado = "%s ·\u00A0desconectado";
    public const string ArrastoDesligado = "%s ·\u00A0arrasto desligado";
    public const string DesconectadoFalado = "Desconectado.";
    public const string ArrastoDesligadoFalado = "Arrasto desligado.";
    public const string CorDeCadaBorda = "Cor de cada borda";
    public const string ApoioDasCores = "A cor acende a faixa da borda e o brilho do aparelho que está nela.";
    public const string TituloDaCor = "Cor da borda";
    public const string Branco = "Branco";
    public const string Vermelho = "Vermelho";
    public const string Laranja = "Laranja";
    public const string Amarelo = "Amarelo";
    public const string Verde = "Verde";
    public const string Azul = "Azul";
    public const string Lilas = "Lilás";
    public const string Rosa = "Rosa";
    /// <summary>
    /// TituloDoPouso uses this only when more than one path arrived, so 4 paths give this template
    /// filled with 4. A single path shows its shortened file name instead, and an empty list gives
    /// an empty title.
    /// </summary>
    public const string ArquivosSalvos = "%s arquivos salvos";
    public const string MostrarNoExplorador = "Mostrar no Explorador";
    public const string AteItensPorVez = "Até %s itens por vez";
    /// <summary>
    /// DaRecusa reaches the two Mac-specific texts below only when it is called with doMac set to
    /// true. With the default false, a Disabled refusal gets this generic text instead.
    /// </summary>
    public const string RecusaDesligado = "O arrasto está desligado no aparelho";
    public const string RecusaOcupado = "O aparelho está recebendo outro arrasto";
    public const string RecusaFalhou = "O aparelho não recebeu o arrasto";
    public const string RecusaLicencaDoMac = "O Obvevo do Mac precisa ser ativado. Veja no Mac.";
    public const string RecusaDesligadoNoMac = "O arrasto está desligado para este PC nos Ajustes do Obvevo no Mac.";

    /// <summary>
    /// The &amp;&amp; short-circuits, so in Portuguese the dictionary is never consulted. In
    /// English, a text with no entry falls back to its Portuguese original rather than failing.
    /// </summary>
    public static string T(string pt) => ScreenTextos.EmIngles && Ingles.TryGetValue(pt, out string? en) ? en : pt;
    /// <summary>
    /// Translation happens before filling, so it is the English template's %s that gets filled. The
    /// values are not translated here, which is why ItemDaBandeja passes inner texts that have
    /// already gone through T or F.
    /// </summary>
    public static string F(string pt, params object[] valores) => ScreenTextos.Preencher(T(pt), valores);

    /// <summary>
    /// Arm order matters: the doMac guards must come before the plain Disabled arm. License
    /// from a device that isn't a Mac shows RecusaFalhou, and so does any reason without an arm,
    /// including values added to the enum.
    /// </summary>
    public static string DaRecusa(DragRefuseReason motivo, bool doMac = false) => T(motivo switch
    {
        // A falta de licença só tem texto próprio quando a recusa vem do Mac.
        DragRefuseReason.License when doMac   => RecusaLicencaDoMac,
        DragRefuseReason.Disabled when doMac    => RecusaDesligadoNoMac,
        DragRefuseReason.Disabled               => RecusaDesligado,
        DragRefuseReason.Busy               => RecusaOcupado,             // o aparelho já está recebendo outro arrasto
        _                                         => RecusaFalhou,
    });

    /// <summary>
    /// The discard arm covers Bottom and also any value other than Left, Right and Top, so an
    /// unexpected side is named Embaixo rather than raising an error. DaBorda follows the same
    /// pattern.
    /// </summary>
    public static string NomeDaBorda(DragSide borda) => T(borda switch
    {
        DragSide.Left  => Esquerda,
        DragSide.Right => Direita,
        DragSide.Top   => EmCima,
        _              => Embaixo,
    });

    /// <summary>
    /// Any colour not listed above, including an undefined enum value, falls into the Branco arm.
    /// </summary>
    public static string NomeDaCor(CorDaBorda cor) => T(cor switch
    {
        CorDaBorda.Red => Vermelho,
        CorDaBorda.Orange => Laranja,
        CorDaBorda.Yellow => Amarelo,
        CorDaBorda.Green => Verde,
        CorDaBorda.Blue => Azul,
        CorDaBorda.Lilac => Lilas,
        CorDaBorda.Pink => Rosa,
        _                   => Branco,
    });

    /// <summary>
    /// Each half is translated on its own, and the two are joined with a fixed ": ". Left with Red
    /// therefore reads "Esquerda: Vermelho" in Portuguese and "Left: Red" in English.
    /// </summary>
    public static string BordaComCor(DragSide borda, CorDaBorda cor) => $"{NomeDaBorda(borda)}: {NomeDaCor(cor)}";

    /// <summary>Advérbio de origem do arrasto, em minúsculas: "Soltar arquivos da esquerda".</summary>
    public static string DaBorda(DragSide borda) => T(borda switch
    {
        DragSide.Left  => DaEsquerda,
        DragSide.Right => DaDireita,
        DragSide.Top   => DeCima,
        _              => DeBaixo,
    });

    /// <summary>"Organizar aparelhos…", com o total de aparelhos sem borda entre parênteses
    /// quando há algum.</summary>
    public static string ItemDaBandeja(int soltos) => soltos switch
    {
        <= 0 => T(OrganizarAparelhos),
        1 => F(OrganizarComSoltos, T(UmSemBorda)),
        _ => F(OrganizarComSoltos, F(VariosSemBorda, soltos)),
    };

    /// <summary>O título do pouso: o nome do arquivo, e o total quando foi mais de um.</summary>
    public static string TituloDoPouso(IReadOnlyList<string> caminhos)
        => caminhos.Count > 1 ? F(ArquivosSalvos, caminhos.Count) : Encurtado(caminhos.Count == 1 ? Path.GetFileName(caminhos[0]) : string.Empty);

    /// <summary>O nome cortado no meio: o fim do nome é o que diz o tipo (".jpg") e não pode sumir.</summary>
    public static string Encurtado(string nome, int maximo = 30)
    {
        // Names that already fit, including an empty one, are returned unchanged. The limit counts
        // UTF-16 characters.
        if (nome.Length <= maximo)
            return nome;
        // frente is the tail length, and the head gets what is left after the tail and the
        // one-character ellipsis, so the result is exactly maximo long. With the default 30,
        // frente is 30/2-1 = 14 and the head is 30-14-1 = 15: a 40-character name keeps its first
        // 15 characters, then "…", then its last 14. With 31 the head grows to 16.
        int frente = maximo / 2 - 1;
        // The tail is copied whole from the end of the name, so an extension such as ".jpg"
        // survives the cut. The spans feed Concat directly, with no intermediate substrings.
        return string.Concat(nome.AsSpan(0, maximo - frente - 1), "…", nome.AsSpan(nome.Length - frente));
    }

    /// <summary>A extensão do arquivo em maiúsculas; "•••" quando não há extensão, ela é longa
    /// demais ou tem algo além de letras e dígitos.</summary>
    public static string RotuloDoTipo(string nome)
    {
        // GetExtension gives only the last extension with its dot, or an empty string when there
        // is none. So "foto.tar.gz" yields "gz", and a name without a dot yields an empty type.
        string tipo = Path.GetExtension(nome).TrimStart('.');
        // The label needs one to five ASCII letters or digits. "jpeg" passes, while "backup" (six
        // letters) or an extension with an accent, hyphen or space falls back to the bullets.
        if (tipo.Length is 0 or > 5 || !tipo.All(char.IsAsciiLetterOrDigit))
            return "•••";
        // The invariant culture keeps the label the same whatever the user's culture, so "jpg"
        // always becomes "JPG".
        return tipo.ToUpperInvariant();
    }

    /// <summary>Cada texto com a versão em português e em inglês.</summary>
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        new(SecaoArrastar, "ARRASTAR ENTRE TELAS", "DRAG BETWEEN SCREENS"),
        new(ApoioDosAjustes,
            "Encoste o celular ao lado do PC e arraste uma foto até a borda dele: ela atravessa para a tela "
            + "do PC. Daqui para lá, solte o arquivo encostado na borda do conjunto de telas em que o aparelho "
            + "está; com um monitor ao lado do PC, na borda de fora do monitor.",
            "Put your phone next to the PC and drag a photo to its edge: it crosses over to the PC's screen. "
            + "To go the other way, drop the file right against the edge of your set of screens where the "
            + "device sits; with a monitor beside the PC, against the monitor's outer edge."),
        new(NenhumAparelho, "Nenhum aparelho que arraste com este PC.", "No device that drags with this PC."),
        new(PorAparelho, "Por aparelho", "Per device"),
        new(ApoioDoOrganizar, "Diga em que borda do PC fica cada aparelho: à esquerda, à direita, em cima ou embaixo.",
            "Tell the PC which edge each device sits at: left, right, above or below."),
        new(OrganizarAparelhos, "Organizar aparelhos…", "Arrange devices…"),
        new(OrganizarComSoltos, "Organizar aparelhos… (%s)", "Arrange devices… (%s)"),
        new(UmSemBorda, "1 aparelho sem borda", "1 device without an edge"),
        new(VariosSemBorda, "%s aparelhos sem borda", "%s devices without an edge"),
        new(TituloDoOrganizar, "Organizar aparelhos", "Arrange devices"),
        new(CaminhoDoOrganizar, "AJUSTES · ARRASTAR ENTRE TELAS", "SETTINGS · DRAG BETWEEN SCREENS"),
        new(ApoioDoArranjo,
            "Arraste cada aparelho para o lado do PC onde ele fica na sua mesa. Cada borda leva a um aparelho: "
            + "a foto que você arrastar até ela atravessa para ele, e o que vem dele entra por ela.",
            "Drag each device to the side of the PC where it sits on your desk. Each edge leads to one device: "
            + "a photo you drag to it crosses over to that device, and what comes from it enters through that edge."),
        new(EstePc, "Este PC", "This PC"),
        new(RotuloSemBorda, "SEM BORDA", "NO EDGE"),
        new(TodosComBorda, "Todos os aparelhos já têm uma borda.", "Every device already has an edge."),
        new(NenhumLigado, "Nenhum aparelho com o arrasto ligado.", "No device with dragging turned on."),
        new(ListaDeAparelhos, "APARELHOS", "DEVICES"),
        new(Esquerda, "Esquerda", "Left"),
        new(Direita, "Direita", "Right"),
        new(EmCima, "Em cima", "Top"),
        new(Embaixo, "Embaixo", "Bottom"),
        new(SemBorda, "Sem borda", "No edge"),
        new(DaEsquerda, "da esquerda", "left"),
        new(DaDireita, "da direita", "right"),
        new(DeCima, "de cima", "top"),
        new(DeBaixo, "de baixo", "bottom"),
        new(DicaDoArranjo,
            "Arrastar para uma borda que já tem aparelho troca os dois de lugar. Ao longo da borda, o aparelho fica "
            + "onde você soltar, como em Organizar monitores: é por ali que a foto entra.",
            "Dragging to an edge that already has a device swaps the two. Along the edge, the device stays where "
            + "you drop it, as in Arrange displays: that is where the photo comes in."),
        new(DesfazerMudancas, "Desfazer mudanças", "Undo changes"),
        new(Pronto, "Pronto", "Done"),
        new(TrocarCom, "Trocar com %s", "Swap with %s"),
        new(BordaDe, "Borda de %s", "Edge for %s"),
        new(AindaSoNasLaterais, "Em cima e embaixo ainda não funcionam com o %s; os arquivos atravessam pelas laterais.",
            "Top and bottom don't work with %s yet; files cross at the sides."),
        new(EstadoParado, "Cada borda leva a um aparelho. Arrastar para uma borda ocupada troca os dois de lugar.",
            "Each edge leads to one device. Dragging to an edge that's taken swaps the two."),
        new(SolteSemBorda, "Solte para deixar %s sem borda.", "Drop to leave %s without an edge."),
        new(SolteParaTrocar, "Solte para trocar de lugar com %s.", "Drop to swap places with %s."),
        new(SolteNaBorda, "Solte para usar a borda %s do PC.", "Drop to use the PC's %s edge."),
        new(LeveAteUmaBorda, "Leve até uma borda do PC.", "Bring it to an edge of the PC."),
        new(AparelhoNaBorda, "%s, na borda %s. Arraste para mudar de lugar.", "%s, at the %s edge. Drag to move it."),
        new(AparelhoSemBorda, "%s, sem borda. Arraste para mudar de lugar.", "%s, no edge. Drag to move it."),
        new(CelularAndroid, "Celular Android", "Android phone"),
        new(TabletAndroid, "Tablet Android", "Android tablet"),
        new(IPhone, "iPhone", "iPhone"),
        new(IPad, "iPad", "iPad"),
        new(Mac, "Mac", "Mac"),
        new(PcComWindows, "PC com Windows", "Windows PC"),
        new(Desconectado, "%s ·\u00A0desconectado", "%s ·\u00A0disconnected"),
        new(ArrastoDesligado, "%s ·\u00A0arrasto desligado", "%s ·\u00A0dragging off"),
        new(DesconectadoFalado, "Desconectado.", "Disconnected."),
        new(ArrastoDesligadoFalado, "Arrasto desligado.", "Dragging off."),
        new(CorDeCadaBorda, "Cor de cada borda", "Colour of each edge"),
        new(ApoioDasCores, "A cor acende a faixa da borda e o brilho do aparelho que está nela.",
            "The colour lights up the edge's strip and the glow of the device on it."),
        new(TituloDaCor, "Cor da borda", "Edge colour"),
        new(Branco, "Branco", "White"),
        new(Vermelho, "Vermelho", "Red"),
        new(Laranja, "Laranja", "Orange"),
        new(Amarelo, "Amarelo", "Yellow"),
        new(Verde, "Verde", "Green"),
        new(Azul, "Azul", "Blue"),
        new(Lilas, "Lilás", "Lilac"),
        new(Rosa, "Rosa", "Pink"),
        new(ArquivosSalvos, "%s arquivos salvos", "%s files saved"),
        new(MostrarNoExplorador, "Mostrar no Explorador", "Show in File Explorer"),
        new(AteItensPorVez, "Até %s itens por vez", "Up to %s items at a time"),
        new(RecusaDesligado, "O arrasto está desligado no aparelho", "Dragging is turned off on the device"),
        new(RecusaOcupado, "O aparelho está recebendo outro arrasto", "The device is already receiving another drag"),
        new(RecusaFalhou, "O aparelho não recebeu o arrasto", "The device didn't take the drag"),
        new(RecusaLicencaDoMac, "O Obvevo do Mac precisa ser ativado. Veja no Mac.",
            "Obvevo on the Mac needs to be activated. Check the Mac."),
        new(RecusaDesligadoNoMac, "O arrasto está desligado para este PC nos Ajustes do Obvevo no Mac.",
            "Dragging is turned off for this PC in Obvevo settings on the Mac."),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so Todas is already built when this line
    /// reads it; declared above Todas, Ingles would read a null list and the type would fail to
    /// initialize. ToDictionary throws on a duplicate Pt, so two Frase entries with the same
    /// Portuguese text would break every use of ArrastoTextos.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles = Todas.ToDictionary(f => f.Pt, f => f.En, StringComparer.Ordinal);
}
