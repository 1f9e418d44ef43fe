/*
 * Models one release as its tag name and the assets attached to it, each a GitHubAsset.
 */
using System.Text.Json.Serialization;

namespace TelemetryService.AutoUpdate
{
    public class GitHubRelease
    {
        public string tag_name { get; set; }
        public GitHubAsset[] assets { get; set; }
    }
}
