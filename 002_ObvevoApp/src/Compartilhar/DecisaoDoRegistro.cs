using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvevo.App.Compartilhar;

/// <summary>O que fazer com o pacote de identidade nesta partida.</summary>
public enum AcaoDoRegistro
{
    Nenhuma,
    Registrar,
}

/// <summary>
/// A decisão pura do registro do pacote de identidade: registra o MSIX ao lado
/// quando nenhum pacote aponta para esta pasta com a versão dele ou uma mais nova,
/// e tira antes os pacotes que apontam para outra pasta (o mesmo nome não fica
/// registrado duas vezes).
/// </summary>
public sealed record DecisaoDoRegistro(AcaoDoRegistro Acao, string Motivo, IReadOnlyList<string> Remover)
{
    public static DecisaoDoRegistro Decidir(
        bool sistemaAceita,
        bool haMsix,
        Version? versaoDoMsix,
        string? pastaDoApp,
        List<PacoteRegistrado> registrados)
    {
        if (!sistemaAceita)
        {
            return Nada("este Windows não registra pacote de identidade com local externo");
        }
        if (!haMsix)
        {
            return Nada("sem o Obvevo.Compartilhar.msix ao lado do app: nada a registrar");
        }
        if (versaoDoMsix is null || pastaDoApp is null)
        {
            return Nada("o Obvevo.Compartilhar.msix ao lado não diz a versão: nada a registrar");
        }

        var daqui = registrados.Where(p => MesmaPasta(p.PastaExterna, pastaDoApp)).ToList();
        if (daqui.FirstOrDefault(p => p.Versao >= versaoDoMsix) is { } registrado)
        {
            return Nada($"pacote de identidade {registrado.Versao} já registrado com {pastaDoApp}");
        }

        var remover = registrados.Except(daqui).Select(p => p.NomeCompleto).ToList();
        return new DecisaoDoRegistro(
            AcaoDoRegistro.Registrar,
            $"registrar o pacote de identidade {versaoDoMsix} com {pastaDoApp} como local externo"
                + (remover.Count > 0 ? "; antes sai " + string.Join(", ", remover) : ""),
            remover);
    }

    /// <summary>A frase do código que o implantador devolveu, sempre com o código.</summary>
    public static string Explicar(int hresult)
    {
        var frase = (uint)hresult switch
        {
            0x80073CF0 => "o pacote não abriu",
            0x80073CF3 => "o pacote não passou na validação de atualização, dependência ou conflito",
            0x80073CF6 => "o registro do pacote falhou",
            0x80073CF9 => "a instalação falhou",
            0x80073CFA => "a remoção falhou",
            0x80073CFB => "o pacote já está instalado com outro conteúdo",
            0x80073CFF => "a política do Windows não deixa instalar este pacote",
            0x80073D01 => "uma política bloqueou a implantação",
            0x80073D02 => "o pacote está em uso",
            0x80073D06 => "já há uma versão mais nova instalada",
            0x800B0100 => "o pacote não tem assinatura",
            0x800B0109 => "o certificado do pacote não é confiável neste PC",
            0x80070005 => "acesso negado",
            _ => "o Windows recusou",
        };
        return $"{frase} (0x{(uint)hresult:X8})";
    }

    private static DecisaoDoRegistro Nada(string motivo) => new(AcaoDoRegistro.Nenhuma, motivo, Array.Empty<string>());

    /// <summary>Null nunca é a mesma pasta; caixa e a barra do fim (caminho do Windows) não contam.</summary>
    private static bool MesmaPasta(string? a, string b)
        => a is not null && string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
