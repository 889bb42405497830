/*
 * Packs and unpacks the fixed 16-byte usbmux header as four little-endian 32-bit words. Escrever
 * and Ler use the same offsets 0, 4, 8 and 12, so a header that is written and read back compares
 * equal.
 */
using System.Buffers.Binary;

namespace Obvevo.Screen.Usbmux;

// o cabeçalho de toda mensagem do usbmux:
//   u32 tamanho, u32 versão, u32 mensagem, u32 tag — tudo little-endian.
public readonly record struct CabecalhoUsbmux(uint Tamanho, uint Versao, uint Mensagem, uint Tag)
{
    public const int Bytes = 16;

    /// <summary>
    /// destino needs at least Bytes (16) bytes. A shorter span throws, possibly after the first
    /// fields have already been written.
    /// </summary>
    public void Escrever(Span<byte> destino)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destino, Tamanho);
        BinaryPrimitives.WriteUInt32LittleEndian(destino[4..], Versao);
        BinaryPrimitives.WriteUInt32LittleEndian(destino[8..], Mensagem);
        BinaryPrimitives.WriteUInt32LittleEndian(destino[12..], Tag);
    }

    public static CabecalhoUsbmux Ler(ReadOnlySpan<byte> origem) => new(
        BinaryPrimitives.ReadUInt32LittleEndian(origem),
        BinaryPrimitives.ReadUInt32LittleEndian(origem[4..]),
        BinaryPrimitives.ReadUInt32LittleEndian(origem[8..]),
        BinaryPrimitives.ReadUInt32LittleEndian(origem[12..]));
}
