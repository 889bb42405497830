using Obvevo.App.Arrasto;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Um aparelho (ou o PC) na tela do 'Organizar', já traduzido pelo modelo em algo que a tela consegue desenhar,
/// sem precisar entender o protocolo da AirDroid
/// </summary>
/// <param name="Bordas4">Se o aparelho alcança as 4 bordas da tela do PC; <c>false</c> quando só entra pelas laterais</param>
/// <param name="ArrastoLigado">Se o arrasto está ligado para o aparelho. Com ele desligado, o aparelho aparece apagado</param>
public sealed record AparelhoDoOrganizar(string DeviceId, string Nome, string Plataforma, bool Conectado,
	bool? Bordas4, DragScreen Tela, bool ArrastoLigado = true)
{
	/// <summary>Desconectado ou com o arrasto desligado, o cartão do aparelho aparece apagado</summary>
	public bool Apagado => !Conectado || !ArrastoLigado;

	/// <summary>A AirDroid não informa o tamanho da tela de iPhone e iPad; quando isso acontece, o aparelho entra pelo lado comprido da tela do PC</summary>
	public bool SoNasLaterais => Bordas4 == false;

	/// <summary>
	/// Recomputed on every read from Plataforma, Tela and Nome, not stored, so record equality
	/// ignores it and a `with` copy always reflects its own fields.
	/// </summary>
	public TipoDeAparelho Tipo => GeometriaDoOrganizar.TipoDe(Plataforma, Tela, Nome);
	/// <summary>
	/// Depends only on Plataforma. In the label below, Notebook and DeMesa ignore it, and any type
	/// not listed falls to the phone label.
	/// </summary>
	public SistemaDoAparelho Sistema => GeometriaDoOrganizar.SistemaDe(Plataforma);

	/// <summary>O que o aparelho é, no idioma escolhido (Celular Android, iPad, PC com Windows...)</summary>
	public string RotuloDoTipo => ArrastoTextos.T(Tipo switch
		{
			TipoDeAparelho.Notebook => "Mac",
			TipoDeAparelho.DeMesa => "PC com Windows",
			TipoDeAparelho.Tablet => Sistema == SistemaDoAparelho.Apple ? "iPad" : "Tablet Android",
			_ => Sistema == SistemaDoAparelho.Apple ? "iPhone" : "Celular Android",
		});
}
