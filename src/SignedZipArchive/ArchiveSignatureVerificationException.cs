using System;

namespace PELTELOR.ElreVia.Utilities.SignedZipArchive
{
    /// <summary>
    /// The archive does not match its own headers, so its signature can't be computed or checked.
    /// </summary>
    public class ArchiveSignatureVerificationException : Exception
    {
    }
}
