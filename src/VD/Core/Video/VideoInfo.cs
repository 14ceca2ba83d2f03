namespace VD.Core.Video
{
    /// <summary>
    /// A video read from its watch page: the page, the video's mirrors and its title.
    /// </summary>
    public class VideoInfo
    {
        public ResourceLocation[] Mirrors { get; set; }

        public ResourceLocation MappedURL { get; set; }

        public string Title { get; set; }
    }
}
