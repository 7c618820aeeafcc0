using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace PELTELOR.ElreVia.Utilities
{
    internal class Set<T> : HashSet<T>
    {
        internal Set(IEqualityComparer<T> comparer) : base(comparer)
        {
        }
    }

    internal class LList<T> : List<T>
    {
    }

    internal class LHashSet<T> : HashSet<T>
    {
    }

    /// <summary>
    /// StringBuilder is sealed, so this wraps one.
    /// </summary>
    internal sealed class LStringBuilder
    {
        private readonly StringBuilder _builder = new StringBuilder();

        internal LStringBuilder Append(string value) { _builder.Append(value); return this; }
        internal LStringBuilder Append(char value) { _builder.Append(value); return this; }
        internal LStringBuilder AppendLine(string value) { _builder.AppendLine(value); return this; }

        internal char this[int index]
        {
            get { return _builder[index]; }
            set { _builder[index] = value; }
        }

        internal int Length { get { return _builder.Length; } }

        public override string ToString() { return _builder.ToString(); }
    }

    /// <summary>
    /// Assembly names are equal when their full names are, ignoring case.
    /// </summary>
    internal class AssemblyNameEqualityComparer : IEqualityComparer<AssemblyName>
    {
        public bool Equals(AssemblyName x, AssemblyName y)
        {
            return string.Equals(x?.FullName, y?.FullName, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(AssemblyName obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FullName);
        }
    }
}
