namespace VD.Core
{
    /// <summary>
    /// Where a resource can be downloaded from.
    /// </summary>
    public class ResourceLocation
    {
        public ResourceLocation(string url)
        {
            URL = url;
        }

        public string URL { get; private set; }
    }
}
