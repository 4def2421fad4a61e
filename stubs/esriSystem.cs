// Stand-in for ArcGIS's licensing (ArcObjects esriSystem), which no registry serves and these
// machines cannot run. Only the members that the library calls. Like a licence service that grants
// nothing, it always refuses: no product is initialized and no authorization file is accepted.
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriLicenseProductCode
    {
        esriLicenseProductCodeEngineGeoDB
    }

    public enum esriLicenseStatus
    {
        esriLicenseUnavailable,
        esriLicenseCheckedOut,
        esriLicenseAlreadyInitialized
    }

    public class AoInitializeClass
    {
        public esriLicenseStatus Initialize(esriLicenseProductCode productCode)
        {
            return esriLicenseStatus.esriLicenseUnavailable;
        }
    }

    public interface IAuthorizeLicense
    {
        void AuthorizeASRFromFile(string path, string password);
        void DeauthorizeASRFromFile(string path, string password);
        void CheckASRFromFile(string path, string password);
        void RepairASRFromFile(string path, string password);
        int get_LastError(out string description);
    }

    public class AoAuthorizeLicenseClass : IAuthorizeLicense
    {
        private const int RefusedCode = -1;
        private const string RefusedText = "Refused: the ArcGIS stand-in authorizes nothing.";
        private int _lastError;
        private string _lastErrorText;

        public void AuthorizeASRFromFile(string path, string password) { Refuse(); }

        public void DeauthorizeASRFromFile(string path, string password) { Refuse(); }

        public void CheckASRFromFile(string path, string password) { Refuse(); }

        public void RepairASRFromFile(string path, string password) { Refuse(); }

        public int get_LastError(out string description)
        {
            description = _lastErrorText;
            return _lastError;
        }

        private void Refuse()
        {
            _lastError = RefusedCode;
            _lastErrorText = RefusedText;
            throw new COMException(RefusedText);
        }
    }
}
