/*
 * An IOException that keeps a FileEndFailure category; BlockedByAntivirus is true only when that
 * category is Antivirus.
 */
namespace Obvevo.Core.Transfers;

public sealed class FileEndException : IOException
{
    public FileEndException(string message, FileEndFailure failure, Exception inner) : base(message, inner)
    {
        Failure = failure;
    }

    public FileEndFailure Failure { get; }

    public bool BlockedByAntivirus => Failure == FileEndFailure.Antivirus;
}
