/*
 * Checks the converter that turns INI-style settings text into a ProjectSchema, the shared
 * WebripperConfiguration instance's fallbacks and recent lists, and utility helpers for ranges,
 * command-line arguments and addresses. The configuration test writes through the singleton
 * Instance. It then reloads the stored settings by reflection before reading the recent lists
 * back.
 */
using System;
using System.IO;
using System.Linq;
using Garsalix.Net.NCollector.ConfigurationRepository;
using Garsalix.Net.NCollector.Converters.NeoDownloader;
using Garsalix.Utils;
using NCollectorStudio.ProjectSchema.v01;
using Xunit;

namespace Schema.Tests
{
    public class ConverterAndConfigurationTests
    {
        /// <summary>
        /// Values are URL-escaped (%20, %3A, %2F), and the address range is written with braces.
        /// MaxSize=0 stands for no maximum.
        /// </summary>
        private const string Settings = "[General]\nTitle=My%20Photos\n[StartingAddresses]\nURL1=http%3A%2F%2Fwww.example.org%2Fpics%2Fimg{1-3}.jpg\n" +
            "[ScanSettings]\nScanDepth=2\n[UrlFilters]\nExcludeFiltersCount=1\nExcludeFilter1=thumb\nRestrictiveFiltersCount=1\nRestrictiveFilter1=big\n" +
            "[SizeFilters]\nMinSize=1024\nMaxSize=0\nMinWidth=50\nMinHeight=60\n";

        [Fact]
        public void NeoDownloaderSettingsBecomeAProject()
        {
            var p = new NeoDownloaderConverter().Convert(Settings);
            Assert.Equal("My Photos", p.Name);
            // The braces become square brackets, which RangeUtils can expand.
            Assert.Equal("http://www.example.org/pics/img[1-3].jpg", p.Urls.Single().Url);
            // The domain restriction is the host plus the folder of the start address, without the
            // scheme or file name.
            Assert.Equal("www.example.org/pics/", p.DomainRestrictions.Single().UriExpression);
            Assert.Equal(2, p.LevelLimit);
            Assert.Equal(WebripperConfiguration.Instance.PhotoExtensions, p.DownloaderOptions.Extensions.Select(e => e.Name));
            Assert.True(p.DownloaderOptions.FlatFolderStructure && p.DownloaderOptions.IgnoreLevelLimitForMatchingExtensions);
            // Exclude filters map to Exclude and restrictive filters map to Include, in that
            // order. Both apply to the complete URL in every mode.
            Assert.Equal(new[] { ("thumb", IncludeExclude.Exclude), ("big", IncludeExclude.Include) }, p.KeywordFilters.Select(k => (k.Keyword, k.IncludeExclude)));
            Assert.All(p.KeywordFilters, k => Assert.Equal((UrlMode.All, UrlFragment.Complete), (k.FilterMode, k.UrlFragment)));
            // MinSize 1024 is kept, while MaxSize 0 becomes a null maximum.
            Assert.Equal((1024L, (long?)null), (p.DownloaderOptions.SizeRestriction.MinimumBytes.Value, p.DownloaderOptions.SizeRestriction.MaximumBytes));
            Assert.Equal((50, 60), (p.DownloaderOptions.ImageDimensionRestriction.MinimumWidth.Value, p.DownloaderOptions.ImageDimensionRestriction.MinimumHeight.Value));
            Assert.Equal(new[] { "http://www.example.org/pics/img1.jpg", "http://www.example.org/pics/img2.jpg", "http://www.example.org/pics/img3.jpg" },
                RangeUtils.StringRange(p.Urls[0].Url));
        }

        [Fact]
        public void NonNumericSizeStopsTheConversion()
        {
            // A non-numeric size makes the whole conversion throw.
            Assert.ThrowsAny<FormatException>(() => new NeoDownloaderConverter().Convert("[SizeFilters]\nMinSize=big\n"));
        }

        [Fact]
        public void ConfigurationFallsBackToDefaultsAndKeepsTenRecentEntries()
        {
            var config = WebripperConfiguration.Instance;
            // Empty and null folder settings both fall back to folders under the user's Documents;
            // the providers folder is also created.
            config.DownloadsFolder = "";
            config.ProvidersFolder = null;
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            Assert.Equal(Path.Combine(home, "NCollector", "Downloads"), config.DownloadsFolder);
            Assert.True(Directory.Exists(config.ProvidersFolder));
            Assert.Equal(Path.Combine(home, "NCollector", "SearchProviders"), config.ProvidersFolder);
            config.ConcurrentThreads = 0;
            config.DownloadTimeOut = -5;
            // Zero threads and a negative timeout both fall back to 20 threads and 60 seconds.
            Assert.Equal((20, 60), (config.ConcurrentThreads, config.DownloadTimeOut));

            config.UpdateRecentUrls(Enumerable.Range(1, 12).Select(i => "http://old/" + i));
            config.UpdateRecentUrls(new[] { "HTTP://OLD/3", "http://new/" });
            config.UpdateRecentExtensions(new[] { ".JPG", ".png" });
            // ".jpg" replaces ".JPG" and moves to the front, leaving ".jpg", ".png".
            config.UpdateRecentExtensions(new[] { ".jpg" });

            // a new read of the saved settings
            var settings = typeof(WebripperConfiguration).Assembly.GetType("Garsalix.Net.NCollector.ConfigurationRepository.WebripperSettings");
            var stored = (System.Configuration.ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null);
            // Reload rereads the stored settings, so the checks below see what was saved.
            stored.Reload();
            var urls = config.RecentUrls.Select(u => u.Url).ToList();
            Assert.Equal(10, urls.Count);
            Assert.Equal(new[] { "HTTP://OLD/3", "http://new/" }, urls.Take(2));
            Assert.DoesNotContain("http://old/3", urls);
            Assert.Equal(new[] { ".jpg", ".png" }, config.RecentExtensions.Select(e => e.Extension));
        }

        [Fact]
        public void UtilsExpandRangesParseArgumentsAndResolveAddresses()
        {
            // The width of the start number is kept, so "08" gives p08 and p09, then p10.
            Assert.Equal(new[] { "p08.html", "p09.html", "p10.html" }, RangeUtils.StringRange("p[08-10].html"));
            // Two ranges give every combination, with the first bracket changing slowest.
            Assert.Equal(new[] { "a1", "a2", "b1", "b2" }, RangeUtils.StringRange("[a-b][1-2]"));
            Assert.Equal(new[] { "plain" }, RangeUtils.StringRange("plain"));

            var arguments = CommandLineArgument.ParseCommandLineArguments(new[] { "-load", "my.project", "-x" });
            // The leading dash is removed. A flag followed by another flag, or by nothing, gets a
            // null value.
            Assert.Equal(new[] { ("load", "my.project"), ("x", (string)null) }, arguments.Select(a => (a.Key, a.Value)));

            var page = new Uri("http://example.org/a/b.html");
            // "../" climbs from /a/ to the root of the host.
            Assert.Equal("http://example.org/c.png", UrlUtil.ResolveAbsoluteUri("../c.png", page).AbsoluteUri);
            Assert.Null(UrlUtil.ResolveAbsoluteUri("", page));
            Assert.True(UrlUtil.ValidateValidAbsoluteUri(new Uri("ftp://example.org/f")));
            // A mailto address resolves but is rejected as not valid, while ftp is accepted.
            Assert.False(UrlUtil.ValidateValidAbsoluteUri(UrlUtil.ResolveAbsoluteUri("mailto:me@example.org", page)));
            // Text with no address gives a null restriction format.
            Assert.Null(UrlUtil.GetRestrictionFormatFromUrl("no address"));
        }
    }
}
