/*
 * Rewrites an H.264 sequence parameter set so that it always carries VUI with a bitstream
 * restriction that allows no frame reordering, and optionally a BT.709 colour description.
 * Percorrer reads the SPS field by field after removing emulation-prevention bytes, and copies
 * each field to a writer as it goes. It stops early, with no rewrite, when it meets scaling
 * matrices or HRD parameters. Analisar runs the same walk without writing to report what the SPS
 * holds. Corrigir uses that report to decide whether the original NAL is returned unchanged,
 * returned with a warning, or replaced by the re-escaped rewrite behind the original header byte.
 */
namespace Obvevo.Screen.Video;

public static class CorrecaoSps
{
    /// <summary>
    /// profile_idc values whose SPS, per the H.264 syntax, carries chroma_format_idc, the bit
    /// depths and the scaling-matrix flag; other profiles skip those fields.
    /// </summary>
    private static readonly int[] PerfisComCroma = { 100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135 };

    /// <summary>
    /// Walks without writing and without forcing colour, so only the analysis is returned; null
    /// means the input is not an SPS or parsing hit FimDosBits.
    /// </summary>
    public static AnaliseSps? Analisar(byte[] nal)
        => Percorrer(nal, false, false)?.Analise;

    /// <summary>
    /// Result strings: "nenhuma" returns the input because it already satisfies the constraints;
    /// "corrigido" returns the rewrite; "aviso-nao-corrigido" returns the input when it is not an
    /// SPS, is truncated or has unsupported fields.
    /// </summary>
    public static (byte[] Dados, string Resultado, AnaliseSps? Analise) Corrigir(
        byte[] nal, bool garantirCor709 = true)
    {
        var r = Percorrer(nal, true, garantirCor709);
        if (r is null)
            return (nal, "aviso-nao-corrigido", null);

        var a = r.Value.Analise;
        if (a.NaoTratavel)
            return (nal, "aviso-nao-corrigido", a);
        // Reorder is nullable, so an SPS without a bitstream restriction never matches 0 here and
        // is rewritten; with garantirCor709 false the colour check is skipped.
        if (a.RestricaoPresente && a.Reorder == 0 && (!garantirCor709 || a.Cor709))
            return (nal, "nenhuma", a);
        if (r.Value.Reescrita is null)
            return (nal, "aviso-nao-corrigido", a);
        return (r.Value.Reescrita, "corrigido", a);
    }

    private static (AnaliseSps Analise, byte[]? Reescrita)? Percorrer(
        byte[] nal, bool escrever, bool garantirCor709)
    {
        // The low five bits of the header byte are nal_unit_type, and 7 is SPS; four bytes or
        // fewer cannot hold a usable SPS.
        if (nal.Length <= 4 || (nal[0] & 0x1F) != 7)
            return null;

        // Index 1 skips the NAL header byte, which is restored unchanged at the end.
        var leitor = new LeitorBits(DesfazerPrevencao(nal, 1));
        var escritor = new EscritorBits();
        int? reorder = null;
        int? dpb = null;
        var restricao = false;
        var naoTratavel = false;
        var maxRef = 0;
        int perfil = 0, nivel = 0;
        var cor709 = false;

        // Snapshots the locals at the moment of the call, so the early returns report whatever had
        // been parsed up to that point.
        AnaliseSps Analise() => new(restricao, reorder, dpb, maxRef, naoTratavel, perfil, nivel, cor709);

        // Writes video_signal_type_present=1, the given video_format, full_range=0,
        // colour_description_present=1, then primaries, transfer and matrix all set to 1, which is
        // the same combination the cor709 check accepts.
        void EscreverCor709(int videoFormat)
        {
            escritor.U(1, 1);
            escritor.U(videoFormat, 3);
            escritor.U(0, 1);
            escritor.U(1, 1);
            escritor.U(1, 8);
            escritor.U(1, 8);
            escritor.U(1, 8);
        }

        try
        {
            // profile_idc, the constraint-flag byte, level_idc and seq_parameter_set_id, in SPS
            // order.
            perfil = leitor.U(8);
            escritor.U(perfil, 8);
            escritor.U(leitor.U(8), 8);
            nivel = leitor.U(8);
            escritor.U(nivel, 8);
            escritor.Ue(leitor.Ue());

            if (Array.IndexOf(PerfisComCroma, perfil) >= 0)
            {
                var formato = leitor.Ue();
                escritor.Ue(formato);
                // chroma_format_idc 3 adds separate_colour_plane_flag; the bit depths and the
                // lossless flag follow.
                if (formato == 3)
                    escritor.U(leitor.U(1), 1);
                escritor.Ue(leitor.Ue());
                escritor.Ue(leitor.Ue());
                escritor.U(leitor.U(1), 1);
                var escalaRegioes = leitor.U(1);
                escritor.U(escalaRegioes, 1);
                // Scaling lists are not parsed, so the SPS is marked untreatable and no rewrite is
                // produced.
                if (escalaRegioes == 1)
                {
                    naoTratavel = true;
                    return (Analise(), null);
                }
            }

            // log2_max_frame_num_minus4.
            escritor.Ue(leitor.Ue());

            var tipoContagem = leitor.Ue();
            escritor.Ue(tipoContagem);
            // pic_order_cnt_type 0 has one extra field, 1 has the offset cycle, and 2 has nothing
            // more.
            if (tipoContagem == 0)
            {
                escritor.Ue(leitor.Ue());
            }
            else if (tipoContagem == 1)
            {
                escritor.U(leitor.U(1), 1);
                escritor.Se(leitor.Se());
                escritor.Se(leitor.Se());
                var ciclos = leitor.Ue();
                escritor.Ue(ciclos);
                for (var i = 0; i < ciclos; i++)
                    escritor.Se(leitor.Se());
            }

            // max_num_ref_frames is kept because it later sizes max_dec_frame_buffering; then
            // gaps_allowed, width in macroblocks, height in map units.
            maxRef = leitor.Ue();
            escritor.Ue(maxRef);
            escritor.U(leitor.U(1), 1);
            escritor.Ue(leitor.Ue());
            escritor.Ue(leitor.Ue());

            var soQuadros = leitor.U(1);
            escritor.U(soQuadros, 1);
            // mb_adaptive_frame_field_flag exists only when frame_mbs_only_flag is 0.
            if (soQuadros == 0)
                escritor.U(leitor.U(1), 1);

            // direct_8x8_inference_flag.
            escritor.U(leitor.U(1), 1);

            var temRecorte = leitor.U(1);
            escritor.U(temRecorte, 1);
            // Frame cropping has four offsets: left, right, top and bottom.
            if (temRecorte == 1)
            {
                for (var i = 0; i < 4; i++)
                    escritor.Ue(leitor.Ue());
            }

            var temVui = leitor.U(1);
            // The output always declares VUI present, even when the input has none, because a
            // bitstream restriction can only be carried inside VUI.
            escritor.U(1, 1);

            // Builds a minimal VUI: no aspect ratio, no overscan, the video signal (BT.709 with
            // video_format 5, or absent), then five zero flags for chroma location, timing, NAL
            // HRD, VCL HRD and pic_struct. The restriction flag is appended after the try block.
            if (temVui == 0)
            {
                escritor.U(0, 1);
                escritor.U(0, 1);
                if (garantirCor709)
                    EscreverCor709(5);
                else
                    escritor.U(0, 1);
                for (var i = 0; i < 5; i++)
                    escritor.U(0, 1);
            }
            else
            {
                var infoVui = leitor.U(1);
                escritor.U(infoVui, 1);
                if (infoVui == 1)
                {
                    var idc = leitor.U(8);
                    escritor.U(idc, 8);
                    // aspect_ratio_idc 255 is Extended_SAR, which is followed by 16-bit sar_width
                    // and sar_height.
                    if (idc == 255)
                    {
                        escritor.U(leitor.U(16), 16);
                        escritor.U(leitor.U(16), 16);
                    }
                }

                var overscan = leitor.U(1);
                escritor.U(overscan, 1);
                if (overscan == 1)
                    escritor.U(leitor.U(1), 1);

                // When video_signal_type_present is set, its fields are read first so that the
                // source video_format can be kept even if the colour is overwritten.
                if (leitor.U(1) == 1)
                {
                    var formatoVideo = leitor.U(3);
                    var completo = leitor.U(1);
                    var descricao = leitor.U(1);
                    var prim = 2;
                    var transf = 2;
                    var matriz = 2;
                    if (descricao == 1)
                    {
                        prim = leitor.U(8);
                        transf = leitor.U(8);
                        matriz = leitor.U(8);
                    }
                    // Only limited range with an explicit description whose three codes are all 1
                    // counts as already 709; an absent description leaves the value false.
                    cor709 = completo == 0 && descricao == 1 && prim == 1 && transf == 1 && matriz == 1;
                    if (garantirCor709)
                    {
                        EscreverCor709(formatoVideo);
                    }
                    else
                    {
                        escritor.U(1, 1);
                        escritor.U(formatoVideo, 3);
                        escritor.U(completo, 1);
                        escritor.U(descricao, 1);
                        if (descricao == 1)
                        {
                            escritor.U(prim, 8);
                            escritor.U(transf, 8);
                            escritor.U(matriz, 8);
                        }
                    }
                }
                else if (garantirCor709)
                    EscreverCor709(5);
                else
                    escritor.U(0, 1);

                var localizacao = leitor.U(1);
                escritor.U(localizacao, 1);
                if (localizacao == 1)
                {
                    escritor.Ue(leitor.Ue());
                    escritor.Ue(leitor.Ue());
                }

                var temporizacao = leitor.U(1);
                escritor.U(temporizacao, 1);
                if (temporizacao == 1)
                {
                    // num_units_in_tick and time_scale are 32-bit fields, copied as two 16-bit
                    // halves each, followed by fixed_frame_rate_flag.
                    escritor.U(leitor.U(16), 16);
                    escritor.U(leitor.U(16), 16);
                    escritor.U(leitor.U(16), 16);
                    escritor.U(leitor.U(16), 16);
                    escritor.U(leitor.U(1), 1);
                }

                // nal_hrd_parameters_present; HRD parameters are not parsed, so the SPS is left
                // untreated.
                if (leitor.U(1) == 1)
                {
                    naoTratavel = true;
                    return (Analise(), null);
                }

                if (leitor.U(1) == 1)
                {
                    naoTratavel = true;
                    return (Analise(), null);
                }

                // Both HRD flags were read as 0, so they are written back as 0.
                escritor.U(0, 1);
                escritor.U(0, 1);

                // pic_struct_present_flag.
                escritor.U(leitor.U(1), 1);

                // The existing restriction fields are consumed but not copied; only
                // max_num_reorder_frames and max_dec_frame_buffering are kept for the analysis,
                // and a new restriction is written below.
                if (leitor.U(1) == 1)
                {
                    restricao = true;
                    leitor.U(1);
                    leitor.Ue();
                    leitor.Ue();
                    leitor.Ue();
                    leitor.Ue();
                    reorder = leitor.Ue();
                    dpb = leitor.Ue();
                }
            }
        }
        catch (FimDosBits)
        {
            return null;
        }

        // Reaching this point in Analisar means parsing completed; anything after the restriction
        // is ignored.
        if (!escrever)
            return (Analise(), null);

        // New restriction: restriction flag 1, motion_vectors_over_pic_boundaries 1,
        // max_bytes_per_pic_denom 2, max_bits_per_mb_denom 1, both log2 MV lengths 16,
        // max_num_reorder_frames 0. max_dec_frame_buffering is max_num_ref_frames with a floor of
        // 1, so 0 becomes 1 and 4 stays 4. The final single bit is the RBSP stop bit.
        escritor.U(1, 1);
        escritor.U(1, 1);
        escritor.Ue(2);
        escritor.Ue(1);
        escritor.Ue(16);
        escritor.Ue(16);
        escritor.Ue(0);
        escritor.Ue(Math.Max(maxRef, 1));
        escritor.U(1, 1);

        // Emulation prevention is reapplied to the new RBSP, and the original header byte is put
        // in front.
        var refeito = RefazerPrevencao(escritor.Bytes());
        var reescrita = new byte[refeito.Length + 1];
        reescrita[0] = nal[0];
        refeito.CopyTo(reescrita, 1);
        return (Analise(), reescrita);
    }

    /// <summary>
    /// Drops a 0x03 that follows two or more zero bytes and resets the zero count; for example, 00
    /// 00 03 01 becomes 00 00 01. Copying begins at index desde.
    /// </summary>
    public static byte[] DesfazerPrevencao(byte[] b, int desde)
    {
        var saida = new List<byte>(b.Length);
        var zeros = 0;
        for (var i = desde; i < b.Length; i++)
        {
            var v = b[i];
            if (zeros >= 2 && v == 3)
            {
                zeros = 0;
                continue;
            }
            saida.Add(v);
            zeros = v == 0 ? zeros + 1 : 0;
        }
        return saida.ToArray();
    }

    /// <summary>
    /// Inserts 0x03 before any byte from 0 to 3 that follows two zeros; for example, 00 00 01
    /// becomes 00 00 03 01, and 00 00 00 becomes 00 00 03 00.
    /// </summary>
    public static byte[] RefazerPrevencao(byte[] b)
    {
        var saida = new List<byte>(b.Length + 8);
        var zeros = 0;
        foreach (var v in b)
        {
            if (zeros >= 2 && v <= 3)
            {
                saida.Add(3);
                zeros = 0;
            }
            saida.Add(v);
            zeros = v == 0 ? zeros + 1 : 0;
        }
        return saida.ToArray();
    }
}
