/*
 * Checks the program's pure rules: how Http.Mirror and Http.MirrorModrinth move official URLs onto
 * the two mirror roots, how byte sizes are formatted, and how download counts are shortened.
 */
using Xunit;

namespace PclPglDownloader.Tests
{
    public class RuleTests : OnStand
    {
        [Theory]
        [InlineData("http://resources.download.minecraft.net/ab/abcd", "/assets/ab/abcd")]
        [InlineData("https://resources.download.minecraft.net/ab/abcd", "/assets/ab/abcd")]
        [InlineData("https://libraries.minecraft.net/a/b/1/b-1.jar", "/maven/a/b/1/b-1.jar")]
        [InlineData("https://piston-meta.mojang.com/v1/packages/x/19.json", "/v1/packages/x/19.json")]
        [InlineData("https://piston-data.mojang.com/v1/objects/x/client.jar", "/v1/objects/x/client.jar")]
        [InlineData("https://launchermeta.mojang.com/mc/game/version_manifest.json", "/mc/game/version_manifest.json")]
        [InlineData("https://launcher.mojang.com/v1/objects/x/client.jar", "/v1/objects/x/client.jar")]
        public void Mirror_MapsEachOfficialHostUnderTheBmclapiRoot(string official, string path)
        {
            // Only the asset and library hosts gain a prefix (/assets, /maven); the other hosts
            // keep their path under the root, over both http and https.
            Assert.Equal(Http.Bmclapi + path, Http.Mirror(official));
        }

        [Theory]
        [InlineData("https://cdn.modrinth.com/data/p/versions/v/f.zip", "/data/p/versions/v/f.zip")]
        [InlineData("https://api.modrinth.com/v2/search", "/modrinth/v2/search")]
        [InlineData("https://staging-api.modrinth.com/v2/project/p", "/modrinth/v2/project/p")]
        public void MirrorModrinth_MapsEachOfficialHostUnderTheMcimRoot(string official, string path)
        {
            // CDN files keep their path at the root, while both API hosts, staging included, move
            // under /modrinth.
            Assert.Equal(Http.Mcim + path, Http.MirrorModrinth(official));
        }

        [Fact]
        public void Mirrors_LeaveOtherHostsAndEmptyUrls()
        {
            // Unknown hosts pass through unchanged; null stays null and an empty string stays
            // empty.
            Assert.Equal("https://example.org/a.jar", Http.Mirror("https://example.org/a.jar"));
            Assert.Equal("https://example.org/a.zip", Http.MirrorModrinth("https://example.org/a.zip"));
            Assert.Null(Http.Mirror(null));
            Assert.Equal("", Http.MirrorModrinth(""));
        }

        [Theory]
        [InlineData(-1L, "-")]
        [InlineData(0L, "0 B")]
        [InlineData(1023L, "1023 B")]
        [InlineData(1536L, "1.5 KB")]
        [InlineData(1048576L, "1 MB")]
        [InlineData(3221225472L, "3 GB")]
        [InlineData(5497558138880L, "5120 GB")]
        public void FormatSize_StepsThroughUnitsUpToGb(long bytes, string text)
        {
            // Units step by 1024 and stop at GB: 1536 / 1024 = 1.5 KB, and 5 × 1024 GB shows as
            // 5120 GB; -1 shows a dash.
            Assert.Equal(text, Http.FormatSize(bytes));
        }

        [Theory]
        [InlineData(999L, "999")]
        [InlineData(1000L, "1k")]
        [InlineData(987000L, "987k")]
        [InlineData(1250000L, "1.3M")]
        public void DownloadText_ShortensLargeCounts(long downloads, string text)
        {
            // 1000 and above use k, a million and above M: 1250000 is 1.25 million and is expected
            // as 1.3M.
            Assert.Equal(text, new ModProject { Downloads = downloads }.DownloadText);
        }
    }
}
