using System;
using System.IO;
using System.Linq;

namespace ELREVIA.InstallerSupport
{
    /// <summary>
    /// The current process's command line.
    /// </summary>
    public class CommandLine
    {
        /// <summary>
        /// Arguments after the program itself that are no options (an option starts with '-'), as full paths.
        /// </summary>
        public string[] Subjects { get; } = Environment.GetCommandLineArgs().Skip(1).Where(arg => !arg.StartsWith("-")).Select(Path.GetFullPath).ToArray();
    }
}
