using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Obvevo.Core.Licensing;

/// <summary>
/// O corpo que o serviço acompanha a um erro, já lido. O número que o serviço usa para contar os
/// aparelhos e as tentativas aparece aqui como está — dizê-lo ao utilizador é função da tela.
/// </summary>
internal sealed record CorpoDoErro(
    string Codigo,
    IReadOnlyList<LicenseSeat> Aparelhos,
    int? TrocasRestantes,
    int? DiasParaTentar)
{
    /// <summary>
    /// This is the shared result for any body that cannot be read: empty code, no seats, no counts.
    /// It always maps to the default failure.
    /// </summary>
    private static readonly CorpoDoErro Vazio = new(
        string.Empty, Array.Empty<LicenseSeat>(), TrocasRestantes: null, DiasParaTentar: null);

    /// <summary>
    /// Pedido cujo corpo não é o deste contrato — um proxy que reescreve a resposta, sobretudo —
    /// não pode virar o código mais comum do serviço: licença válida recusada disseminaria a
    /// mentira de que o problema mora na chave. É a falha genérica da leitura, e ela sai pelo
    /// caminho que a tela já desenha e que oferece tentar de novo.
    /// </summary>
    public static CorpoDoErro Ler(string texto)
    {
        try
        {
            using JsonDocument documento = JsonDocument.Parse(texto);
            JsonElement raiz = documento.RootElement;
            // An array, string or number at the root carries no fields, so it is treated as the
            // empty body.
            if (raiz.ValueKind != JsonValueKind.Object)
            {
                return Vazio;
            }

            // A missing or non-string "error" leaves the code empty, which also lands in the
            // default case.
            return new CorpoDoErro(
                Codigo: Texto(raiz, "error") ?? string.Empty,
                Aparelhos: LerAparelhos(raiz),
                TrocasRestantes: Inteiro(raiz, "replacementsLeft"),
                DiasParaTentar: Inteiro(raiz, "retryAfterDays"));
        }
        catch (JsonException)
        {
            // Corpos truncados e respostas que não sejam JSON caem aqui.
            return Vazio;
        }
    }

    /// <summary>
    /// Traduz o código para a falha que a tela entende.
    /// </summary>
    public LicenseException ParaExcecao(int status)
    {
        switch (Codigo)
        {
            case "unknown_serial":
            case "wrong_product":
                // MSI reaplicado com uma key que não pertence ao produto: o serviço recusa, e o
                // remédio é o mesmo de serial inexistente — ler outro.
                return new LicenseException(LicenseFailure.UnknownSerial, Codigo);
            // Only the two seat-limit codes carry the device list, so the screen can offer a seat
            // to replace. replacement_limit carries the wait in days instead.
            case "limit_reached":
                return new LicenseException(LicenseFailure.LimitReached, Codigo)
                {
                    Aparelhos = Aparelhos,
                    TrocasRestantes = TrocasRestantes,
                };
            case "replace_target_invalid":
                return new LicenseException(LicenseFailure.ReplaceTargetInvalid, Codigo)
                {
                    Aparelhos = Aparelhos,
                    TrocasRestantes = TrocasRestantes,
                };
            case "replacement_limit":
                return new LicenseException(LicenseFailure.ReplacementLimit, Codigo)
                {
                    DiasParaTentar = DiasParaTentar,
                    TrocasRestantes = TrocasRestantes,
                };
            case "email_mismatch":
                return new LicenseException(LicenseFailure.EmailMismatch, Codigo);
            case "license_refunded":
            case "license_disputed":
            case "license_revoked":
            case "not_entitled":
            case "revoked":
            case "unknown_activation":
                return new LicenseException(LicenseFailure.NotEntitled, Codigo);
            case "stale":
                return new LicenseException(
                    LicenseFailure.Unexpected, "o relógio deste PC está fora de hora");
            default:
                // With an empty code the trailing space is trimmed, so status 409 with no code
                // gives "serviço respondeu 409".
                return new LicenseException(LicenseFailure.Unexpected, $"serviço respondeu {status} {Codigo}".TrimEnd());
        }
    }

    private static IReadOnlyList<LicenseSeat> LerAparelhos(JsonElement raiz)
    {
        if (!raiz.TryGetProperty("activations", out JsonElement lista)
            || lista.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<LicenseSeat>();
        }

        List<LicenseSeat> aparelhos = new();
        foreach (JsonElement item in lista.EnumerateArray())
        {
            // Entries that are not objects, or that lack a non-empty activationId, are skipped,
            // since a replacement names its seat by that id.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string? id = Texto(item, "activationId");
            if (id is not { Length: > 0 })
            {
                continue;
            }

            // A blank or whitespace-only name becomes null, and any other name is trimmed.
            string? nome = Texto(item, "deviceName");
            aparelhos.Add(new LicenseSeat(
                ActivationId: id,
                DeviceName: nome is not null && !string.IsNullOrWhiteSpace(nome) ? nome.Trim() : null,
                Product: Texto(item, "product"),
                ActivatedAt: Data(item, "activatedAt"),
                LastSeenAt: Data(item, "lastSeenAt")));
        }

        return aparelhos;
    }

    /// <summary>
    /// Only JSON strings count; a number or null under the same name gives null.
    /// </summary>
    private static string? Texto(JsonElement objeto, string nome) =>
        objeto.TryGetProperty(nome, out JsonElement valor) && valor.ValueKind == JsonValueKind.String
            ? valor.GetString()
            : null;

    /// <summary>
    /// Aceita inteiro, com os negativos levados a zero, ou número com fração, arredondado para
    /// cima; o que não couber num inteiro de 32 bits fica null.
    /// </summary>
    private static int? Inteiro(JsonElement objeto, string nome)
    {
        if (!objeto.TryGetProperty(nome, out JsonElement valor) || valor.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // Worked values: 4 gives 4, -3 gives 0, 2.1 gives 3, and 3000000000 gives null.
        if (valor.TryGetInt32(out int inteiro))
        {
            return Math.Max(0, inteiro);
        }

        // Número com fração ou fora dos 32 bits chega aqui como double, e retorna null quando
        // não há jeito.
        return valor.TryGetDouble(out double real) && real is >= 0 and < 2147483647d
            ? (int)Math.Ceiling(real)
            : null;
    }

    private static DateTimeOffset? Data(JsonElement objeto, string nome)
    {
        string? bruto = Texto(objeto, nome);
        // The text is parsed with the invariant culture, so the result does not depend on the PC's
        // regional settings. A non-string or unparseable value gives null.
        return bruto is not null
            && DateTimeOffset.TryParse(bruto, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset quando)
                ? quando
                : null;
    }
}

/// <summary>
/// Aparelho em que a licença é usada, como o serviço o descreve.
/// </summary>
public sealed record LicenseSeat(
    string ActivationId,
    string? DeviceName,
    string? Product,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? LastSeenAt)
{
    /// <summary>
    /// O produto do Mac.
    /// </summary>
    public const string ProdutoDoMac = "obvevo-mac";

    /// <summary>
    /// The comparison is exact and case-sensitive, so a seat with no product is neither Mac nor PC.
    /// "obvevo-windows" is the product that AtivarAsync sends.
    /// </summary>
    public bool EhMac => Product == ProdutoDoMac;
    public bool EhPc => Product == "obvevo-windows";
}

/// <summary>O aparelho que este pedido substitui.</summary>
public sealed record SeatReplacement(string ActivationId, string Email);
