// Stand-in for ArcGIS's runtime binding (ArcObjects), which no registry serves and these machines
// cannot run. Only the members that the library calls; binding loads nothing.
using System;

namespace ESRI.ArcGIS
{
    public enum ProductCode
    {
        Engine,
        Desktop
    }

    public static class RuntimeManager
    {
        /// <summary>
        /// True for a named product, false for any other value.
        /// </summary>
        public static bool Bind(ProductCode productCode)
        {
            return Enum.IsDefined(typeof(ProductCode), productCode);
        }
    }
}
