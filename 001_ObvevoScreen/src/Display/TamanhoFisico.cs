namespace Obvevo.Screen.Display;

/// <summary>O tamanho da imagem do monitor em milímetros e de onde ele saiu.</summary>
public readonly record struct TamanhoFisico(double LarguraMm, double AlturaMm, string Fonte)
{
    /// <summary>
    /// Do EDID quando ele diz; o painel embutido confia primeiro no descritor em mm (o do
    /// painel), o monitor externo no tamanho em cm do cabeçalho. Sem EDID, pelo DPI cru; sem
    /// ele, pela escala do Windows sobre 96 DPI. O EDID vem na orientação do painel e segue a
    /// rotação da saída.
    /// </summary>
    public static TamanhoFisico De(SaidaDeVideo s)
    {
        var e = s.Edid;
        var mm = e is { LarguraMm: > 0, AlturaMm: > 0 } ? new TamanhoFisico(e.LarguraMm.Value, e.AlturaMm.Value, "edid-mm") : (TamanhoFisico?)null;
        var cm = e is { LarguraCm: > 0, AlturaCm: > 0 } ? new TamanhoFisico(e.LarguraCm * 10, e.AlturaCm * 10, "edid-cm") : (TamanhoFisico?)null;
        if ((s.Embutida ? mm ?? cm : cm ?? mm) is { } edid)
            return s.RotacaoGraus is 90 or 270 ? edid with { LarguraMm = edid.AlturaMm, AlturaMm = edid.LarguraMm } : edid;

        var (dpi, fonte) = s.DpiBruto is > 0 and { } bruto ? (bruto, "dpi") : (96d * s.EscalaPercent / 100, "escala");
        return new TamanhoFisico(s.Bounds.Width * 25.4 / dpi, s.Bounds.Height * 25.4 / dpi, fonte);
    }
}
