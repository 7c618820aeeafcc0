/*
 * Defines a sample plug-in assembly whose assembly attributes give a plug-in GUID, a key with two
 * flags, license data, the runtime layer, a license resource and four additional file references.
 * One component implements IReleasedService through the SampleGac helper, and another class has no
 * TypeGuid.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Licensing;
using SampleInterfaces;

[assembly: PlugInGuid("6f1c0b1e-8d0a-4f5e-9a57-2b3f4c5d6e7f")]
[assembly: PlugInKey("SAMPLE-KEY", "FlagA", "FlagB")]
[assembly: LicenseProtection("LicenseData1", "LicenseData2")]
[assembly: PlugInLayer(AutomationPlatformLayer.Runtime)]
[assembly: LicenseAgreementResourceName("SamplePlugIn.License.txt")]
[assembly: AdditionalFileReferences("settings.xml")]
[assembly: AdditionalFileReferences("content/*.dat", UsePatternMatching = true)]
[assembly: AdditionalFileReferences("optional.txt", Optional = true)]
[assembly: AdditionalFileReferences("/absolute/readme.txt", Optional = true)]

namespace SamplePlugIn
{
    [TypeGuid("0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d")]
    [SystemInterface("SampleSystem")]
    public class SampleComponent : IReleasedService
    {
        /// <summary>
        /// Ignores name and returns twice the value; for example, 21 gives 42.
        /// </summary>
        public int Compute(int value, string name = "x") { return SampleGac.GacHelper.Twice(value); }
        public string Name { get { return "sample"; } }
    }

    public class HelperWithoutTypeGuid
    {
    }
}
