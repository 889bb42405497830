using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Drag;

/// <summary>
/// Quais <see cref="CorDaBorda"/> o utilizador pôs em cada borda da tela do desktop: a
/// <see cref="Brancas">predefinição</see>, ou as que tem guardadas.
/// </summary>
public sealed class CoresDasBordas : IEquatable<CoresDasBordas>
{
    /// <summary>
    /// A versão do formato das <see cref="CorDaBorda">cores guardadas</see>, escrita no campo
    /// <c>"versao"</c> do que <see cref="ParaJson"/> devolve.
    /// </summary>
    public const int VersaoGuardada = 1;

    /// <summary>
    /// Indexed by (int)DragSide and always DragSides.Todas.Count long. No method writes to it after
    /// construction; Com clones it instead. That is what lets the single Brancas instance be handed
    /// out freely.
    /// </summary>
    private readonly CorDaBorda[] _cores;

    /// <summary>
    /// As sem cor nenhuma — a predefinição.
    /// </summary>
    public static CoresDasBordas Brancas { get; } = new(new CorDaBorda[DragSides.Todas.Count]);

    private CoresDasBordas(CorDaBorda[] cores)
    {
        _cores = cores;
    }

    /// <summary>As cores de cada lugar — as ausentes ficam brancas.</summary>
    public static CoresDasBordas De(IReadOnlyDictionary<DragSide, CorDaBorda> cores)
    {
        CorDaBorda[] guardadas = new CorDaBorda[DragSides.Todas.Count];
        foreach ((DragSide borda, CorDaBorda cor) in cores)
        {
            // Each DragSide must cast to an index below DragSides.Todas.Count, or this throws.
            // Edges missing from the dictionary keep the array's default value.
            guardadas[(int)borda] = cor;
        }
        return new CoresDasBordas(guardadas);
    }

    /// <summary>A cor de uma borda.</summary>
    public CorDaBorda this[DragSide borda] => _cores[(int)borda];

    /// <summary>
    /// O mesmo que estas, com a borda pintada. Devolve estas em si se a cor já era essa.
    /// </summary>
    public CoresDasBordas Com(DragSide borda, CorDaBorda cor)
    {
        // Returns the same instance when nothing changes, so no copy is made.
        if (this[borda] == cor)
        {
            return this;
        }
        // Copies rather than writing in place, because this instance may be shared, for example
        // Brancas.
        CorDaBorda[] copia = (CorDaBorda[])_cores.Clone();
        copia[(int)borda] = cor;
        return new CoresDasBordas(copia);
    }

    /// <summary>
    /// A cor de cada aparelho, conforme a borda em que está. Os aparelhos que não têm lugar
    /// ficam de fora.
    /// </summary>
    public IReadOnlyDictionary<string, CorDaBorda> CoresDosAparelhos(IReadOnlyDictionary<DragSide, string> lugares)
    {
        Dictionary<string, CorDaBorda> porAparelho = new(StringComparer.Ordinal);
        foreach (DragSide borda in DragSides.Todas)
        {
            // If two edges name the same phone, the edge later in DragSides.Todas wins.
            if (lugares.TryGetValue(borda, out string? aparelho))
            {
                porAparelho[aparelho] = this[borda];
            }
        }
        return porAparelho;
    }

    /// <summary>
    /// Estas, com a borda oposta à do espelho pintada da cor dele. Sem espelho, ou sem lugar ou
    /// cor nele, são estas em si.
    /// </summary>
    public CoresDasBordas ComEspelho(DragArrange? espelho)
    {
        // The mirror's colour goes on the edge opposite its side, not on its own side.
        return espelho is { Side: { } lado, Color: { } cor }
            ? Com(DragSides.Oposta(lado), cor)
            : this;
    }

    /// <summary>
    /// O arranjo com a cor da borda do seu lugar. Sem lugar, é o arranjo em si.
    /// </summary>
    public DragArrange Colorindo(DragArrange espelho)
    {
        return espelho.Side is { } lado
            ? espelho.ComCor(this[lado])
            : espelho;
    }

    /// <summary>
    /// Lê o que está guardado. Não sendo um objeto, ou sem um objeto <c>cores</c>, são as
    /// <see cref="Brancas"/>.
    /// </summary>
    public static CoresDasBordas Ler(JsonNode? guardado)
    {
        // The "versao" field is never checked when reading.
        if (guardado is not JsonObject raiz || raiz["cores"] is not JsonObject cores)
        {
            return Brancas;
        }
        CorDaBorda[] porBorda = new CorDaBorda[DragSides.Todas.Count];
        foreach (DragSide borda in DragSides.Todas)
        {
            porBorda[(int)borda] = CoresDaBorda.Ler(cores[DragSides.ParaFio(borda)]);
        }
        return new CoresDasBordas(porBorda);
    }

    /// <summary>
    /// <see cref="Ler(JsonNode?)"/> do <em>texto</em> guardado; texto vazio ou JSON inválido
    /// dão as <see cref="Brancas"/>.
    /// </summary>
    public static CoresDasBordas Ler(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return Brancas;
        }
        try
        {
            // Text of just "null" parses to null and gives Brancas through the other overload.
            // Only JsonException is caught.
            return Ler(JsonNode.Parse(texto));
        }
        catch (JsonException)
        {
            return Brancas;
        }
    }

    /// <summary>
    /// O objeto que <see cref="Ler(JsonNode?)"/> lê de volta — as brancas ficam de fora.
    /// </summary>
    public JsonObject ParaJson()
    {
        JsonObject cores = [];
        foreach (DragSide borda in DragSides.Todas)
        {
            // White edges are left out, so on reading their key is absent.
            if (this[borda] != CorDaBorda.White)
            {
                cores[DragSides.ParaFio(borda)] = CoresDaBorda.ParaFio(this[borda]);
            }
        }
        return new JsonObject
        {
            ["versao"] = VersaoGuardada,
            ["cores"] = cores,
        };
    }

    /// <summary>
    /// Compares edge by edge in index order; GetHashCode hashes the same sequence so the two agree.
    /// </summary>
    public bool Equals(CoresDasBordas? outra) =>
        outra is not null && _cores.AsSpan().SequenceEqual(outra._cores);

    public override bool Equals(object? obj) => Equals(obj as CoresDasBordas);

    public override int GetHashCode()
    {
        HashCode hash = new();
        foreach (CorDaBorda cor in _cores)
        {
            hash.Add(cor);
        }
        return hash.ToHashCode();
    }

    public override string ToString() =>
        string.Join(", ", DragSides.Todas.Select(borda => $"{DragSides.ParaFio(borda)} {CoresDaBorda.ParaFio(this[borda])}"));
}
