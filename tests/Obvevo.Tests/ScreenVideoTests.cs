using System.Text;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.Display;
using Obvevo.Screen.Video;
using Vortice.DXGI;

namespace Obvevo.Tests;

public sealed class ScreenVideoTests
{
    /// <summary>Um SPS baseline 1920x1080 sem VUI, escrito campo a campo.</summary>
    private static byte[] SpsSemVui()
    {
        var e = new EscritorBits();
        e.U(66, 8); e.U(0xC0, 8); e.U(31, 8);   // perfil, restrições, nível
        e.Ue(0); e.Ue(0); e.Ue(2);              // id, log2_max_frame_num-4, poc tipo 2
        e.Ue(1); e.U(0, 1);                     // max_num_ref_frames, gaps
        e.Ue(119); e.Ue(67);                    // 120x68 macroblocos
        e.U(1, 1); e.U(1, 1);                   // frame_mbs_only, direct_8x8
        e.U(1, 1); e.Ue(0); e.Ue(0); e.Ue(0); e.Ue(4);   // corte de 8 linhas embaixo
        e.U(0, 1); e.U(1, 1);                   // sem VUI, bit de parada
        return [0x67, .. e.Bytes()];
    }

    [Fact]
    public void SpsFixUpAddsTheRestrictionAndBt709ToAHandMadeHeader()
    {
        var sps = SpsSemVui();
        byte[] pps = [0x68, 0xCE, 0x3C, 0x80], idr = [0x65, 0x88, 0x84, 0x00, 0x21];
        // Mixes 4-byte and 3-byte start codes; both must split.
        byte[] unidade = [0, 0, 0, 1, .. sps, 0, 0, 0, 1, .. pps, 0, 0, 1, .. idr];

        // No earlier configuration is passed in.
        var au = AnnexB.Separar(unidade, null, cor709: true);
        Assert.True(au.Key);
        Assert.Equal("corrigido", au.AcaoSps);
        Assert.Equal(new AnaliseSps(false, null, null, 1, false, 66, 31, false), au.AnaliseSps);
        // SPS and PPS move to Config, and the body keeps only the IDR, with a 4-byte start code.
        Assert.Equal([0, 0, 0, 1, .. idr], au.Corpo);

        var nals = AnnexB.Dividir(au.Config!).ToList();
        Assert.Equal([7, 8], nals.Select(n => AnnexB.TipoNal(n, false)));
        Assert.Equal(pps, nals[1]);
        Assert.Equal(new AnaliseSps(true, 0, 1, 1, false, 66, 31, true), CorrecaoSps.Analisar(nals[0]));
        // A header that is already corrected needs nothing more, so running the fix twice changes
        // nothing.
        Assert.Equal("nenhuma", CorrecaoSps.Corrigir(nals[0]).Resultado);

        // Cortado no meio: não se analisa nem se reescreve.
        Assert.Null(CorrecaoSps.Analisar(sps[..5]));
        Assert.Equal("aviso-nao-corrigido", CorrecaoSps.Corrigir(sps[..5]).Resultado);

        // Uma chave sem SPS/PPS leva a configuração anterior; um quadro delta, nenhuma.
        Assert.Equal(au.Config, AnnexB.Separar([0, 0, 1, .. idr], au.Config, true).Config);
        Assert.Null(AnnexB.Separar([0, 0, 1, 0x41, 0x9A], au.Config, true).Config);
    }

    [Fact]
    public void EdidBlockIsReadAndABadChecksumIsFlagged()
    {
        var b = new byte[128];
        byte[] cabecalho = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];
        cabecalho.CopyTo(b, 0);
        (b[8], b[9], b[10], b[11]) = (0x10, 0xAC, 0xF7, 0x40);   // DEL, produto 0x40F7
        (b[12], b[13], b[14], b[15]) = (0x78, 0x56, 0x34, 0x12);
        (b[17], b[21], b[22]) = (30, 60, 34);                     // 2020, 60x34 cm
        // Temporização 1920x1080, imagem de 600x340 mm.
        (b[54], b[55], b[56], b[58], b[59], b[61]) = (0x02, 0x3A, 0x80, 0x70, 0x38, 0x40);
        (b[66], b[67], b[68]) = (0x58, 0x54, 0x21);
        void Texto(int d, byte tag, string t)
        {
            b[d + 3] = tag;
            Encoding.ASCII.GetBytes((t + "\n").PadRight(13)).CopyTo(b, d + 5);
        }
        Texto(72, 0xFC, "DELL P2720D");
        Texto(90, 0xFF, "ABC123");
        // Byte 127 makes the 128-byte sum a multiple of 256. If the first 127 bytes sum to 200 mod
        // 256, it is 56. A remainder of 0 gives 256, which the byte cast turns into 0.
        b[127] = (byte)(256 - b.Take(127).Sum(x => x) % 256);

        var e = Edid.Ler(b)!;
        Assert.Equal(new EdidInfo("DEL", 0x40F7, 0x12345678, "ABC123", "DELL P2720D", 60, 34, 2020, 600, 340, true, 1920, 1080), e);
        Assert.Equal("DEL-40F7-ABC123", e.Chave);
        // The same two bytes as b[8] and b[9], in the other order.
        Assert.Equal("DEL", Edid.FabricanteDoQueryDisplayConfig(0xAC10));
        Assert.Equal(@"DISPLAY\DEL40F7\5&2d3c8a2&0&UID4355",
            Edid.InstanciaDoCaminho(@"\\?\DISPLAY#DEL40F7#5&2d3c8a2&0&UID4355#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}"));

        // One flipped bit breaks the checksum, but the block is still read.
        b[100] ^= 1;
        Assert.False(Edid.Ler(b)!.ChecksumOk);
        // A broken fixed header makes Ler return null.
        b[0] = 1;
        Assert.Null(Edid.Ler(b));
    }

    [Theory]
    [InlineData(ModeRotation.Identity, 100, 200, 32, 48)]
    [InlineData(ModeRotation.Rotate90, 200, 948, 48, 32)]
    [InlineData(ModeRotation.Rotate180, 1788, 832, 32, 48)]
    [InlineData(ModeRotation.Rotate270, 1672, 100, 48, 32)]
    public void PointerLandsOnTheSamePixelsUnderEveryRotation(ModeRotation r, int x, int y, int l, int a)
    {
        // Textura 1920x1080 do painel; o ponteiro de 32x48 no (100, 200) da tela como se vê.
        var onde = GeometriaDoPonteiro.NaImagem(100, 200, 32, 48, 1920, 1080, r);
        // For example, Rotate180 gives x = 1920 - 100 - 32 = 1788 and y = 1080 - 200 - 48 = 832.
        // Rotate90 gives y = 1080 - 100 - 32 = 948 with width and height swapped.
        Assert.Equal(new RetanguloDoPonteiro(x, y, l, a), onde);

        // Um só pixel opaco, no (5, 7) da forma, cai onde cai o pixel (105, 207) da tela.
        var bgra = new byte[32 * 48 * 4];
        // Index (row * width + column) * 4 + 3 is the alpha byte of pixel (5, 7) in BGRA.
        bgra[(7 * 32 + 5) * 4 + 3] = 255;
        var girada = FormaDoPonteiro.De(2, 32, 48, 32 * 4, bgra)!.Girada(r);
        var i = Array.FindIndex(Enumerable.Range(0, girada.Largura * girada.Altura).ToArray(), p => girada.Cobrir[p * 4 + 3] == 255);
        var pixel = GeometriaDoPonteiro.NaImagem(105, 207, 1, 1, 1920, 1080, r);
        // The opaque pixel's place inside the placed rectangle must equal where screen pixel (105,
        // 207) maps.
        Assert.Equal((pixel.X, pixel.Y), (onde.X + i % girada.Largura, onde.Y + i / girada.Largura));

        // A pointer starting 10 pixels left of the edge keeps its visible 22 columns, starting at
        // 0.
        Assert.Equal(new RetanguloDoPonteiro(0, 0, 22, 48), GeometriaDoPonteiro.Recortar(new(-10, 0, 32, 48), 1920, 1080));
        // A pointer starting at the right edge leaves nothing to draw.
        Assert.True(GeometriaDoPonteiro.Recortar(new(1920, 0, 32, 48), 1920, 1080).Vazio);
    }

    [Fact]
    public void OutputChoiceForMirrorRememberedMonitorAndNoOtherMonitor()
    {
        static SaidaDeVideo Saida(string gdi, int x) => new()
        {
            GdiName = gdi, Nome = gdi, Bounds = new PixelRect(x, 0, 1920, 1080), Principal = x == 0, Instancia = "inst-" + gdi,
        };
        var principal = Saida("D1", 0);
        var direita = Saida("D2", 1920);
        var esquerda = Saida("D3", -1920);
        IReadOnlyList<SaidaDeVideo> tres = [principal, direita, esquerda];

        // Mirror always uses the main output and ignores the remembered one.
        var espelho = SeletorDeSaida.Resolver(tres, ScreenMode.Mirror, SaidaLembrada.De(direita));
        Assert.Equal((ScreenMode.Mirror, principal, MotivoDaSaida.Espelho, false),
            (espelho.Modo, espelho.Saida, espelho.Motivo, espelho.Rebaixada));

        var lembrada = SeletorDeSaida.Resolver(tres, ScreenMode.Extend, SaidaLembrada.De(direita));
        Assert.Equal((ScreenMode.Extend, direita, MotivoDaSaida.OutroMonitorLembrado),
            (lembrada.Modo, lembrada.Saida, lembrada.Motivo));
        // Sem lembrança, a mais à esquerda.
        Assert.Equal(esquerda, SeletorDeSaida.Resolver(tres, ScreenMode.Extend).Saida);

        // With one monitor, Extend falls back to Mirror and is marked as demoted.
        var so = SeletorDeSaida.Resolver([principal], ScreenMode.Extend, SaidaLembrada.De(direita));
        Assert.Equal((ScreenMode.Mirror, principal, MotivoDaSaida.EstenderSemOutroMonitor, true),
            (so.Modo, so.Saida, so.Motivo, so.Rebaixada));
    }
}
