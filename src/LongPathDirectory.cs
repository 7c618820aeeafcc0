/*
 * Static helpers for creating, deleting, listing and probing directories whose paths may be longer
 * than the managed System.IO APIs accept, done by calling Win32 functions on normalized long
 * paths. Enumeration normalizes and checks the root eagerly, then hands off to a lazy iterator
 * that walks FindFirstFile/FindNextFile handles and recurses into subdirectories. Deletion is
 * built on that enumeration: DeleteStubbornly clears children level by level and retries the whole
 * pass with growing sleeps. Delete and SafeDeleteDir are thin wrappers that fix the retry count.
 * Win32 failures become exceptions through LongPathUtils, and StrLongPath is the label attached to
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using PELTELOR.ElreVia;
using PELTELOR.ElreVia.PInvoke;
using PELTELOR.ElreVia.Utilities;


namespace PELTELOR.ElreVia.Utilities 
{
	/// <summary>
	/// Every member is static and keeps no per-call state, so nothing needs initializing before a
	/// call.
	/// </summary>
	public static class LongPathDirectory 
	{
		/// <summary>
		/// Creates missing ancestors first by recursing on the parent, so a deep path is built from
		/// the outermost missing level down.
		/// </summary>
		public static void CreateDirectory (string stPath, bool bCreateParents = true, bool bThrowIfAlreadyExists = false) 
		{
			string s_Parent = LongPath.GetDirectoryName (stPath);
			if (bCreateParents && !LongPathDirectory.Exists (s_Parent))
				LongPathDirectory.CreateDirectory (s_Parent, true, false);
			
			// If the parent dir does not exit, this call will fail and GetLastError() will return 
			// Win32ErrorCodes.ERROR_PATH_NOT_FOUND.

			if (!Kernel32.CreateDirectory (LongPathUtils.NormalizeLongPath (stPath, StrLongPath), IntPtr.Zero))
			{
				int hresult = Marshal.GetLastWin32Error ();
				// Silence needs three things at once: the caller allows an existing target, the
				// error is AlreadyExists, and the path really is a directory. A plain file at that
				// path makes Exists return false, so that case still throws.
				if (bThrowIfAlreadyExists || hresult != (int)Kernel32Error.AlreadyExists || !LongPathDirectory.Exists (stPath))
					throw LongPathUtils.CreateException (hresult, StrLongPath);
			}
		}


		/// <summary>
		/// Makes a single attempt; callers who expect NTFS to lag should use DeleteStubbornly with
		/// more retries.
		/// </summary>
		public static void Delete (string stDirPath, bool bRecursive = false, bool bChangePermissions = false, bool bIgnoreNonExisting = false, bool bKeepRootDir = false)
		{
			LongPathDirectory.DeleteStubbornly (stDirPath, bRecursive, bChangePermissions, bIgnoreNonExisting, bKeepRootDir, nRetries: 1);
		}
		
		
		/// <summary>
		/// Label put into the exceptions built by this class, for example by CreateException.
		/// </summary>
		private static string StrLongPath = "path";
		
		// NTFS is very crappy at deleting things synchronously: Even though the dir and it's entries are gone, 
		// high-level operations on the parent directory might complain that it's not empty, and recursive deletes 
		// of that directory will sometimes even fail altogether with an IOException/ERROR_DIR_NOT_EMPTY (145).

		// Alternatively, NTFS might keep the files open for a while (Sysinternal's processExplorer shows handles on SYSTEM) 
		// so that later accesses on metadata result in  IOException/ERROR_SHARING_VIOLATION (32), but accesses on the data still succeed.
		// Directory.Delete() resp RemoveDirectory() would simply return success and the top-level directory
		// would be empty, and maybe its deletion works...later...
		
		// In either case, we need another thread to retry (possibly a few times), until the dir can be deleted and is actually gone.

		public static void DeleteStubbornly (string stDirPath, bool bRecursive = false, bool bChangePermissions = false, 
		                                     bool bIgnoreNonExisting = false, bool bKeepRootDir = false, int nRetries = 10)
		{
			// Zero retries would never enter the loop and would return without deleting anything,
			// so such a count is rejected.
			if (nRetries <= 0)
				throw new ArgumentOutOfRangeException (nameof(nRetries));
			
			// Holds only the first failure seen across all attempts; it is rethrown once every
			// retry is used up.
			Exception backLog = null;
			if (bIgnoreNonExisting && !LongPathDirectory.Exists (stDirPath))
				return;
			
			string stNormalized = LongPathUtils.NormalizeLongPath (stDirPath, StrLongPath);
			
			for (int a_Retries = 1 ; a_Retries <= nRetries ; a_Retries ++)
			{
				// No wait on attempts 1 and 2. From attempt 3 on the sleep is max(2^n, 500) ms:
				// attempts 3 to 8 wait 500 ms, attempt 9 waits 512 and attempt 10 waits 1024.
				if (a_Retries >= 3)
					Thread.Sleep (Math.Max (1 << a_Retries, 500));
					
				bool b_ownSuccess = true;
				
				if (bRecursive)
				{
					foreach (string stSubDir in LongPathDirectory.EnumerateDirectories (stDirPath, null, SearchOption.TopDirectoryOnly))
					{
						try
						{
							// Each child directory gets one attempt per outer pass and ignores
							// already-missing entries, so a child that vanished meanwhile is not
							// an error. The outer loop supplies the retries.
							LongPathDirectory.DeleteStubbornly (stSubDir, true, bChangePermissions, true, false, nRetries: 1);
						}
						catch (IOException e)
						{
							if (backLog == null)
								backLog = e;
							b_ownSuccess = false;
						}
						
					}
					
					foreach (string stFile in LongPathDirectory.EnumerateFiles (stDirPath, null, SearchOption.TopDirectoryOnly))
						try
						{
							LongPathFile.Delete (stFile, bChangePermissions, true);
						}
						catch (IOException e)
						{
							if (backLog == null)
								backLog = e;
							b_ownSuccess = false;
						}
				}
					
				// With the root kept, the pass ends after the children are cleared, and
				// RemoveDirectory is never called.
				if (bKeepRootDir)
				{
					if (!LongPathDirectory.Exists (stDirPath) && !bIgnoreNonExisting)
						throw LongPathUtils.CreateException (Kernel32Error.PathNotFound, stDirPath);
					
					if (b_ownSuccess)
						// this is the only successful exit path, that does not call Delete*Directory(): So we don't have a proper root dir.
						return;
					// A failed child leads to the next attempt, never to the removal of the kept root.
					continue;
				}
				
				if (bChangePermissions)
				{
					try
					{
						// A failure here is recorded but does not stop the RemoveDirectory attempt
						// below.
						LongPathUtils.SetReadWrite (stDirPath, stNormalized);
					}
					catch (IOException e)
					{
						if (backLog == null)
							backLog = e;
						b_ownSuccess = false;
					}
				}
					
				// Success returns at once, even if earlier steps in this pass recorded errors.
				if (Kernel32.RemoveDirectory (stNormalized))
					return;
				
				if (backLog == null)
					backLog = LongPathUtils.CreateExceptionFromGetLastWin32Error (StrLongPath);
					
				b_ownSuccess = false;
			}
			if (backLog != null)
				throw backLog;
			
		}


		/// <summary>
		/// Returns false instead of throwing. Any exception, not just IOException, is written to
		/// the debug output.
		/// </summary>
		public static bool SafeDeleteDir (string stDir, bool bManglePermissions = true) 
		{
			try
			{
				LongPathDirectory.DeleteStubbornly (stDir, bRecursive: true, 
				                                    bChangePermissions: bManglePermissions, bIgnoreNonExisting: true, bKeepRootDir: false, nRetries: 10);
				return true;
			}
			catch (Exception e)
			{
				Debug.WriteLine ($"Exception in SafeDeleteDir({stDir}):");
				Debug.WriteLine (e);
			}
			Debug.WriteLine ($"Could not recover from last exception, giving up on {stDir}.");
			return false;
		}
		
		public static bool Exists (string path) 
		{
			bool b_isDir;
			int entryLength;
			
			int length = path.Length;
			// entryLength from the native probe can exceed the raw input length once the path is
			// normalized, so the larger value decides which path is short.
			if (LongPathUtils.ExistsEntry (path, out b_isDir, out entryLength))
			{
				length = Math.Max (length, entryLength);
				// For short paths the native answer must match the managed Directory.Exists; long
				// paths cannot be checked that way.
				Debug.Assert (length > 256 || b_isDir == Directory.Exists (path));
				return b_isDir;
			}
			else
			{
				length = Math.Max (length, entryLength);
				// Example: a 300-character path the native probe misses returns false at once,
				// while a 40-character one still gets the managed check.
				return (length <= 256) && Directory.Exists (path); // if our implementation fails for short paths because of lack of privileges: at least try managed code
			}
		}
		
		public static string[] GetDirectories (string stPath, string searchPattern, SearchOption searchOption) 
		{
			// Drains the lazy enumeration, so every directory is searched before the array is
			// returned.
			return new List<string> (LongPathDirectory.EnumerateDirectories (stPath, searchPattern, searchOption)).ToArray ();
		}
		
		public static string[] GetFiles (string stPath, string searchPattern, SearchOption searchOption) 
		{
			return new List<string> (LongPathDirectory.EnumerateFiles (stPath, searchPattern, searchOption)).ToArray ();
		}
		
		public static string[] GetFileSystemEntries (string stPath, string searchPattern, SearchOption searchOption) 
		{
			return new List<string> (LongPathDirectory.EnumerateFileSystemEntries (stPath, searchPattern, searchOption)).ToArray ();
		}
		
		public static IEnumerable<string> EnumerateDirectories (string stPath, string searchPattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly) 
		{
			return LongPathDirectory.EnumerateFileSystemEntries (stPath, searchPattern, searchOption, true, false);
		}

		public static IEnumerable<string> EnumerateFiles (string stPath, string searchPattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly) 
		{
			return LongPathDirectory.EnumerateFileSystemEntries (stPath, searchPattern, searchOption, false, true);
		}

		public static IEnumerable<string> EnumerateFileSystemEntries (string stPath, string stSearchPattern = null, SearchOption searchOption = SearchOption.TopDirectoryOnly) 
		{
			return LongPathDirectory.EnumerateFileSystemEntries (stPath, stSearchPattern, searchOption, true, true);
		}

		/// <summary>
		/// This method is not an iterator. Pattern normalization and the root attribute check run
		/// when it is called, so a missing root throws at once rather than on the first MoveNext.
		/// </summary>
		private static IEnumerable<string> EnumerateFileSystemEntries (string stPath, string stSearchPattern, SearchOption searchoption, bool bListDirs, bool bListFiles) 
		{
			Debug.Assert (bListDirs | bListFiles);
			
			string stSearch = LongPathUtils.NormalizeSearchPattern (stSearchPattern);
			string stNormalized = LongPathUtils.NormalizeLongPath (stPath, StrLongPath);
			
			FileAttributes attrs;
			int hresult = LongPathUtils.TryGetDirectoryAttributes (stNormalized, out attrs);
			if (hresult != 0) 
				throw LongPathUtils.CreateException (hresult, StrLongPath);

			return FindFileEnumerator (stNormalized, stSearch, bListDirs, bListFiles, bRecursive: searchoption == SearchOption.AllDirectories); 
		}
			
		private static IEnumerable<string> FindFileEnumerator (string normalizedPath, string normalizedSearchPattern, 
				bool bListDirs, bool bListFiles, bool bRecursive) 
		{
			// Returned paths drop the long-path prefix, but later native searches keep using the
			// prefixed form.
			string path = LongPathUtils.RemoveLongPathPrefix (normalizedPath);
			// A recursive search with a pattern other than "*" would miss subdirectories whose
			// names do not match. For example, "*.txt" finds only matching entries, so a second
			// pass over "*" below walks every subdirectory.
			bool bExtraSubDirPassNeeded = bRecursive && normalizedSearchPattern != "*";
				// If not, we enumerate recursively through searchPattern

			string subDirSearchPath = Path.Combine (normalizedPath, normalizedSearchPattern);

			WIN32_FIND_DATA findData;
			int hresult;
			SafeFindHandle handle = Kernel32.FindFirstFile (subDirSearchPath, out findData);
			try
			{
				if (handle.IsInvalid) 
				{
					hresult = Marshal.GetLastWin32Error ();
					// FileNotFound from FindFirstFile means nothing matched, and the directory
					// yields no entries.
					if (hresult != (int)Kernel32Error.FileNotFound)
						throw LongPathUtils.CreateException (hresult, StrLongPath);
				}
				else
				{
					do
					{
						string currentFileName = findData.cFileName;
						
						if (findData.dwFileAttributes.HasFlag (FileAttributes.Directory)) 
						{
							// Inside do/while, continue jumps to the FindNextFile condition, so
							// skipping "." and ".." still advances the handle.
							if (currentFileName == ".." || currentFileName == ".")
								continue;
							
							if (bListDirs)
								yield return Path.Combine (path, currentFileName);
	
							// A fixed file name will only match a directory for returning if we actually find one.
							// So in order to make a recursion that meets both conditions ("return files" and "recursive"), 
							// we would have to redo the search termination criteria.

							if (bRecursive && !bExtraSubDirPassNeeded)
							{ 
								foreach (string r in LongPathDirectory.FindFileEnumerator (Path.Combine (normalizedPath, currentFileName), normalizedSearchPattern, 
								                                                           bListDirs, bListFiles, bRecursive))
								{
									yield return r;
								}
							}
						}
						else if (bListFiles)
							yield return Path.Combine (path, currentFileName);
						
					}
					while (Kernel32.FindNextFile (handle, out findData));
					
					hresult = Marshal.GetLastWin32Error ();
					// FindNextFile returning false is normal only when the last error is
					// NoMoreFiles. Any other code aborts the enumeration.
					if (hresult != (int)Kernel32Error.NoMoreFiles)
						throw LongPathUtils.CreateException (hresult, StrLongPath);
				}
			}
			finally
			{
				// Because this is an iterator, the finally also runs when a consumer stops early
				// and disposes the enumerator, so the find handle is released.
				handle?.Dispose ();
			}
			
			if (bExtraSubDirPassNeeded)
			{
				string wildDirPath = Path.Combine (normalizedPath, "*");
				handle = Kernel32.FindFirstFile (wildDirPath, out findData);
				try
				{
					if (handle.IsInvalid) 
					{
						hresult = Marshal.GetLastWin32Error ();
						if (hresult != (int)Kernel32Error.FileNotFound)
							throw LongPathUtils.CreateException (hresult, StrLongPath);
					}
					else
					{
						do
						{
							if (findData.dwFileAttributes.HasFlag (FileAttributes.Directory))
							{
								string currentFileName = findData.cFileName;
								if (currentFileName == ".." || currentFileName == ".")
									continue;

								// The recursive call is handed the original pattern, so every
								// level below filters the same way.
								foreach (string s in LongPathDirectory.FindFileEnumerator (Path.Combine (normalizedPath, currentFileName), normalizedSearchPattern, 
								                                                           bListDirs, bListFiles, bRecursive))
								{
									yield return s;
								}
							}
						}
						while (Kernel32.FindNextFile (handle, out findData));
						
						hresult = Marshal.GetLastWin32Error ();
						if (hresult != (int)Kernel32Error.NoMoreFiles)
							throw LongPathUtils.CreateException (hresult, StrLongPath);
					}
				}
				finally
				{
					handle?.Dispose ();
				}
			}
		}
		
		public static string GetCurrentDirectory () 
		{
			// Starting at capacity 0 makes the first call report the needed buffer size, which
			// includes the terminating null. The buffer is then grown and the call repeated.
			StringBuilder sb = new StringBuilder (0);
			uint uRequired = Kernel32.GetCurrentDirectory ((uint)sb.Capacity, sb);
			
			if (uRequired > sb.Capacity)
			{
				sb.Capacity = (int)uRequired;
				uRequired = Kernel32.GetCurrentDirectory ((uint)sb.Capacity, sb);
			}
			// Zero from either call means failure, and the last Win32 error explains it.
			if (uRequired == 0)
				throw LongPathUtils.CreateExceptionFromGetLastWin32Error (StrLongPath);

			// 32767 characters is the Win32 limit for extended-length paths.
			if (uRequired > 32767u)
				throw LongPathUtils.CreateException (Kernel32Error.FilenameExcedRange, StrLongPath);
			
			return sb.ToString ();
		}

		public static void SetCurrentDirectory (string stPath) 
		{
			// The path goes to Win32 as given, without long-path normalization.
			if (!Kernel32.SetCurrentDirectory (stPath))
				throw LongPathUtils.CreateExceptionFromGetLastWin32Error (nameof(stPath));
		}
		
		public static void SetLastWriteTime (string stPath, DateTime timestamp) 
		{
			try
			{
				// When the managed API rejects the path as too long, the exception is swallowed
				// and the timestamp stays unchanged without any error. The same holds for the two
				// setters below.
				Directory.SetLastWriteTime (stPath, timestamp);
			}
			catch (PathTooLongException)
			{
			}
		}

		public static void SetLastAccessTime (string stPath, DateTime timestamp) 
		{
			try
			{
				Directory.SetLastAccessTime (stPath, timestamp);
			}
			catch (PathTooLongException)
			{
			}
		}

		public static void SetCreationTime (string stPath, DateTime timestamp) 
		{
			try
			{
				Directory.SetCreationTime (stPath, timestamp);
			}
			catch (PathTooLongException)
			{
			}
		}
	}
}
