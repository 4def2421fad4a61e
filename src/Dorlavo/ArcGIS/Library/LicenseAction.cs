namespace Dorlavo.ArcGIS.Library
{
    /// <summary>
    /// These names appear as Process in EngineAsr's failure log.
    /// </summary>
    public enum LicenseAction
    {
        Auth, DeAuth, Check
    }
}
