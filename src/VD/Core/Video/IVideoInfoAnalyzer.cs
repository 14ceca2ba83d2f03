namespace VD.Core.Video
{
    /// <summary>
    /// Reads a site's video information.
    /// </summary>
    public interface IVideoInfoAnalyzer
    {
    }
}
