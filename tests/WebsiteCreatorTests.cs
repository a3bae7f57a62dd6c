/*
 * Tests WebsiteCreator inside this process against the catalogue below: the page it builds from a
 * profile, how EndCreateWebsite treats the result it is given, and StoreFile. Catalog builds both
 * the video feed the YouTube stub searches and the song profiles, so each song title matches one
 * clip whose player URL ends in that title. A page comes from passing BeginCreateWebsite's result
 * to EndCreateWebsite.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using PortablePersonality.Protocol;
using ppYouTubeService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ppYouTubeService.Tests
{
    public class WebsiteCreatorTests
    {
        private static string CreatePage(WebsiteCreator creator, params string[] titles)
        {
            string catalog = Path.Combine(Path.GetTempPath(), "website-creator-catalog.xml");
            File.WriteAllText(catalog, Catalog.Xml);
            // The YouTube stub reads this variable on each query, so setting it here reaches the
            // creator in this same process.
            Environment.SetEnvironmentVariable("YOUTUBE_CATALOG", catalog);
            // Passes no callback and no state; EndCreateWebsite takes the returned result and
            // gives back the page.
            return creator.EndCreateWebsite(creator.BeginCreateWebsite(Catalog.Profile("erin", titles), null, null));
        }

        [Fact]
        public void EndCreateWebsite_ReturnsPageWithShortDescriptions()
        {
            string page = CreatePage(new WebsiteCreator(), "Alpha", "Bravo");

            Assert.Contains("http://video.test/Alpha", page);
            // Alpha's description is 60 characters, Alpha live followed by 50 dots, and the page
            // shows its first 48 plus "..."; Bravo's is exactly 48 characters and the page shows
            // it whole.
            Assert.Contains(">" + Catalog.Description("Alpha").Substring(0, 48) + "...</p>", page);
            Assert.Contains(">" + Catalog.Description("Bravo") + "</p>", page);
        }

        [Fact]
        public void EndCreateWebsite_RefusesNullForeignAndEndedResults()
        {
            WebsiteCreator creator = new WebsiteCreator();
            IAsyncResult result = creator.BeginCreateWebsite(Catalog.Profile("erin", "Alpha"), null, null);
            creator.EndCreateWebsite(result);

            // A result can be ended only once.
            Assert.Throws<InvalidOperationException>(() => creator.EndCreateWebsite(result));
            Assert.Throws<ArgumentNullException>(() => creator.EndCreateWebsite(null));
            // A Task is an IAsyncResult that BeginCreateWebsite did not return, so it is refused.
            Assert.Throws<ArgumentException>(() => creator.EndCreateWebsite(Task.FromResult(0)));
        }

        [Fact]
        public void StoreFile_WritesFromTheStreamsPosition()
        {
            string path = Path.GetTempFileName();
            MemoryStream content = new MemoryStream(new byte[] { 1, 2, 3, 4 });
            content.Position = 2;

            new WebsiteCreator().StoreFile(content, path);

            // The bytes before the position, 1 and 2, are not written.
            Assert.Equal(new byte[] { 3, 4 }, File.ReadAllBytes(path));
        }
    }

    /// <summary>
    /// A video catalogue with one clip per song title, written in reverse order.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// No title appears in another entry's title or description, so a search for one song
        /// matches only that song's clip.
        /// </summary>
        public static readonly string[] Titles = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot" };

        public static string Description(string title)
        {
            // Bravo's description is Bravo padded with b to exactly 48 characters; each of the
            // others is the title plus live, padded with dots to 60, which is longer than 48.
            return title == "Bravo" ? "Bravo".PadRight(48, 'b') : (title + " live").PadRight(60, '.');
        }

        public static string Xml
        {
            get
            {
                string entries = "";
                foreach (string title in Titles)
                {
                    // Each new entry goes in front of the earlier ones, so the feed lists Foxtrot
                    // first and Alpha last; no entry has a thumbnail or the mobile category.
                    entries = "<entry><media:group><media:title>Band - " + title + "</media:title><media:description>" + Description(title)
                        + "</media:description><media:player url=\"http://video.test/" + title + "\"/></media:group></entry>" + entries;
                }
                return "<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:media=\"http://search.yahoo.com/mrss/\">" + entries + "</feed>";
            }
        }

        public static string ProfileXml(params string[] titles)
        {
            string songs = "";
            foreach (string title in titles)
            {
                // Songs keep the order they are given in, each with artist Band.
                songs += "<Song artist=\"Band\" title=\"" + title + "\"/>";
            }
            return "<Profile>" + songs + "</Profile>";
        }

        public static MemoryProfile Profile(string account, params string[] titles)
        {
            MemoryProfile profile = new MemoryProfile();
            profile.AccountName = account;
            profile.Xml = new XmlDocument();
            profile.Xml.LoadXml(ProfileXml(titles));
            return profile;
        }
    }
}
