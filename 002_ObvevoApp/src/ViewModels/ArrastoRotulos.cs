/*
 * Exposes the static texts of the drag settings and arrange screens as instance properties that a
 * XAML binding can reach. Each getter reads its text through ArrastoTextos.T, so the Portuguese
 * constant is swapped for its English entry when the system is in English. The getters keep no
 * state and translate again on every read. Nothing here raises change notifications, so a bound
 * label shows whatever T returned when the binding read it.
 */
namespace Obvevo.App.ViewModels;

/// <summary>Rótulos da tela de Ajustes do arrasto: o ArrastoTextos estático, no formato que
/// o XAML liga direto, uma propriedade por texto.</summary>
public sealed class ArrastoRotulos
{
    /// <summary>
    /// Each getter hands T the Portuguese constant itself as the lookup key, so a constant with no
    /// matching entry in ArrastoTextos.Todas comes back in Portuguese.
    /// </summary>
    public string SecaoArrastar => ArrastoTextos.T(ArrastoTextos.SecaoArrastar);
    public string ApoioDosAjustes => ArrastoTextos.T(ArrastoTextos.ApoioDosAjustes);
    public string NenhumAparelho => ArrastoTextos.T(ArrastoTextos.NenhumAparelho);
    public string PorAparelho => ArrastoTextos.T(ArrastoTextos.PorAparelho);
    public string ApoioDoOrganizar => ArrastoTextos.T(ArrastoTextos.ApoioDoOrganizar);
    public string OrganizarAparelhos => ArrastoTextos.T(ArrastoTextos.OrganizarAparelhos);
    public string TituloDoOrganizar => ArrastoTextos.T(ArrastoTextos.TituloDoOrganizar);
    public string CaminhoDoOrganizar => ArrastoTextos.T(ArrastoTextos.CaminhoDoOrganizar);
    public string ApoioDoArranjo => ArrastoTextos.T(ArrastoTextos.ApoioDoArranjo);
    public string ListaDeAparelhos => ArrastoTextos.T(ArrastoTextos.ListaDeAparelhos);
    public string NenhumLigado => ArrastoTextos.T(ArrastoTextos.NenhumLigado);
    public string DicaDoArranjo => ArrastoTextos.T(ArrastoTextos.DicaDoArranjo);
    public string DesfazerMudancas => ArrastoTextos.T(ArrastoTextos.DesfazerMudancas);
    public string Pronto => ArrastoTextos.T(ArrastoTextos.Pronto);
    public string Esquerda => ArrastoTextos.T(ArrastoTextos.Esquerda);
    public string Direita => ArrastoTextos.T(ArrastoTextos.Direita);
    public string EmCima => ArrastoTextos.T(ArrastoTextos.EmCima);
    public string Embaixo => ArrastoTextos.T(ArrastoTextos.Embaixo);
    public string SemBorda => ArrastoTextos.T(ArrastoTextos.SemBorda);
    public string CorDeCadaBorda => ArrastoTextos.T(ArrastoTextos.CorDeCadaBorda);
    public string ApoioDasCores => ArrastoTextos.T(ArrastoTextos.ApoioDasCores);
    public string TituloDaCor => ArrastoTextos.T(ArrastoTextos.TituloDaCor);
}
