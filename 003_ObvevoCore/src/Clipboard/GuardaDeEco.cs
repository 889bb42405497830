using System.Collections.Frozen;
using System.Text;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Clipboard;

/// <summary>
/// O que diz se uma cópia sai para os outros aparelhos e quem fica de fora dela.
/// </summary>
public readonly record struct Exame(bool Sai, IReadOnlySet<string> Exceto)
{
    /// <summary>A cópia de volta de algo que este dispositivo acabou de entregar.</summary>
    public static readonly Exame Eco = new(false, FrozenSet<string>.Empty);

    /// <summary>Cópia nova: sai para todos.</summary>
    public static readonly Exame CopiaNova = new(true, FrozenSet<string>.Empty);
}

/// <summary>
/// Por que uma cópia que o usuário faz agora não é outra, para a sincronização
/// não virar loop. Não sabe de tela: só do que entrou na área de
/// transferência e de onde veio.
/// </summary>
public sealed class GuardaDeEco
{
    /// <summary>Quanto tempo depois de um envio o mesmo texto ainda conta como eco dele.</summary>
    public static readonly TimeSpan JanelaDoEcoAtrasado = TimeSpan.FromSeconds(5);

    /// <summary>
    /// No máximo 1 MiB do texto daqui entra na comparação com o que chegou.
    /// </summary>
    private static readonly int TetoComparado = 1048576;

    /// <summary>
    /// _recebido and _enviado keep only the latest hash each, while _saidas keeps every send still
    /// inside the five-second window.
    /// </summary>
    private readonly TimeProvider _relogio;
    // Versão da área de transferência já tratada.
    private long _versao;
    private byte[]? _recebido;
    private byte[]? _enviado;
    private readonly List<(byte[] Impressao, long Quando)> _saidas;

    /// <summary>
    /// O último anúncio de um texto que já estava aqui, numa versão que ainda não
    /// foi tratada, com os aparelhos que o anunciaram: quando essa versão for
    /// examinada, eles ficam de fora da cópia.
    /// </summary>
    private JaPresente? _jaPresente;

    /// <summary>
    /// The starting version counts as already handled, so Mudou is false for it until a different
    /// one arrives.
    /// </summary>
    public GuardaDeEco(long versao, TimeProvider? relogio = null)
    {
        _relogio = relogio ?? TimeProvider.System;
        _versao = versao;
        _saidas = [];
    }

    /// <summary>A área de transferência mudou desde o que já foi visto?</summary>
    public bool Mudou(long versao) => versao != Volatile.Read(ref _versao);

    /// <summary>Marca a versão como já vista.</summary>
    public void Tratada(long versao)
    {
        // Only _versao goes through Volatile; the remaining fields are plain reads and writes.
        Volatile.Write(ref _versao, versao);
    }

    /// <summary>
    /// Este texto já passou por aqui (entrou ou saiu)? Como <see cref="Examinar"/>,
    /// sem gastar o que guardou de um aviso da mesma versão.
    /// </summary>
    public bool Conhecido(string texto)
    {
        // Unlike Examinar, this leaves any pending announcement in place.
        var impressao = Impressao(texto);
        return Igual(impressao, _recebido) || Igual(impressao, _enviado);
    }

    /// <inheritdoc cref="Exame"/>
    public Exame Examinar(string texto)
    {
        var impressao = Impressao(texto);
        // The pending announcement is consumed whatever the result, so it affects at most one
        // examination.
        var aviso = _jaPresente;
        _jaPresente = null;

        // O que o Windows pintou de volta do que chegou: o ciclo fechou.
        if (Igual(impressao, _recebido) || Igual(impressao, _enviado))
            return Exame.Eco;

        // Mesma cópia, mesma versão que outros aparelhos já anunciaram: sai, menos
        // para quem já a tem.
        if (aviso is not null && aviso.Versao == Volatile.Read(ref _versao) && Igual(aviso.Impressao, impressao))
            return new Exame(true, aviso.Quem.ToFrozenSet());

        return Exame.CopiaNova;
    }

    /// <summary>
    /// O texto que chegou para pôr na área de transferência. Fica lembrado para o
    /// eco: sem isto, o laço seguinte voltaria a mandar o que acabou de chegar.
    /// </summary>
    public void RegistrarRecebido(string texto) => _recebido = Impressao(texto);

    /// <summary>
    /// Um aparelho anunciou um texto que já está na área de transferência daqui.
    /// Na versão já tratada, o texto passa a contar como recebido; numa versão
    /// ainda não tratada, o aparelho fica guardado para sair do destino da cópia
    /// quando <see cref="Examinar"/> a vir.
    /// </summary>
    public void RegistrarJaPresente(string texto, string deviceId, long versao)
    {
        var impressao = Impressao(texto);

        // For the handled version, the text becomes _recebido unless already known, so a later
        // Examinar of it returns Eco.
        if (versao == Volatile.Read(ref _versao))
        {
            if (!Igual(impressao, _recebido) && !Igual(impressao, _enviado))
                _recebido = impressao;

            return;
        }

        // A mesma cópia anunciada por mais um aparelho na mesma versão: junta-se
        // aos que já ficam de fora.
        var anterior = _jaPresente;
        // Only the same version with the same hash accumulates devices. Any other announcement
        // replaces the pending one and drops the devices gathered before.
        if (anterior != null && anterior.Versao == versao && Igual(anterior.Impressao, impressao))
        {
            anterior.Quem.Add(deviceId);
            return;
        }

        _jaPresente = new JaPresente(impressao, versao, deviceId);
    }

    /// <summary>Guarda o texto que acabou de ser entregue, com a hora do envio.</summary>
    public void RegistrarEnviado(string texto)
    {
        _enviado = Impressao(texto);

        // Monotonic timestamps from the TimeProvider, so wall-clock changes do not move the
        // window.
        var agora = _relogio.GetTimestamp();

        // O que passou da janela do eco atrasado já não serve.
        _saidas.RemoveAll(s => _relogio.GetElapsedTime(s.Quando, agora) > JanelaDoEcoAtrasado);
        _saidas.Add((_enviado, agora));
    }

    /// <summary>
    /// Saiu há pouco, dentro de <see cref="JanelaDoEcoAtrasado"/>, um texto igual
    /// a este?
    /// </summary>
    public bool SaiuHaPouco(string texto)
    {
        // With nothing sent, this returns before hashing.
        if (_saidas.Count == 0)
            return false;

        var impressao = Impressao(texto);
        var agora = _relogio.GetTimestamp();

        return _saidas.Exists(s =>
            Igual(impressao, s.Impressao) && _relogio.GetElapsedTime(s.Quando, agora) <= JanelaDoEcoAtrasado);
    }

    /// <summary>
    /// O texto que chegou já está na área de transferência daqui
    /// (<paramref name="aqui"/>)? Compara os dois normalizados, com o daqui cortado
    /// no teto; se o que chegou tem o tamanho de um corte, basta o daqui começar
    /// por ele sem o último caractere.
    /// </summary>
    public static bool JaEstaAqui(string chegou, string aqui)
    {
        var chegado = Normalizar(chegou);
        // Only the local text is cut to TetoComparado; the arrived text is compared in full.
        var presente = Normalizar(ClipboardText.Truncate(aqui, TetoComparado).Item1);
        if (string.Equals(chegado, presente, StringComparison.Ordinal))
            return true;

        // Só um texto do tamanho de um corte pode ter perdido o fim no caminho.
        if (!DoTamanhoDeUmCorte(chegou))
            return false;

        // Example: if the sender's cut split a character, the arrived text's last element is
        // dropped and the rest must prefix the local text.
        return presente.StartsWith(SemOUltimoCaractere(chegado), StringComparison.Ordinal);
    }

    private static bool DoTamanhoDeUmCorte(string texto)
    {
        var tamanho = Encoding.UTF8.GetByteCount(texto);
        // Between 262,141 and 262,144 UTF-8 bytes, within 3 bytes of 256 KiB. A cut that stops
        // before a character of up to 4 bytes can leave that much unused.
        return tamanho is <= ClipboardText.MaxBytes and > ClipboardText.MaxBytes - 4;
    }

    // Tira o último elemento de texto inteiro, sem partir um emoji ao meio.
    private static string SemOUltimoCaractere(string texto)
    {
        // Ends at the start index of the last text element, so a single-element text yields an
        // empty string.
        var corte = 0;
        var elementos = System.Globalization.StringInfo.GetTextElementEnumerator(texto);
        while (elementos.MoveNext())
            corte = elementos.ElementIndex;

        return texto[..corte];
    }

    /// <summary>
    /// A forma de <paramref name="texto"/> que vale na comparação: a do fio,
    /// cortada em 256 KB, em NFC.
    /// </summary>
    private static string FormaComparavel(string texto) =>
        Nfc(ClipboardText.FormaDoFio(texto, ClipboardText.MaxBytes).Item1);

    /// <summary>
    /// Line breaks are converted with no size limit; any cut is done by the caller.
    /// </summary>
    private static string Normalizar(string texto) => Nfc(ClipboardText.QuebrasDoFio(texto, int.MaxValue));

    // A mesma cópia pode chegar noutra normalização: só a NFC entra na comparação.
    private static string Nfc(string texto)
    {
        try
        {
            return texto.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // Normalize throws on invalid Unicode such as a lone surrogate. Such text is then
            // compared as it is.
            return texto;
        }
    }

    /// <summary>
    /// Texts that differ only in normalization, or only past the 262,144 limit given to FormaDoFio,
    /// get the same hash.
    /// </summary>
    private static byte[] Impressao(string texto) =>
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(FormaComparavel(texto)));

    /// <summary>Um registro ausente nunca é igual.</summary>
    private static bool Igual(byte[] impressao, byte[]? registro)
        => registro is not null && impressao.AsSpan().SequenceEqual(registro);

    /// <summary>
    /// Um texto já presente anunciado por outros aparelhos numa versão ainda não tratada.
    /// </summary>
    /// <param name="impressao">SHA256 da forma do fio (<c>Impressao()</c>).</param>
    private sealed class JaPresente(byte[] impressao, long versao, string deviceId)
    {
        public byte[] Impressao { get; } = impressao;
        public long Versao { get; } = versao;

        /// <summary>
        /// Starts with the first device that announced the text. Repeated announcements by the same
        /// device add nothing.
        /// </summary>
        public HashSet<string> Quem { get; } = [deviceId];
    }
}
