using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using PELTELOR.ElreVia.PInvoke;

namespace PELTELOR.ElreVia.Utilities
{
    internal static class LongPath
    {
        internal static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(LongPathUtils.RemoveLongPathPrefix(LongPathUtils.NormalizeLongPath(path, nameof(path))));
        }
    }

    internal static class LongPathFile
    {
        internal static void Delete(string path, bool bChangePermissions, bool bIgnoreNonExisting)
        {
            string stNormalized = LongPathUtils.NormalizeLongPath(path, nameof(path));
            if (Kernel32.DeleteFile(stNormalized))
                return;

            int error = Marshal.GetLastWin32Error();
            // A read-only file refuses deletion with AccessDenied; clearing the flag is allowed
            // only when the caller asks for it.
            if (bChangePermissions && error == (int)Kernel32Error.AccessDenied)
            {
                LongPathUtils.SetReadWrite(path, stNormalized);
                if (Kernel32.DeleteFile(stNormalized))
                    return;
                error = Marshal.GetLastWin32Error();
            }

            if (bIgnoreNonExisting && (error == (int)Kernel32Error.FileNotFound || error == (int)Kernel32Error.PathNotFound))
                return;
            throw LongPathUtils.CreateException(error, nameof(path));
        }
    }

    internal static class LongPathUtils
    {
        private const string LongPathPrefix = @"\\?\";
        private const string LongUncPathPrefix = @"\\?\UNC\";

        /// <summary>
        /// The full path with the long path prefix, for example "\\?\C:\dir" or "\\?\UNC\server\share".
        /// </summary>
        internal static string NormalizeLongPath(string path, string paramName)
        {
            if (path == null)
                throw new ArgumentNullException(paramName);
            if (path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                return path;

            string fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
                return LongUncPathPrefix + fullPath.Substring(2);
            return LongPathPrefix + fullPath;
        }

        internal static string RemoveLongPathPrefix(string normalizedPath)
        {
            if (normalizedPath.StartsWith(LongUncPathPrefix, StringComparison.Ordinal))
                return @"\\" + normalizedPath.Substring(LongUncPathPrefix.Length);
            if (normalizedPath.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                return normalizedPath.Substring(LongPathPrefix.Length);
            return normalizedPath;
        }

        internal static string NormalizeSearchPattern(string searchPattern)
        {
            return string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern;
        }

        /// <summary>
        /// True when a file or directory exists at the path; entryLength is the length of its full
        /// path without the prefix.
        /// </summary>
        internal static bool ExistsEntry(string path, out bool isDir, out int entryLength)
        {
            string stNormalized = NormalizeLongPath(path, nameof(path));
            entryLength = RemoveLongPathPrefix(stNormalized).Length;
            uint attributes = Kernel32.GetFileAttributes(stNormalized);
            isDir = attributes != Kernel32.INVALID_FILE_ATTRIBUTES && ((FileAttributes)attributes).HasFlag(FileAttributes.Directory);
            return attributes != Kernel32.INVALID_FILE_ATTRIBUTES;
        }

        /// <summary>
        /// Returns 0 for an existing directory, else the Win32 error code.
        /// </summary>
        internal static int TryGetDirectoryAttributes(string normalizedPath, out FileAttributes attributes)
        {
            uint result = Kernel32.GetFileAttributes(normalizedPath);
            if (result == Kernel32.INVALID_FILE_ATTRIBUTES)
            {
                attributes = 0;
                int error = Marshal.GetLastWin32Error();
                // A missing directory is a path that is not found, as for the framework's Directory.
                return error == (int)Kernel32Error.FileNotFound ? (int)Kernel32Error.PathNotFound : error;
            }
            attributes = (FileAttributes)result;
            return attributes.HasFlag(FileAttributes.Directory) ? 0 : (int)Kernel32Error.Directory;
        }

        /// <summary>
        /// Clears the read-only attribute.
        /// </summary>
        internal static void SetReadWrite(string path, string normalizedPath)
        {
            uint attributes = Kernel32.GetFileAttributes(normalizedPath);
            if (attributes == Kernel32.INVALID_FILE_ATTRIBUTES)
                throw CreateExceptionFromGetLastWin32Error(nameof(path));
            if (((FileAttributes)attributes).HasFlag(FileAttributes.ReadOnly) &&
                !Kernel32.SetFileAttributes(normalizedPath, (FileAttributes)attributes & ~FileAttributes.ReadOnly))
                throw CreateExceptionFromGetLastWin32Error(nameof(path));
        }

        internal static Exception CreateException(Kernel32Error error, string paramName)
        {
            return CreateException((int)error, paramName);
        }

        internal static Exception CreateException(int error, string paramName)
        {
            string message = new Win32Exception(error).Message + " (" + paramName + ")";
            switch ((Kernel32Error)error)
            {
                case Kernel32Error.FileNotFound:
                    return new FileNotFoundException(message);
                case Kernel32Error.PathNotFound:
                    return new DirectoryNotFoundException(message);
                case Kernel32Error.AccessDenied:
                    return new UnauthorizedAccessException(message);
                case Kernel32Error.FilenameExcedRange:
                    return new PathTooLongException(message);
                default:
                    // The HRESULT of a Win32 error code, as the framework's IOExceptions carry it.
                    return new IOException(message, unchecked((int)0x80070000 | error));
            }
        }

        internal static Exception CreateExceptionFromGetLastWin32Error(string paramName)
        {
            return CreateException(Marshal.GetLastWin32Error(), paramName);
        }
    }
}
