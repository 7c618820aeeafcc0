// Does the installer's part as host of InstallerAppDomainManager, which the runtime does from
// configuration on Windows and Mono does not: PlugInInfo [-checksums] [-sort] ASSEMBLY...
// One assembly gives its plug-in report, several a bundle report, -checksums the interface
// checksums of the first; the report is printed, and failures from the exception file.
using System;
using System.IO;
using System.Linq;
using ELREVIA.InstallerSupport;
using PELTELOR.ElreVia.Utilities;

namespace PlugInInfo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var setup = new AppDomainSetup();
            new InstallerAppDomainManager().InitializeNewDomain(setup);
            AppDomain domain = AppDomain.CreateDomain("PlugInInfo", null, setup);
            var manager = (InstallerAppDomainManager)domain.CreateInstanceFromAndUnwrap(typeof(InstallerAppDomainManager).Assembly.Location, typeof(InstallerAppDomainManager).FullName);
            manager.SetSorting(args.Contains("-sort"));

            string[] subjects = new CommandLine().Subjects;
            string outputFile = Path.GetTempFileName();
            string exceptionFile = Path.GetTempFileName();
            try
            {
                bool ok = true;
                if (args.Contains("-checksums"))
                    ok = manager.DumpInterfaceChecksums(subjects[0], setup.ApplicationBase, outputFile, exceptionFile, null);
                else if (subjects.Length == 1)
                    ok = manager.DumpPlugInInfo(subjects[0], setup.ApplicationBase, outputFile, exceptionFile, null);
                else
                    manager.DumpPlugInInfoBundle(subjects, setup.ApplicationBase, outputFile, exceptionFile, null);

                if (ok)
                    Console.WriteLine(File.ReadAllText(outputFile));
                string exceptions = File.ReadAllText(exceptionFile);
                if (exceptions.Length > 0)
                    Console.Error.WriteLine(exceptions);
                return ok && exceptions.Length == 0 ? 0 : 1;
            }
            finally
            {
                File.Delete(outputFile);
                File.Delete(exceptionFile);
                AppDomain.Unload(domain);
            }
        }
    }
}
