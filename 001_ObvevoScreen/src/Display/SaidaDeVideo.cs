using Obvevo.Core.Screen.Api;

namespace Obvevo.Screen.Display;

/// <summary>
/// Um dispositivo de saída <em>de vídeo</em> do desktop — o que o Windows
/// chama de <c>\\.\DISPLAY1</c>, com posição, escala e taxa atuais. Monitor
/// externo, projetor, placas de captura (AVerMedia, Elgato…) expõem o mesmo
/// DXGI e entram igual.
/// </summary>
/// <remarks>
/// Imutável e com igualdade por valor de propósito: a lista é refrescada
/// periodicamente e só se age quando "nada muda" deixa de valer — é a estrutura
/// que decide *se* mudou, e varrer várias vezes por minuto não pode gerar falso
/// positivo por causa de uma referência nova.
/// </remarks>
public sealed record SaidaDeVideo
{
    /// <summary>Nome GDI (<c>\\.\DISPLAY1</c>) — o ponto de área de trabalho do protocolo.</summary>
    public required string GdiName { get; init; }

    /// <summary>Nome amigável (fabricante/modelo) quando a placa o informa; senão o GDI.</summary>
    public required string Nome { get; init; }

    /// <summary>Retângulo no desktop virtual, em pixels.</summary>
    public required PixelRect Bounds { get; init; }

    /// <summary>É a do teclado/mouse. O resto é "outras telas" para o tablet.</summary>
    public required bool Principal { get; init; }

    /// <summary>Escala do Windows aplicada sobre a resolução física (100, 125, 150…).</summary>
    public int EscalaPercent { get; init; } = 100;

    /// <summary>Hz — expresso em <c>double</c> porque NTSC é 59,94.</summary>
    public double? HzAtual { get; init; }

    /// <summary>0/90/180/270.</summary>
    public int RotacaoGraus { get; init; }

    /// <summary>Adaptador DXGI que a expõe (GPU, iGPU ou <em>pipeline</em> de captura).</summary>
    public string Adaptador { get; init; } = "";

    /// <summary>
    /// LUID do adaptador: estável no boot, trocando GPU muda. Junto do GDI
    /// para detectar "recriei a captura no mesmo DISPLAY, mas em outra GPU".
    /// 0 sem o dado.
    /// </summary>
    public long AdaptadorLuid { get; init; }

    /// <summary>Como o monitor chega ao adaptador (HDMI, DisplayPort…); null quando não se conhece.</summary>
    public string? Conexao { get; init; }

    /// <summary>
    /// Painel embutido (notebook); usado por <see cref="TamanhoFisico.De"/>
    /// para decidir de onde vem o tamanho físico.
    /// </summary>
    public bool Embutida { get; init; }
    /// <summary>
    /// Null when unknown, and the report prints "-". Because the record compares by value, a change
    /// here alone makes a refreshed output differ from the previous one.
    /// </summary>
    public int? DpiBruto { get; init; }

    /// <summary>
    /// Identificador da instância do monitor — o DISPLAY é reindexado
    /// em cada varredura e <b>não identifica</b> a saída entre duas leituras.
    /// </summary>
    public string? Instancia { get; init; }

    /// <summary>EDID da saída; null quando a placa não o expõe.</summary>
    public EdidInfo? Edid { get; init; }

    /// <summary>
    /// Identidade estável da saída para lembrar a escolha entre conexões.
    /// Não inclui a posição nem o adaptador de propósito: reconectar
    /// num cabo diferente, ou virar o monitor de lado, não pode cair na tela
    /// errada. Sem instância nem EDID o GDI é a falta de coisa melhor.
    /// </summary>
    public string Chave =>
        Instancia is { } inst ? $"inst:{inst}"
        : Edid?.Chave is { } edid ? $"edid:{edid}"
        : $"gdi:{GdiName}";
}
