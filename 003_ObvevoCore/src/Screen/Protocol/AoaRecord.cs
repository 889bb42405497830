using System.Buffers.Binary;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Quadro decodificado do canal AOA. Hierarquia fechada: o construtor privado impede
/// filhos fora daqui.
/// </summary>
public abstract record AoaRecord
{
    /// <summary>
    /// Only the nested records below can call this, so a switch over AoaRecord covers Open, Data,
    /// Close, Status and Resync.
    /// </summary>
    private AoaRecord() { }

    /// <summary>OPEN: versão, flags e nonce de pareamento.</summary>
    public sealed record Open(ushort Version, ushort Flags, byte[] Nonce) : AoaRecord;

    /// <summary>DATA: bytes de payload.</summary>
    public sealed record Data(byte[] Bytes) : AoaRecord;

    /// <summary>
    /// CLOSE com o motivo (<see cref="AoaLink.CloseReason"/>).
    /// </summary>
    public sealed record Close(byte Reason) : AoaRecord;

    /// <summary>
    /// STATUS com o código (<see cref="AoaLink.Status"/>).
    /// </summary>
    public sealed record Status(byte Code) : AoaRecord;

    /// <summary>
    /// RESYNC: quantos bytes foram descartados até reencontrar o <c>ResyncPattern</c>.
    /// </summary>
    public sealed record Resync(int Discarded) : AoaRecord;
}
