using System.Text.Json;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>Escreve uma carga JSON: um objeto cujo corpo o chamador preenche.</summary>
public static class Escrita
{
    public static byte[] Json(Action<Utf8JsonWriter> corpo)
    {
        var saida = new MemoryStream();
        using (var w = new Utf8JsonWriter(saida))
        {
            w.WriteStartObject();
            corpo(w);
            w.WriteEndObject();
        }
        return saida.ToArray();
    }
}
