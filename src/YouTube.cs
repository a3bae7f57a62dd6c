/*
 * Runs one YouTube search for a text and returns the Atom feed of up to the requested number of
 * videos, optionally limited to mobile content; each call builds its own service object.
 */
using MyGoogle.GData.YouTube;
using Google.GData.Client;

namespace ppYouTubeService
{
    static class YouTube
    {
        public static YouTubeFeed QueryVideoFeed(string searchString, int numberToRetrieve, bool bMobileContentOnly)
        {
            YouTubeFeedQuery query =  new YouTubeFeedQuery(YouTubeFeedType.Search);
            query.FeedFormat = AlternativeFormat.Atom;            
            query.SearchString = searchString;
            query.NumberToRetrieve = numberToRetrieve;
            query.MobileContentOnly = bMobileContentOnly;

            YouTubeService youTubeService = new YouTubeService("p2VideoLocatorTest");

            return youTubeService.Query(query);
        }
    }
}
