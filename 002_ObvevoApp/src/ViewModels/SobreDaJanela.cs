using Obvevo.Core;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Os textos da janela Sobre, separados do código que a monta para poderem ser conferidos.
///
/// O nome do produto não passa pela tradução, e os endereços, a legenda e o caminho do arquivo de terceiros vêm juntos para a janela não repetir nenhum deles.
/// </summary>
public sealed class SobreDaJanela
{
    public const string EnderecoComoInstalar = "https://monitor-tablet.example/instalar";
    public const string EnderecoComoInstalarEmIngles = "https://monitor-tablet.example/en/install.html";
    public const string EnderecoTermos = "https://monitor-tablet.example/termos.html";
    public const string EnderecoPrivacidade = "https://monitor-tablet.example/privacidade.html";
    public const string EnderecoDoSite = "https://monitor-tablet.example";
    public const string ArquivoDeTerceiros = "AVISOS-DE-TERCEIROS.txt";

    /// <summary>
    /// The id is fixed for the life of this object and is shown only through Identidade.
    /// </summary>
    public SobreDaJanela(string deviceId) => _deviceId = deviceId;

    public string TituloDaJanela => CortinaTextos.T("Sobre o Obvevo");
    public string Nome => "Obvevo";
    public string Versao => CortinaTextos.F("Versão %s", VersaoDoApp.Atual);
    public string Direitos => CortinaTextos.T("© 2026 Fenteto Serviços Tech");
    public string Identidade => CortinaTextos.F("este PC · %s", _deviceId);
    /// <summary>
    /// Site differs from EnderecoDoSite only by having no scheme.
    /// </summary>
    public string Site => "monitor-tablet.example";

    public string ComoInstalar => CortinaTextos.T("Como instalar e usar");
    public string TermosDeUso => CortinaTextos.T("Termos de uso");
    public string Privacidade => CortinaTextos.T("Privacidade");
    public string SoftwareDeTerceiros => CortinaTextos.T("Software de terceiros");
    public string Fechar => CortinaTextos.T("Fechar");

    private string _deviceId;

    /// <summary>O endereço da página de instalar na versão que o usuário está lendo.</summary>
    public string EnderecoDeComoInstalar
        => ScreenTextos.EmIngles ? EnderecoComoInstalarEmIngles : EnderecoComoInstalar;

    /// <summary>Onde está o arquivo de terceiros junto ao app, ou <c>null</c> numa instalação que não o traz.</summary>
    public string? CaminhoDeTerceiros
    {
        get
        {
            // AppContext.BaseDirectory is the app's own folder, not the working directory, so the
            // file is found however the app was launched.
            var caminho = Path.Combine(AppContext.BaseDirectory, ArquivoDeTerceiros);
            // The disk is checked on every read, and TemTerceiros reads this property again.
            return File.Exists(caminho) ? caminho : null;
        }
    }

    public bool TemTerceiros => CaminhoDeTerceiros is not null;
}
