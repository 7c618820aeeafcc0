using System.Collections;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Utilities
{
    internal enum LogEntryType
    {
        Error,
        Warning
    }

    internal class LogEntry
    {
        internal LogEntryType Type { get; }
        internal string Text { get; }

        internal LogEntry(LogEntryType type, string text)
        {
            Type = type;
            Text = text;
        }
    }

    /// <summary>
    /// Log entries of a plug-in report, enumerated in the order they were added.
    /// </summary>
    internal class LogEntryList : IEnumerable<LogEntry>
    {
        private readonly List<LogEntry> _entries = new List<LogEntry>();
        private readonly bool _disableReferenceChecks;

        internal LogEntryList(bool disableReferenceChecks)
        {
            _disableReferenceChecks = disableReferenceChecks;
        }

        internal void AddError(string text)
        {
            _entries.Add(new LogEntry(LogEntryType.Error, text));
        }

        internal void AddWarning(string text)
        {
            _entries.Add(new LogEntry(LogEntryType.Warning, text));
        }

        /// <summary>
        /// An error, but only a warning when reference checks are disabled.
        /// </summary>
        internal void AddReferenceCheckProblem(string text)
        {
            _entries.Add(new LogEntry(_disableReferenceChecks ? LogEntryType.Warning : LogEntryType.Error, text));
        }

        public IEnumerator<LogEntry> GetEnumerator() { return _entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
