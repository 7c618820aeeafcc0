/*
 * Runs LongPathDirectory's create, exists, listing, delete, current-directory and timestamp calls
 * in a GUID-named temp folder that each test instance creates and removes. MakeTree builds a fixed
 * tree with files at several depths and a folder named x.txt, so name patterns are checked against
 * both files and folders. Relative turns results into ordinal-sorted paths below _root, so the
 * assertions do not depend on listing order. Several tests check LongPathDirectory's result
 * against System.IO's view of the same paths. The dangling-link test starts the ln command, so it
 * needs ln on the system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PELTELOR.ElreVia.Utilities.Tests
{
    public class LongPathDirectoryTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "LongPathDirectoryTests-" + Guid.NewGuid().ToString("N"));

        public LongPathDirectoryTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            // Guarded so Dispose does not throw when the folder is already gone.
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        private string InRoot(params string[] parts)
        {
            // Path.Combine takes one array here, so _root is put in front of the parts:
            // InRoot("a", "b") gives _root/a/b.
            return Path.Combine(new[] { _root }.Concat(parts).ToArray());
        }

        private string[] Relative(string[] paths)
        {
            // Cuts off _root and the separator after it, so _root/tree/a.txt becomes tree/a.txt;
            // every path passed in must lie below _root.
            return paths.Select(p => p.Substring(_root.Length + 1)).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        private string MakeTree()
        {
            Directory.CreateDirectory(InRoot("tree", "src", "deep"));
            // A folder whose name looks like a file name, so patterns can be checked against
            // folders too.
            Directory.CreateDirectory(InRoot("tree", "x.txt"));
            // Each file's content is its own relative name.
            foreach (string file in new[] { "a.txt", "b.log", Path.Combine("src", "c.txt"), Path.Combine("src", "deep", "d.txt"), Path.Combine("x.txt", "e.txt") })
                File.WriteAllText(InRoot("tree", file), file);
            return InRoot("tree");
        }

        [Fact]
        public void CreateDirectoryWithParentsAndExists()
        {
            string path = InRoot("a", "b", "c");

            LongPathDirectory.CreateDirectory(path);
            // A second call on an existing folder succeeds by default.
            LongPathDirectory.CreateDirectory(path);

            Assert.True(Directory.Exists(path));
            Assert.True(LongPathDirectory.Exists(path));
            Assert.False(LongPathDirectory.Exists(InRoot("missing")));
            File.WriteAllText(InRoot("file"), "");
            // Exists is false for a path that is a file.
            Assert.False(LongPathDirectory.Exists(InRoot("file")));
        }

        [Fact]
        public void CreateDirectoryFailsWhereAskedOrWhereAFileStands()
        {
            LongPathDirectory.CreateDirectory(InRoot("dir"));
            File.WriteAllText(InRoot("file"), "");

            Assert.Throws<IOException>(() => LongPathDirectory.CreateDirectory(InRoot("dir"), bThrowIfAlreadyExists: true));
            // A file in the way is an IOException even without bThrowIfAlreadyExists.
            Assert.Throws<IOException>(() => LongPathDirectory.CreateDirectory(InRoot("file")));
            // With bCreateParents off, a missing parent gives DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => LongPathDirectory.CreateDirectory(InRoot("no", "parent"), bCreateParents: false));
        }

        [Fact]
        public void PathsLongerThan260Characters()
        {
            // Twelve segments of 30 letters, a to l, add 12 * 31 = 372 characters to _root, so the
            // path passes 260 whatever the temp path's length.
            string path = InRoot(Enumerable.Range(0, 12).Select(i => new string((char)('a' + i), 30)).ToArray());
            Assert.True(path.Length > 260);

            LongPathDirectory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "file.txt"), "x");

            Assert.True(LongPathDirectory.Exists(path));
            // The recursive search from _root reaches the only .txt file at the bottom of the
            // chain.
            Assert.Equal(new[] { Path.Combine(path, "file.txt") }, LongPathDirectory.GetFiles(_root, "*.txt", SearchOption.AllDirectories));
            // Deleting the top segment recursively removes the whole chain.
            LongPathDirectory.Delete(InRoot(new string('a', 30)), bRecursive: true);
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        [Fact]
        public void ListDirectoriesFilesAndBoth()
        {
            string tree = MakeTree();

            // A null pattern matches every name; recursion also lists the folder below src.
            Assert.Equal(new[] { "tree/src", "tree/src/deep", "tree/x.txt" }.Select(p => p.Replace('/', Path.DirectorySeparatorChar)),
                         Relative(LongPathDirectory.GetDirectories(tree, null, SearchOption.AllDirectories)));
            // An empty pattern also matches every entry, files and folders alike.
            Assert.Equal(new[] { "tree/a.txt", "tree/b.log", "tree/src", "tree/x.txt" }.Select(p => p.Replace('/', Path.DirectorySeparatorChar)),
                         Relative(LongPathDirectory.GetFileSystemEntries(tree, "", SearchOption.TopDirectoryOnly)));
            Assert.Equal(new[] { "tree/a.txt", "tree/b.log" }.Select(p => p.Replace('/', Path.DirectorySeparatorChar)),
                         Relative(LongPathDirectory.GetFiles(tree, null, SearchOption.TopDirectoryOnly)));
        }

        [Fact]
        public void RecursivePatternSearchFindsMatchesInsideNonMatchingFolders()
        {
            string tree = MakeTree();

            // The search descends into src and src/deep although neither matches *.txt; b.log is
            // left out.
            Assert.Equal(new[] { "tree/a.txt", "tree/src/c.txt", "tree/src/deep/d.txt", "tree/x.txt/e.txt" }.Select(p => p.Replace('/', Path.DirectorySeparatorChar)),
                         Relative(LongPathDirectory.GetFiles(tree, "*.txt", SearchOption.AllDirectories)));
            // Only the folder x.txt matches; the files inside it do not count as directories.
            Assert.Equal(new[] { "tree/x.txt" }.Select(p => p.Replace('/', Path.DirectorySeparatorChar)),
                         Relative(LongPathDirectory.GetDirectories(tree, "*.txt", SearchOption.AllDirectories)));
            Assert.Empty(LongPathDirectory.GetFiles(tree, "*.none", SearchOption.AllDirectories));
        }

        [Fact]
        public void PatternsMatchAsWin32WildcardsDo()
        {
            foreach (string name in new[] { "README", "[1].txt", "1.txt", "Ab.TXT" })
                File.WriteAllText(InRoot(name), name);

            // *.* also matches README, which has no dot.
            Assert.Equal(4, LongPathDirectory.GetFiles(_root, "*.*", SearchOption.TopDirectoryOnly).Length);
            // Brackets are taken literally, not as a character class, so 1.txt does not match.
            Assert.Equal(new[] { "[1].txt" }, Relative(LongPathDirectory.GetFiles(_root, "[1].txt", SearchOption.TopDirectoryOnly)));
            // ? stands for one character and case is ignored, so ?B*.txt matches Ab.TXT.
            Assert.Equal(new[] { "Ab.TXT" }, Relative(LongPathDirectory.GetFiles(_root, "?B*.txt", SearchOption.TopDirectoryOnly)));
        }

        [Fact]
        public void DanglingLinkIsSkippedWithoutError()
        {
            // Links to a path that never exists; waiting makes sure the link is there before the
            // listing.
            Process.Start("ln", $"-s \"{InRoot("gone")}\" \"{InRoot("link.lnk")}\"").WaitForExit();

            // The link's name matches *.lnk, yet it is not listed and no exception is thrown.
            Assert.Empty(LongPathDirectory.GetFiles(_root, "*.lnk", SearchOption.TopDirectoryOnly));
        }

        [Fact]
        public void MissingDirectoryThrowsAtTheCallOrIsIgnoredWhereAsked()
        {
            string missing = InRoot("missing");

            // The exception comes from the EnumerateFiles call itself, before any enumeration.
            Assert.Throws<DirectoryNotFoundException>(() => LongPathDirectory.EnumerateFiles(missing));
            Assert.Throws<DirectoryNotFoundException>(() => LongPathDirectory.Delete(missing, bRecursive: true));
            // bKeepRootDir alone still throws for a missing folder.
            Assert.Throws<DirectoryNotFoundException>(() => LongPathDirectory.Delete(missing, bKeepRootDir: true));
            // bIgnoreNonExisting makes a missing folder a no-op.
            LongPathDirectory.Delete(missing, bIgnoreNonExisting: true);
            // SafeDeleteDir reports true for a folder that is already gone.
            Assert.True(LongPathDirectory.SafeDeleteDir(missing));
            File.WriteAllText(InRoot("file"), "");
            // Assert.Throws matches the exact type, so a file path must give IOException itself,
            // not DirectoryNotFoundException.
            Assert.Throws<IOException>(() => LongPathDirectory.EnumerateFiles(InRoot("file")));
        }

        [Fact]
        public void DeleteRecursiveWithPermissionsAndStubbornly()
        {
            string tree = MakeTree();
            File.SetAttributes(InRoot("tree", "a.txt"), FileAttributes.ReadOnly);
            // Both a file and a folder are made read-only.
            File.SetAttributes(InRoot("tree", "src"), FileAttributes.Directory | FileAttributes.ReadOnly);

            // Without bChangePermissions the read-only folder, then the read-only file, refuse deletion.
            Assert.Throws<UnauthorizedAccessException>(() => LongPathDirectory.Delete(tree, bRecursive: true));
            Assert.True(Directory.Exists(InRoot("tree", "src")));
            // Clearing the folder's flag lets the next attempt get as far as a.txt, which still
            // refuses.
            File.SetAttributes(InRoot("tree", "src"), FileAttributes.Directory);
            Assert.Throws<UnauthorizedAccessException>(() => LongPathDirectory.Delete(tree, bRecursive: true));
            Assert.True(File.Exists(InRoot("tree", "a.txt")));

            // bChangePermissions clears the flags so the whole tree goes.
            LongPathDirectory.Delete(tree, bRecursive: true, bChangePermissions: true);
            Assert.False(Directory.Exists(tree));

            tree = MakeTree();
            LongPathDirectory.DeleteStubbornly(tree, bRecursive: true);
            Assert.False(Directory.Exists(tree));
            // Zero retries is rejected before the folder is looked at, although it no longer
            // exists.
            Assert.Throws<ArgumentOutOfRangeException>(() => LongPathDirectory.DeleteStubbornly(tree, nRetries: 0));

            LongPathDirectory.CreateDirectory(InRoot("empty"));
            // A non-recursive delete removes an empty folder.
            LongPathDirectory.Delete(InRoot("empty"));
            Assert.False(Directory.Exists(InRoot("empty")));
        }

        [Fact]
        public void DeleteOfNonEmptyDirectoryWithoutRecursionFails()
        {
            string tree = MakeTree();

            var ex = Assert.Throws<IOException>(() => LongPathDirectory.Delete(tree));
            Assert.Equal(unchecked((int)0x80070091), ex.HResult);   // ERROR_DIR_NOT_EMPTY
            // The failed call leaves the tree's contents in place.
            Assert.True(File.Exists(InRoot("tree", "a.txt")));
        }

        [Fact]
        public void KeepRootDirEmptiesButKeepsTheRoot()
        {
            string tree = MakeTree();

            // Everything below the root is removed; the root itself stays.
            LongPathDirectory.Delete(tree, bRecursive: true, bKeepRootDir: true);

            Assert.True(Directory.Exists(tree));
            Assert.Empty(Directory.GetFileSystemEntries(tree));
        }

        [Fact]
        public void SafeDeleteDirDeletesAndNeverThrows()
        {
            string tree = MakeTree();

            Assert.True(LongPathDirectory.SafeDeleteDir(tree));
            Assert.False(Directory.Exists(tree));
            // A path with a NUL character makes the delete fail, yet SafeDeleteDir returns false
            // instead of throwing.
            Assert.False(LongPathDirectory.SafeDeleteDir("bad\0path"));
        }

        [Fact]
        public void GetAndSetCurrentDirectory()
        {
            string before = Directory.GetCurrentDirectory();
            // The process-wide current directory is restored in finally so later tests see the old
            // one.
            try
            {
                LongPathDirectory.SetCurrentDirectory(_root);

                Assert.Equal(_root, LongPathDirectory.GetCurrentDirectory());
                // System.IO sees the same directory, so the call sets the process's current
                // directory.
                Assert.Equal(_root, Directory.GetCurrentDirectory());
                // A missing target throws and leaves the current directory as it was.
                Assert.Throws<DirectoryNotFoundException>(() => LongPathDirectory.SetCurrentDirectory(InRoot("missing", "x")));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }

        [Fact]
        public void SetTimestamps()
        {
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Local);

            // Mono has no creation time on Linux and sets the others instead, so that one goes first.
            LongPathDirectory.SetCreationTime(_root, time);
            LongPathDirectory.SetLastWriteTime(_root, time);
            // The access time is a day later so it is not mixed up with the write time in the
            // checks.
            LongPathDirectory.SetLastAccessTime(_root, time.AddDays(1));

            Assert.Equal(time, Directory.GetLastWriteTime(_root));
            Assert.Equal(time.AddDays(1), Directory.GetLastAccessTime(_root));
        }
    }
}
