using System;
using Dorlavo.ArcGIS.Library;
using Dorlavo.ArcGIS.X;

namespace Dorlavo.ArcGIS.Example
{
    /// <summary>
    /// Runs one job per call: checkout | authorize VERSION GUID | deauthorize VERSION GUID.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 0 once a job ran, even when its result is false; 1 when it threw; 2 for
        /// unknown arguments.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 1 && args[0] == "checkout")
                {
                    Console.WriteLine("CheckoutLicense: {0}", GisLicense.CheckoutLicense());
                    Console.WriteLine("CheckoutType: {0}", GisLicense.CheckoutType);
                    Console.WriteLine("Log: {0}", GisLicense.Log);
                    return 0;
                }
                if (args.Length == 3 && (args[0] == "authorize" || args[0] == "deauthorize"))
                {
                    // Enum.Parse is case-sensitive and also takes a number: "7" gives Esri108, and
                    // "99" gives (GisVersion)99, which ends in "Unknown Version." and exit 1.
                    var version = (GisVersion)Enum.Parse(typeof(GisVersion), args[1]);
                    var result = args[0] == "authorize"
                        ? EngineAsr.AuthorizeEngine(version, args[2])
                        : EngineAsr.DeauthorizeEngine(version, args[2]);
                    Console.WriteLine("{0}Engine: {1}", args[0], result);
                    Console.WriteLine("IsRepairRequired: {0}", EngineAsr.IsRepairRequired);
                    Console.WriteLine("Log: {0}", EngineAsr.Log);
                    return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
                return 1;
            }
            Console.Error.WriteLine("usage: Example.exe checkout | authorize VERSION GUID | deauthorize VERSION GUID");
            return 2;
        }
    }
}
