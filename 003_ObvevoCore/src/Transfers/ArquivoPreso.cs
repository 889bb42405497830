using System.IO;

namespace Obvevo.Core.Transfers;

/// <summary>
/// Reconhece os erros do Windows que a troca do .part para o nome final pode levantar.
/// </summary>
/// <remarks>
/// ERROR_VIRUS_INFECTED (0x800700E1) e ERROR_VIRUS_DELETED (0x800700E2) são os
/// códigos que o Windows devolve quando o antivírus barra o arquivo.
/// </remarks>
internal static class ArquivoPreso
{
    /// <summary>
    /// HRESULTs wrap the Win32 code with 0x80070000; unchecked is needed because the values exceed
    /// int.MaxValue.
    /// </summary>
    private const int ErroVirusInfectado = unchecked((int)0x800700E1);
    private const int ErroVirusApagado = unchecked((int)0x800700E2);

    // Espaço esgotado (ERROR_DISK_FULL e ERROR_HANDLE_DISK_FULL): reenviar do
    // mesmo jeito não passa, então não conta como bloqueio passageiro.
    private const int ErroDiscoCheio = unchecked((int)0x80070070);
    private const int ErroHandleDiscoCheio = unchecked((int)0x80070027);

    /// <summary>True quando a causa é o antivírus barrando.</summary>
    public static bool EhAntivirus(Exception erro) =>
        erro.HResult is ErroVirusInfectado or ErroVirusApagado;

    /// <summary>
    /// True quando reenviar do mesmo jeito é possível e faz sentido.
    /// </summary>
    /// <remarks>
    /// Arquivo ou pasta sumidos, caminho longo demais, unidade ausente, antivírus
    /// e disco cheio não passam: reenviar o mesmo pedido dá o mesmo erro.
    /// </remarks>
    public static bool Passageiro(Exception erro)
    {
        if (erro is FileNotFoundException or DirectoryNotFoundException
            or PathTooLongException or DriveNotFoundException)
            return false;
        // Any other IOException, such as a sharing violation, is considered transient.
        if (erro is IOException io)
        {
            if (EhAntivirus(io)) return false;
            if (io.HResult is ErroHandleDiscoCheio or ErroDiscoCheio) return false;
            return true;
        }
        // Access denied is treated as transient, like a file held briefly by another process.
        if (erro is UnauthorizedAccessException) return true;
        return false;
    }

    /// <summary>
    /// Classifica a falha em antivírus barrando, arquivo sumido, outro processo
    /// segurando ou disco.
    /// </summary>
    public static FileEndFailure Classificar(Exception erro)
    {
        // Order matters: antivirus is checked before missing, and anything transient maps to
        // Locked.
        if (EhAntivirus(erro))
            return FileEndFailure.Antivirus;
        if (erro is FileNotFoundException or DirectoryNotFoundException)
            return FileEndFailure.Missing;
        if (Passageiro(erro))
            return FileEndFailure.Locked;
        // Disk covers everything not transient, including full disk, long paths, a missing drive,
        // and non-IO exceptions.
        return FileEndFailure.Disk;
    }
}
