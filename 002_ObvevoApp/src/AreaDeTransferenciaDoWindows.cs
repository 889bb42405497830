using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Obvevo.Core.Clipboard;

namespace Obvevo.App;

/// <summary>
/// A área de transferência do Win32 para o <see cref="ClipboardUniversal"/>. A leitura
/// do envio avulso abre a área, deixa o <see cref="ConteudoDaArea"/> escolher pela
/// <see cref="IFonteDaArea"/> aberta e fecha; a conversão vem depois, com ela fechada.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AreaDeTransferenciaDoWindows : IAreaDeTransferencia
{
    /// <summary>
    /// SetClipboardData takes only a moveable block, which is why Colocar must lock it to get a
    /// pointer before copying.
    /// </summary>
    private const uint GmemMoveable = 0x0002;

    /// <summary>Quantas vezes tenta abrir a área quando outro programa a segura.</summary>
    private const int Tentativas = 5;

    /// <summary>
    /// The number changes each time the clipboard content changes, so callers can detect a new copy
    /// without opening the clipboard.
    /// </summary>
    public long Versao => GetClipboardSequenceNumber();

    /// <summary>
    /// A leitura do texto: privada vira <see cref="LeituraDaArea.Oculta"/>, texto vira
    /// texto, e o resto é vazio ou sem suporte.
    /// </summary>
    public LeituraDaArea Ler()
    {
        // Another program holding the clipboard gives Indisponivel, not Vazia, so a busy clipboard
        // is never mistaken for an empty one.
        if (!Abrir())
        {
            return LeituraDaArea.Indisponivel;
        }
        try
        {
            var fonte = new FonteAberta();
            // Privacy is checked before the text, so text that a password manager marked is never
            // returned, even though it is present.
            if (fonte.Privado)
            {
                return LeituraDaArea.Oculta;
            }
            if (fonte.Tem(FormatosDaArea.UnicodeText))
            {
                // Text that is announced but whose block cannot be read counts as unavailable, not
                // empty.
                return fonte.Texto() is { } texto ? LeituraDaArea.DeTexto(texto) : LeituraDaArea.Indisponivel;
            }
            return fonte.Vazia ? LeituraDaArea.Vazia : LeituraDaArea.NaoSuportada;
        }
        finally
        {
            // The clipboard is shared by every program, so it is closed on every path, including
            // exceptions.
            CloseClipboard();
        }
    }

    public bool Escrever(string texto) => Gravar(texto, sensivel: false);

    public bool EscreverSensivel(string texto) => Gravar(texto, sensivel: true);

    public ConteudoDaArea.Escolha EscolherParaEnvio()
    {
        if (!Abrir())
        {
            return new ConteudoDaArea.Escolha(LeituraDaArea.Indisponivel);
        }
        try
        {
            // Only the choice is made while the clipboard is open; ConcluirParaEnvio converts
            // after it is closed.
            return ConteudoDaArea.Escolher(new FonteAberta());
        }
        finally
        {
            CloseClipboard();
        }
    }

    public LeituraDaArea ConcluirParaEnvio(ConteudoDaArea.Escolha escolha) => ConteudoDaArea.Concluir(escolha);

    /// <summary>
    /// Texto em CF_UNICODETEXT. O sensível leva também os formatos que tiram a cópia do
    /// histórico e da nuvem do Windows.
    /// </summary>
    private static bool Gravar(string texto, bool sensivel)
    {
        if (!Abrir())
        {
            return false;
        }
        try
        {
            // The terminating null is required by CF_UNICODETEXT and is counted in the bytes: "ab"
            // gives 6 bytes of UTF-16. EmptyClipboard drops every earlier format, so no older
            // content stays beside the new text.
            if (!EmptyClipboard() || !Colocar(FormatosDaArea.UnicodeText, MemoryMarshal.AsBytes((texto + "\0").AsSpan())))
            {
                return false;
            }
            if (sensivel)
            {
                // Each value is a 4-byte zero. For the first format its presence alone counts;
                // zero in the other two means no history and no cloud upload. Failures here are
                // ignored, and the text already placed still counts as written.
                Colocar(RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing"), new byte[4]);
                Colocar(RegisterClipboardFormatW("CanIncludeInClipboardHistory"), new byte[4]);
                Colocar(RegisterClipboardFormatW("CanUploadToCloudClipboard"), new byte[4]);
            }
            return true;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>Um bloco global com os bytes, entregue à área (que passa a ser a dona dele).</summary>
    private static bool Colocar(uint formato, ReadOnlySpan<byte> bytes)
    {
        var bloco = GlobalAlloc(GmemMoveable, (nuint)bytes.Length);
        if (bloco == 0)
        {
            return false;
        }
        var destino = GlobalLock(bloco);
        if (destino == 0)
        {
            // The block is still ours until SetClipboardData succeeds, so it is freed on every
            // failure before that point.
            GlobalFree(bloco);
            return false;
        }
        unsafe
        {
            bytes.CopyTo(new Span<byte>((void*)destino, bytes.Length));
        }
        // The block must be unlocked before it is handed to the clipboard.
        GlobalUnlock(bloco);
        if (SetClipboardData(formato, bloco) == 0)
        {
            // Only on failure is the block freed here; after a success the clipboard owns it and
            // freeing it would corrupt the content.
            GlobalFree(bloco);
            return false;
        }
        return true;
    }

    private static bool Abrir()
    {
        // The wait is at most five tries with a 10 ms sleep after each failure, about 50 ms, and
        // it blocks the calling thread.
        for (var i = 0; i < Tentativas; i++)
        {
            if (OpenClipboard(0))
            {
                return true;
            }
            Thread.Sleep(10);
        }
        return false;
    }

    /// <summary>A área já aberta, lida formato a formato.</summary>
    private sealed class FonteAberta : IFonteDaArea
    {
        public bool Vazia => CountClipboardFormats() == 0;

        /// <summary>
        /// Marcada pelo gerenciador de senhas: com ExcludeClipboardContentFromMonitorProcessing,
        /// ou com CanIncludeInClipboardHistory valendo 0.
        /// </summary>
        public bool Privado
        {
            get
            {
                // The presence of this format alone marks the content private, whatever its value.
                if (IsClipboardFormatAvailable(RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing")))
                {
                    return true;
                }
                var historico = RegisterClipboardFormatW("CanIncludeInClipboardHistory");
                // The value is read as a little-endian 32-bit number; a missing or shorter block,
                // or a nonzero value, is not private.
                return Tem(historico) && Bloco(historico) is { Length: >= 4 } valor && BitConverter.ToUInt32(valor) == 0;
            }
        }

        public uint FormatoPng { get; } = RegisterClipboardFormatW(FormatosDaArea.NomeDoPng);

        public bool Tem(uint formato) => IsClipboardFormatAvailable(formato);

        public byte[]? Bloco(uint formato)
        {
            // The handle belongs to the clipboard, so it is only locked and unlocked here, never
            // freed.
            var bloco = GetClipboardData(formato);
            if (bloco == 0)
            {
                return null;
            }
            var origem = GlobalLock(bloco);
            if (origem == 0)
            {
                return null;
            }
            try
            {
                // GlobalSize can exceed the data that was written, so bytes may follow the text;
                // Texto cuts at the first null.
                var bytes = new byte[(int)GlobalSize(bloco)];
                Marshal.Copy(origem, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                GlobalUnlock(bloco);
            }
        }

        public string? Texto()
        {
            var bytes = Bloco(FormatosDaArea.UnicodeText);
            if (bytes is null)
            {
                return null;
            }
            // An odd length drops its last byte: 7 bytes give 3 chars. Without a null, the whole
            // block is the text.
            var texto = MemoryMarshal.Cast<byte, char>(bytes.AsSpan(0, bytes.Length & ~1));
            var fim = texto.IndexOf('\0');
            return new string(fim < 0 ? texto : texto[..fim]);
        }

        public IReadOnlyList<string> ArquivosPeloSistema()
        {
            var gota = GetClipboardData(FormatosDaArea.Hdrop);
            if (gota == 0)
            {
                return Array.Empty<string>();
            }
            var caminhos = new List<string>();
            // Index 0xFFFFFFFF returns the number of files instead of a name.
            var quantos = DragQueryFileW(gota, 0xFFFFFFFF, null, 0);
            for (uint i = 0; i < quantos; i++)
            {
                // The length excludes the terminating null, hence the extra char; a name that
                // cannot be read is skipped.
                var tamanho = DragQueryFileW(gota, i, null, 0);
                var nome = new char[tamanho + 1];
                if (DragQueryFileW(gota, i, nome, (uint)nome.Length) > 0)
                {
                    caminhos.Add(new string(nome, 0, (int)tamanho));
                }
            }
            return caminhos;
        }
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint dono);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] private static extern int CountClipboardFormats();
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint formato);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint formato);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint formato, nint bloco);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string nome);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint bloco);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint bloco);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint bloco);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint bloco);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFileW(nint gota, uint indice, char[]? nome, uint tamanho);
}
