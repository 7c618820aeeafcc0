/*
 * Inspects .NET assemblies and writes XML reports about them. A report covers identity, selected
 * attributes, type information with signature checksums for released types, and the files that
 * belong to an assembly. It also covers the assembly's dependencies, split into unsigned interface
 * components and strong-named non-framework components found in search folders or the global
 * assembly cache. Each public Dump method hooks a fresh AssemblyReferenceResolver and
 * OnAssemblyLoad onto the current AppDomain before loading, writes the XML through static helpers,
 * and unhooks them in a finally block. OnAssemblyLoad fills the caches that the resolver checks
 * first. The static SortResults and CodebaseRoot settings apply to every later dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Globalization;
using System.Xml.Serialization;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using ELREVIA.InstallerSupport;

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>
    /// As an AppDomainManager subclass, InitializeNewDomain is invoked while the domain is set up.
    /// The Dump methods work on this instance's load caches and on the static settings.
    /// </summary>
    public class InstallerAppDomainManager : AppDomainManager
    {
        /// <summary>
        /// Simple type name compared against the names of attribute types referenced in an
        /// assembly's metadata while probing strong-named dependencies; the namespace is not part
        /// of that comparison.
        /// </summary>
        private const string DefaultDllImportSearchPathsAttribute = "DefaultDllImportSearchPathsAttribute";

        /// <summary>
        /// Static, so it affects every dump in the AppDomain. When true, GAC components, license
        /// infos, failed dependencies, enum members, implemented interfaces and class member lists
        /// are written ordered by name, and the LogEntries element is written empty.
        /// </summary>
        public static bool SortResults { get; set; }

        /// <summary>
        /// Null means code bases are written as absolute locations. Otherwise VerifyCodebaseRoot
        /// requires every reported assembly to lie below this full path and writes the remainder
        /// relative to it.
        /// </summary>
        public static string CodebaseRoot { get; private set; }

        /// <summary>
        /// Assemblies loaded for execution, keyed by full display name. OnAssemblyLoad adds every
        /// load while a dump is hooked, and this same dictionary instance is handed to each
        /// resolver, so the first resolver step can return an already loaded assembly. Entries
        /// persist across dumps on this instance.
        /// </summary>
        internal readonly Dictionary<string, Assembly> _loadedAssemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// Same cache for reflection-only loads, checked first by the reflection-only resolve
        /// handler. The runtime keeps reflection-only assemblies in a context separate from
        /// executable ones, so the two maps are kept apart.
        /// </summary>
        internal readonly Dictionary<string, Assembly> _loadedReflectionAssemblies = new Dictionary<string, Assembly>();

        /// <summary>
        /// SortResults is static, so this setter changes the ordering for all dumps in the domain,
        /// not only for this instance.
        /// </summary>
        public void SetSorting(bool sort)
        {
            SortResults = sort;
        }

        /// <summary>
        /// Blank or null input clears the root. Otherwise the path is normalized with
        /// Path.GetFullPath so the prefix test in VerifyCodebaseRoot, which normalizes assembly
        /// locations the same way, compares like with like; for example C:\a\..\b becomes C:\b.
        /// </summary>
        public void SetCodebaseRoot(string codebaseRoot)
        {
            CodebaseRoot = string.IsNullOrWhiteSpace(codebaseRoot) ? null : Path.GetFullPath(codebaseRoot);
        }

        /// <summary>
        /// Points the new domain's application base and private bin path at the folder of the first
        /// command-line subject, and disables application base probing and binding redirects. The
        /// resolve handlers later read this PrivateBinPath as one of their search locations.
        /// </summary>
        public override void InitializeNewDomain(AppDomainSetup appDomainInfo)
        {
            var cmdLine = new CommandLine();
            // Without at least one subject there is no folder to configure, so the process ends
            // with exit code 1 before the domain setup is changed.
            if (cmdLine.Subjects == null || cmdLine.Subjects.Length < 1)
            {
                Environment.Exit(1);
                return;
            }
            // Only the first subject's directory is used; any further subjects do not influence
            // probing.
            appDomainInfo.ApplicationBase = Path.GetDirectoryName(cmdLine.Subjects[0]);
            appDomainInfo.DisallowApplicationBaseProbing = true;
            appDomainInfo.DisallowBindingRedirects = true;
            appDomainInfo.PrivateBinPath = Path.GetDirectoryName(cmdLine.Subjects[0]);
            // Any non-null value here keeps the application base out of private bin path probing.
            appDomainInfo.PrivateBinPathProbe = "excludeAppBase";
        }

        /// <summary>
        /// Resolves assembly references on behalf of one dump call. It shares the manager's load
        /// caches and probes the paths that CreateProbingPaths builds below BaseDir and the GAC
        /// search folders, then falls back to the domain's private bin path. BaseDir stays null
        /// until the caller sets it, and while it is null the folder probing step is skipped.
        /// </summary>
        private class AssemblyReferenceResolver
        {
            /// <summary>
            /// Folders, relative to BaseDir, whose contents are probed as plain files, versioned
            /// subfolders and GAC-style layouts; null means only the paths built from BaseDir
            /// itself are probed.
            /// </summary>
            readonly string[] _gacSearchPaths;
            readonly Dictionary<string, Assembly> _loadedAssemblies;
            Dictionary<string, Assembly> _loadedReflectionAssemblies;
            /// <summary>
            /// Set only by DumpPlugInInfoBundle; enables the extra rule in OnAssemblyResolve that
            /// accepts a same-named file with a higher version than the one requested.
            /// </summary>
            bool _deferred;
            /// <summary>
            /// Folder from which probing paths are built. It is assigned after construction, either
            /// before loading (bundle) or right after the root assembly has been loaded.
            /// </summary>
            internal string BaseDir;
            internal AssemblyReferenceResolver(string[] gacSearchPaths, Dictionary<string, Assembly> loadedAssemblies, Dictionary<string, Assembly> loadedReflectionAssemblies, bool isDeferred = false)
            {
                _gacSearchPaths = gacSearchPaths;
                _loadedAssemblies = loadedAssemblies;
                _loadedReflectionAssemblies = loadedReflectionAssemblies;
                _deferred = isDeferred;
            }

            /// <summary>
            /// Tries, in order, the cache of already loaded assemblies, every probing path below
            /// BaseDir, the domain's private bin path and the folder of the requesting assembly.
            /// Returning null lets the runtime report the original load failure. The last two steps
            /// match files by simple name only and return the first existing file without checking
            /// its version or key.
            /// </summary>
            internal Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
            {
                // first check for a assembly already loaded by the CLR
                _loadedAssemblies.TryGetValue(args.Name, out Assembly cachedAssembly);
                if (cachedAssembly != null)
                {
                    return cachedAssembly;
                }

                // if that fails we want to load the assembly from the plugin base folder
                if (BaseDir != null)
                {
                    // Paths come in CreateProbingPaths order, so a file directly in BaseDir is
                    // preferred over versioned folders and GAC search folders. The first file that
                    // satisfies one of the rules below wins.
                    foreach (var assemblyFilePath in CreateProbingPaths(BaseDir, new AssemblyName(args.Name), _gacSearchPaths))
                    {
                        try
                        {
                            if (File.Exists(assemblyFilePath))
                            {
                                Assembly assembly = Assembly.LoadFile(assemblyFilePath);
                                // Empty string when the loaded file is not strong-named, which is
                                // what the unsigned-name rule below tests.
                                string tokenStr = GetPublicKeyToken(assembly.GetName().GetPublicKeyToken());

                                // An exact display-name match, including version, culture and key
                                // token, is accepted at once. Otherwise the file stays loaded in
                                // the domain and the next rules decide.
                                if (assembly.FullName == args.Name)
                                {
                                    return assembly;
                                }

                                // only in network shares assemblies without a public key token are allowed
                                if (string.IsNullOrEmpty(tokenStr) && assembly.GetName().Name == new AssemblyName(args.Name).Name)
                                {
                                    // Reached when the file has no public key token and its simple
                                    // name equals the requested one. The requested version is
                                    // ignored here, so an unsigned Foo 1.0 satisfies a request for
                                    // Foo 2.0.
                                    return assembly;
                                }

                                // Deferred mode additionally accepts an upgrade: a file whose full
                                // name starts with the requested simple name and whose version is
                                // higher than the requested one, regardless of its key token.
                                if (_deferred)
                                {
                                    // special case for deferred mode:
                                    // the built-in dependency resolving does not complain about same name and versions with different public keys
                                    // as a result, the dependency resolving uses the GAC although VisualStudio features a private Microsoft.Expression.Interactions.dll
                                    // in HMIs - thus simulation of such HMIs always failed.
                                    var splittedArgName = args.Name.Split(new char[] { ',' });
                                    if (assembly.FullName.StartsWith(splittedArgName[0] + ",")
                                        && splittedArgName[1].StartsWith(" Version=")
                                        && new Version(splittedArgName[1].Substring(" Version=".Length)) < AssemblyName.GetAssemblyName(assemblyFilePath).Version)
                                    {
                                        return assembly;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // that file could not be loaded, try the next one
                        }
                    }
                }

                // as a further step, search in the private bin path of this AppDomain
                try
                {
                    // InitializeNewDomain sets this to the subject's folder. If it is null,
                    // Path.Combine throws and the catch moves on to the next step.
                    var privateBinPath = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
                    // Only the simple name before the first comma is used, so any Foo.dll in that
                    // folder is returned whatever its version or key.
                    var assemblyFileName = args.Name.Split(new char[] { ',' })[0] + ".dll";
                    var assemblyFilePath = Path.Combine(privateBinPath, assemblyFileName);
                    if (File.Exists(assemblyFilePath))
                        return Assembly.LoadFile(assemblyFilePath);
                }
                catch
                {
                    // that file could not be loaded, try the next one
                }

                // try to load from same folder as assembly acting as requesting assembly
                try
                {
                    // RequestingAssembly may be null; the resulting exception is caught and the
                    // method falls through to return null.
                    var requestingAssemblyLoadDir = Path.GetDirectoryName(args.RequestingAssembly.Location);
                    var assemblyFileName = args.Name.Split(new char[] { ',' })[0] + ".dll";
                    var assemblyFilePath = Path.Combine(requestingAssemblyLoadDir, assemblyFileName);
                    if (File.Exists(assemblyFilePath))
                        return Assembly.LoadFile(assemblyFilePath);
                }
                catch
                {
                    // that file could not be loaded, try the next one
                }
                
                // if everything else failed, we will resort to a standard load:
                return null;
            }

            /// <summary>
            /// Reflection-only counterpart, with a different order. It tries the cache, then the
            /// domain's private bin path, then the probing paths below BaseDir accepting only exact
            /// display-name matches, and finally ReflectionOnlyLoad by display name using normal
            /// binding rules. Returns null when all of them fail.
            /// </summary>
            internal Assembly OnReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
            {
                Assembly cachedAssembly;
                _loadedReflectionAssemblies.TryGetValue(args.Name, out cachedAssembly);
                if (cachedAssembly != null)
                {
                    return cachedAssembly;
                }

                try
                {
                    // first, seach in the private bin path of this AppDomain
                    var privateBinPath = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
                    // The file name comes from the simple name only, and the loaded file is
                    // returned without comparing its version or key.
                    var assemblyFileName = args.Name.Split(new char[] { ',' })[0] + ".dll";
                    var assemblyFilePath = Path.Combine(privateBinPath, assemblyFileName);
                    if (File.Exists(assemblyFilePath))
                        return Assembly.ReflectionOnlyLoadFrom(assemblyFilePath);
                }
                catch
                {
                    // that file could not be loaded, try the next one
                }

                // try to load the assembly from the plugin base folder
                if (BaseDir != null)
                {
                    foreach (var assemblyFilePath in CreateProbingPaths(BaseDir, new AssemblyName(args.Name), _gacSearchPaths))
                    {
                        try
                        {
                            if (File.Exists(assemblyFilePath))
                            {
                                Assembly assembly = Assembly.ReflectionOnlyLoadFrom(assemblyFilePath);
                                // Unlike the execution-context handler, this handler has no
                                // unsigned-name rule and no version-upgrade rule.
                                if (assembly.FullName == args.Name)
                                {
                                    return assembly;
                                }
                            }
                        }
                        catch
                        {
                            // that file could not be loaded, try the next one
                        }
                    }
                }

                // if we didnt find the assemble, just try to ReflectionOnlyLoad it
                try
                {
                    // Binds by the full display name through the runtime's normal binding, which
                    // also covers assemblies installed in the global assembly cache.
                    return Assembly.ReflectionOnlyLoad(args.Name);
                }
                catch
                {
                    // that also didnt work, give up
                }
                return null;

            }
        }

        /// <summary>
        /// Writes an InterfaceInformation document for one assembly: identity, code base, processor
        /// architecture, runtime version and a TypeInformation entry for every type. Released
        /// interfaces, delegates, classes and enums also get checksums. Returns true on success. On
        /// any exception it writes the exception text to stExceptionFile and returns false,
        /// possibly leaving a partially written output file.
        /// </summary>
        public bool DumpInterfaceChecksums(string stInterfacePath, string stCommonFolder, string stOutputFile, string stExceptionFile, string[] gacSearchPath)
        {
            // Not deferred, so the version-upgrade rule in OnAssemblyResolve stays off for
            // single-assembly dumps.
            var resolver = new AssemblyReferenceResolver(gacSearchPath, _loadedAssemblies, _loadedReflectionAssemblies);
            try
            {
                // The handlers are attached before the first load, so dependencies needed by
                // Assembly.LoadFrom and GetTypes go through the resolver and into the caches. The
                // finally block detaches them even when loading fails.
                AppDomain.CurrentDomain.AssemblyResolve += resolver.OnAssemblyResolve;
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolver.OnReflectionOnlyAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;

                // BaseDir is still null during this load, so the resolver skips folder probing for
                // references resolved while the root assembly itself is loading.
                Assembly interfaceAssembly = Assembly.LoadFrom(stInterfacePath);
                // From here on, the resolver also probes next to the loaded file, for example when
                // GetTypes below needs dependencies.
                resolver.BaseDir = Path.GetDirectoryName(interfaceAssembly.Location);

                // File.Create replaces any existing output file.
                using (FileStream outStream = File.Create(stOutputFile))
                {
                    using (var writer = new XmlTextWriter(outStream, null))
                    {
                        writer.Formatting = Formatting.Indented;
                        writer.WriteStartElement("InterfaceInformation");
                        if (interfaceAssembly != null)
                        {
                            // Throws InvalidOperationException when CodebaseRoot is set and the
                            // assembly lies outside it; the general catch then writes the
                            // exception file.
                            string stCodebase = VerifyCodebaseRoot(interfaceAssembly.FullName, interfaceAssembly);

                            writer.WriteElementString("AssemblyName", interfaceAssembly.FullName);
                            writer.WriteElementString("CodeBase", stCodebase);

                            // Reads the assembly name from the file on disk to obtain its
                            // ProcessorArchitecture, for example MSIL or Amd64.
                            var assemblyName = AssemblyName.GetAssemblyName(interfaceAssembly.Location);
                            writer.WriteElementString("ProcessorArchitecture", assemblyName.ProcessorArchitecture.ToString());

                            // appdomain version (version of the runtime this assembly was built with)
                            writer.WriteElementString("RuntimeVersion", interfaceAssembly.ImageRuntimeVersion);

                            writer.WriteStartElement("TypeInfos");

                            // A ReflectionTypeLoadException here aborts the whole dump;
                            // GetExceptionText then lists every loader exception in the exception
                            // file.
                            Type[] arTypes = interfaceAssembly.GetTypes();
                            foreach (Type type in arTypes)
                            {
                                // true selects interface-component mode, so every type gets an
                                // entry and not only those carrying a type GUID.
                                DumpTypeInfo(type, true, false, writer);
                            }

                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                }

                return true;
            }
            catch (BadImageFormatException ex)
            {
                // The BIFE| prefix marks a BadImageFormatException, such as a file that is not a
                // loadable .NET assembly, so the exception file tells it apart from other
                // failures.
                using (FileStream exceptionStream = File.Create(stExceptionFile))
                {
                    using (var writer = new StreamWriter(exceptionStream))
                        writer.Write("BIFE|" + GetExceptionText(ex));
                }
                return false;
            }
            catch (Exception ex)
            {
                using (FileStream exceptionStream = File.Create(stExceptionFile))
                {
                    using (var writer = new StreamWriter(exceptionStream))
                        writer.Write(GetExceptionText(ex));
                }
                return false;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolver.OnAssemblyResolve;
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolver.OnReflectionOnlyAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            }
        }

        /// <summary>
        /// Loads one plug-in with Assembly.LoadFrom and writes its PlugInInformation document
        /// through the static overload, including the interface and GAC components it depends on.
        /// bDisableReferenceChecks goes to LogEntryList, and includeTypeInfos decides whether
        /// TypeInfos sections are written. Returns true on success. Otherwise the exception text
        /// goes to stExceptionFile, prefixed with BIFE| for BadImageFormatException, and false is
        /// returned.
        /// </summary>
        public bool DumpPlugInInfo(string stPlugInPath, string stCommonFolder, string stOutputFile, string stExceptionFile, string[] gacSearchPath, bool bDisableReferenceChecks = false, bool includeTypeInfos = true)
        {
            var resolver = new AssemblyReferenceResolver(gacSearchPath, _loadedAssemblies, _loadedReflectionAssemblies);
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += resolver.OnAssemblyResolve;
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolver.OnReflectionOnlyAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;

                // As in DumpInterfaceChecksums, BaseDir is assigned only after this load, so
                // probing next to the plug-in starts once the plug-in itself is loaded.
                Assembly plugInAssembly = Assembly.LoadFrom(stPlugInPath);
                resolver.BaseDir = Path.GetDirectoryName(plugInAssembly.Location);

                using (FileStream outStream = File.Create(stOutputFile))
                {
                    using (var writer = new XmlTextWriter(outStream, null))
                    {
                        writer.Formatting = Formatting.Indented;
                        // Any exception from the static overload, including a CodebaseRoot
                        // violation, lands in the catch blocks below.
                        DumpPlugInInfo(plugInAssembly, writer, gacSearchPath, bDisableReferenceChecks, includeTypeInfos);
                    }
                }

                return true;
            }
            catch (BadImageFormatException ex)
            {
                using (var exceptionStream = File.Create(stExceptionFile))
                {
                    using (var writer = new StreamWriter(exceptionStream))
                        writer.Write("BIFE|" + GetExceptionText(ex));
                }
                return false;
            }
            catch (Exception ex)
            {
                using (FileStream exceptionStream = File.Create(stExceptionFile))
                {
                    using (var writer = new StreamWriter(exceptionStream))
                        writer.Write(GetExceptionText(ex));
                }
                return false;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolver.OnAssemblyResolve;
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolver.OnReflectionOnlyAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            }
        }

        /// <summary>
        /// Dumps several plug-ins into one PlugInInformationBundle document with shared interface
        /// and GAC component lists. Files that fail to load are left out of the XML and reported
        /// afterwards, one line per file. Exceptions thrown while writing the XML are not caught
        /// here; they reach the caller after the handlers have been detached.
        /// </summary>
        public void DumpPlugInInfoBundle(IEnumerable<string> assemblyFiles, string commonFolder, string outputFile, string exceptionFile, string[] gacSearchPath, bool disableReferenceChecks = false, bool includeTypeInfos = true)
        {
            // Deferred mode, together with a BaseDir fixed before any load, lets dependencies of
            // every plug-in be probed below commonFolder right from the first LoadFile.
            var resolver = new AssemblyReferenceResolver(gacSearchPath, _loadedAssemblies, _loadedReflectionAssemblies, true);
            resolver.BaseDir = commonFolder;
            // Keyed by file path, so a path listed twice keeps only its last exception.
            var exceptionList = new Dictionary<string, Exception>();
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += resolver.OnAssemblyResolve;
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolver.OnReflectionOnlyAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;

                IList<Assembly> plugInAssemblies = new List<Assembly>();

                foreach (var plugInPath in assemblyFiles)
                {
                    try
                    {
                        // LoadFile loads each file by its exact path. Its references then resolve
                        // through the handlers attached above.
                        Assembly plugInAssembly = Assembly.LoadFile(plugInPath);
                        plugInAssemblies.Add(plugInAssembly);
                    }
                    catch (Exception exception)
                    {
                        exceptionList[plugInPath] = exception;
                    }
                }

                using (FileStream outputFileStream = File.Create(outputFile))
                {
                    using (var writer = new XmlTextWriter(outputFileStream, null))
                    {
                        writer.Formatting = Formatting.Indented;
                        // Only successfully loaded plug-ins are passed on; the others appear only
                        // in the exception file.
                        DumpPlugInInfoBundle(plugInAssemblies, writer, gacSearchPath, disableReferenceChecks, includeTypeInfos);
                    }
                }
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolver.OnAssemblyResolve;
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolver.OnReflectionOnlyAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            }

            // The exception file is created only when at least one plug-in failed to load, and
            // only after the handlers have been detached.
            if (exceptionList.Any())
            {
                using (var exceptionStream = File.Create(exceptionFile))
                {
                    using (var writer = new StreamWriter(exceptionStream))
                    {
                        foreach (var item in exceptionList)
                        {
                            string text;
                            if (item.Value is BadImageFormatException)
                            {
                                // Each line has the form path:BIFE|text for bad images and
                                // path:text otherwise, for example C:\p\a.dll:BIFE|message.
                                text = string.Concat(item.Key, ":BIFE|", GetExceptionText(item.Value));
                            }
                            else
                            {
                                text = string.Concat(item.Key, ":", GetExceptionText(item.Value));
                            }
                            writer.WriteLine(text);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flattens an exception chain into text, with each level's message on its own line and two
        /// more dashes of indent per InnerException level. Loader exceptions of a
        /// ReflectionTypeLoadException are listed under its message with an arrow. For example, an
        /// outer message A with inner message B gives A, a line break, then --B. Trailing
        /// whitespace, including the last line break, is trimmed.
        /// </summary>
        private static string GetExceptionText(Exception ex)
        {
            var dumpText = new StringBuilder();
            string indent = "";
            do
            {
                dumpText.Append(indent);
                dumpText.AppendLine(ex.Message);
                var reflectionLoadEx = ex as ReflectionTypeLoadException;
                if (reflectionLoadEx != null)
                {
                    foreach (var loadEx in reflectionLoadEx.LoaderExceptions)
                    {
                        dumpText.Append(indent);
                        dumpText.Append("->");
                        dumpText.AppendLine(loadEx.Message);
                    }
                }
                ex = ex.InnerException;
                indent += "--";
            } while (ex != null);

            return dumpText.ToString().TrimEnd();
        }

        /// <summary>
        /// Every load in the domain while a dump is hooked lands here. The entry goes to the cache
        /// matching the load context and replaces an earlier entry with the same full name.
        /// </summary>
        void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (args.LoadedAssembly.ReflectionOnly)
                _loadedReflectionAssemblies[args.LoadedAssembly.FullName] = args.LoadedAssembly;
            else
                _loadedAssemblies[args.LoadedAssembly.FullName] = args.LoadedAssembly;
        }

        /// <summary>
        /// Folder name that makes CreateProbingPaths also look in a sibling Common folder.
        /// </summary>
        private static readonly string COMPATIBILITY_INTERFACES_FOLDER = "CompatibilityInterfaces";

        /// <summary>
        /// Writes one PlugInInformation element. DumpSinglePlugInInfo fills the accumulators, and
        /// only afterwards do the section writers read them, so this call order is required. The
        /// resulting section order is plug-in details, InterfaceComponents, GacComponents, license
        /// infos, LogEntries and FailedDependencies.
        /// </summary>
        private static void DumpPlugInInfo(Assembly assembly, XmlWriter writer, string[] gacSearchPath, bool disableReferenceChecks, bool includeTypeInfos)
        {
            // AssemblyName does not define value equality itself, so both maps use
            // AssemblyNameEqualityComparer to recognize a reference that is already known.
            var itfAssemblies = new Dictionary<AssemblyName, Assembly>(new AssemblyNameEqualityComparer());
            var gacAssemblies = new Dictionary<AssemblyName, Assembly>(new AssemblyNameEqualityComparer());
            var logEntries = new LogEntryList(disableReferenceChecks);
            // Maps a full display name to its failure text; a later failure for the same name
            // overwrites the earlier text.
            var failedDependencies = new Dictionary<string, string>();
            // Names not found in the search folders but loaded by the global assembly cache
            // fallback; these are written with FoundInGac set.
            var failedButFoundInGac = new HashSet<string>();


            writer.WriteStartElement("PlugInInformation");

            DumpSinglePlugInInfo(assembly, writer, gacSearchPath, includeTypeInfos, itfAssemblies, gacAssemblies, logEntries, failedDependencies, failedButFoundInGac);

            DumpInterfaceComponents(writer, itfAssemblies, includeTypeInfos, logEntries, failedDependencies);

            DumpGacComponents(writer, gacAssemblies, logEntries);

            DumpDependentLicenseAgreementResourceInfos(writer, itfAssemblies, gacAssemblies);

            DumpLogEntries(writer, logEntries);

            DumpFailedDependencies(writer, failedDependencies, failedButFoundInGac);

            writer.WriteEndElement();
        }


        /// <summary>
        /// Like the single variant, but all plug-ins share the accumulators. A component needed by
        /// several plug-ins is therefore listed once, and the log entries and failures of all
        /// plug-ins end up in one list. Each plug-in gets its own PlugInInformation element inside
        /// PlugInComponents.
        /// </summary>
        private static void DumpPlugInInfoBundle(IEnumerable<Assembly> assemblies, XmlWriter writer, string[] gacSearchPath, bool disableReferenceChecks, bool includeTypeInfos)
        {
            var itfAssemblies = new Dictionary<AssemblyName, Assembly>(new AssemblyNameEqualityComparer());
            var gacAssemblies = new Dictionary<AssemblyName, Assembly>(new AssemblyNameEqualityComparer());
            var logEntries = new LogEntryList(disableReferenceChecks);
            var failedDependencies = new Dictionary<string, string>();
            var failedButFoundInGac = new HashSet<string>();


            writer.WriteStartElement("PlugInInformationBundle");

            writer.WriteStartElement("PlugInComponents");
            foreach (var assembly in assemblies)
            {
                writer.WriteStartElement("PlugInInformation");
                DumpSinglePlugInInfo(assembly, writer, gacSearchPath, includeTypeInfos, itfAssemblies, gacAssemblies, logEntries, failedDependencies, failedButFoundInGac);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();


            DumpInterfaceComponents(writer, itfAssemblies, includeTypeInfos, logEntries, failedDependencies);

            DumpGacComponents(writer, gacAssemblies, logEntries);

            DumpDependentLicenseAgreementResourceInfos(writer, itfAssemblies, gacAssemblies);

            DumpLogEntries(writer, logEntries);

            DumpFailedDependencies(writer, failedDependencies, failedButFoundInGac);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one InterfaceComponent per collected interface assembly, with its name, code
        /// base, runtime version, optional type information and related files. Type forwarders in
        /// each manifest are resolved against all collected interface assemblies and dumped as
        /// forwarded types. Failures are logged per type or per assembly and recorded in
        /// failedDependencies, so the loop continues with the next assembly.
        /// </summary>
        private static void DumpInterfaceComponents(XmlWriter writer, Dictionary<AssemblyName, Assembly> itfAssemblies, bool includeTypeInfos, LogEntryList logEntries, Dictionary<string, string> failedDependencies)
        {
            writer.WriteStartElement("InterfaceComponents");
            foreach (var itfAssembly in itfAssemblies)
            {
                string stCodebase = VerifyCodebaseRoot(itfAssembly.Key.FullName, itfAssembly.Value);

                IEnumerable<string> exportedTypes;
                // The forwarders are read straight from the file's ExportedType metadata table
                // through a PEReader.
                using (var fs = File.OpenRead(itfAssembly.Value.Location))
                {
                    using (var peReader = new PEReader(fs))
                    {
                        // The metadata reader works on the raw PE file, independently of how the
                        // assembly was loaded.
                        var metadata = PEReaderExtensions.GetMetadataReader(peReader);
                        // the following expression selects all forwarded types
                        exportedTypes = metadata.ExportedTypes  // this contains init-only forwarded types as well
                            .Select(typeHandle => metadata.GetExportedType(typeHandle))
                            .Where(exportedType => exportedType.IsForwarder)
                            .Select(exportedType => GetNameOfExportedType(exportedType, metadata)).ToArray();
                    }
                }

                // This is a deferred query. It runs inside the type dumping loop below, so an
                // exception from GetType is caught by the outer try there. Each name is looked up
                // in every collected interface assembly and the first hit wins; names found in
                // none of them are dropped silently.
                var forwardedTypes = exportedTypes.Select(forwardedTypeName =>
                {
                    var all = itfAssemblies.Select(kvp2 => kvp2.Value);
                    var correctType = all.Select(asm => asm.GetType(forwardedTypeName)).FirstOrDefault(type => type != null);
                    return correctType;
                }).Where(type => type != null);


                writer.WriteStartElement("InterfaceComponent");
                writer.WriteElementString("Name", itfAssembly.Key.FullName);
                writer.WriteElementString("Codebase", stCodebase);
                writer.WriteElementString("RuntimeVersion", itfAssembly.Value.ImageRuntimeVersion);

                if (includeTypeInfos)
                {
                    writer.WriteStartElement("TypeInfos");

                    try
                    {
                        // instead of itfAssembly.Any(item => itfAssembly.GetTypes(), use foreach with Dump (also see TRAC 23933)
                        // just because initial load of assembly has worked, does not mean 
                        // GetTypes also works

                        var types = itfAssembly.Value.GetTypes();
                        // Each type has its own try, so one failing type does not stop the rest.
                        // DumpTypeInfo closes its TypeInformation element before rethrowing a
                        // checksum failure, which keeps the writer's nesting intact for the next
                        // type.
                        foreach (var type in types)
                        {
                            try
                            {
                                DumpTypeInfo(type, true, false, writer);
                            }
                            catch (Exception ex)
                            {
                                logEntries.AddError(string.Format("Exception while dumping type info of type '{0}': '{1}'", type.AssemblyQualifiedName, ex.Message));
                                // Recorded under the interface assembly's own name. Failures of
                                // forwarded types below are recorded under the assembly that
                                // actually holds the type.
                                failedDependencies[itfAssembly.Key.FullName] = ex.Message;
                            }
                        }

                        foreach (var type in forwardedTypes)
                        {
                            try
                            {
                                DumpTypeInfo(type, true, true, writer);
                            }
                            catch (Exception ex)
                            {
                                logEntries.AddError(string.Format("Exception while dumping (forwarded) type info of type '{0}': '{1}'", type.AssemblyQualifiedName, ex.Message));
                                failedDependencies[type.Assembly.FullName] = ex.Message;

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when GetTypes or the evaluation of the forwarded-type query
                        // throws; the TypeInfos element is closed afterwards in either case.
                        string dumpText = GetExceptionText(ex);
                        logEntries.AddError(string.Format("Exception while dumping type info of assembly '{0}': '{1}'", itfAssembly.Key.FullName, dumpText));
                        failedDependencies[itfAssembly.Key.FullName] = dumpText;
                    }
                    writer.WriteEndElement();
                }

                // Interface components get no AdditionalFileReferences scan; only modules, linked
                // resources and satellite assemblies are listed for them.
                PrintRelatedFiles(writer, itfAssembly.Value, logEntries, false);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the name, code base and related files of each strong-named non-framework
        /// dependency. VerifyCodebaseRoot throws if CodebaseRoot is set and a component lies
        /// outside it.
        /// </summary>
        private static void DumpGacComponents(XmlWriter writer, Dictionary<AssemblyName, Assembly> gacAssemblies, LogEntryList logEntries)
        {
            writer.WriteStartElement("GacComponents");
            // With SortResults, the map is first copied into a new dictionary ordered by full
            // name.
            foreach (var gacAssembly in SortResults ? gacAssemblies.OrderBy(gac => gac.Key.FullName).ToDictionary(pair => pair.Key, pair => pair.Value) : gacAssemblies)
            {
                string stCodebase = VerifyCodebaseRoot(gacAssembly.Key.FullName, gacAssembly.Value);

                writer.WriteStartElement("GacComponent");
                writer.WriteElementString("Name", gacAssembly.Key.FullName);
                writer.WriteElementString("Codebase", stCodebase);
                PrintRelatedFiles(writer, gacAssembly.Value, logEntries, false);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Lists a LicenseAgreementResourceInfo for each GAC and interface component that names a
        /// license resource. The CustomAttributeData overload of FindLicenseAgreementResourceName
        /// is used because components may be loaded reflection-only, and attribute instances cannot
        /// be created for such assemblies.
        /// </summary>
        private static void DumpDependentLicenseAgreementResourceInfos(XmlWriter writer, Dictionary<AssemblyName, Assembly> itfAssemblies, Dictionary<AssemblyName, Assembly> gacAssemblies)
        {
            writer.WriteStartElement("DependentLicenseAgreementResourceInfos");
            // Concat puts GAC components before interface components unless SortResults reorders
            // them all by full name.
            var assemblies = gacAssemblies.Concat(itfAssemblies);
            if (SortResults)
            {
                assemblies = assemblies.OrderBy(kvp => kvp.Key.FullName);
            }

            foreach (var plugInAssembly in assemblies)
            {
                Assembly assembly = plugInAssembly.Value;
                string stLicenseAgreementResourceName = FindLicenseAgreementResourceName(assembly);
                if (!string.IsNullOrEmpty(stLicenseAgreementResourceName))
                {
                    writer.WriteStartElement("LicenseAgreementResourceInfo");
                    writer.WriteAttributeString("AssemblyName", assembly.FullName);
                    writer.WriteAttributeString("LicenseAgreementResourceName", stLicenseAgreementResourceName);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Entries are written in the order LogEntryList yields them; when SortResults is set, the
        /// LogEntries element is written empty.
        /// </summary>
        private static void DumpLogEntries(XmlWriter writer, LogEntryList logEntries)
        {
            writer.WriteStartElement("LogEntries");
            if (!SortResults)
            {
                foreach (var logEntry in logEntries)
                {
                    writer.WriteStartElement("LogEntry");
                    writer.WriteAttributeString("type", logEntry.Type.ToString());
                    writer.WriteString(logEntry.Text);
                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// FoundInGac is written from the bool as True or False; it is True for names recorded by
        /// the global assembly cache fallback.
        /// </summary>
        private static void DumpFailedDependencies(XmlWriter writer, Dictionary<string, string> failedDependencies, HashSet<string> failedButFoundInGac)
        {
            writer.WriteStartElement("FailedDependencies");
            foreach(var item in SortResults ? failedDependencies.OrderBy(p => p.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value) : failedDependencies)
            {
                writer.WriteStartElement("FailedDependency");
                writer.WriteElementString("Name", item.Key);
                writer.WriteElementString("Cause", item.Value);
                writer.WriteElementString("FoundInGac", failedButFoundInGac.Contains(item.Key).ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the plug-in's own details, then walks its dependencies. References without a
        /// public key token are loaded and collected as interface components, and their references
        /// are queued too. Strong-named non-framework references are set aside, then resolved from
        /// the GAC search folders or the global assembly cache into gacAssemblies, again following
        /// their references. Strong-named framework references are not followed.
        /// </summary>
        private static void DumpSinglePlugInInfo(Assembly assembly, XmlWriter writer, string[] gacSearchPath, bool includeTypeInfos, Dictionary<AssemblyName, Assembly> itfAssemblies, Dictionary<AssemblyName, Assembly> gacAssemblies, LogEntryList logEntries, Dictionary<string, string> failedDependencies, HashSet<string> failedButFoundInGac)
        {
            string stCodebase = VerifyCodebaseRoot(assembly.FullName, assembly);
            writer.WriteElementString("AssemblyName", assembly.FullName);
            writer.WriteElementString("CodeBase", stCodebase);

            // Reads the file's assembly name from disk to get the ProcessorArchitecture.
            var assemblyName = AssemblyName.GetAssemblyName(assembly.Location);
            writer.WriteElementString("ProcessorArchitecture", assemblyName.ProcessorArchitecture.ToString());

            // retrieve the assembly's attributes
            object[] attrs = assembly.GetCustomAttributes(false);
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    // Standard informational attributes become elements named after them, in the
                    // order GetCustomAttributes returns them.
                    if (attr is AssemblyCompanyAttribute)
                    {
                        writer.WriteElementString("Company", ((AssemblyCompanyAttribute)attr).Company);
                    }
                    else if (attr is AssemblyCopyrightAttribute)
                    {
                        writer.WriteElementString("Copyright", ((AssemblyCopyrightAttribute)attr).Copyright);
                    }
                    else if (attr is AssemblyDescriptionAttribute)
                    {
                        writer.WriteElementString("Description", ((AssemblyDescriptionAttribute)attr).Description);
                    }
                    else if (attr is AssemblyProductAttribute)
                    {
                        writer.WriteElementString("Product", ((AssemblyProductAttribute)attr).Product);
                    }
                    else if (attr is AssemblyTitleAttribute)
                    {
                        writer.WriteElementString("Title", ((AssemblyTitleAttribute)attr).Title);
                    }
                    else if (attr is AssemblyTrademarkAttribute)
                    {
                        writer.WriteElementString("Trademark", ((AssemblyTrademarkAttribute)attr).Trademark);
                    }
                    else
                    {
                        // The remaining attributes are matched by full type name and read through
                        // reflection, so no compile-time reference to their declaring assembly is
                        // needed. An attribute that lacks the expected public property writes
                        // nothing.
                        string stAttrTypeName = attr.GetType().FullName;
                        switch (stAttrTypeName)
                        {
                            case "PELTELOR.ElreVia.Core.Components.PlugInGuidAttribute":
                                PropertyInfo getterPlugInGuidAttribute = attr.GetType().GetProperty("Guid");
                                MethodInfo methodPlugInGuidAttribute = getterPlugInGuidAttribute != null ? getterPlugInGuidAttribute.GetGetMethod() : null;
                                if (methodPlugInGuidAttribute != null)
                                {
                                    writer.WriteStartElement("Name");
                                    // The Name element pairs the plug-in GUID with the assembly
                                    // version, for example a GUID and 1.2.0.0.
                                    writer.WriteElementString("Guid", ((Guid)methodPlugInGuidAttribute.Invoke(attr, null)).ToString());
                                    writer.WriteElementString("Version", assembly.GetName(false).Version.ToString());
                                    writer.WriteEndElement();
                                }
                                break;
                            case "PELTELOR.ElreVia.Core.Components.PlugInKeyAttribute":
                                PropertyInfo getterPlugInKeyAttributeKey = attr.GetType().GetProperty("Key");
                                MethodInfo methodPlugInKeyAttributeKey = getterPlugInKeyAttributeKey != null ? getterPlugInKeyAttributeKey.GetGetMethod() : null;

                                PropertyInfo getterPlugInKeyAttributeFlags = attr.GetType().GetProperty("Flags");
                                MethodInfo methodPlugInKeyAttributeFlags = getterPlugInKeyAttributeFlags != null ? getterPlugInKeyAttributeFlags.GetGetMethod() : null;

                                // Both getters must exist for PlugInKey to be written. A null
                                // Flags value then writes only the key, and flags such as a and b
                                // are joined as a;b.
                                if (methodPlugInKeyAttributeKey != null && methodPlugInKeyAttributeFlags != null)
                                {
                                    writer.WriteElementString("PlugInKey", (string)methodPlugInKeyAttributeKey.Invoke(attr, null));

                                    string[] keyFlag = (string[])methodPlugInKeyAttributeFlags.Invoke(attr, null);
                                    if (keyFlag != null)
                                    {
                                        writer.WriteElementString("PlugInKeyFlag", string.Join(";", keyFlag));
                                    }
                                }
                                break;
                            case "PELTELOR.ElreVia.Core.Licensing.LicenseProtectionAttribute":
                                PropertyInfo getterLicenseProtectionAttribute = attr.GetType().GetProperty("Data");
                                MethodInfo methodLicenseProtectionAttribute = getterLicenseProtectionAttribute != null ? getterLicenseProtectionAttribute.GetGetMethod() : null;
                                if (methodLicenseProtectionAttribute != null)
                                {
                                    // The element is written even when Data returns null; it then
                                    // has no Data children.
                                    writer.WriteStartElement("LicenseProtectionData");
                                    string[] data = (string[])methodLicenseProtectionAttribute.Invoke(attr, null);
                                    if (data != null)
                                    {
                                        foreach (string elem in data)
                                        {
                                            writer.WriteElementString("Data", elem);
                                        }
                                    }
                                    writer.WriteEndElement();
                                }
                                break;
                            case "PELTELOR.ElreVia.Core.Licensing.AlternativeLicenseProtectionAttribute":
                                PropertyInfo getterAlternativeLicenseProtectionAttribute = attr.GetType().GetProperty("Data");
                                MethodInfo methodAlternativeLicenseProtectionAttribute = getterAlternativeLicenseProtectionAttribute != null ? getterAlternativeLicenseProtectionAttribute.GetGetMethod() : null;
                                if (methodAlternativeLicenseProtectionAttribute != null)
                                {
                                    writer.WriteStartElement("AlternativeLicenseProtectionData");
                                    string[] data = (string[])methodAlternativeLicenseProtectionAttribute.Invoke(attr, null);
                                    if (data != null)
                                    {
                                        foreach (string elem in data)
                                        {
                                            writer.WriteElementString("Data", elem);
                                        }
                                    }
                                    writer.WriteEndElement();
                                }
                                break;
                            case "PELTELOR.ElreVia.Core.Components.PlugInLayerAttribute":
                                PropertyInfo getterPlugInLayerAttribute = attr.GetType().GetProperty("AutomationPlatformLayer");
                                MethodInfo methodPlugInLayerAttribute = getterPlugInLayerAttribute != null ? getterPlugInLayerAttribute.GetGetMethod() : null;
                                if (methodPlugInLayerAttribute != null)
                                {
                                    // Enum.ToString gives the member name, or a comma-separated
                                    // list for a combined flags value.
                                    writer.WriteElementString("AutomationPlatformLayer", ((Enum)methodPlugInLayerAttribute.Invoke(attr, null)).ToString());
                                }
                                break;
                        }
                    }
                }
            }

            // Prefers the attribute's ResourceName property and otherwise falls back to scanning
            // manifest resource names for the license file suffix.
            string stLicenseAgreementResourceName = FindLicenseAgreementResourceName(assembly, attrs);
            if (stLicenseAgreementResourceName != null)
            {
                writer.WriteElementString("LicenseAgreementResourceName", stLicenseAgreementResourceName);
            }

            string licInfoResType, licInfoResId;
            // Both elements appear only if a matching attribute with both getters exists.
            if (FindAlternativeLicenseText(assembly, attrs, out licInfoResType, out licInfoResId))
            {
                writer.WriteElementString("AlternativeLicenseInformationTextResourceName", licInfoResType);
                writer.WriteElementString("AlternativeLicenseInformationTextResourceIdentifier", licInfoResId);
            }

            // Plug-in types are dumped in non-interface mode, so only types carrying a
            // TypeGuidAttribute produce TypeInformation, and no checksums are computed.
            if (includeTypeInfos)
            {
                writer.WriteStartElement("TypeInfos");
                try
                {
                    Type[] arTypes = assembly.GetTypes();
                    foreach (Type type in arTypes)
                    {
                        DumpTypeInfo(type, false, false, writer);
                    }
                }
                catch (ReflectionTypeLoadException rtle)
                {
                    // When GetTypes throws this, no type has been written and TypeInfos stays
                    // empty; each loader exception becomes its own error entry.
                    foreach (var lexc in rtle.LoaderExceptions)
                    {
                        logEntries.AddError(string.Format("Exception while loading type information of assembly '{0}': {1}", assembly.FullName, GetExceptionText(lexc)));
                    }
                }
                catch(Exception ex)
                {
                    logEntries.AddError(string.Format("Exception while loading type information of assembly '{0}': {1}", assembly.FullName, GetExceptionText(ex)));
                }
                writer.WriteEndElement();
            }

            // bRelatedFiles is true only for plug-ins. The returned set of absolute file paths
            // lets the reference walk skip references that are files of the plug-in itself.
            HashSet<string> relatedFiles = PrintRelatedFiles(writer, assembly, logEntries, true);

            // Resolve all referenced assemblies
            var referencedAssemblies = new List<AssemblyName>(assembly.GetReferencedAssemblies());
            // The work list above is consumed from the front and extended at the end, so
            // references are visited breadth-first. forbiddenReferences collects strong-named
            // non-framework names for the second phase.
            var forbiddenReferences = new List<AssemblyName>();
            while (referencedAssemblies.Count > 0)
            {
                AssemblyName referenced = referencedAssemblies[0];
                referencedAssemblies.RemoveAt(0);
                if (itfAssemblies.ContainsKey(referenced))
                {
                    //already know
                    continue;
                }

                try
                {
                    var publicKeyToken = referenced.GetPublicKeyToken();
                    // A missing or empty token marks an unsigned reference. It is loaded for
                    // execution, which goes through AssemblyResolve if normal binding fails, and
                    // then becomes an interface component.
                    if ((publicKeyToken == null) || (publicKeyToken.Length == 0))
                    {
                        // this can be an attempt to reference an assembly without using a public key token.
                        // in those cases, the assembly is loaded with this reference to properly resolve it
                        Assembly referencedAssembly = Assembly.Load(referenced);
                        referenced = referencedAssembly.GetName();   // this is required to have the public key available and the hash value set. otherwise the hash value is always zero, which is not really helpful
                        // Relies on the AdditionalFileReferences paths returned by
                        // PrintRelatedFiles, which are compared ignoring case.
                        if (relatedFiles.Contains(referencedAssembly.Location) || referencedAssembly.FullName == assembly.FullName)
                        {
                            //this is a module of the current assembly (loaded as satellite assembly by Load)
                            //or the PlugIn itself
                            continue;
                        }

                        object[] refAttrs = referencedAssembly.GetCustomAttributes(false);
                        if (refAttrs != null)
                        {
                            foreach (object attr in refAttrs)
                            {
                                // This is only logged as a reference check problem; the referenced
                                // plug-in is still collected as an interface component and
                                // expanded.
                                if (attr.GetType().FullName == "PELTELOR.ElreVia.Core.Components.PlugInGuidAttribute")
                                {
                                    logEntries.AddReferenceCheckProblem(string.Format("Plug-in component '{0}' is directly referenced. This is not allowed!", referencedAssembly.FullName));
                                }
                            }
                        }

                        //rake up: set code base attribute
                        referenced.CodeBase = referencedAssembly.Location;

                        itfAssemblies[referenced] = referencedAssembly;

                        // Every reference of the interface component is queued, framework ones
                        // included. Strong-named non-framework references are also logged as
                        // reference check problems, and they end up in forbiddenReferences when
                        // dequeued.
                        AssemblyName[] references = referencedAssembly.GetReferencedAssemblies();
                        foreach (AssemblyName reference in references)
                        {

                            publicKeyToken = reference.GetPublicKeyToken();
                            if ((publicKeyToken != null) && (publicKeyToken.Length > 0))
                            {
                                if (IsNoFrameworkKeyToken(reference))
                                {
                                    logEntries.AddReferenceCheckProblem(string.Format("Interface component '{0}' references strong named assembly '{1}'. This is not allowed!",
                                                                                      referenced.FullName, reference.FullName));
                                }
                            }

                            referencedAssemblies.Add(reference);                               
                        }
                    }
                    else
                    {
                        // Strong-named framework references are dropped here and not followed.
                        if (IsNoFrameworkKeyToken(referenced))
                        {
                            forbiddenReferences.Add(referenced);
                        }
                    }
                }
                catch(FormatException)
                {
                }
                catch (Exception ex)
                {
                    // Any other load failure is logged and recorded, and the walk continues with
                    // the next queued name. A FormatException ends the handling of that reference
                    // without any entry.
                    var text = GetExceptionText(ex);
                    logEntries.AddReferenceCheckProblem(string.Format("Exception while loading assembly '{0}': '{1}'", referenced.FullName, text));
                    failedDependencies[referenced.FullName] = text;
                }
            }

            // Distill the four possible states into three
            while (forbiddenReferences.Count > 0)
            {
                // Taken from the end, so this second phase works last-in first-out while new
                // references are appended during the loop.
                AssemblyName forbidden = forbiddenReferences[forbiddenReferences.Count - 1];
                forbiddenReferences.RemoveAt(forbiddenReferences.Count - 1);

                // Names already in gacAssemblies are skipped, since the list can receive the same
                // name more than once.
                if (gacAssemblies.ContainsKey(forbidden))
                {
                    continue;
                }

                // Before resorting to the GAC, check the folders given by the GAC search path
                var paths = CreateProbingPaths(Path.GetDirectoryName(assembly.Location), forbidden, gacSearchPath);
                Assembly loadedAssembly = null;
                // Cleared only when a probed file is rejected for the attribute and System.Runtime
                // combination, which also suppresses the global assembly cache fallback below.
                bool keepExistingReference = true;

                foreach (var path in paths)
                {
                    if (File.Exists(path))
                    {
                        try
                        {
                            // Loaded reflection-only, so the file's code is not run while its
                            // identity and references are inspected.
                            var probedAssembly = Assembly.ReflectionOnlyLoadFrom(path);
                            AssemblyName probedAssemblyName = new AssemblyName(probedAssembly.FullName);
                            if (probedAssemblyName.Version >= forbidden.Version)
                            {
                                // Trac #57284: It could happen, that another assembly
                                // is probed from a standard folder (starting with Development), but
                                // is already there from a user profile. In that case, the wrong
                                // one is taken. Actually, we only should ever probe one folder, but then
                                // Development refs stopped working. 
                                if (path != probedAssembly.Location)
                                {
                                    // The test is an ordinal string comparison against the full
                                    // path built by CreateProbingPaths; a mismatch only warns and
                                    // moves on to the next path.
                                    logEntries.AddWarning(string.Format("Location mismatch {0} vs. {1} while probing for GAC assembly {2}", path, probedAssembly.Location, forbidden.FullName));
                                    continue;
                                }

                                using (FileStream fs = File.OpenRead(path))
                                {
                                    using (var reader = new PEReader(fs))
                                    {
                                        MetadataReader metadataReader = PEReaderExtensions.GetMetadataReader(reader);

                                        bool containsBadAttributeAndReference =
                                            metadataReader.GetAssemblyDefinition().GetCustomAttributes()
                                                .Select(attributeHandle => metadataReader.GetCustomAttribute(attributeHandle))
                                                .Where(customAttribute => customAttribute.Constructor.Kind == HandleKind.MemberReference)
                                                .Select(ca => metadataReader.GetMemberReference((MemberReferenceHandle)ca.Constructor).Parent)
                                                .Where(entityHandle => entityHandle.Kind == HandleKind.TypeReference)
                                                .Select(eh => metadataReader.GetTypeReference((TypeReferenceHandle)eh))
                                                .Select(typeReference => metadataReader.GetString(typeReference.Name))
                                                .Any(attributeString => attributeString == DefaultDllImportSearchPathsAttribute)
                                            &&
                                            probedAssembly.GetReferencedAssemblies().Any(
                                            referencedAssembly => referencedAssembly.FullName == "System.Runtime, Version=4.0.20.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");

                                        if (containsBadAttributeAndReference)
                                        {
                                            // Workaround to circumvent funky behavior of .NET Framework and .NET Core runtime with different versions of System.Runtime
                                            // e.g. building or running with the .NET Core version causes problems when used with the .NET Framework and vice versa.
                                            // since there are plug-ins which reference System.Runtime but don't actually link anything there, this results in these problems.
                                            // Since nobody can actually know which is the correct dependency, no resolution will be done.
                                            string text = "The assembly '" + probedAssembly.FullName + "' contains the 'DefaultDllImportSearchPathsAttribute' as well as "
                                                + "a reference to 'System.Runtime Version=4.0.20.0' which may disable the built-in assembly resolution. "
                                                + "Assemblies with that special combination are not allowed.";

                                            logEntries.AddReferenceCheckProblem(text);
                                            failedDependencies[forbidden.FullName] = text;
                                            // Stops probing further paths. loadedAssembly stays
                                            // null, and the name remains recorded as failed
                                            // without any global assembly cache fallback.
                                            keepExistingReference = false;
                                            break;
                                        }
                                    }
                                }

                                // The first acceptable path ends the search.
                                loadedAssembly = probedAssembly;
                                break;
                            }
                            else
                            {
                                logEntries.AddWarning(string.Format("Skipped mismatching assembly {0} at location {1} while probing for GAC assembly {2}",
                                                      probedAssembly.FullName, path, forbidden.FullName));
                            }
                        }
                        catch(Exception ex)
                        {
                            // A file that cannot be loaded only produces a warning, and probing
                            // continues with the next path.
                            var text = GetExceptionText(ex);
                            logEntries.AddWarning(string.Format("Exception while probing assembly at {0} for GAC assembly {1}: {2}", path, forbidden.FullName, text));
                            loadedAssembly = null;
                        }
                    }
                }

                // Global assembly cache fallback, used when no search folder yielded an acceptable
                // file and the combination check did not reject one.
                if (loadedAssembly == null && keepExistingReference == true) //Try to load in the global assembly cache
                {
                    string text = string.Format("Did not find any matching assembly in the search path while searching for {0}.", forbidden.FullName);

                    try
                    {
                        // A normal load by full display name. On success, the name is marked
                        // FoundInGac and only a warning is logged; otherwise the message becomes a
                        // reference check problem.
                        loadedAssembly = Assembly.Load(forbidden.FullName);
                        text += " However, the Assembly was found in the Global Assembly Cache.";
                        failedButFoundInGac.Add(forbidden.FullName);
                        logEntries.AddWarning(text);                                
                    }
                    catch
                    {
                        logEntries.AddReferenceCheckProblem(text);
                    }
                    
                    // Written in both outcomes, so FailedDependencies also lists names that the
                    // fallback could load.
                    failedDependencies[forbidden.FullName] = text;
                }

                // Such names are neither added to gacAssemblies nor expanded.
                if ((loadedAssembly != null) && (relatedFiles.Contains(loadedAssembly.Location)))
                {
                    // this is a module of the current assembly (loaded as satellite assembly by Load)
                    // this can also be a network reference which shall be ignored in that case
                    continue;
                }

                if (loadedAssembly != null)
                {
                    // Only strong-named non-framework references of the component are queued;
                    // unsigned references of GAC components are not followed.
                    AssemblyName[] loadedReferences = loadedAssembly.GetReferencedAssemblies();

                    foreach (var loadedReference in loadedReferences)
                    {
                        if (!gacAssemblies.ContainsKey(loadedReference))
                        {
                            var publicKeyToken = loadedReference.GetPublicKeyToken();
                            if ((publicKeyToken != null) && (publicKeyToken.Length > 0))
                            {
                                if (IsNoFrameworkKeyToken(loadedReference))
                                {
                                    forbiddenReferences.Add(loadedReference);
                                }
                            }
                        }
                    }

                    // Keyed by the requested name, while the value may be a file with a higher
                    // version.
                    gacAssemblies[forbidden] = loadedAssembly;
                }
            }
        }

        /// <summary>
        /// Builds the reflection-style full name of an exported type. A nested type's
        /// Implementation points to the enclosing exported type, so names are joined with a plus,
        /// for example N.Outer+Inner. A top-level type without a namespace yields just its name.
        /// </summary>
        private static string GetNameOfExportedType(System.Reflection.Metadata.ExportedType type, MetadataReader metadata)
        {
            string typeName = metadata.GetString(type.Name);

            if (type.Implementation.Kind == HandleKind.ExportedType)
            {
                // nested type
                return GetNameOfExportedType(metadata.GetExportedType((ExportedTypeHandle)type.Implementation), metadata) + "+" + typeName;
            }
            else
            {
                if (type.Namespace.IsNil)
                {
                    return typeName;
                }

                return metadata.GetString(type.Namespace) + "." + typeName;
            }
        }

        /// <summary>
        /// Takes the first AlternativeLicenseInformationTextAttribute that has both public getters,
        /// outputs its resource name and identifier, and returns true. Otherwise both outputs are
        /// empty strings and the method returns false.
        /// </summary>
        private static bool FindAlternativeLicenseText(Assembly assembly, object[] attrs, out string stAlternativeLicenseTextResourceName, out string stAlternativeLicenseTextResourceIdentifier)
        {
            stAlternativeLicenseTextResourceIdentifier = stAlternativeLicenseTextResourceName = string.Empty;
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    if (attr.GetType().FullName == "PELTELOR.ElreVia.Core.Components.AlternativeLicenseInformationTextAttribute")
                    {
                        PropertyInfo nameGetter = attr.GetType().GetProperty("ResourceName");
                        PropertyInfo idGetter = attr.GetType().GetProperty("ResourceIdentifier");

                        var nameGetterMethod = nameGetter?.GetGetMethod();
                        var idGetterMethod = idGetter?.GetGetMethod();

                        if (nameGetterMethod != null && idGetterMethod != null)
                        {
                            stAlternativeLicenseTextResourceName = (string)nameGetterMethod.Invoke(attr, null);
                            stAlternativeLicenseTextResourceIdentifier = (string)idGetterMethod.Invoke(attr, null);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        //GetCustomAttributes does not work inside AppDomain
        //therefore we scan the resource table for the name pattern the compiler
        //uses to generate the name of the license agreement resource file
        private static string FindLicenseAgreementResourceName(Assembly assembly)
        {
            // CustomAttributeData describes attributes without instantiating them, so this also
            // works for reflection-only assemblies. The first
            // LicenseAgreementResourceNameAttribute whose first constructor argument is a string
            // decides the result.
            IList<CustomAttributeData> attrs = assembly.GetCustomAttributesData();
            if (attrs == null)
            {
                return null;
            }

            foreach (CustomAttributeData attr in attrs)
            {
                if (attr.Constructor.DeclaringType.FullName == "PELTELOR.ElreVia.Core.Components.LicenseAgreementResourceNameAttribute")
                {
                    IList<CustomAttributeTypedArgument> args = attr.ConstructorArguments;
                    if (args != null && args.Count > 0)
                    {
                        CustomAttributeTypedArgument arg1 = args[0];
                        string stLicenseAgreementResourceName = arg1.Value as string;
                        if (stLicenseAgreementResourceName != null)
                        {
                            return stLicenseAgreementResourceName;
                        }
                    }
                }
            }

            // Fallback: the first manifest resource whose name ends with the license text suffix,
            // compared ignoring case.
            string[] arResourceNames = assembly.GetManifestResourceNames();
            foreach (string stResourceName in arResourceNames)
            {
                if (stResourceName.EndsWith(".PELTELOR_About_License.txt", StringComparison.OrdinalIgnoreCase))
                {
                    return stResourceName;
                }
            }

            return null;
        }

        /// <summary>
        /// Variant for already instantiated attributes, used for the plug-in itself. A matching
        /// attribute with a ResourceName getter returns that value as it is, even null, without
        /// falling back to the resource name scan.
        /// </summary>
        private static string FindLicenseAgreementResourceName(Assembly assembly, object[] attrs)
        {
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    if (attr.GetType().FullName == "PELTELOR.ElreVia.Core.Components.LicenseAgreementResourceNameAttribute")
                    {
                        PropertyInfo resourceNameGetter = attr.GetType().GetProperty("ResourceName");
                        MethodInfo resourceNameGetterMethod = resourceNameGetter != null ? resourceNameGetter.GetGetMethod() : null;
                        if (resourceNameGetterMethod != null)
                        {
                            return (string)resourceNameGetterMethod.Invoke(attr, null);
                        }
                    }
                }
            }
            string[] arResourceNames = assembly.GetManifestResourceNames();
            foreach (string stResourceName in arResourceNames)
            {
                if (stResourceName.EndsWith(".PELTELOR_About_License.txt", StringComparison.OrdinalIgnoreCase))
                {
                    return stResourceName;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a RelatedFiles element listing files that belong to the assembly: targets of
        /// AdditionalFileReferencesAttribute when bRelatedFiles is set, extra modules, linked
        /// non-embedded resources, and satellite assemblies in culture subfolders. Paths are
        /// written relative to the assembly's folder. Returns the absolute paths matched from the
        /// attribute, compared ignoring case; the set is empty when bRelatedFiles is false.
        /// </summary>
        private static HashSet<string> PrintRelatedFiles(XmlWriter writer, Assembly assembly, LogEntryList logentries, bool bRelatedFiles)
        {
            string stAssemblyDir = Path.GetDirectoryName(assembly.Location);

            writer.WriteStartElement("RelatedFiles");
            var additionalFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (bRelatedFiles)
            {
                // dynamic lets the attribute's properties be read by name at run time. A missing
                // property throws, which is caught below and logged for that attribute.
                foreach (dynamic attr in assembly.GetCustomAttributes(false))
                {
                    try
                    {
                        if (attr.GetType().FullName != "PELTELOR.ElreVia.Core.Components.AdditionalFileReferencesAttribute")
                        {
                            continue;
                        }

                        IList<string> referencedFiles = attr.ReferencedFiles;
                        bool usePatternMatching = attr.UsePatternMatching;
                        bool isOptional = attr.Optional;

                        foreach (var referencedFile in referencedFiles)
                        {
                            try
                            {
                                // Rooted entries are only logged, and nothing is listed for them.
                                if (Path.IsPathRooted(referencedFile))
                                {
                                    logentries.AddError(string.Format("While checking the additional references for Assembly {0}, the absolute path '{1}' was found, only relative paths are allowed.", assembly.Location, referencedFile));
                                }
                                else if (usePatternMatching)
                                {
                                    // Pattern entries return absolute paths, which are turned back
                                    // into paths relative to the assembly folder for the output.
                                    var matchingFiles = GetFilesRecursively(stAssemblyDir, referencedFile);
                                    foreach (var file in matchingFiles)
                                    {
                                        additionalFiles.Add(file);
                                        var element = GetRelativePath(stAssemblyDir, file);
                                        writer.WriteElementString("LinkedResource", element);
                                    }

                                    if (matchingFiles.Count == 0 && !isOptional)
                                    {
                                        logentries.AddError(string.Format("While checking the additional references for Assembly {0}, the wildcard '{1}' did not match any files.", assembly.Location, referencedFile));
                                    }
                                }
                                else
                                {
                                    // A plain entry is written exactly as given when the file
                                    // exists, and its absolute path goes into the returned set.
                                    string filePath = Path.Combine(stAssemblyDir, referencedFile);
                                    if (File.Exists(filePath))
                                    {
                                        additionalFiles.Add(filePath);
                                        writer.WriteElementString("LinkedResource", referencedFile);
                                    }
                                    else if (!isOptional)
                                    {
                                        logentries.AddError(string.Format("While checking the additional references for Assembly {0}, the reference '{1}' was not found at '{2}'.", assembly.Location, referencedFile, filePath));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logentries.AddError(string.Format("Exception {0} while trying to check additional reference '{1}' of assembly '{2}'", ex.Message, referencedFile, assembly.Location));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logentries.AddError(string.Format("Exception {0} while trying to check additional references of {1}", ex.Message, assembly.Location));
                    }
                }
            }

            // GetModules(true) includes resource modules. The manifest module and files already
            // listed as additional references are skipped, so nothing is written twice.
            Module[] modules = assembly.GetModules(true);
            foreach (Module module in modules)
            {
                if (module.FullyQualifiedName == assembly.Location || additionalFiles.Contains(module.FullyQualifiedName))
                {
                    continue;
                }

                string stRelativePath = GetRelativePath(stAssemblyDir, module.FullyQualifiedName);
                writer.WriteElementString("ModuleFile", stRelativePath);
            }

            string[] resources = assembly.GetManifestResourceNames();
            foreach (string resource in resources)
            {
                ManifestResourceInfo resourceInfo = assembly.GetManifestResourceInfo(resource);
                // Embedded resources live inside the assembly file and need no separate entry;
                // linked resources already listed from the attribute are skipped as well.
                if ((resourceInfo.ResourceLocation).HasFlag(ResourceLocation.Embedded) || additionalFiles.Contains(Path.Combine(stAssemblyDir, resourceInfo.FileName)))
                {
                    continue;
                }

                string stRelativePath = resourceInfo.FileName;
                writer.WriteElementString("LinkedResource", stRelativePath);
            }

            // Every culture with a non-empty name is tried as a subfolder, for example
            // de-DE\Foo.resources.dll next to Foo.dll; the invariant culture has an empty name and
            // is skipped.
            CultureInfo[] tarCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

            // Path.ChangeExtension replaces the last extension, so Foo.dll becomes
            // Foo.resources.dll.
            string stSatelliteFileName = Path.ChangeExtension(Path.GetFileName(assembly.Location), ".resources.dll");
            foreach (CultureInfo targetCulture in tarCultures)
            {
                if (string.IsNullOrEmpty(targetCulture.Name))
                {
                    continue;
                }

                string stSatelliteAssemblyPath = Path.Combine(stAssemblyDir, targetCulture.Name, stSatelliteFileName);
                if (File.Exists(stSatelliteAssemblyPath))
                {
                    try
                    {
                        // Loaded reflection-only to confirm the file is a loadable assembly; a
                        // failure, including one from GetRelativePath, produces a warning instead
                        // of an entry.
                        Assembly satelliteAssembly = Assembly.ReflectionOnlyLoadFrom(stSatelliteAssemblyPath);
                        string stRelativePath = GetRelativePath(stAssemblyDir, satelliteAssembly.Location);
                        writer.WriteElementString("SatelliteAssembly", stRelativePath);
                    }
                    catch (Exception ex)
                    {
                        logentries.AddWarning(string.Format("Exception {0} while trying to load satellite assembly {1}", ex.Message, stSatelliteAssemblyPath));
                    }
                }
            }

            writer.WriteEndElement();

            return additionalFiles;
        }

        private static IList<string> GetFilesRecursively(string stBaseDir, string referencedFile)
        {
            var parts = referencedFile.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (parts.Length == 0)
            {
                return new string[0];
            }

            var files = new List<string>();
            GetFilesRecursively(stBaseDir, parts, 0, files);
            return files;
        }

        private static void GetFilesRecursively(string stBaseDir, string[] patternParts, int level, List<string> result)
        {
            var nextLevel = level + 1;
            var pattern = patternParts[level];

            if (nextLevel == patternParts.Length)
            {
                var files = Directory.GetFiles(stBaseDir, pattern, SearchOption.TopDirectoryOnly);
                result.AddRange(files);
            }
            else
            {
                foreach (var directory in Directory.GetDirectories(stBaseDir, pattern, SearchOption.TopDirectoryOnly))
                {
                    // stBaseDir is an absolute folder here, so GetDirectories returns full paths
                    // and Path.Combine yields the directory path unchanged.
                    var subbaseDir = Path.Combine(stBaseDir, directory);
                    GetFilesRecursively(subbaseDir, patternParts, nextLevel, result);
                    // For ** the same pattern level is tried again one folder deeper, which is how
                    // it spans several levels.
                    if (pattern == "**")
                    {
                        GetFilesRecursively(subbaseDir, patternParts, level, result);
                    }
                }
            }
        }

        /// <summary>
        /// Builds candidate file paths for an assembly name, in preference order. First come
        /// Name.dll in baseDir, then baseDir\Name\Version\Name.dll, then the same versioned layout
        /// in a GAC Binaries folder four levels up. Next are the Common folder entries, then for
        /// each GAC search folder the flat and versioned files plus, for strong names, the
        /// GAC_MSIL, GAC_32 and GAC_64 layouts. Every path is made absolute with Path.GetFullPath.
        /// </summary>
        private static IList<string> CreateProbingPaths(string baseDir, AssemblyName candidate, string[] gacSearchPath)
        {
            string dllName = candidate.Name + ".dll";
            // A name without a version drops that segment, so the versioned candidate becomes
            // Name\Name.dll.
            string relativeNoGacPath = Path.Combine(candidate.Name, candidate.Version?.ToString() ?? string.Empty, dllName);
            string pubToken = GetPublicKeyToken(candidate.GetPublicKeyToken());

            // The capacity is only a preallocation; the list grows when the Common folder entries
            // are added.
            var result = new List<string>(3 + (string.IsNullOrEmpty(pubToken) ? 2 : 5) * (gacSearchPath == null ? 0 : gacSearchPath.Length));

            //add the most probable locations: alongside the array lib self?
            result.Add(Path.GetFullPath(Path.Combine(baseDir, dllName)));
            result.Add(Path.GetFullPath(Path.Combine(baseDir, relativeNoGacPath)));
            result.Add(Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\GAC Binaries\", relativeNoGacPath)));
            // CompatibilityInterfaces are stored inside a separate subfolder
            // containing a subset of ArrayLib to provide compatibility with .NET versions < 4.6
            if (baseDir.Replace("\\", "").EndsWith(COMPATIBILITY_INTERFACES_FOLDER, StringComparison.OrdinalIgnoreCase))
            {
                // Added only when baseDir, with its backslashes removed, ends in
                // CompatibilityInterfaces ignoring case, so a trailing backslash makes no
                // difference.
                result.Add(Path.GetFullPath(Path.Combine(baseDir, @"..\Common\")));
                result.Add(Path.GetFullPath(Path.Combine(baseDir, @"..\Common\", dllName)));
            }

            if (gacSearchPath != null)
            {
                //offer the search probes to all elements in the gac search path
                foreach (string gacRelativeProbe in gacSearchPath)
                {
                    // Each search folder is combined with baseDir, so relative entries resolve
                    // from the probed folder, while a rooted entry replaces baseDir entirely.
                    result.Add(Path.GetFullPath(Path.Combine(baseDir, gacRelativeProbe, dllName)));
                    result.Add(Path.GetFullPath(Path.Combine(baseDir, gacRelativeProbe, relativeNoGacPath)));
                    if (!String.IsNullOrEmpty(pubToken))
                    {
                        result.Add(Path.GetFullPath(Path.Combine(baseDir, gacRelativeProbe, "GAC_MSIL", candidate.Name, candidate.Version + "__" + pubToken, dllName)));
                        result.Add(Path.GetFullPath(Path.Combine(baseDir, gacRelativeProbe, "GAC_32", candidate.Name, candidate.Version + "__" + pubToken, dllName)));
                        result.Add(Path.GetFullPath(Path.Combine(baseDir, gacRelativeProbe, "GAC_64", candidate.Name, candidate.Version + "__" + pubToken, dllName)));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Convert a public key token into a string representation
        /// </summary>
        /// <param name="publicKeyToken">Public key token</param>
        /// <returns>String representation (group of two digits in lower case hex)</returns>
        private static string GetPublicKeyToken(byte[] publicKeyToken)
        {
            // Null or empty input yields an empty string, which callers treat as the unsigned
            // marker; the bytes 0x0A and 0xFF give 0aff.
            string hash = string.Empty;
            if (null != publicKeyToken)
            {
                for (int i = 0; i < publicKeyToken.GetLength(0); i++)
                {
                    hash += String.Format("{0:x2}", publicKeyToken[i]);
                }
            }
            return hash;
        }

        /// <summary>
        /// Cuts the root plus one separator from a path below it; for example, root C:\p and
        /// C:\p\de\x.dll give de\x.dll. A path outside the root throws InvalidOperationException.
        /// PrintRelatedFiles catches it for pattern references and satellites, but not for module
        /// files.
        /// </summary>
        private static string GetRelativePath(string stRootPath, string stFullPath)
        {
            if (!stFullPath.StartsWith(stRootPath))
            {
                throw new InvalidOperationException(string.Format("Relative path calculation: {0} is no subpath of {1}", stFullPath, stRootPath));
            }
            return stFullPath.Substring(stRootPath.Length + 1);
        }

        /// <summary>
        /// Every caller checks for a non-empty public key token first, so this separates
        /// strong-named non-framework assemblies from framework ones.
        /// </summary>
        private static bool IsNoFrameworkKeyToken(AssemblyName assemblyName)
        {
            return !NetFrameworkService.IsNetFrameworkAssembly(assemblyName);
        }

        public static bool IsProbablyFrameworkAssembly(AssemblyName name)
        {
            // Unsigned names are never treated as framework assemblies.
            var pubkey = name.GetPublicKeyToken();
            if (pubkey == null || pubkey.Length == 0)
                return false;
            return ! IsNoFrameworkKeyToken(name);
        }
        
        /// <summary>
        /// Checks whether the location of the assembly starts with CodebaseRoot.
        /// If CodebaseRoot is not set, the location is returned.
        /// Otherwise the relative path is returned.
        /// </summary>
        private static string VerifyCodebaseRoot(string fullAsmName, Assembly asm)
        {
            // For example, with CodebaseRoot C:\r, a location C:\r\lib\a.dll yields lib\a.dll. The
            // prefix test ignores case, and fullAsmName is used only in the error message.
            if (CodebaseRoot != null)
            {
                // The location is normalized the same way as CodebaseRoot, so the prefix test
                // compares full paths.
                string stCodebase = Path.GetFullPath(asm.Location);
                if (!stCodebase.StartsWith(CodebaseRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Assembly '" + fullAsmName + "' must be available in '" + CodebaseRoot + "', but does not exist (found instead at '" + asm.Location + "').");
                }
                // Leading separators left after cutting the root are trimmed, so roots with or
                // without a trailing separator give the same relative path.
                stCodebase = stCodebase.Substring(CodebaseRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return stCodebase;
            }
            return asm.Location;
        }

        /// <summary>
        /// Writes one TypeInformation element. The type's attributes supply an optional type GUID,
        /// system interface name and forwarded-from assembly. In plug-in mode, types without a GUID
        /// are skipped. In interface-component mode every type is written: released interfaces,
        /// delegates, classes and structs get a Checksum, and enums get a list of released members.
        /// The element ends with ItfTypes, the interfaces the type implements directly, through
        /// base classes or through other interfaces.
        /// </summary>
        private static void DumpTypeInfo(Type type, bool bInterfaceComponent, bool forwarded, XmlWriter writer)
        {
            System.Diagnostics.Debug.Assert(type != null);
            System.Diagnostics.Debug.Assert(writer != null);

            Guid typeGuid = Guid.Empty;
            string stTypeItf = null;
            string stTypeForwardedFrom = null;

            // Is the type implementing TypeGuidAttribute?
            object[] attrs = type.GetCustomAttributes(false);
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    string stAttrItfName = attr.GetType().FullName;
                    switch (stAttrItfName)
                    {
                        case "PELTELOR.ElreVia.Core.Components.TypeGuidAttribute":
                            PropertyInfo getterTypeGuid = attr.GetType().GetProperty("Guid");
                            MethodInfo methodTypeGuid = getterTypeGuid != null ? getterTypeGuid.GetGetMethod() : null;
                            if (methodTypeGuid != null)
                            {
                                typeGuid = (Guid)methodTypeGuid.Invoke(attr, null);
                            }
                            break;
                        case "PELTELOR.ElreVia.Core.Components.SystemInterfaceAttribute":
                            PropertyInfo getterSystemInterface = attr.GetType().GetProperty("SystemItf");
                            MethodInfo methodSystemInterface = getterSystemInterface != null ? getterSystemInterface.GetGetMethod() : null;
                            if (methodSystemInterface != null)
                            {
                                stTypeItf = (string)methodSystemInterface.Invoke(attr, null);
                            }
                            break;
                            case "PELTELOR.ElreVia.Core.Components.APTypeForwardedFromAttribute":
                            // For a type reached through a forwarder this attribute is ignored;
                            // continue moves on to the next attribute of the foreach, not just out
                            // of the switch.
                            if(forwarded) { continue;  }
                            PropertyInfo getterforwardedFrom = attr.GetType().GetProperty("AssemblyFullName");
                            MethodInfo methodForwardedFrom = getterforwardedFrom != null ? getterforwardedFrom.GetGetMethod() : null;
                            if (methodForwardedFrom != null)
                            {
                                stTypeForwardedFrom = (string)methodForwardedFrom.Invoke(attr, null);
                            }
                            break;
                    }
                }
            }

            // Not our type?
            if (typeGuid == Guid.Empty && !bInterfaceComponent)
            {
                return;
            }

            writer.WriteStartElement("TypeInformation");
            // In interface-component mode, a type without TypeGuidAttribute still gets this
            // element, holding Guid.Empty.
            writer.WriteElementString("TypeGuid", typeGuid.ToString());
            writer.WriteElementString("TypeName", type.FullName);
            if (stTypeItf != null)
                writer.WriteElementString("SystemItf", stTypeItf);
            // TypeForwardedTo names the assembly that holds the resolved type.
            if (forwarded)
                writer.WriteElementString("TypeForwardedTo", type.Assembly.FullName);
            if (stTypeForwardedFrom != null)
                writer.WriteElementString("TypeForwardedFrom", stTypeForwardedFrom);

            if (bInterfaceComponent)
            {
                // Checksums are produced only for types marked as released; other types keep their
                // TypeInformation element without a Checksum.
                if (type.IsInterface)
                {

                    try
                    {
                        int? itfChecksum = CalculateItfChecksum(type);
                        if (itfChecksum.HasValue)
                        {
                            writer.WriteStartElement("Checksum");
                            writer.WriteAttributeString("kind", "Interface");
                            writer.WriteString(itfChecksum.Value.ToString(CultureInfo.InvariantCulture));
                            writer.WriteEndElement();
                        }
                    }
                    catch
                    {
                        // Closes TypeInformation before rethrowing, so the caller can log the
                        // failure and continue with a document whose nesting is intact.
                        writer.WriteEndElement();
                        throw;
                    }
                }
                else if (typeof(Delegate).IsAssignableFrom(type))
                {
                    // Delegate types are also classes, which is why this branch has to come before
                    // the class and struct branch.
                    try
                    {
                        int? itfChecksum = CalculateDelegateChecksum(type);
                        if (itfChecksum.HasValue)
                        {
                            writer.WriteStartElement("Checksum");
                            writer.WriteAttributeString("kind", "Delegate");
                            writer.WriteString(itfChecksum.Value.ToString(CultureInfo.InvariantCulture));
                            writer.WriteEndElement();
                        }
                    }
                    catch
                    {
                        writer.WriteEndElement();
                        throw;
                    }
                }
                else if (type.IsClass || IsStruct(type))
                {
                    // IsStruct excludes enums, so enum types fall through to the enum branch
                    // below.
                    try
                    {
                        string[] members = CalculateClassChecksum(type);
                        if (members != null)
                        {
                            writer.WriteStartElement("Checksum");
                            writer.WriteAttributeString("kind", "Class");
                            writer.WriteString(string.Join(";", members));
                            writer.WriteEndElement();
                        }
                    }
                    catch
                    {
                        writer.WriteEndElement();
                        throw;
                    }
                }
                else if (type.IsEnum)
                {
                    writer.WriteStartElement("ReleasedEnumMembers");

                    // Values come from GetRawConstantValue, so they are written as the underlying
                    // number, for example 3, and not as the member name.
                    foreach (string memberName in SortResults ? type.GetEnumNames().OrderBy(name => name).ToArray() : type.GetEnumNames())
                    {
                        FieldInfo field = type.GetField(memberName);
                        if (IsEnumMemberReleased(field))
                        {
                            object memberValue = field.GetRawConstantValue();
                            writer.WriteStartElement("EnumMember");
                            writer.WriteAttributeString("Name", memberName);
                            writer.WriteAttributeString("Value", memberValue.ToString());
                            writer.WriteEndElement();
                        }
                    }

                    writer.WriteEndElement();
                }
            }


            // Depth-first walk over the type, its base classes and every interface found,
            // deduplicated by name. GetInterfaces on an interface returns the interfaces it
            // inherits, so pushing interfaces collects those as well; base classes themselves are
            // not listed. Interfaces whose FullName is null fall back to namespace plus name.
            writer.WriteStartElement("ItfTypes");
            var processedItfs = new Dictionary<string, object>();
            var itfsToProcess = new Stack<Type>();
            itfsToProcess.Push(type);
            while (itfsToProcess.Count > 0)
            {
                Type currentType = itfsToProcess.Pop();
                if (currentType.BaseType != null)
                    itfsToProcess.Push(currentType.BaseType);

                Type[] itfTypes = currentType.GetInterfaces();
                foreach (Type itfType in itfTypes)
                {
                    string stItfTypeName = itfType.FullName;
                    if (stItfTypeName == null)
                        stItfTypeName = string.Format("{0}.{1}", itfType.Namespace, itfType.Name);

                    if (!processedItfs.ContainsKey(stItfTypeName))
                    {
                        processedItfs[stItfTypeName] = null;
                        itfsToProcess.Push(itfType);
                    }
                }
            }

            if(SortResults)
                foreach (string stItfTypeName in processedItfs.Keys.OrderBy(p => p))
                {
                    writer.WriteElementString("ItfType", stItfTypeName);
                }
            else
                foreach (string stItfTypeName in processedItfs.Keys)
                {
                    writer.WriteElementString("ItfType", stItfTypeName);
                }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns null for non-interfaces and unreleased interfaces. Otherwise every inherited
        /// interface and public member becomes a line, and the lines are sorted so declaration
        /// order does not matter. The hash of the joined text is the checksum. It comes from
        /// String.GetHashCode, so it only matches checksums computed by a runtime that hashes
        /// strings the same way.
        /// </summary>
        private static int? CalculateItfChecksum(Type type)
        {
            System.Diagnostics.Debug.Assert(type != null);
            if (!type.IsInterface)
            {
                return null;
            }
            if (!IsItfReleased(type))
            {
                return null;
            }

            var strings = new List<string>();

            Type[] interfaces = type.GetInterfaces();
            MemberInfo[] members = type.GetMembers();

            if (interfaces != null)
            {
                foreach (Type itfType in interfaces)
                {
                    strings.Add(string.Format("interface: {0}", itfType.ToString()));
                }
            }

            if (members != null)
            {
                foreach (MemberInfo member in members)
                {
                    strings.Add(string.Format("member: {0}", GetMemberString(member)));
                }
            }

            strings.Sort();

            var textDump = new StringBuilder();
            foreach (string stItfMember in strings)
            {
                textDump.AppendLine(stItfMember);
            }

            return textDump.ToString().GetHashCode();
        }

        /// <summary>
        /// Only the Invoke signature counts, including the parameter names and the optional and
        /// default value markers from GetMemberString, so renaming a parameter changes the
        /// checksum.
        /// </summary>
        private static int? CalculateDelegateChecksum(Type type)
        {
            System.Diagnostics.Debug.Assert(type != null);
            if (!typeof(Delegate).IsAssignableFrom(type))
            {
                return null;
            }
            if (!IsDelegateReleased(type))
            {
                return null;
            }

            // Every delegate type declares exactly one Invoke method, so the lookup by name is
            // unambiguous.
            MethodInfo invokeMethod = type.GetMethod("Invoke");

            return GetMemberString(invokeMethod).GetHashCode();
        }

        /// <summary>
        /// Unlike the other checksums, this returns the member strings themselves rather than a
        /// hash, and they are joined with semicolons by the caller. Members of the type and of each
        /// base class up to object are collected into a set, so a text reported at several levels
        /// appears once. The strings are ordered only when SortResults is set.
        /// </summary>
        private static string[] CalculateClassChecksum(Type type)
        {
            System.Diagnostics.Debug.Assert(type != null);
            if (!type.IsClass && !IsStruct(type))
            {
                return null;
            }
            if (!IsClassReleased(type))
            {
                return null;
            }

            var strings = new HashSet<string>();

            Type baseType = type;
            while (baseType != null)
            {
                // GetMembers without flags returns public members, inherited ones included, so
                // each level repeats many texts that the set merges.
                MemberInfo[] members = baseType.GetMembers();
                if (members != null)
                {
                    foreach (MemberInfo member in members)
                    {
                        strings.Add(string.Format("member: {0}", GetMemberString(member)));
                    }
                }

                baseType = baseType.BaseType;
            }

            if (SortResults)
            {
                return strings.OrderBy(p => p).ToArray();
            }
            else
            {
                var list = new string[strings.Count];
                strings.CopyTo(list);
                return list;
            }
        }

        /// <summary>
        /// Value types other than enums and primitives count as structs; DateTime and decimal do,
        /// int does not.
        /// </summary>
        private static bool IsStruct(Type type)
        {
            return type.IsValueType && !type.IsEnum && !type.IsPrimitive;
        }

        /// <summary>
        /// Starts from MemberInfo.ToString, for example Void Run(Int32). For methods, constructors
        /// and indexers it appends each parameter's name with Optional and DefaultParameterValue
        /// markers. Fields and events have no parameter list and keep the plain text.
        /// </summary>
        private static string GetMemberString(MemberInfo member)
        {
            ParameterInfo[] parameters;
            if (member is ConstructorInfo)
                parameters = ((ConstructorInfo)member).GetParameters();
            else if (member is MethodInfo)
                parameters = ((MethodInfo)member).GetParameters();
            else if (member is PropertyInfo)
                parameters = ((PropertyInfo)member).GetIndexParameters();
            else
                parameters = null;

            var stMemberString = new StringBuilder(member.ToString());
            if (parameters != null && parameters.Length > 0)
            {
                foreach (var parameter in parameters)
                {
                    stMemberString.Append(", ");
                    stMemberString.Append(parameter.Name);

                    object[] paramAttrs = parameter.GetCustomAttributes(typeof(OptionalAttribute), false);
                    if (paramAttrs != null && paramAttrs.Length > 0)
                    {
                        stMemberString.Append(" [Optional]");
                    }

                    paramAttrs = parameter.GetCustomAttributes(typeof(DefaultParameterValueAttribute), false);
                    DefaultParameterValueAttribute defaultParamAttr = paramAttrs != null && paramAttrs.Length > 0 ? paramAttrs[0] as DefaultParameterValueAttribute : null;
                    if (defaultParamAttr != null)
                    {
                        stMemberString.Append(" [DefaultParameterValue=");
                        stMemberString.Append(defaultParamAttr.Value != null ? defaultParamAttr.Value.ToString() : "null");
                        stMemberString.Append("]");
                    }
                }
            }

            return stMemberString.ToString();
        }

        /// <summary>
        /// Matches the attribute by full type name among the type's own attributes only, since
        /// GetCustomAttributes is called with inherit set to false.
        /// </summary>
        private static bool IsItfReleased(Type type)
        {
            System.Diagnostics.Debug.Assert(type != null);

            object[] attrs = type.GetCustomAttributes(false);
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    if (attr.GetType().FullName == "PELTELOR.ElreVia.Core.Components.ReleasedInterfaceAttribute")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same name-based check as IsItfReleased, here for ReleasedDelegateAttribute.
        /// </summary>
        private static bool IsDelegateReleased(Type type)
        {
            System.Diagnostics.Debug.Assert(type != null);

            object[] attrs = type.GetCustomAttributes(false);
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    if (attr.GetType().FullName == "PELTELOR.ElreVia.Core.Components.ReleasedDelegateAttribute")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Name-based check for ReleasedClassAttribute that also decides for structs; a released
        /// base class does not make a derived class released, because inherited attributes are not
        /// read.
        /// </summary>
        private static bool IsClassReleased(Type type)
        {
            System.Diagnostics.Debug.Assert(type != null);

            object[] attrs = type.GetCustomAttributes(false);
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    if (attr.GetType().FullName == "PELTELOR.ElreVia.Core.Components.ReleasedClassAttribute")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the enum field itself, so each member must carry ReleasedEnumMemberAttribute to
        /// be listed.
        /// </summary>
        private static bool IsEnumMemberReleased(FieldInfo fieldInfo)
        {
            System.Diagnostics.Debug.Assert(fieldInfo != null);

            object[] attrs = fieldInfo.GetCustomAttributes(false);
            if (attrs != null)
            {
                foreach (object attr in attrs)
                {
                    if (attr.GetType().FullName == "PELTELOR.ElreVia.Core.Components.ReleasedEnumMemberAttribute")
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
