using System;
using Dorlavo.ArcGIS.X;
using Microsoft.Win32;
using Xunit;

namespace Dorlavo.ArcGIS.X.Tests
{
    /// <summary>
    /// Sets the registry values that CheckoutLicense reads; under Mono they live in its registry
    /// files, and each test starts and ends without them.
    /// </summary>
    public class GisLicenseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test and disposes it after, so clearing here also
        /// removes keys left by an aborted run.
        /// </summary>
        public GisLicenseTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            // false: a key that is already absent is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ESRI", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\ESRI", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ESRI\Desktop", false);
        }

        [Fact]
        public void CheckoutLicense_TriesEachLicensedProductAndEndsNone()
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\ESRI\ArcGIS", "InstallDir", "arcmap.exe");
            // Logged as "ArcGIS version 10.8"; the release part is dropped.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ESRI\Desktop", "RealVersion", "10.8.1");

            Assert.False(GisLicense.CheckoutLicense());

            Assert.Equal("none", GisLicense.CheckoutType);
            // The InstallDir value comes first in the list, and each log entry ends in a tab.
            EngineAsrTests.AssertInOrder(GisLicense.Log, "licensed products: arcmap.exe,path,java,python\t",
                "checking out: arcmap.exe", "ArcGIS version 10.8\t", "license status = esriLicenseUnavailable",
                "checking out: path", "checking out: java", "checking out: python", "unable to bind");
        }

        [Fact]
        public void CheckoutLicense_ReadsWow6432NodeWhenTheFirstKeyIsMissing()
        {
            // Only the Wow6432Node key is set, so the list must hold engine.exe alone.
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\ESRI\ArcGIS", "InstallDir", "engine.exe");

            Assert.False(GisLicense.CheckoutLicense());

            EngineAsrTests.AssertInOrder(GisLicense.Log, "licensed products: engine.exe\t", "checking out: engine.exe");
            Assert.Equal("none", GisLicense.CheckoutType);
        }

        [Fact]
        public void CheckoutLicense_WithNoLicensedProducts_TriesNone()
        {
            Assert.False(GisLicense.CheckoutLicense());

            // With neither key set, the list is empty and nothing is checked out.
            Assert.Contains("licensed products: \t", GisLicense.Log);
            Assert.DoesNotContain("checking out", GisLicense.Log);
            Assert.Equal("none", GisLicense.CheckoutType);
        }
    }
}
