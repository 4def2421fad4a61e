/*
 * Checks out an ArcGIS license by binding the runtime to a product and then initializing a
 * license, keeping the outcome in static fields that later calls and the read-only properties use.
 * CheckoutLicense builds a comma-separated list from a registry value, plus three keywords when
 * desktop is enabled, and walks it. Each entry is mapped to a numeric license product code and a
 * bind type. The first entry with a known bind type binds the runtime, and initialization is then
 * tried entry by entry until one succeeds. Progress text builds up in Log through AppendLog, which
 * also sends each message to the trace log.
 */
using System;
using Microsoft.Win32;
using NLog;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS;

namespace Dorlavo.ArcGIS.X
{
    public static class GisLicense
    {
        /// <summary>
        /// NLog logger; AppendLog sends every progress message here at Trace level, and both catch
        /// blocks write errors here.
        /// </summary>
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once RuntimeManager.Bind succeeds and never cleared, so later CheckoutLicense calls
        /// skip binding.
        /// </summary>
        private static bool _isBound = false;
        /// <summary>
        /// True after Initialize reports checked out or already initialized; together with _isBound
        /// it makes later CheckoutLicense calls return at once.
        /// </summary>
        private static bool _isCheckedOut = false;
        /// <summary>
        /// Display name of the product last matched in the loop, or "none" when the call ends
        /// without both bind and checkout.
        /// </summary>
        private static string _checkoutType = null;
        /// <summary>
        /// Progress text, reset at the start of each CheckoutLicense call and grown by AppendLog.
        /// </summary>
        private static string _log = null;



        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether [is checked out].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is checked out]; otherwise, <c>false</c>.
        /// </value>
        public static bool IsCheckedOut
        {
            get
            {
                // A checkout only counts while the runtime is bound, so this reports false until
                // binding has succeeded.
                if (!_isBound) return false;

                return _isCheckedOut;
            }
        }

        /// <summary>
        /// Gets the type of the checkout.
        /// </summary>
        /// <value>
        /// The type of the checkout.
        /// </value>
        public static string CheckoutType { get { return _checkoutType; } private set { _checkoutType = value; } }

        /// <summary>
        /// Newline-separated messages, each followed by a tab and the time it was added.
        /// </summary>
        public static string Log { get { return _log; } private set { _log = value; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks out a supported license.
        /// </summary>
        /// <returns></returns>
        public static bool CheckoutLicense()
        {
            // Assigning here rather than appending drops the text from any earlier call.
            Log = "verifying access to supported license";

            try
            {
                AppendLog(string.Format("is bound = {0}", _isBound));
                AppendLog(string.Format("is checked out = {0}", _isCheckedOut));

                // Early exit for repeat calls; the finally block still runs and adds its closing
                // line to Log.
                if (_isBound && _isCheckedOut) return _isCheckedOut;

                #region Determine ArcGIS version information

                int major = 0, minor = 0, release = 0;
                bool found = false;

                DevHelper.GetInstalledVersion(Dorlavo.ArcGIS.Library.ArcGisProductType.Desktop, ref major, ref minor, ref release);

                // The found flag from this lookup decides whether the Wow6432Node path below is
                // read instead.
                object value = registry.GetSetting(RegistryHive.CurrentUser, @"SOFTWARE\ESRI\ArcGIS", @"InstallDir", string.Empty, ref found);

                if (!found)
                {
                    value = registry.GetSetting(RegistryHive.CurrentUser, @"SOFTWARE\Wow6432Node\ESRI\ArcGIS", @"InstallDir", string.Empty);
                }

                #endregion

                #region extensions

                if (DevHelper.IsDesktopEnabled())
                {
                    // Each keyword is appended only if missing, with a comma only when the string
                    // is non-empty. An empty value becomes "path,java,python", and "arcmap.exe"
                    // becomes "arcmap.exe,path,java,python".
                    if ((value as string).IndexOf("path", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        value = string.Format("{0}{1}{2}", value as string, (value as string).Length > 0 ? "," : string.Empty, "path");
                    }

                    if ((value as string).IndexOf("java", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        value = string.Format("{0}{1}{2}", value as string, (value as string).Length > 0 ? "," : string.Empty, "java");
                    }

                    if ((value as string).IndexOf("python", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        value = string.Format("{0}{1}{2}", value as string, (value as string).Length > 0 ? "," : string.Empty, "python");
                    }
                }

                #endregion

                AppendLog(string.Format("licensed products: {0}", value as string));

                // With nothing to split the loop is skipped, and the method returns whatever state
                // earlier calls left.
                if (!string.IsNullOrEmpty(value as string))
                {
                    string[] tmp = (value as string).Split(',');
                    Array codes = tmp;

                    // Declared outside the loop, so an entry that matches no case keeps the
                    // previous entry's code, or this default for the first entry.
                    ESRI.ArcGIS.esriSystem.esriLicenseProductCode productCode = esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB;

                    foreach (object productVersion in (string[])codes)
                    {
                        // Only the logged text is trimmed; the switch compares the raw entry, so "
                        // arcmap.exe" with a leading space matches no case.
                        AppendLog(string.Format("{0}: {1} - {2}", "checking out", (productVersion as string).Trim(), DateTime.Now));

                        Dorlavo.ArcGIS.Library.BindType bindType = Dorlavo.ArcGIS.Library.BindType.None;

                        // Several entries share a case, so "java" and "arcmap.exe" both give
                        // product code 50, Desktop binding and the name "ArcMap".
                        switch (productVersion as string)
                        {
                            case @"arcpad.exe":
                                productCode = (esriLicenseProductCode)Enum.ToObject(typeof(esriLicenseProductCode), 20);
                                bindType = Dorlavo.ArcGIS.Library.BindType.Engine;
                                CheckoutType = "ArcPad";
                                break;
                            case @"adler.exe":
                                productCode = (esriLicenseProductCode)Enum.ToObject(typeof(esriLicenseProductCode), 10);
                                bindType = Dorlavo.ArcGIS.Library.BindType.Engine;
                                CheckoutType = "ArcReader";
                                break;
                            case @"path":
                            case @"engine.exe":
                                productCode = (esriLicenseProductCode)Enum.ToObject(typeof(esriLicenseProductCode), 40);
                                bindType = Dorlavo.ArcGIS.Library.BindType.Desktop;
                                CheckoutType = "ArcGIS Engine";
                                break;
                            case @"java":
                            case @"arcmap.exe":
                                productCode = (esriLicenseProductCode)Enum.ToObject(typeof(esriLicenseProductCode), 50);
                                bindType = Dorlavo.ArcGIS.Library.BindType.Desktop;
                                CheckoutType = "ArcMap";
                                break;
                            case @"python":
                            case @"archml2.exe":
                                productCode = (esriLicenseProductCode)Enum.ToObject(typeof(esriLicenseProductCode), 60);
                                bindType = Dorlavo.ArcGIS.Library.BindType.Desktop;
                                CheckoutType = "ArcGlobe";
                                break;
                        }

                        // Binding is tried with the first entry whose bind type is known; entries
                        // with no match are skipped until then. After a successful bind, the bind
                        // types of later entries are ignored.
                        if (!_isBound)
                        {
                            if (bindType == Dorlavo.ArcGIS.Library.BindType.None) continue;

                            _isBound = ESRI.ArcGIS.RuntimeManager.Bind(GisLicense.GetProductType(bindType));

                            if (!_isBound)
                            {
                                AppendLog(string.Format("failed to bind: {0}", bindType));
                            }
                        }

                        // Runs for every entry after binding, including unmatched ones, which
                        // retry with the carried-over product code.
                        if (_isBound && !_isCheckedOut)
                        {
                            var aoInit = new ESRI.ArcGIS.esriSystem.AoInitializeClass();

                            ESRI.ArcGIS.esriSystem.esriLicenseStatus licenseStatus = aoInit.Initialize(productCode);
                            _isCheckedOut = licenseStatus == ESRI.ArcGIS.esriSystem.esriLicenseStatus.esriLicenseCheckedOut ||
                                licenseStatus == ESRI.ArcGIS.esriSystem.esriLicenseStatus.esriLicenseAlreadyInitialized;

                            AppendLog(string.Format("ArcGIS version {0}.{1}", major, minor));
                            // Logs true only when bound and the installed major version is 10 or
                            // more.
                            AppendLog(string.Format("bound to version 10 or later = {0}", _isBound && !(major < 10)));
                            AppendLog(string.Format("product code = {0}", productCode));
                            AppendLog(string.Format("GisLicenseHelper.IsCheckedOut = {0}", _isCheckedOut));
                            AppendLog(string.Format("license status = {0}", licenseStatus));
                        }

                        // Stops at the first entry that leaves both flags set, so later entries
                        // cannot overwrite CheckoutType.
                        if (_isBound && _isCheckedOut) break;
                    }
                }

                return _isBound && _isCheckedOut;
            }
            catch (Exception ex)
            {
                // Exceptions, such as the registry value not being a string, are logged and turned
                // into the current flag state rather than thrown.
                AppendLog(string.Format("\n exception\t{0}", ex.Message));

                return _isBound && _isCheckedOut;
            }
            finally
            {
                // Runs after every return path, including the early exit, so a failed call always
                // ends with CheckoutType "none".
                if (!_isBound || !_isCheckedOut)
                {
                    AppendLog("unable to bind");
                    CheckoutType = "none";
                }
                AppendLog("installed bind privileges");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Maps the library bind type to the runtime product code. Any value other than Engine or
        /// Desktop yields the cast -1, which CheckoutLicense never passes because it skips None
        /// first.
        /// </summary>
        private static ESRI.ArcGIS.ProductCode GetProductType(Dorlavo.ArcGIS.Library.BindType bindType)
        {
            try
            {
                ESRI.ArcGIS.ProductCode bind = unchecked((ProductCode)(-1));

                switch (bindType)
                {
                    case Dorlavo.ArcGIS.Library.BindType.Engine:
                        bind = ProductCode.Engine;
                        break;
                    case Dorlavo.ArcGIS.Library.BindType.Desktop:
                        bind = ProductCode.Desktop;
                        break;
                }

                return bind;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                AppendLog(string.Format("\n exception\t{0}", ex.Message));

                return unchecked((ProductCode)(-1));
            }
        }

        /// <summary>
        /// Appends "\n{message}\t{time}" to Log and sends the message to the trace log. Any
        /// exception is only logged, so logging can never break the checkout.
        /// </summary>
        private static void AppendLog(string message)
        {
            try
            {
                Log = string.Concat(Log, string.Format("\n{0}\t{1}", message, DateTime.Now));
                log.Trace(message);
            }
            catch (Exception ex) { log.Error(ex.Message); }
        }

        #endregion
    }
}
