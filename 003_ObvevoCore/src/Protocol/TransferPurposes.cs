using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>Roles de <c>transfer.offer</c> do clipboard v2</summary>
public static class TransferPurposes
{
    /// <summary>
    /// The match is exact and case-sensitive, so "Clipboard" or a non-string value reads as null.
    /// </summary>
    public const string Clipboard = "clipboard";
    public const string Drag = "drag";

    /// <summary>Reconhece o valor exato do contrato; ausncia/tipo errado viram desconhecido</summary>
    public static string Ler(JsonNode valor) => ClipboardPush.Texto(valor) switch
    {
        Clipboard => Clipboard,
        Drag => Drag,
        _ => null
    };
}
