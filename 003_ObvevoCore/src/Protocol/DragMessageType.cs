/*
 * Defines the five drag message type strings and lets a dispatcher check whether a type belongs to
 * the drag family.
 */
namespace Obvevo.Core.Protocol;

/// <summary>Tipos de mensagem do arrastar entre telas</summary>
public static class DragMessageType
{
    public const string Start = "drag.start";
    public const string Edge = "drag.edge";
    public const string Launch = "drag.launch";
    public const string Cancel = "drag.cancel";
    public const string Refuse = "drag.refuse";

    public static bool IsDrag(string tipo)
        => tipo is Start or Edge or Launch or Cancel or Refuse;
}
