using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>
/// O nome que um dispositivo diz de si e o nome como o par o vê — o da janela, o do mDNS, o de cada lado do socket.
/// Um só, nessas superfícies todas: três vocabulários sobre o mesmo for dariam ao dispositivo três nomes, e a janela
/// anunciaria um que o par nunca confirmou.
/// </summary>
public static class NomeDoPar
{
    /// <summary>Limite do nome, em caracteres.</summary>
    public const int Maximo = 64;

    /// <summary>
    /// O nome do envelope <c>auth.hello</c>, quando serve: texto cheio depois de aparado, até <see cref="Maximo"/>
    /// caracteres. Fora disso, <c>null</c>.
    /// </summary>
    public static string? Aceito(string? bruto)
    {
        if (bruto == null)
        {
            return null;
        }
        // Length is counted in UTF-16 units after trimming: 64 passes, 65 fails, and
        // whitespace-only becomes empty and fails.
        var nome = bruto.Trim();
        return nome.Length >= 1 && nome.Length <= Maximo ? nome : null;
    }

    /// <summary>
    /// O nome com que se abre a confirmação do par, nas duas pontas do pareamento: o do envelope quando serve, a
    /// reserva quando o dispositivo nada disse de si. Cortado a <see cref="Maximo"/> <em>na fronteira dos elementos
    /// de texto</em> — nunca no meio de um elemento.
    /// </summary>
    public static string DoPareamento(string? bruto, string reserva)
    {
        var nome = (bruto ?? string.Empty).Trim();
        // An acceptable name is returned as is; only over-long ones reach the cut below, plus
        // empty input.
        if (Aceito(nome) is { } aceito)
        {
            return aceito;
        }
        var contados = new System.Text.StringBuilder();
        var elementos = global::System.Globalization.StringInfo.GetTextElementEnumerator(nome);
        while (elementos.MoveNext())
        {
            var elemento = elementos.GetTextElement();
            // The limit is in UTF-16 units, but the walk is by text element, so an element that
            // would cross 64 is dropped whole.
            if (contados.Length + elemento.Length > Maximo)
            {
                break;
            }
            contados.Append(elemento);
        }
        // An empty or whitespace-only result falls back to the reserve name.
        return Aceito(contados.ToString()) ?? reserva;
    }
}
