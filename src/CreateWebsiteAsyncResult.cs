/*
 * Extends the async result with the profile to render and the page produced for it; the worker
 * thread sets Website before Complete, and EndCreateWebsite reads it afterwards.
 */
using System;
using PortablePersonality.Protocol;

namespace ppYouTubeService
{
    class CreateWebsiteAsyncResult : AsyncResult
    {
        private MemoryProfile m_profile;
        private string m_website = "";

        internal CreateWebsiteAsyncResult(MemoryProfile profile, AsyncCallback callback, object state)
            : base(callback, state)
        {
            m_profile = profile;
        }

        internal MemoryProfile Profile
        {
            get { return m_profile; }
        }

        internal string Website
        {
            get { return m_website; }
            set { m_website = value; }
        }
    }
}
