// Stand-in for the YouTube search library (MyGoogle.GData.YouTube and
// Google.GData.Client.AlternativeFormat). The search service is gone, so YouTubeService.Query
// searches a local catalogue: an Atom feed file named by the environment variable
// YOUTUBE_CATALOG, else youtube-catalog.xml in the working folder. Each entry carries a
// media:group with media:title, media:description, media:player url="..." and zero or more
// media:thumbnail url="...". An entry with <category term="mobile"/> is mobile content.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Google.GData.Client
{
    public enum AlternativeFormat
    {
        Atom
    }
}

namespace MyGoogle.GData.YouTube
{
    public enum YouTubeFeedType
    {
        Search
    }

    public class YouTubeFeedQuery
    {
        public Google.GData.Client.AlternativeFormat FeedFormat;
        public string SearchString = "";
        public int NumberToRetrieve = 25;
        public bool MobileContentOnly;

        public YouTubeFeedQuery(YouTubeFeedType feedType)
        {
        }
    }

    public class YouTubeService
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";

        public YouTubeService(string applicationName)
        {
        }

        /// <summary>
        /// The entries in catalogue order whose title or description holds each word of the
        /// search string, ignoring case; at most NumberToRetrieve. A missing catalogue throws.
        /// </summary>
        public YouTubeFeed Query(YouTubeFeedQuery query)
        {
            string path = Environment.GetEnvironmentVariable("YOUTUBE_CATALOG") ?? "youtube-catalog.xml";
            string[] words = query.SearchString.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            YouTubeFeed feed = new YouTubeFeed();
            foreach (XElement entry in XDocument.Load(path).Root.Elements(Atom + "entry"))
            {
                XElement group = entry.Element(Media + "group");
                string text = ((string)group.Element(Media + "title") + " " + (string)group.Element(Media + "description")).ToLowerInvariant();
                bool mobile = entry.Elements(Atom + "category").Any(c => (string)c.Attribute("term") == "mobile");
                if (feed.Entries.Count < query.NumberToRetrieve && words.All(text.Contains) && (mobile || !query.MobileContentOnly))
                {
                    feed.Entries.Add(new YouTubeEntry(group));
                }
            }
            return feed;
        }
    }

    public class YouTubeFeed
    {
        public List<YouTubeEntry> Entries = new List<YouTubeEntry>();
    }

    public class YouTubeEntry
    {
        public MediaRssGroup MediaRssGroup;

        internal YouTubeEntry(XElement group)
        {
            XNamespace media = group.Name.Namespace;
            MediaRssGroup = new MediaRssGroup();
            MediaRssGroup.MediaRssTitle = new MediaRssText((string)group.Element(media + "title"));
            MediaRssGroup.MediaRssDescription = new MediaRssText((string)group.Element(media + "description") ?? "");
            MediaRssGroup.MediaRssPlayer = new MediaRssLink((string)group.Element(media + "player").Attribute("url"));
            MediaRssGroup.MediaRssThumbnails = group.Elements(media + "thumbnail").Select(t => new MediaRssLink((string)t.Attribute("url"))).ToList();
        }
    }

    public class MediaRssGroup
    {
        public MediaRssText MediaRssTitle;
        public MediaRssText MediaRssDescription;
        public MediaRssLink MediaRssPlayer;
        public List<MediaRssLink> MediaRssThumbnails;
    }

    public class MediaRssText
    {
        public string Value;

        public MediaRssText(string value)
        {
            Value = value;
        }
    }

    public class MediaRssLink
    {
        public string Url;

        public MediaRssLink(string url)
        {
            Url = url;
        }
    }
}
