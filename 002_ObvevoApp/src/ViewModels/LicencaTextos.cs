using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obvevo.Core.Licensing;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Os textos da licença em português e inglês, sem arquivo de recurso.
///
/// O que a licença traduz, traduz aqui: as frases do negócio
/// (<see cref="FrasesDaLicenca" />) e os textos desta tela — um PC sem nome, há
/// quantos dias um aparelho foi visto, quantas trocas restam este mês. Cada texto
/// entra uma vez só em <see cref="Todas" />, e é usado ao montar
/// (<see cref="T(FraseMontavel)" />) ou ao formatar (<see cref="F" />).
/// </summary>
public static class LicencaTextos
{
    // As formas do texto que o código toca.
    public const string RemoverEAtivarAqui = "Remover e ativar aqui";
    /// <summary>
    /// Each constant must equal a Pt text in Todas character for character. The lookup is ordinal,
    /// so any difference, even in an accent or a space, leaves the text in Portuguese.
    /// </summary>
    public const string PerguntaRemover = "Remover %s? A vaga é liberada na hora; ele para de funcionar na próxima vez que conferir a licença.";
    public const string ConfirmeOEmail = "Para remover, confirme o e-mail da compra";
    public const string EmailDaCompra = "E-mail da compra";
    public const string Confirmar = "Confirmar";
    public const string Cancelar = "Cancelar";

    /// <summary>
    /// Nome uses these only when DeviceName is null or empty, choosing by seat type.
    /// </summary>
    public const string PcSemNome = "PC sem nome";
    public const string MacSemNome = "Mac sem nome";
    public const string AparelhoSemNome = "Aparelho sem nome";
    public const string VistoHoje = "visto hoje";
    public const string VistoHaUmDia = "visto há 1 dia";
    public const string VistoHaDias = "visto há %s dias";
    public const string NuncaVisto = "nunca visto";
    public const string RestamTrocas = "Restam %s trocas este mês";
    public const string RestaUmaTroca = "Resta 1 troca este mês";
    public const string NenhumaTroca = "Nenhuma troca restante este mês";
    /// <summary>
    /// Todas uses this constant as its key, so the key cannot drift from the text.
    /// </summary>
    public const string GerenciarNoSite = "Também dá para gerenciar em obvevo.com/aparelhos";

    public const string EnderecoDosAparelhos = "https://obvevo.com/aparelhos";
    public const string EnderecoDosAparelhosEmIngles = "https://obvevo.com/en/devices";
    /// <summary>
    /// These are not in Todas and never go through T; they read the same in both languages.
    /// </summary>
    public const string Windows = "Windows";
    public const string MacOs = "macOS";

    /// <returns>O texto do idioma visto; em português quando não há tradução.</returns>
    public static string T(string pt) =>
        ScreenTextos.EmIngles && Ingles.TryGetValue(pt, out var en) ? en : pt;

    /// <returns>A frase montada, no idioma visto.</returns>
    public static string F(string pt, params object[] valores) =>
        ScreenTextos.Preencher(T(pt), valores);

    /// <returns>O endereço da página de aparelhos no idioma visto.</returns>
    public static string EnderecoNoIdioma =>
        ScreenTextos.EmIngles ? EnderecoDosAparelhosEmIngles : EnderecoDosAparelhos;

    /// <summary>
    /// The model is translated before it is filled, so every %s must also appear in the English
    /// text, or the value is lost.
    /// </summary>
    public static string T(FraseMontavel frase) => frase.Montar(T(frase.Modelo));

    /// <returns>O resumo de um estado de direito, no idioma visto; o de uma
    /// licença revogada vem do aviso de licença da cortina.</returns>
    public static string Resumo(Entitlement direito) => direito switch
    {
        Entitlement.Revoked r => Cortina.AvisoDeLicenca(r.Summary),
        _ => T(direito.Resumo),
    };

    /// <returns>A frase de uma recusa, no idioma visto.</returns>
    public static string Erro(LicenseException erro) => T(FrasesDaLicenca.Para(erro));

    /// <returns>O cabeçalho da tela de aparelhos, no idioma visto.</returns>
    public static string Titulo(int aparelhos) => T(FrasesDaLicenca.Titulo(aparelhos));

    /// <returns>O nome de um aparelho na tela, no idioma visto: o que ele tem,
    /// e um nome de tipo quando não tem.</returns>
    public static string Nome(LicenseSeat aparelho) =>
        aparelho.DeviceName is { Length: > 0 } nomeado ? nomeado
        : T(aparelho.EhPc ? PcSemNome : aparelho.EhMac ? MacSemNome : AparelhoSemNome);

    /// <returns>O sistema de um aparelho, num texto que não muda entre os dois
    /// idiomas; nada quando não se sabe.</returns>
    public static string? Plataforma(LicenseSeat aparelho) =>
        aparelho.EhPc ? Windows
        : aparelho.EhMac ? MacOs
        : null;

    /// <summary>
    /// Há quanto o aparelho foi visto, contado em dias pela data do fuso do cliente.
    /// </summary>
    public static string Visto(LicenseSeat aparelho, DateTimeOffset agora, TimeZoneInfo fuso)
    {
        // A seat with no LastSeenAt reads as never seen, not as today.
        if (aparelho.LastSeenAt is not { } visto) return T(NuncaVisto);

        // Both moments are moved to the same zone before the date is taken, so the count is in
        // calendar days crossed. Seen at 23:50 and now 00:10 the next day gives 1, though only 20
        // minutes passed.
        var hoje = TimeZoneInfo.ConvertTime(agora, fuso).Date;
        var dia = TimeZoneInfo.ConvertTime(visto, fuso).Date;
        // A visto later than agora would give a negative count; clamping makes it read as today.
        var dias = Math.Max(0, (int)(hoje - dia).TotalDays);
        // One day has its own text because the plural model would read "visto há 1 dias".
        return dias switch
        {
            0 => T(VistoHoje),
            1 => T(VistoHaUmDia),
            _ => F(VistoHaDias, dias),
        };
    }

    /// <returns>O que aparece no texto secundário de um aparelho na tela:
    /// o sistema junto do visto, quando tem sistema para dizer.</returns>
    public static string Detalhe(LicenseSeat aparelho, DateTimeOffset agora, TimeZoneInfo fuso)
    {
        var visto = Visto(aparelho, agora, fuso);
        var plataforma = Plataforma(aparelho);
        // The separator is not translated; it is the same in both languages.
        return plataforma is null ? visto : $"{plataforma} · {visto}";
    }

    /// <returns>O quanto ainda dá para trocar este mês, ou nada quando o serviço
    /// não disse.</returns>
    public static string Restantes(int? trocas) => trocas switch
    {
        null => string.Empty,
        <= 0 => T(NenhumaTroca),
        1 => T(RestaUmaTroca),
        int n => F(RestamTrocas, n.ToString(CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Cada texto uma vez: é por aqui que se traduz.
    /// </summary>
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        // As frases das recusas.
        new("", "Não foi possível falar com o servidor. Verifique a internet e tente de novo.", "Could not reach the server. Check your internet and try again."),
        new("", "Esse código não foi encontrado. Confira o e-mail da compra.", "That key was not found. Check the purchase email."),
        new("", "Essa licença já está em uso nos dois aparelhos. Desative um deles nos Ajustes dele, ou escreva para support@obvevo.com.", "This licence is already in use on both devices. Deactivate one of them in its Settings, or write to support@obvevo.com."),
        new("", "Essa licença está em uso em %s aparelhos. Escolha qual sai para ativar este PC:", "This licence is in use on %s devices. Choose which one to remove to activate this PC:"),
        new("", "Essa licença está em uso em 1 aparelho. Escolha qual sai para ativar este PC:", "This licence is in use on 1 device. Choose which one to remove to activate this PC:"),
        new("", "Esse aparelho já tinha saído da licença. Clique em Ativar de novo.", "That device had already left the licence. Click Activate again."),
        new("", "Você já trocou de aparelho 3 vezes em 30 dias. Tente de novo em %s dias ou escreva para support@obvevo.com.", "You have already swapped devices 3 times in 30 days. Try again in %s days or write to support@obvevo.com."),
        new("", "Você já trocou de aparelho 3 vezes em 30 dias. Tente de novo em 1 dia ou escreva para support@obvevo.com.", "You have already swapped devices 3 times in 30 days. Try again in 1 day or write to support@obvevo.com."),
        new("", "Você já trocou de aparelho 3 vezes em 30 dias. Tente de novo mais tarde ou escreva para support@obvevo.com.", "You have already swapped devices 3 times in 30 days. Try again later or write to support@obvevo.com."),
        new("", "Esse e-mail não é o da compra desta licença.", "That email is not the one this licence was bought with."),
        new("", "Essa licença não está mais ativa. Se isso for engano, escreva para support@obvevo.com.", "This licence is no longer active. If that is a mistake, write to support@obvevo.com."),
        new("", "Não foi possível ativar: %s", "Could not activate: %s"),

        // O estado de uma licença em mãos.
        new("", "Licenciado neste PC", "Licensed on this PC"),
        new("", "Avaliação termina hoje", "Trial ends today"),
        new("", "Avaliação — 1 dia restante", "Trial — 1 day left"),
        new("", "Avaliação — %s dias restantes", "Trial — %s days left"),
        new("", "A avaliação terminou", "The trial has ended"),
        new("", "Não foi possível ler a licença neste PC. O app continua funcionando.", "Could not read the licence on this PC. The app keeps working."),

        // Os textos desta tela.
        new("", "Remover e ativar aqui", "Remove and activate here"),
        new("", "Remover %s? A vaga é liberada na hora; ele para de funcionar na próxima vez que conferir a licença.", "Remove %s? The slot frees up right away; it stops working the next time it checks the licence."),
        new("", "Para remover, confirme o e-mail da compra", "To remove it, confirm the email you bought with"),
        new("", "E-mail da compra", "Purchase email"),
        new("", "Confirmar", "Confirm"),
        new("", "Cancelar", "Cancel"),
        new("", "PC sem nome", "Unnamed PC"),
        new("", "Mac sem nome", "Unnamed Mac"),
        new("", "Aparelho sem nome", "Unnamed device"),
        new("", "visto hoje", "seen today"),
        new("", "visto há 1 dia", "seen 1 day ago"),
        new("", "visto há %s dias", "seen %s days ago"),
        new("", "nunca visto", "never seen"),
        new("", "Restam %s trocas este mês", "%s device swaps left this month"),
        new("", "Resta 1 troca este mês", "1 device swap left this month"),
        new("", "Nenhuma troca restante este mês", "No device swaps left this month"),
        new("", GerenciarNoSite, "You can also manage them at obvevo.com/en/devices"),
    ];

    /// <summary>
    /// Static initializers run in textual order, so Todas must stay above this line or it would
    /// still be null here. ToDictionary throws on a repeated Pt key, so adding the same Portuguese
    /// text twice makes the first use of any member of this class fail.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles = Todas.ToDictionary(
        f => f.Pt, f => f.En, StringComparer.Ordinal);
}
