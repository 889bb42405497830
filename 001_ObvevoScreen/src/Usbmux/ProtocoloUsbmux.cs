using System.Buffers.Binary;
using System.Net.Sockets;

namespace Obvevo.Screen.Usbmux;

/// <summary>
/// O protocolo binario do <c>usbmuxd</c>, falado pelo <c>usbmuxd.exe</c> que o iTunes do Windows traz.
///
/// So o que a escuta do cabo pede, mais o <c>Connect</c> que abre o caminho ate o iPad:
///
/// <list type="bullet">
///   <item><c>Listen</c> — diz qual versao do protocolo este cliente fala. Sem isso, a Apple nao
///   chega a mandar aparelho nenhum.</item>
///   <item><c>ListDevices</c> — a lista de quem ja esta na tomada.</item>
///   <item><c>ReadBUID</c> — o pedido do identificador que o <c>usbmuxd</c> guarda.</item>
///   <item><c>Connect(DeviceID, PortNumber)</c> — o pedido que abre a porta do lado do cabo.</item>
/// </list>
/// </summary>
public static class ProtocoloUsbmux
{
    /// <summary>
    /// A porta TCP na propria maquina em que o <c>usbmuxd</c> espera.
    /// </summary>
    public const int PortaDoServico = 27015;

    /// <summary>A versao do cabecalho das mensagens em plist.</summary>
    public const uint VersaoPlist = 1;

    /// <summary>O tipo de mensagem que leva um plist.</summary>
    public const uint MensagemPlist = 8;

    /// <summary>O tipo de mensagem de resultado no formato binario antigo.</summary>
    public const uint MensagemResultadoBinaria = 1;

    public const int VersaoDaBiblioteca = 3;

    public const string NomeDoPrograma = "Obvevo";

    public const string VersaoDoCliente = "Obvevo-usbmux 1";

    /// <summary>O <c>ConnectionType</c> de um aparelho ligado pelo cabo.</summary>
    public const string ConexaoUsb = "USB";

    /// <summary>A maior mensagem que esta lida de presente; o <c>usbmuxd</c> nao manda nada de
    /// longe disso.</summary>
    public const int TamanhoMaximo = 1 << 20;

    /// <summary>Os numeros que o <c>usbmuxd</c> devolve como resultado do pedido.</summary>
    public const int ResultadoOk = 0;
    public const int ResultadoComandoRuim = 1;
    public const int ResultadoAparelhoRuim = 2;
    public const int ResultadoConexaoRecusada = 3;
    public const int ResultadoSemServico = 4;
    public const int ResultadoVersaoRuim = 6;

    /// <summary>
    /// A porta no fio: o numero vai com os dois bytes trocados.
    /// </summary>
    public static ushort PortaNoFio(ushort porta) => (ushort)((porta >> 8) | (porta << 8));

    /// <summary>Ida e volta: trocar os bytes duas vezes devolve o numero de onde partiu.</summary>
    public static ushort PortaDoFio(ushort valor) => PortaNoFio(valor);

    /// <summary>O nome do resultado de um pedido.</summary>
    public static string NomeDoResultado(int numero) => numero switch
    {
        ResultadoOk => "ok",
        ResultadoComandoRuim => "comando ruim",
        ResultadoAparelhoRuim => "aparelho não existe",
        ResultadoConexaoRecusada => "conexão recusada (nada escutando na porta do aparelho)",
        ResultadoSemServico => "sem esse serviço",
        ResultadoVersaoRuim => "versão do protocolo recusada",
        _ => $"código {numero}",
    };

    /// <summary>
    /// Monta a base das mensagens que puxam conversa: de qual programa sou, em que versao da
    /// biblioteca falo.
    /// </summary>
    public static Dictionary<string, object> Pedido(string tipo)
    {
        // Integers go in as long, the same type Inteiro and Aparelho accept when a plist is read
        // back. The ordinal comparer makes keys case-sensitive.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["ClientVersionString"] = VersaoDoCliente,
            ["MessageType"] = tipo,
            ["ProgName"] = NomeDoPrograma,
            ["kLibUSBMuxVersion"] = (long)VersaoDaBiblioteca,
        };
    }

    /// <summary>
    /// O pedido de ficar ouvindo. A resposta e uma mensagem aberta (<c>Result</c> 0) e, dali em
    /// diante, cada aparelho que entra e cada um que sai da conversa de novo.
    /// </summary>
    public static byte[] Listen(uint tag) => Embrulhar(tag, Pedido("Listen"));

    public static byte[] ListDevices(uint tag) => Embrulhar(tag, Pedido("ListDevices"));

    public static byte[] ReadBuid(uint tag) => Embrulhar(tag, Pedido("ReadBUID"));

    /// <param name="porta">O numero de verdade; a troca dos bytes do fio fica por aqui.</param>
    public static byte[] Connect(uint tag, long deviceId, ushort porta)
    {
        var pedido = Pedido("Connect");
        pedido["DeviceID"] = deviceId;
        // The service wants the port with its two bytes swapped, so 8080 (0x1F90) is sent as
        // 0x901F, which is 36895. It is stored as long, like every other integer here.
        pedido["PortNumber"] = (long)PortaNoFio(porta);
        return Embrulhar(tag, pedido);
    }

    /// <summary>Envelopa um plist como o <c>usbmuxd</c> espera: cabecalho de 16 bytes e a versao 1.</summary>
    public static byte[] Embrulhar(uint tag, IReadOnlyDictionary<string, object?> plist)
    {
        var corpo = PlistXml.Escrever(plist);
        var mensagem = new byte[CabecalhoUsbmux.Bytes + corpo.Length];
        // The length field counts the whole message, header included, so a 300-byte body gives
        // 316.
        new CabecalhoUsbmux((uint)mensagem.Length, VersaoPlist, MensagemPlist, tag)
            .Escrever(mensagem);
        corpo.CopyTo(mensagem.AsSpan(CabecalhoUsbmux.Bytes));
        return mensagem;
    }

    /// <summary>
    /// Entende o corpo de uma mensagem do <c>usbmuxd</c>, que e sempre um plist.
    /// </summary>
    public static MensagemUsbmux Interpretar(CabecalhoUsbmux cabecalho, ReadOnlySpan<byte> corpo)
    {
        // In the old binary result, the code is the first four bytes, little-endian. A shorter
        // body falls through and then fails the plist check below, because its type is 1.
        if (cabecalho.Mensagem == MensagemResultadoBinaria && corpo.Length >= 4)
        {
            return new MensagemUsbmux.Resultado((int)BinaryPrimitives.ReadUInt32LittleEndian(corpo));
        }

        if (cabecalho.Mensagem != MensagemPlist)
        {
            throw new FormatException($"mensagem do usbmux de tipo {cabecalho.Mensagem}, e só o plist (8) é lido");
        }

        var plist = PlistXml.LerDicionario(corpo);
        // A missing or non-string MessageType becomes null. The ListDevices reply carries none, so
        // it is only recognised in the default branch.
        var tipo = plist.TryGetValue("MessageType", out var t) ? t as string : null;

        switch (tipo)
        {
            case "Result":
            {
                var resultado = Inteiro(plist, "Number");
                return new MensagemUsbmux.Resultado((int)resultado);
            }
            case "Attached":
            {
                // Attached without a Properties dictionary is an error here, while a device-list
                // entry without one is skipped.
                if (!plist.TryGetValue("Properties", out var props) || props is not Dictionary<string, object?> d)
                    throw new FormatException("Attached sem Properties");
                return new MensagemUsbmux.Ligado(Aparelho(d, plist));
            }
            case "Detached":
            {
                return new MensagemUsbmux.Desligado(Inteiro(plist, "DeviceID"));
            }
            case "Paired":
            {
                return new MensagemUsbmux.Pareado(Inteiro(plist, "DeviceID"));
            }
            default:
            {
                if (tipo is null && plist.TryGetValue("DeviceList", out var lista) && lista is List<object?> itens)
                {
                    var aparelhos = new List<AparelhoUsbmux>(itens.Count);
                    foreach (var item in itens)
                    {
                        // Entries that are not dictionaries or have no Properties are dropped
                        // quietly. An entry that has Properties but no SerialNumber still throws
                        // in Aparelho, and the whole list is lost.
                        if (item is not Dictionary<string, object?> aparelho) continue;
                        if (!aparelho.TryGetValue("Properties", out var props)
                            || props is not Dictionary<string, object?> d)
                        {
                            continue;
                        }

                        aparelhos.Add(Aparelho(d, aparelho));
                    }

                    return new MensagemUsbmux.Lista(aparelhos);
                }

                // Any other message type is handed back as it is, not rejected.
                return new MensagemUsbmux.Outra(tipo, plist);
            }
        }
    }

    /// <summary>
    /// O pedaco de uma entrada da lista que diz quem e o aparelho. <see cref="AparelhoUsbmux.Serial"/>
    /// sai do <c>SerialNumber</c> (o UDID).
    /// </summary>
    private static AparelhoUsbmux Aparelho(
        Dictionary<string, object?> props,
        Dictionary<string, object?> fora)
    {
        // DeviceID is looked for in Properties first, then in the enclosing dictionary. If neither
        // holds a long, FormatException is thrown.
        var deviceId = props.TryGetValue("DeviceID", out var id) && id is long i
            ? i
            : Inteiro(fora, "DeviceID");

        if (!props.TryGetValue("SerialNumber", out var sn) || sn is not string serial || serial.Length == 0)
        {
            throw new FormatException("aparelho sem SerialNumber (UDID)");
        }

        // A missing ConnectionType becomes an empty string, so it never equals ConexaoUsb.
        var conexao = props.TryGetValue("ConnectionType", out var c) && c is string s ? s : "";
        long? produto = props.TryGetValue("ProductID", out var p) && p is long pl ? pl : null;

        return new AparelhoUsbmux(deviceId, serial, conexao, produto);
    }

    /// <summary>
    /// Only long counts. A key that is present with any other type is treated as missing.
    /// </summary>
    private static long Inteiro(Dictionary<string, object?> d, string chave)
    {
        if (d.TryGetValue(chave, out var v) && v is long value) return value;
        throw new FormatException($"plist do usbmux sem {chave}");
    }
}
