/*
 * Converts a refused drop between its wire object and a DragRefuse record, mapping the reason
 * through DragRefuseReasons in both directions.
 */
using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>
/// <c>drag.refuse</c>: um drop foi recusado, com o motivo da recusa.
/// </summary>
public sealed record DragRefuse(string DragId, DragRefuseReason Reason) : DragMessage(DragId)
{
    public override string Type => "drag.refuse";

    public override object ParaFio() => new
    {
        dragId = DragId,
        reason = DragRefuseReasons.ParaFio(Reason),
    };

    public static DragRefuse? Ler(JsonNode? payload)
    {
        // A payload that is not a JSON object, or that has no drag id, yields null instead of a
        // message.
        if (payload is not JsonObject o || DragProtocol.DragIdDe(o) is not { } id) return null;
        return new DragRefuse(id, DragRefuseReasons.Ler(o["reason"]));
    }
}
