namespace VD.Core.Video
{
    /// <summary>
    /// Brings a site's video URLs to one form.
    /// </summary>
    public interface IURLNormalizer
    {
    }
}
