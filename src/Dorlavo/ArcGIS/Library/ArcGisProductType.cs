namespace Dorlavo.ArcGIS.Library
{
    /// <summary>
    /// Its name is the key under SOFTWARE\ESRI that DevHelper reads.
    /// </summary>
    public enum ArcGisProductType
    {
        Desktop
    }
}
