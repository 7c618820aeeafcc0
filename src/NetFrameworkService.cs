using System;
using System.Linq;
using System.Reflection;

namespace PELTELOR.ElreVia.Utilities
{
    internal static class NetFrameworkService
    {
        /// <summary>
        /// The public key tokens the .NET Framework's own assemblies are signed with.
        /// </summary>
        private static readonly string[] FrameworkPublicKeyTokens = { "b77a5c561934e089", "b03f5f7f11d50a3a", "31bf3856ad364e35", "cc7b13ffcd2ddd51" };

        internal static bool IsNetFrameworkAssembly(AssemblyName assemblyName)
        {
            byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
            if (publicKeyToken == null || publicKeyToken.Length == 0)
                return false;
            string token = BitConverter.ToString(publicKeyToken).Replace("-", "").ToLowerInvariant();
            return FrameworkPublicKeyTokens.Contains(token);
        }
    }
}
