using Obvevo.Core.Novidades;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Uma seção das novidades já em forma de texto
/// </summary>
/// <param name="Cabecalho">Texto acima do título</param>
/// <param name="Titulo">Título em destaque. Vazio quando a versão não tem título</param>
/// <param name="Principal">Se é a versão que está sendo aberta agora</param>
/// <param name="Itens">As linhas, na ordem em que vieram</param>
public sealed record SecaoDasNovidades(
	string Cabecalho,
	string Titulo,
	bool Principal,
	IReadOnlyList<LinhaDasNovidades> Itens)
{
	/// <summary>Falso quando a versão não tem título, para a tela pular o bloco no meio do caminho, sem buraco</summary>
	public bool TemTitulo => Titulo.Length > 0;
}

/// <summary>
/// Uma linha das novidades, com o destaque e o texto
/// </summary>
/// <param name="Destaque">O destaque da linha, ou vazio quando ela não tem</param>
/// <param name="Texto">O texto da linha</param>
public sealed record LinhaDasNovidades(string Destaque, string Texto);

/// <summary>
/// As novidades já em forma de texto, para a janela desenhar sem conhecer
/// o que é uma versão, uma seção ou uma linha.
/// Tudo que ela mostra sai daqui, já na cópia do idioma escolhido
/// </summary>
public sealed class NovidadesDaJanela
{
	/// <summary>
	/// Every text is resolved once, here, in the language chosen at that moment. The properties
	/// have no setter, so after a language change the window needs a new instance to show the other
	/// copy.
	/// </summary>
	public NovidadesDaJanela(IReadOnlyList<NovidadeDaVersao> versoes)
	{
		// Turning versions into sections is left to NovidadesTextos, so the window only ever sees
		// SecaoDasNovidades and never NovidadeDaVersao.
		Secoes = NovidadesTextos.Secoes(versoes);
		TituloDaJanela = NovidadesTextos.T("Novidades do Obvevo");
		Entendi = NovidadesTextos.T("Entendi");
		VerTodas = NovidadesTextos.T("Ver todas as novidades");
		Endereco = NovidadesTextos.EnderecoNoIdioma;
	}

	/// <summary>As seções das versões, com o que cada uma tem para mostrar</summary>
	public IReadOnlyList<SecaoDasNovidades> Secoes { get; }

	/// <summary>Título da janela, na cópia do idioma escolhido</summary>
	public string TituloDaJanela { get; }

	/// <summary>O botão que fecha a janela</summary>
	public string Entendi { get; }

	/// <summary>O botão que abre a página no navegador</summary>
	public string VerTodas { get; }

	/// <summary>O endereço da página das novidades, no idioma escolhido</summary>
	public string Endereco { get; }
}
