// Stand-in for the product's core assembly: the attributes that InstallerAppDomainManager reads by
// their full names, with the properties and constructor arguments it reads and no more.
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core.Components
{
    public enum AutomationPlatformLayer
    {
        Base,
        Engineering,
        Runtime
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PlugInGuidAttribute : Attribute
    {
        public PlugInGuidAttribute(string guid) { Guid = new Guid(guid); }
        public Guid Guid { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PlugInKeyAttribute : Attribute
    {
        public PlugInKeyAttribute(string key, params string[] flags) { Key = key; Flags = flags; }
        public string Key { get; }
        public string[] Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PlugInLayerAttribute : Attribute
    {
        public PlugInLayerAttribute(AutomationPlatformLayer layer) { AutomationPlatformLayer = layer; }
        public AutomationPlatformLayer AutomationPlatformLayer { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class LicenseAgreementResourceNameAttribute : Attribute
    {
        public LicenseAgreementResourceNameAttribute(string resourceName) { ResourceName = resourceName; }
        public string ResourceName { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AlternativeLicenseInformationTextAttribute : Attribute
    {
        public AlternativeLicenseInformationTextAttribute(string resourceName, string resourceIdentifier)
        {
            ResourceName = resourceName;
            ResourceIdentifier = resourceIdentifier;
        }
        public string ResourceName { get; }
        public string ResourceIdentifier { get; }
    }

    /// <summary>
    /// Files, relative to the assembly's folder, that belong to it; with UsePatternMatching they are
    /// wildcards per folder level, "**" for any number of levels.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AdditionalFileReferencesAttribute : Attribute
    {
        public AdditionalFileReferencesAttribute(params string[] referencedFiles) { ReferencedFiles = referencedFiles; }
        public IList<string> ReferencedFiles { get; }
        public bool UsePatternMatching { get; set; }
        public bool Optional { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Delegate)]
    public sealed class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string guid) { Guid = new Guid(guid); }
        public Guid Guid { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class SystemInterfaceAttribute : Attribute
    {
        public SystemInterfaceAttribute(string systemItf) { SystemItf = systemItf; }
        public string SystemItf { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Delegate)]
    public sealed class APTypeForwardedFromAttribute : Attribute
    {
        public APTypeForwardedFromAttribute(string assemblyFullName) { AssemblyFullName = assemblyFullName; }
        public string AssemblyFullName { get; }
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ReleasedInterfaceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class ReleasedDelegateAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ReleasedClassAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReleasedEnumMemberAttribute : Attribute
    {
    }
}

namespace PELTELOR.ElreVia.Core.Licensing
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class LicenseProtectionAttribute : Attribute
    {
        public LicenseProtectionAttribute(params string[] data) { Data = data; }
        public string[] Data { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AlternativeLicenseProtectionAttribute : Attribute
    {
        public AlternativeLicenseProtectionAttribute(params string[] data) { Data = data; }
        public string[] Data { get; }
    }
}
