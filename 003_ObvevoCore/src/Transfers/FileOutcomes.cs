/*
 * Failure reasons for ending a file, and its outcome; Ok is 0.
 */
namespace Obvevo.Core.Transfers;

public enum FileEndFailure
{
    Disk,
    Locked,
    Missing,
    Antivirus,
}

public enum FileOutcome
{
    Ok,
    SemHash,
    ChecksumMismatch,
}
