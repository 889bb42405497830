using System;
using System.IO;

namespace Obvevo.Core.Transfers;

/// <summary>
/// A file’s transfer could not be completed; <see cref="Failure"/> says why.
/// </summary>
public sealed class FileEndException : IOException
{
    /// <summary>
    /// Pass null for inner when no underlying exception caused the failure.
    /// </summary>
    public FileEndException(string message, FileEndFailure failure, Exception? inner)
        : base(message, inner)
    {
        Failure = failure;
    }

    /// <summary>
    /// Set only in the constructor; BlockedByAntivirus is derived from it.
    /// </summary>
    public FileEndFailure Failure { get; }

    /// <summary>True when the failure was an antivirus block.</summary>
    public bool BlockedByAntivirus => Failure == FileEndFailure.Antivirus;
}
