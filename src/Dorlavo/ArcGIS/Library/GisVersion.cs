namespace Dorlavo.ArcGIS.Library
{
    /// <summary>
    /// EngineAsr throws "Unknown Version." for any value outside these.
    /// </summary>
    public enum GisVersion
    {
        Esri101, Esri102, Esri103, Esri104, Esri105, Esri106, Esri107, Esri108
    }
}
