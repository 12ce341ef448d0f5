/*
 * One update-feed entry, read by XmlSerializer from elements matching these property names.
 */
namespace AlriRio
{
    public class AppVersion
    {
        public int RevitVersion { get; set; }
        public string ApplicationVersion { get; set; }

        public string DownloadUpdateUrl { get; set; }
    }
}
