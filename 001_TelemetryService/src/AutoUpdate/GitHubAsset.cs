/*
 * Models one release asset: its name plus two URLs, with property names spelled exactly as
 * snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace TelemetryService.AutoUpdate
{
    public class GitHubAsset
    {
        public string name { get; set; }
        public string browser_download_url { get; set; }
        public string url { get; set; }
    }

}
