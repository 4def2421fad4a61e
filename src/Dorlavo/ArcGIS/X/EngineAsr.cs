/*
 * Authorizes and deauthorizes the ArcGIS Engine runtime license using an authorization file built
 * from the binary resource that LicenseResources returns. Each public method checks the version,
 * resets the shared Log, binds to the Engine runtime and then runs license actions through
 * ArcGisLicense. ArcGisLicense gets a temp file path from GetLocalAsr and calls IAuthorizeLicense
 * on it. Log and IsRepairRequired are static state shared by all callers: Log is rewritten by each
 * public call, and IsRepairRequired is reset by each license action, so both reflect only the most
 * recent operation.
 */
using System;
using System.IO;
using App.Support;
using Dorlavo.ArcGIS.Library;
using ESRI.ArcGIS;
using ESRI.ArcGIS.esriSystem;

namespace Dorlavo.ArcGIS.X
{
    /// <summary>
    /// Author / Deauthor functionality for ESRI Engine Application.
    /// </summary>
    public static class EngineAsr
    {
        private static readonly NLog.Logger NLogger;
        /// <summary>
        /// AuthorizeEngine compares its internalGuid argument against Gdi32, while ComCtl32 is
        /// passed as the second argument to every IAuthorizeLicense call in ArcGisLicense.
        /// </summary>
        private static readonly string Gdi32;
        private static readonly string ComCtl32;
        private static string _log;
        /// <summary>
        /// Reset to false at the start of every ArcGisLicense call and set only when the last error
        /// text names a corrupted file, so after AuthorizeEngine it reflects the final Auth action.
        /// </summary>
        private static bool _isRepairRequired;

        public static string Log
        {
            get { return _log; }
            private set { _log = value; }
        }

        public static bool IsRepairRequired
        {
            get { return _isRepairRequired; }
            private set { _isRepairRequired = value; }
        }

        /// <summary>
        /// Runs once before first use of the class, so the readonly values are set before any
        /// public method can compare or pass them.
        /// </summary>
        static EngineAsr()
        {
            NLogger = NLog.LogManager.GetCurrentClassLogger();
            Gdi32 = "D4DB9BEC-AB06-4d8b-9EF7-0447DFD53C07";
            ComCtl32 = "18D7A234-7D24-461f-B19F-A69C9EAF8557";
        }

        /// <summary>
        /// The GUID and version checks sit outside the try, so their exceptions reach the caller.
        /// After that, every failure is turned into a false result and a log entry. Only the final
        /// Auth result decides the return value.
        /// </summary>
        public static bool AuthorizeEngine(GisVersion version, string internalGuid)
        {
            var authSuccess = false;
            Log = "Authorizing Engine\r\n";
            // String != is ordinal and case-sensitive, so a GUID that differs only in letter case
            // is rejected.
            if (internalGuid != Gdi32) throw new Exception("Unknown Version.");
            switch (version)
            {
                case GisVersion.Esri101:
                case GisVersion.Esri102:
                case GisVersion.Esri103:
                case GisVersion.Esri104:
                case GisVersion.Esri105:
                case GisVersion.Esri106:
                case GisVersion.Esri107:
                case GisVersion.Esri108:
                    // all good
                    break;
                default:
                    throw new Exception("Unknown Version.");
            }
            try
            {
                AppendLineToLog("Attempting EngineRuntime Authorization...");
                int versionIndex;
                // Maps Esri101 to 1 through Esri107 to 7; Esri108, the only other value that
                // passed the check above, falls to the default and gets 8.
                switch (version)
                {
                    case GisVersion.Esri101:
                        versionIndex = 1;
                        break;
                    case GisVersion.Esri102:
                        versionIndex = 2;
                        break;
                    case GisVersion.Esri103:
                        versionIndex = 3;
                        break;
                    case GisVersion.Esri104:
                        versionIndex = 4;
                        break;
                    case GisVersion.Esri105:
                        versionIndex = 5;
                        break;
                    case GisVersion.Esri106:
                        versionIndex = 6;
                        break;
                    case GisVersion.Esri107:
                        versionIndex = 7;
                        break;
                    default:
                        versionIndex = 8;
                        break;
                }
                AppendLineToLog(versionIndex < 10
                    ? "[LA Code] Known runtime version."
                    : "[LA Code] Unexpected runtime version.");

                // The Bind result is only logged; Check, DeAuth and Auth still run when binding
                // fails.
                AppendLineToLog(RuntimeManager.Bind(ProductCode.Engine)
                    ? "[LA] Succeeded."
                    : "[LA] Failed.");

                AppendLineToLog(ArcGisLicense(version, LicenseAction.Check)
                    ? "[Check] Succeeded."
                    : "[Check] Failed.");

                // Runs after Check and before Auth, and its result is only logged, so a failed
                // de-authorization does not stop the authorization attempt.
                AppendLineToLog(ArcGisLicense(version, LicenseAction.DeAuth)
                    ? "[De-Authorizing] Succeeded."
                    : "[De-Authorizing] Failed.");

                authSuccess = ArcGisLicense(version, LicenseAction.Auth);
                AppendLineToLog(authSuccess
                    ? "[Authorizing] Succeeded."
                    : "[Authorizing] Failed.");
            }
            catch (Exception e)
            {
                authSuccess = false;
                NLogger.Error("{0}", e.StackTrace);
                AppendLineToLog(string.Format("***FAILED*** ({0})", e.Message));
            }
            finally
            {
                // Runs on success and on failure, so Log always ends with this closing line.
                AppendLineToLog("Done Attempting Authorization\r\n");
            }
            return authSuccess;
        }

        /// <summary>
        /// Validates the version like AuthorizeEngine but logs before throwing. It then runs Bind,
        /// Check and DeAuth, and returns only the DeAuth result.
        /// </summary>
        public static bool DeauthorizeEngine(GisVersion version, string internalGuid)
        {
            var result = false;
            Log = "Deauthorizing Engine\r\n";
            switch (version)
            {
                case GisVersion.Esri101:
                case GisVersion.Esri102:
                case GisVersion.Esri103:
                case GisVersion.Esri104:
                case GisVersion.Esri105:
                case GisVersion.Esri106:
                case GisVersion.Esri107:
                case GisVersion.Esri108:
                    break;
                default:
                    AppendLineToLog("Unknown Version.");
                    throw new Exception("Unknown Version.");
            }
            try
            {
                AppendLineToLog(RuntimeManager.Bind(ProductCode.Engine)
                    ? "[LA] Succeeded."
                    : "[LA] Failed.");

                AppendLineToLog(ArcGisLicense(version, LicenseAction.Check)
                    ? "[Check] Succeeded."
                    : "[Check] Failed.");

                result = ArcGisLicense(version, LicenseAction.DeAuth);
                AppendLineToLog(result
                    ? "[De-Authorizing] Succeeded."
                    : "[De-Authorizing] Failed.");
            }
            catch (Exception e)
            {
                NLogger.Error("{0}", e.StackTrace);
                // Puts the stack trace, not the message, into Log.
                AppendLineToLog(string.Format("***FAILED*** ({0})", e.StackTrace));
                result = false;
            }
            finally
            {
                AppendLineToLog("Done Attempting De-Authorization\r\n");
            }
            return result;
        }

        /// <summary>
        /// Authorizes, deauthorizes or checks the engine license using the local authorization file.
        /// </summary>
        /// <param name="versionEngine">The desired version to target.</param>
        /// <param name="argument">Right Argument.</param>
        private static bool ArcGisLicense(GisVersion versionEngine, LicenseAction argument)
        {
            bool success;
            // Cleared per action, so a corruption flag raised by Check is lost if the later DeAuth
            // or Auth fails for another reason.
            IsRepairRequired = false;
            // The same instance is used in the catch block, so get_LastError reads the error left
            // by the call that threw.
            object authLicense = new AoAuthorizeLicenseClass();
            // On failure GetLocalAsr returns an empty string or a message text; File.Exists is
            // false for both, so the action returns false without touching the COM object or
            // adding a log line.
            var filePath = GetLocalAsr(versionEngine);
            try
            {
                var authorized = false;
                if (File.Exists(filePath))
                {
                    switch (argument)
                    {
                        case LicenseAction.Auth:
                            (authLicense as IAuthorizeLicense).AuthorizeASRFromFile(filePath, ComCtl32);
                            authorized = true;
                            break;
                        case LicenseAction.DeAuth:
                            (authLicense as IAuthorizeLicense).DeauthorizeASRFromFile(filePath, ComCtl32);
                            authorized = true;
                            break;
                        case LicenseAction.Check:
                            (authLicense as IAuthorizeLicense).CheckASRFromFile(filePath, ComCtl32);
                            authorized = true;
                            break;
                    }
                }
                // True only when the COM call returned without throwing.
                success = authorized;
            }
            catch (Exception e)
            {
                var repaired = false;
                string lastError;
                // Returns a numeric status and fills lastError with the description text used
                // below.
                var processStatus = (authLicense as IAuthorizeLicense).get_LastError(out lastError);
                // license mismatch - one way out is to reset and repair our license information
                if (argument == LicenseAction.Check && processStatus == -5)
                {
                    try
                    {
                        (authLicense as IAuthorizeLicense).RepairASRFromFile(filePath, ComCtl32);
                        (authLicense as IAuthorizeLicense).CheckASRFromFile(filePath, ComCtl32);
                        repaired = true;
                    }
                    catch
                    {
                        AppendLineToLog("[ERROR] Simple Repair Failed");
                    }
                }

                if (!repaired)
                {
                    // Gives the action name, status code, error description and stack trace, e.g.
                    // "Auth Failed:" followed by CODE, Process, Description and StackTrace lines.
                    var failedToImport = string.Format(
                        "{0} Failed:\r\nCODE='{1}'\r\nProcess='{0}'\r\nDescription='{2}'\r\nStackTrace='{3}'",
                        argument, processStatus, lastError, e.StackTrace);

                    // An exact text match; any other wording of the same error leaves
                    // IsRepairRequired false.
                    if (lastError == "ASF file is corrupted.")
                    {
                        IsRepairRequired = true;
                        AppendLineToLog("****WARNING****\r\n\r\nASF license file is corrupt. Could not Authorize.\r\n");
                    }

                    NLogger.Error(failedToImport);
                    AppendLineToLog(failedToImport);
                }
                // In the catch path, true only when the Check repair succeeded; every other thrown
                // action ends false.
                success = repaired;
            }
            return success;
        }

        /// <summary>
        /// Every supported version loads the same resource and writes it to the temp folder as
        /// engine.asr, overwriting any earlier copy, then returns that path. An unsupported version
        /// leaves fileData null and yields an empty string.
        /// </summary>
        private static string GetLocalAsr(GisVersion version)
        {
            string fileName;
            try
            {
                object fileData = null;
                switch (version)
                {
                    case GisVersion.Esri101:
                    case GisVersion.Esri102:
                    case GisVersion.Esri103:
                    case GisVersion.Esri104:
                    case GisVersion.Esri105:
                    case GisVersion.Esri106:
                    case GisVersion.Esri107:
                    case GisVersion.Esri108:
                        fileData = LicenseResources.LoadBinaryResource();
                        break;
                }
                fileName = string.Empty;
                // A null result or any non-byte-array object skips the write and leaves the empty
                // file name.
                if (fileData is byte[])
                {
                    var asrPath = Path.Combine(Path.GetTempPath(), "engine.asr");
                    File.WriteAllBytes(asrPath, (byte[])fileData);
                    // Appends directly with Environment.NewLine rather than through
                    // AppendLineToLog.
                    Log += string.Format("[File Path] '{0}'{1}", asrPath, Environment.NewLine);
                    fileName = asrPath;
                }
            }
            catch (Exception ex)
            {
                NLogger.Error(ex.StackTrace);
                AppendLineToLog(string.Format("***FAILED*** ({0})", ex.Message));
                // Returns a text instead of a path; ArcGisLicense then finds no such file and
                // reports failure.
                fileName = "Exception in Authorization.";
            }
            return fileName;
        }

        /// <summary>
        /// Rebuilds the whole Log string on each call. Any exception goes to NLog and is swallowed,
        /// so logging cannot interrupt a license operation.
        /// </summary>
        private static void AppendLineToLog(string message)
        {
            try
            {
                Log = string.Format("{0}{1}\r\n", Log, message);
            }
            catch (Exception e)
            {
                NLogger.Error(e.Message);
            }
        }
    }
}
