/*
 * Runs InstallerAppDomainManager against a sample plug-in that each test copies into its own temp
 * tree, loading the manager into a separate AppDomain based on the copied plugin folder. Each test
 * creates the domain through CreateManager and calls one dump method. That method writes an XML
 * report to report.xml and failure text to exceptions.txt; the test then loads the report and
 * checks its elements, log entries and codebases. TypeInfo and LogEntries select report elements
 * by type name or by entry type. Dispose unloads the domain first and only then deletes the tree,
 * so no live domain still holds assemblies loaded from it. One test instead runs the PlugInInfo
 * console example under mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace PELTELOR.ElreVia.Utilities.Tests
{
    /// <summary>
    /// The manager runs in its own domain whose base is the plug-in's folder, as the installer and
    /// the PlugInInfo example host it; the sample plug-in is copied to plugin/ with its strong-named
    /// reference moved to gac/.
    /// </summary>
    public class InstallerAppDomainManagerTests : IDisposable
    {
        /// <summary>
        /// Test output folder, holding the SamplePlugIn build output that the constructor copies
        /// and the PlugInInfo.exe that the example test starts.
        /// </summary>
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Relative to the domain's base, the plugin folder, "../gac" reaches _root/gac, where the
        /// constructor moves SampleGac.dll; passing null instead leaves that assembly unresolved.
        /// </summary>
        private static readonly string[] GacSearchPath = { Path.Combine("..", "gac") };

        /// <summary>
        /// A GUID-named folder gives each test instance its own tree, so tests and earlier runs
        /// never share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "InstallerAppDomainManagerTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _plugIn;
        private readonly string _output;
        private readonly string _exceptions;
        /// <summary>
        /// Holds the domain that CreateManager created last; it stays null when a test never calls
        /// CreateManager, and Dispose then skips the unload.
        /// </summary>
        private AppDomain _domain;

        /// <summary>
        /// Copies the whole SamplePlugIn output, subfolders included, into _root/plugin, then moves
        /// SampleGac.dll out to _root/gac so the plug-in folder alone cannot resolve it.
        /// </summary>
        public InstallerAppDomainManagerTests()
        {
            string plugInDir = Path.Combine(_root, "plugin");
            foreach (string file in Directory.GetFiles(Path.Combine(BinDir, "SamplePlugIn"), "*", SearchOption.AllDirectories))
            {
                // Substring cuts off the source folder and keeps the leading separator, so
                // BinDir/SamplePlugIn/content/sample.dat becomes _root/plugin/content/sample.dat.
                string target = plugInDir + file.Substring(Path.Combine(BinDir, "SamplePlugIn").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(_root, "gac"));
            // File.Move throws if SampleGac.dll is not among the copied files, so the sample build
            // output must contain it.
            File.Move(Path.Combine(plugInDir, "SampleGac.dll"), Path.Combine(_root, "gac", "SampleGac.dll"));
            _plugIn = Path.Combine(plugInDir, "SamplePlugIn.dll");
            // Report and exceptions file sit in _root, outside the plugin folder, so they never
            // show up among the plug-in's files.
            _output = Path.Combine(_root, "report.xml");
            _exceptions = Path.Combine(_root, "exceptions.txt");
        }

        public void Dispose()
        {
            if (_domain != null)
                AppDomain.Unload(_domain);
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// ApplicationBase is the plug-in folder, so assembly probing in the new domain starts
        /// there; the manager's assembly is loaded by file path into that domain and the created
        /// object is unwrapped for use from this one.
        /// </summary>
        private InstallerAppDomainManager CreateManager()
        {
            _domain = AppDomain.CreateDomain("Test", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(_plugIn) });
            return (InstallerAppDomainManager)_domain.CreateInstanceFromAndUnwrap(typeof(InstallerAppDomainManager).Assembly.Location, typeof(InstallerAppDomainManager).FullName);
        }

        private XElement DumpPlugInInfo(InstallerAppDomainManager manager, string[] gacSearchPath)
        {
            // The exceptions file's text, if any, becomes the assertion message, so a false result
            // shows why the dump failed.
            Assert.True(manager.DumpPlugInInfo(_plugIn, null, _output, _exceptions, gacSearchPath), File.Exists(_exceptions) ? File.ReadAllText(_exceptions) : "");
            return XElement.Load(_output);
        }

        private XElement DumpInterfaceChecksums(InstallerAppDomainManager manager)
        {
            // Dumps only SampleInterfaces.dll from the plugin folder, with no GAC search path.
            Assert.True(manager.DumpInterfaceChecksums(Path.Combine(Path.GetDirectoryName(_plugIn), "SampleInterfaces.dll"), null, _output, _exceptions, null));
            return XElement.Load(_output);
        }

        private static XElement TypeInfo(XElement typeInfos, string typeName)
        {
            // SingleOrDefault gives null when no TypeInformation has that TypeName and throws when
            // more than one does.
            return typeInfos.Elements("TypeInformation").SingleOrDefault(t => (string)t.Element("TypeName") == typeName);
        }

        private static string[] LogEntries(XElement report, string type)
        {
            // Returns the text of each LogEntry whose type attribute equals the given type, in
            // report order.
            return report.Element("LogEntries").Elements("LogEntry").Where(e => (string)e.Attribute("type") == type).Select(e => e.Value).ToArray();
        }

        [Fact]
        public void PlugInInfoExamplePrintsTheReport()
        {
            // Runs against the untouched build output, not the temp copy, so SampleGac.dll still
            // lies beside the plug-in and is reported from that folder.
            string sampleDir = Path.Combine(BinDir, "SamplePlugIn");
            // Given by its bare name from its own folder, as a user in that folder would.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "PlugInInfo.exe") + "\" -sort SamplePlugIn.dll")
            {
                WorkingDirectory = sampleDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // A non-zero exit puts stderr into the failure message.
                Assert.True(process.ExitCode == 0, error);
                // Stdout must be exactly one XML document, the report itself.
                XElement report = XElement.Parse(output);
                Assert.StartsWith("SamplePlugIn, Version=2.1.0.0", (string)report.Element("AssemblyName"));
                Assert.Equal(Path.Combine(sampleDir, "SamplePlugIn.dll"), (string)report.Element("CodeBase"));
                Assert.Equal(Path.Combine(sampleDir, "SampleGac.dll"), (string)report.Element("GacComponents").Element("GacComponent").Element("Codebase"));
            }

            // Without a file argument the example must exit with code 1.
            start.Arguments = "\"" + Path.Combine(BinDir, "PlugInInfo.exe") + "\" -sort";
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
            }
        }

        [Fact]
        public void DumpPlugInInfoOfTheSamplePlugIn()
        {
            XElement report = DumpPlugInInfo(CreateManager(), GacSearchPath);
            string plugInDir = Path.GetDirectoryName(_plugIn);

            // PublicKeyToken=null: the plug-in itself has no strong name, unlike its SampleGac
            // reference.
            Assert.Equal("SamplePlugIn, Version=2.1.0.0, Culture=neutral, PublicKeyToken=null", (string)report.Element("AssemblyName"));
            Assert.Equal(_plugIn, (string)report.Element("CodeBase"));
            Assert.Equal("6f1c0b1e-8d0a-4f5e-9a57-2b3f4c5d6e7f", (string)report.Element("Name").Element("Guid"));
            Assert.Equal("2.1.0.0", (string)report.Element("Name").Element("Version"));
            Assert.Equal("SAMPLE-KEY", (string)report.Element("PlugInKey"));
            Assert.Equal("FlagA;FlagB", (string)report.Element("PlugInKeyFlag"));
            Assert.Equal(new[] { "LicenseData1", "LicenseData2" }, report.Element("LicenseProtectionData").Elements("Data").Select(d => d.Value));
            Assert.Equal("Runtime", (string)report.Element("AutomationPlatformLayer"));
            Assert.Equal("Sample Company", (string)report.Element("Company"));
            Assert.Equal("SamplePlugIn.License.txt", (string)report.Element("LicenseAgreementResourceName"));

            // Looks up the component among TypeInfos by its full type name.
            XElement component = TypeInfo(report.Element("TypeInfos"), "SamplePlugIn.SampleComponent");
            Assert.Equal("0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d", (string)component.Element("TypeGuid"));
            Assert.Equal("SampleSystem", (string)component.Element("SystemItf"));
            Assert.Equal(new[] { "SampleInterfaces.IReleasedService" }, component.Element("ItfTypes").Elements("ItfType").Select(e => e.Value));
            // A type without a type GUID gets no TypeInformation at all, so the lookup returns
            // null.
            Assert.Null(TypeInfo(report.Element("TypeInfos"), "SamplePlugIn.HelperWithoutTypeGuid"));

            // Related files are reported relative to the plug-in folder with the platform
            // separator, in this order.
            Assert.Equal(new[] { "settings.xml", Path.Combine("content", "sample.dat") }, report.Element("RelatedFiles").Elements("LinkedResource").Select(e => e.Value));

            // Single throws unless exactly one interface component's name starts with
            // "SampleInterfaces,".
            XElement interfaces = report.Element("InterfaceComponents").Elements("InterfaceComponent").Single(c => ((string)c.Element("Name")).StartsWith("SampleInterfaces,"));
            Assert.Equal(Path.Combine(plugInDir, "SampleInterfaces.dll"), (string)interfaces.Element("Codebase"));
            // Interface components carry a Checksum for their released types.
            Assert.NotNull(TypeInfo(interfaces.Element("TypeInfos"), "SampleInterfaces.IReleasedService").Element("Checksum"));
            // The framework's own core assembly is listed as an interface component as well.
            Assert.Contains(report.Element("InterfaceComponents").Elements("InterfaceComponent"), c => ((string)c.Element("Name")).StartsWith("PELTELOR.ElreVia.Core,"));
            Assert.Equal("SampleInterfaces.License.txt", (string)report.Element("DependentLicenseAgreementResourceInfos").Element("LicenseAgreementResourceInfo").Attribute("LicenseAgreementResourceName"));

            // The strong-named reference is found through the GAC search path.
            XElement gac = report.Element("GacComponents").Element("GacComponent");
            Assert.StartsWith("SampleGac, Version=1.2.0.0", (string)gac.Element("Name"));
            // The codebase is the full path under _root/gac, where the search path found it.
            Assert.Equal(Path.Combine(_root, "gac", "SampleGac.dll"), (string)gac.Element("Codebase"));
            // FailedDependencies is present but empty when every reference resolved.
            Assert.Empty(report.Element("FailedDependencies").Elements());

            // Only the absolute reference gives an entry; the optional missing file doesn't.
            string error = Assert.Single(LogEntries(report, "Error"));
            // Only a fragment of the message is fixed, because Contains matches a substring.
            Assert.Contains("the absolute path '/absolute/readme.txt' was found", error);
            Assert.Empty(LogEntries(report, "Warning"));
        }

        [Fact]
        public void MissingAdditionalFilesAreErrorsUnlessOptional()
        {
            string plugInDir = Path.GetDirectoryName(_plugIn);
            // Deleting both files turns the required reference and the wildcard into errors; the
            // absolute reference stays an error, giving three.
            File.Delete(Path.Combine(plugInDir, "settings.xml"));
            File.Delete(Path.Combine(plugInDir, "content", "sample.dat"));

            XElement report = DumpPlugInInfo(CreateManager(), GacSearchPath);

            string[] errors = LogEntries(report, "Error");
            Assert.Equal(3, errors.Length);
            Assert.Contains(errors, e => e.Contains("the reference 'settings.xml' was not found"));
            Assert.Contains(errors, e => e.Contains("the wildcard 'content/*.dat' did not match any files"));
            Assert.Contains(errors, e => e.Contains("the absolute path '/absolute/readme.txt' was found"));
            // With those files gone, RelatedFiles is empty.
            Assert.Empty(report.Element("RelatedFiles").Elements());
        }

        [Fact]
        public void StrongNamedReferenceOutsideTheSearchPathIsAFailedDependency()
        {
            InstallerAppDomainManager manager = CreateManager();
            // With reference checks off, the unresolved SampleGac only yields a warning and the
            // dump still returns true; the same manager is reused below with checks on.
            Assert.True(manager.DumpPlugInInfo(_plugIn, null, _output, _exceptions, null, bDisableReferenceChecks: true));
            Assert.Contains(LogEntries(XElement.Load(_output), "Warning"), e => e.StartsWith("Did not find any matching assembly"));

            // Checks on and no search path: the strong-named reference becomes an error entry and
            // a FailedDependency, yet DumpPlugInInfo must still return true for the helper's
            // assertion.
            XElement report = DumpPlugInInfo(manager, null);

            Assert.Empty(report.Element("GacComponents").Elements());
            XElement failed = report.Element("FailedDependencies").Element("FailedDependency");
            Assert.StartsWith("SampleGac, Version=1.2.0.0", (string)failed.Element("Name"));
            // FoundInGac holds the text form of a boolean.
            Assert.Equal("False", (string)failed.Element("FoundInGac"));
            Assert.Contains(LogEntries(report, "Error"), e => e.StartsWith("Did not find any matching assembly in the search path while searching for SampleGac"));
        }

        [Fact]
        public void DumpPlugInInfoBundleReportsGoodFilesAndListsBadOnes()
        {
            string notAnAssembly = Path.Combine(_root, "NotAnAssembly.dll");
            File.WriteAllText(notAnAssembly, "no assembly");

            // The return value is not checked. The file that is no assembly must not stop the
            // report for the good plug-in.
            CreateManager().DumpPlugInInfoBundle(new[] { _plugIn, notAnAssembly }, Path.GetDirectoryName(_plugIn), _output, _exceptions, GacSearchPath);

            XElement report = XElement.Load(_output);
            XElement plugIn = report.Element("PlugInComponents").Elements("PlugInInformation").Single();
            Assert.StartsWith("SamplePlugIn,", (string)plugIn.Element("AssemblyName"));
            Assert.Contains(report.Element("InterfaceComponents").Elements(), c => ((string)c.Element("Name")).StartsWith("SampleInterfaces,"));
            // Only the start of the text is fixed: the failing file's path comes first, then the
            // tag.
            Assert.StartsWith(notAnAssembly + ":BIFE|", File.ReadAllText(_exceptions));
        }

        [Fact]
        public void DumpInterfaceChecksumsOfReleasedTypesOnly()
        {
            // Only the Released types get a Checksum, and its kind attribute tells interface,
            // delegate and class apart.
            XElement typeInfos = DumpInterfaceChecksums(CreateManager()).Element("TypeInfos");

            Assert.Equal("Interface", (string)TypeInfo(typeInfos, "SampleInterfaces.IReleasedService").Element("Checksum").Attribute("kind"));
            Assert.Equal("Delegate", (string)TypeInfo(typeInfos, "SampleInterfaces.ReleasedHandler").Element("Checksum").Attribute("kind"));
            XElement dataChecksum = TypeInfo(typeInfos, "SampleInterfaces.ReleasedData").Element("Checksum");
            Assert.Equal("Class", (string)dataChecksum.Attribute("kind"));
            // A class checksum is a ';'-separated list of member signatures that includes
            // parameter names, here the setter's "value"; this is why a renamed parameter changes
            // the checksum below.
            Assert.Contains("member: Void set_Value(Int32), value", dataChecksum.Value.Split(';'));
            foreach (string unreleased in new[] { "SampleInterfaces.IUnreleasedService", "SampleInterfaces.UnreleasedHandler", "SampleInterfaces.UnreleasedData" })
                Assert.Null(TypeInfo(typeInfos, unreleased).Element("Checksum"));
            // Unsorted, the enum members come as On then Off; SortingSortsAndLeavesLogEntriesOut
            // expects Off then On.
            Assert.Equal(new[] { "On", "Off" }, TypeInfo(typeInfos, "SampleInterfaces.Mode").Element("ReleasedEnumMembers").Elements().Select(e => (string)e.Attribute("Name")));

            // The two interfaces differ only in one parameter's name.
            Assert.NotEqual((string)TypeInfo(typeInfos, "SampleInterfaces.IReleasedService").Element("Checksum"),
                            (string)TypeInfo(typeInfos, "SampleInterfaces.IRenamedParameterService").Element("Checksum"));
        }

        [Fact]
        public void SortingSortsAndLeavesLogEntriesOut()
        {
            InstallerAppDomainManager manager = CreateManager();
            // The setting stays on the manager and applies to both dumps below.
            manager.SetSorting(true);

            XElement typeInfos = DumpInterfaceChecksums(manager).Element("TypeInfos");
            Assert.Equal(new[] { "Off", "On" }, TypeInfo(typeInfos, "SampleInterfaces.Mode").Element("ReleasedEnumMembers").Elements().Select(e => (string)e.Attribute("Name")));
            string[] members = TypeInfo(typeInfos, "SampleInterfaces.ReleasedData").Element("Checksum").Value.Split(';');
            // Compared against the default string ordering, so the manager must sort the same way
            // for this to hold.
            Assert.Equal(members.OrderBy(m => m), members);

            // With sorting on, the LogEntries element stays but has no entries.
            Assert.Empty(DumpPlugInInfo(manager, GacSearchPath).Element("LogEntries").Elements());
        }

        [Fact]
        public void CodebaseRootGivesRelativeCodebasesAndRejectsFilesOutsideIt()
        {
            InstallerAppDomainManager manager = CreateManager();
            // Codebases become relative to the root: _root/plugin/SamplePlugIn.dll is reported as
            // plugin/SamplePlugIn.dll.
            manager.SetCodebaseRoot(_root);

            XElement report = DumpPlugInInfo(manager, GacSearchPath);
            Assert.Equal(Path.Combine("plugin", "SamplePlugIn.dll"), (string)report.Element("CodeBase"));
            Assert.Equal(Path.Combine("gac", "SampleGac.dll"), (string)report.Element("GacComponents").Element("GacComponent").Element("Codebase"));

            manager.SetCodebaseRoot(Path.Combine(_root, "gac"));
            // Rooted at _root/gac, the plug-in lies outside the root, so the dump returns false
            // and the message names the root.
            Assert.False(manager.DumpPlugInInfo(_plugIn, null, _output, _exceptions, GacSearchPath));
            Assert.Contains("must be available in '" + Path.Combine(_root, "gac") + "'", File.ReadAllText(_exceptions));
        }

        [Fact]
        public void IsProbablyFrameworkAssembly()
        {
            // The runtime's core assembly and a System.* name with that public key token count as
            // framework; a name with no token or another token does not.
            Assert.True(InstallerAppDomainManager.IsProbablyFrameworkAssembly(typeof(object).Assembly.GetName()));
            Assert.True(InstallerAppDomainManager.IsProbablyFrameworkAssembly(new AssemblyName("System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")));
            Assert.False(InstallerAppDomainManager.IsProbablyFrameworkAssembly(new AssemblyName("SampleInterfaces, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")));
            Assert.False(InstallerAppDomainManager.IsProbablyFrameworkAssembly(new AssemblyName("SampleGac, Version=1.2.0.0, Culture=neutral, PublicKeyToken=ab6a4e7fb0ba5583")));
        }
    }
}
