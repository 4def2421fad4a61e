namespace Dorlavo.ArcGIS.Library
{
    /// <summary>
    /// Values are 0, 1, 2; the default is None.
    /// </summary>
    public enum BindType
    {
        None, Engine, Desktop
    }
}
