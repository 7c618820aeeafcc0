/*
 * Declares sample public types in pairs, with and without the Released markers: interfaces,
 * delegates, classes and enum members. Two of the marked interfaces differ only in one parameter
 * name. The assembly also names a license text resource.
 */
using System;
using PELTELOR.ElreVia.Core.Components;

[assembly: LicenseAgreementResourceName("SampleInterfaces.License.txt")]

namespace SampleInterfaces
{
    [ReleasedInterface]
    public interface IReleasedService
    {
        int Compute(int value, string name = "x");
        string Name { get; }
    }

    // The same as IReleasedService but for one parameter's name.
    [ReleasedInterface]
    public interface IRenamedParameterService
    {
        int Compute(int count, string name = "x");
        string Name { get; }
    }

    public interface IUnreleasedService
    {
        void Run();
    }

    [ReleasedDelegate]
    public delegate void ReleasedHandler(object sender, int code);

    public delegate void UnreleasedHandler();

    [ReleasedClass]
    public class ReleasedData
    {
        public int Value { get; set; }
    }

    public class UnreleasedData
    {
    }

    public enum Mode
    {
        [ReleasedEnumMember] On = 1,
        [ReleasedEnumMember] Off = 2,
        /// <summary>
        /// Unlike On and Off, Experimental carries no ReleasedEnumMember marker.
        /// </summary>
        Experimental = 3
    }
}
