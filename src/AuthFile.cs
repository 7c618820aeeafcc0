using System.IO;

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>
    /// The file access the installer's domain manager uses.
    /// </summary>
    internal static class AuthFile
    {
        internal static bool Exists(string path)
        {
            return File.Exists(path);
        }

        internal static AuthFileStream OpenRead(string path)
        {
            return new AuthFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Creates the file or empties an existing one.
        /// </summary>
        internal static AuthFileStream OpenWrite(string path)
        {
            return new AuthFileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }
    }

    internal class AuthFileStream : FileStream
    {
        internal AuthFileStream(string path, FileMode mode, FileAccess access, FileShare share) : base(path, mode, access, share)
        {
        }
    }
}
