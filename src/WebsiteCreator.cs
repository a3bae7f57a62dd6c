/*
 * Builds an HTML page of YouTube videos for one profile: CreateWebsite parses the profile's song
 * list, searches YouTube song by song until five videos are chosen, and fills template loop rows
 * with their links, thumbnails, titles and descriptions. BeginCreateWebsite runs that work on the
 * thread pool through a CreateWebsiteAsyncResult; the worker stores the page and calls Complete,
 * and EndCreateWebsite waits, takes the page and disposes the result, so it works once per result.
 * StoreFile writes a page or stream to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using XTemplate;
using System.Threading;
using PortablePersonality.Protocol;
using PortablePersonality.Consumer.Winamp;
using MyGoogle.GData.YouTube;

namespace ppYouTubeService
{
    /// <summary>
    /// This class creates an website with YouTube video content, based on the profile XML of a user.
    /// </summary>
    public class WebsiteCreator
    {
        #region Private Method


        public string CreateWebsite(MemoryProfile profile)
        {
            try
            {
                // numOfEntries caps the page at five videos, and count below asks each search for
                // ten results.
                int numOfEntries = 5;
                WinampProfile winampProfile = WinampProfile.Parse(profile.Xml);
                List<YouTubeEntry> listOfEntries = new List<YouTubeEntry>(numOfEntries);


                bool bMobileContentOnly = false;
                WinampSong song = null;
                int count = 10;
                // Stops at the end of the song list or at five chosen videos, whichever comes
                // first; each song adds at most one video, the first entry IsMatch accepts, so
                // with eight songs that each find one, the last three are never searched.
                for (int i = 0; i < winampProfile.Songs.Count && listOfEntries.Count < numOfEntries; i++)
                {
                    song = winampProfile.Songs[i];
                    YouTubeFeed feed = YouTube.QueryVideoFeed(WinampSong.RemoveSpecialChars(song.TitleAndArtist), count, bMobileContentOnly);
                    foreach (YouTubeEntry entry in feed.Entries)
                    {
                        if (IsMatch(entry, song, winampProfile.Songs.ToArray()))
                        {
                            listOfEntries.Add(entry);
                            break;
                        }
                    }
                }


                // Generate result doc            
                TemplateParser parser = new TemplateParser(Config.Instance.TemplateFile);
                parser.AddObject("title", "P2 YouTube Service");
                parser.AddObject("service_title", "YouTube Music Service");
                parser.AddObject("img_height", "48");
                parser.AddObject("img_width", "65");


                int index = 0;
                String description;
                foreach (YouTubeEntry entry in listOfEntries)
                {                    
                    // The running index, as text, names the row, so all fields of one video share
                    // row 0, 1, 2 and so on.
                    parser.AddFieldToLoop("movies",  index.ToString(), "link_src", entry.MediaRssGroup.MediaRssPlayer.Url);
                    // Entries without thumbnails get no img_src field in their row.
                    if (entry.MediaRssGroup.MediaRssThumbnails.Count > 0)
                    {
                        parser.AddFieldToLoop("movies", index.ToString(), "img_src", entry.MediaRssGroup.MediaRssThumbnails[0].Url);
                    }
                    parser.AddFieldToLoop("movies", index.ToString(), "movie_title", entry.MediaRssGroup.MediaRssTitle.Value);
                    parser.AddFieldToLoop("movies",  index.ToString(), "description", entry.MediaRssGroup.MediaRssDescription.Value);
                    description = entry.MediaRssGroup.MediaRssDescription.Value;
                    // The short form keeps 48 characters plus ..., so a 60-character description
                    // becomes 51 characters; 48 or fewer stay whole.
                    if (description.Length > 48)
                    {
                        description = description.Substring(0, 48) + "...";
                    }
                    parser.AddFieldToLoop("movies", index.ToString(), "short_description", description);
                    ++index;
                }
                return parser.Parse();
            }
            catch (Exception ex)
            {
                // Any failure in parsing, searching or templating is logged and yields an empty
                // page instead of an exception.
                Config.Instance.LogError(ex.ToString());
            }
            return "";
        }

        public IAsyncResult BeginCreateWebsite(MemoryProfile profile, AsyncCallback callback, object state)
        {
            // The caller's state travels in the result and comes back as AsyncState in the
            // callback.
            CreateWebsiteAsyncResult asyncResult = new CreateWebsiteAsyncResult(profile, callback, state);
            ThreadPool.QueueUserWorkItem(new WaitCallback(CreateWebsiteThread), asyncResult);
            return asyncResult;
        }

        public string EndCreateWebsite(IAsyncResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            CreateWebsiteAsyncResult asyncResult = result as CreateWebsiteAsyncResult;
            if (asyncResult == null)
            {
                throw new ArgumentException("", "result");
            }


            // Validate throws once the result was disposed, so a second End call on it fails; the
            // page is read after the wait, and Dispose then closes the event.
            asyncResult.Validate();
            asyncResult.AsyncWaitHandle.WaitOne();
            string website = asyncResult.Website;
            asyncResult.Dispose();

            return website;
        }

        private void CreateWebsiteThread(Object state)
        {
            CreateWebsiteAsyncResult asyncResult = state as CreateWebsiteAsyncResult;
            if (asyncResult == null)
            {
                return;
            }
            // finally makes Complete run even when CreateWebsite throws, so a waiting End call is
            // released.
            try
            {
                asyncResult.Website = CreateWebsite(asyncResult.Profile);
            }
            finally
            {
                asyncResult.Complete();
            }

        }

        private bool IsMatch(YouTubeEntry youtube, WinampSong winamp, WinampSong[] otherSongs)
        {
            return true;
        }

        #endregion


        #region Public Methods

        public void StoreFile(Stream fileContent, String path)
        {
            using (FileStream fileStream = new FileStream(path, FileMode.Create))
            {
                // Copies from the stream's current position to its end one byte at a time;
                // FileMode.Create replaces any existing file.
                while (fileContent.Position != fileContent.Length)
                {
                    fileStream.WriteByte((Byte)fileContent.ReadByte());
                }
            }
        }

        public void StoreFile(String fileContent, String path)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.Write(fileContent);
            }
        }

        #endregion
    }
}
