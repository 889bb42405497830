using System;
using System.Runtime.InteropServices;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// Como o monitor virtual saiu da área de trabalho (a família ComoSoltou).
/// </summary>
public enum ComoSoltou
{
    /// <summary>Deu certo pela via normal: SetDisplayConfig ativo sem ele, gravado no banco de telas.</summary>
    Solto,

    /// <summary>
    /// O SetDisplayConfig negou, mas desligar a fonte por ChangeDisplaySettingsEx deu 0
    /// e ficou gravado no registro.
    /// </summary>
    SoltoPeloCds,

    /// <summary>Quando chegou ele já não estava ativo — diferente de ter conseguido soltar.</summary>
    JaEstavaSolto,

    /// <summary>
    /// Não dá para desligar: é a única tela no momento — não tem para onde levar a área de trabalho.
    /// </summary>
    UnicaTela,

    /// <summary>Não deu nem pelo jeito normal nem pelo fallback; o Windows ficou com ele ativo.</summary>
    Falhou,
}

/// <summary>Como religou o VDD, com falha nomeada.</summary>
public enum ComoReligou
{
    /// <summary>SetDisplayConfig devolveu 0 e o caminho dele está ativo de novo.</summary>
    Religado,

    /// <summary>O caminho dele já estava ativo.</summary>
    JaEstava,

    DesprendidoNoRegistro,

    InterferidoPorOutro,

    /// <summary>O Windows não deu um caminho livre para ele.</summary>
    SemCaminho,

    /// <summary>SetDisplayConfig deu outro código.</summary>
    Falhou,
}

/// <summary>
/// Codigo is the SetDisplayConfig result; CodigoDoCds stays null unless the ChangeDisplaySettingsEx
/// fallback ran, and Texto shows it only for the failure branch.
/// </summary>
public sealed record ResultadoDeSoltar(ComoSoltou Como, int Codigo = 0, int? CodigoDoCds = null)
{
    /// <summary>Access Denied: sessão sem direito.</summary>
    public const int AcessoNegado = 5;

    /// <summary>Saiu da área de trabalho pela via normal ou pelo ChangeDisplaySettingsEx.</summary>
    public bool Saiu => Como is ComoSoltou.Solto or ComoSoltou.SoltoPeloCds;

    /// <summary>
    /// O Windows não deixou soltar desta sessão: falhou com acesso negado.
    /// </summary>
    public bool Bloqueado => Como == ComoSoltou.Falhou && Codigo == AcessoNegado;

    /// <summary>A frase que vai para o registro: com os dois códigos quando chegar no CDS.</summary>
    public string Texto => Como switch
    {
        ComoSoltou.Solto          => "SetDisplayConfig, gravado no banco de telas",
        ComoSoltou.SoltoPeloCds   => $"SetDisplayConfig deu {Codigo}; ChangeDisplaySettingsEx 0, gravado no registro",
        ComoSoltou.JaEstavaSolto  => "já estava fora da área de trabalho",
        ComoSoltou.UnicaTela      => "é a única tela",
        _ => CodigoDoCds is int cds ? $"SetDisplayConfig {Codigo}, ChangeDisplaySettingsEx {cds}"
                                    : $"SetDisplayConfig {Codigo}",
    };
}

/// <summary>
/// Codigo defaults to 0 and shows up only in the default branch of Texto.
/// </summary>
public sealed record ResultadoDeReligar(ComoReligou Como, int Codigo = 0)
{
    /// <summary>
    /// Only Religado, JaEstava and SemCaminho get their own phrase; every other value, including
    /// DesprendidoNoRegistro and InterferidoPorOutro, prints just the SetDisplayConfig code.
    /// </summary>
    public string Texto => Como switch
    {
        ComoReligou.Religado            => "religado só ele",
        ComoReligou.JaEstava            => "o caminho dele já estava ativo",
        ComoReligou.SemCaminho          => "o Windows não deu um caminho livre para ele",
        _                               => $"SetDisplayConfig {Codigo}",
    };
}

/// <summary>
/// O monitor virtual não prendeu; Motivo diz por quê.
/// </summary>
public sealed class MonitorVirtualNaoPrendeu(string motivo) : Exception(motivo)
{
    /// <summary>
    /// Same string that was handed to the base Exception as its message.
    /// </summary>
    public string Motivo { get; } = motivo;
}
