// Stand-in for the P2 client API's Winamp consumer (PortablePersonality.Consumer.Winamp): reads
// the songs of a profile, its Song elements with attributes title and artist, e.g.
// <Profile><Song artist="Daft Punk" title="One More Time"/></Profile>.
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace PortablePersonality.Consumer.Winamp
{
    public class WinampProfile
    {
        public List<WinampSong> Songs = new List<WinampSong>();

        public static WinampProfile Parse(XmlDocument xml)
        {
            WinampProfile profile = new WinampProfile();
            foreach (XmlElement song in xml.SelectNodes("//Song"))
            {
                profile.Songs.Add(new WinampSong(song.GetAttribute("title"), song.GetAttribute("artist")));
            }
            return profile;
        }
    }

    public class WinampSong
    {
        public string Title;
        public string Artist;

        public WinampSong(string title, string artist)
        {
            Title = title;
            Artist = artist;
        }

        public string TitleAndArtist
        {
            get { return Title + " " + Artist; }
        }

        /// <summary>
        /// Drops each character that is neither a letter, a digit nor white space.
        /// </summary>
        public static string RemoveSpecialChars(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c))
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
