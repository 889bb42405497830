/*
 * Models one item as exactly one of four cases: text with a sensitivity flag, PNG bytes, file
 * paths, or a refusal.
 */
using System.Collections.Generic;

namespace Obvevo.Core.Clipboard;

public abstract record PlanoDoAvulso
{
    /// <summary>
    /// The private constructor makes these nested records the only possible subtypes.
    /// </summary>
    private PlanoDoAvulso() { }

    public sealed record Texto(string Conteudo, bool Sensivel) : PlanoDoAvulso;

    public sealed record Imagem(byte[] Png) : PlanoDoAvulso;

    public sealed record Arquivos(IReadOnlyList<string> Caminhos) : PlanoDoAvulso;

    public sealed record Recusa(MotivoDaRecusa Motivo, long Bytes = 0) : PlanoDoAvulso;
}
