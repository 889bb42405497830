using Obvevo.Core.Clipboard;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// Uma frase do aviso em dois lugares: na língua de dentro da caixa e na da tela do dono.
public sealed record FraseDoAviso(string Pt, string NaTela)
{
    /// A licença inexistente corta o envio antes da caixa, então fica fora da tabela de frases.
    public static FraseDoAviso SemLicenca =>
        new("Imagem e arquivos precisam da licença",
            AppTextos.T("Imagem e arquivos precisam da licença"));

    /// O alerta de um envio que não saiu, com o erro do jeito que veio (em português) e do jeito
    /// que se mostra.
    public static FraseDoAviso NaoSaiu(string nome, string erro)
        => new(ScreenTextos.Preencher("Não saiu para o %s: %s", nome, erro),
               AppTextos.F("Não saiu para o %s: %s", nome, ErroNaTela(erro)));

    /// A frase de um envio que sai numa caixa de resumo; numa rejeição o motivo passa pelo
    /// tradutor, e na língua de dentro passa intacto.
    public static FraseDoAviso Do(ResultadoDoAvulso resultado, string nome,
        DevicePlatform plataforma, bool imagem = false)
    {
        // Only a rejection carrying a reason other than "not_connected" swaps that reason for its
        // on-screen form; every other outcome, and a null reason, reaches the screen phrase
        // unchanged.
        ResultadoDoAvulso naTela = resultado.Desfecho == DesfechoDoAvulso.Recusado
                                   && resultado.Motivo is { } motivo and not "not_connected"
            ? resultado with { Motivo = ErroNaTela(motivo) }
            : resultado;
        // Pt is always built from the untouched result with no translator, so the reason stays as
        // it came; only NaTela gets the mapped reason and AppTextos.Tradutor.
        return new FraseDoAviso(
            EnvioAvulso.Frase(resultado, nome, plataforma, imagem),
            EnvioAvulso.Frase(naTela, nome, plataforma, imagem, AppTextos.Tradutor));
    }

    /// O motivo do jeito que vai para a tela: o de sempre, ou um pronto quando o motivo de dentro
    /// não tem frase.
    private static string ErroNaTela(string erro)
        => AppTextos.OuGenerico(erro, "o diagnóstico tem os detalhes");

    /// Junta as frases num aviso só, sem repetir as iguais.
    public static FraseDoAviso Juntar(IReadOnlyList<FraseDoAviso> frases)
        => new(string.Join("\n", frases.Select(f => f.Pt).Distinct(StringComparer.Ordinal)),
               string.Join("\n", frases.Select(f => f.NaTela).Distinct(StringComparer.Ordinal)));
}
