using System;
using System.Linq;

namespace ELREVIA.InstallerSupport
{
    /// <summary>
    /// The current process's command line.
    /// </summary>
    public class CommandLine
    {
        /// <summary>
        /// Arguments after the program itself that are no options (an option starts with '-').
        /// </summary>
        public string[] Subjects { get; } = Environment.GetCommandLineArgs().Skip(1).Where(arg => !arg.StartsWith("-")).ToArray();
    }
}
