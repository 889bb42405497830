namespace Obvevo.App.ViewModels;

/// <summary>
/// Os rótulos da cortina para a tela ligar: cada um traduz a frase no idioma escolhido no momento da leitura.
/// </summary>
public sealed class CortinaRotulos
{
    /// <summary>
    /// Each property translates on every read, so a binding picks up the current
    /// ScreenTextos.EmIngles when it reads again.
    /// </summary>
    public string Reconectar => CortinaTextos.T(CortinaTextos.Reconectar);
    public string Ajustes => CortinaTextos.T(CortinaTextos.Ajustes);
    public string AbrirAjustesDeLicenca => CortinaTextos.T(CortinaTextos.AbrirAjustesDeLicenca);
    public string EscolherArquivos => CortinaTextos.T(CortinaTextos.EscolherArquivos);
    public string NenhumAparelhoConectado => CortinaTextos.T(CortinaTextos.NenhumAparelhoConectado);
    public string ConecteNaMesmaRede => CortinaTextos.T(CortinaTextos.ConecteNaMesmaRede);
    public string EmAndamento => CortinaTextos.T(CortinaTextos.EmAndamento);
    public string Recentes => CortinaTextos.T(CortinaTextos.Recentes);
    public string Abrir => CortinaTextos.T(CortinaTextos.Abrir);
    /// <summary>
    /// This goes through ArrastoTextos, so its English lives in that table, not in
    /// CortinaTextos.Todas.
    /// </summary>
    public string MostrarNoExplorador => ArrastoTextos.T("Mostrar no Explorador");
    public string CopiarCaminho => CortinaTextos.T(CortinaTextos.CopiarCaminho);
    public string CliqueParaAbrir => CortinaTextos.T(CortinaTextos.CliqueParaAbrir);
}
