using System;
using System.Collections.Generic;
using System.Reflection;

namespace PELTELOR.ElreVia.Utilities
{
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
