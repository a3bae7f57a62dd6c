/*
 * Holds process-wide settings and services behind one lazily created instance. On first use it
 * registers the event log source, makes sure the profile and HTML output folders exist, loads or
 * creates a lasting client GUID in the registry, and opens the embedded icon resource. Folder,
 * template and server settings come from the exe's appSettings, falling back to built-in
 * constants. The other classes log through its Log methods, which write to the event log while
 * IsEventLogging is true.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using PortablePersonality.Consumer.Winamp;
using PortablePersonality.Protocol;
using Microsoft.Win32;

namespace ppYouTubeService
{
    class Config
    {
        public const string SERVICE_NAME_FOR_WINDOWS = "Portable Personality YouTube Music Service";
        public const string SERVICE_DESCRIPTION_FOR_WIN = "Portable Personality Client who generates a playlist of YouTube videos based on the user's taste";

        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE, the service's own key named after the Windows
        /// service, where the constructor keeps the GUID.
        /// </summary>
        public const string REG_KEY = @"System\CurrentControlSet\Services\" + SERVICE_NAME_FOR_WINDOWS;

        public const string SERVICE_NAME_FOR_P2 = "YouTube Music";
        public const string SERVICE_DESCRIPTION_FOR_P2 = "Check out video clips of your favorite songs ";
        public const string LABEL_FOR_P2 = "MusicClips";
        private const string PROFILES_FOLDER = @"C:\Dokumente und Einstellungen\Administrator\Desktop\Desktop\pp\bin\YouTubeService\";
        protected const string HT_DOCS_FOLDER = @"C:\xampp\htdocs\p2\";
        protected const string TEMPLATE_FILE = @"C:\Dokumente und Einstellungen\Administrator\Desktop\Desktop\pp\bin\youTubeService\youtube.tmpl";
        public const string EVENT_LOG_SOURCE = "P2_YouTube_Music_Service";
        public const string EVENT_LOG_FOLDER = "PortablePersonality";
        public const string SERVER_IP = "http://169.254.2.2:8080/p2";

        /// <summary>
        /// Created on the first read of Instance and kept for the life of the process.
        /// </summary>
        protected static Config m_instance;

        /// <summary>
        /// Initialized to true and not assigned again in this class, so the log methods write every
        /// message.
        /// </summary>
        protected bool m_bIsEventLogging = true;

        protected EventLog m_eventLog;
        protected DirectoryInfo m_profileDirInfo;
        protected Guid m_p2Guid;
        protected Stream m_iconStream;
        protected DirectoryInfo m_htDocsFolderInfo;

        protected Config()
        {
            // The check comes first because creating a source that already exists fails.
            if (!EventLog.SourceExists(EVENT_LOG_SOURCE))
            {
                EventLog.CreateEventSource(EVENT_LOG_SOURCE, EVENT_LOG_FOLDER);
            }

            m_eventLog = new EventLog();
            m_eventLog.Source = EVENT_LOG_SOURCE;
            // Lets the log overwrite old entries instead of refusing writes once it is full. Logs
            // without an overflow policy (Mono's) keep their own.
            try
            {
                m_eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
            }
            catch (NotSupportedException)
            {
            }

            // The setting overrides the constant; profile file paths are later built by appending
            // account names to this folder's FullName.
            m_profileDirInfo = new DirectoryInfo(GetSetting("ProfilesFolder", PROFILES_FOLDER));
            if (!m_profileDirInfo.Exists)
            {
                Log("Create Profile Directory: " + m_profileDirInfo.ToString());
                m_profileDirInfo.Create();
            }

            m_htDocsFolderInfo = new DirectoryInfo(GetSetting("HtmlFolder", HT_DOCS_FOLDER));
            if (!m_htDocsFolderInfo.Exists)
            {
                m_htDocsFolderInfo.Create();
            }

            // Opened writable because a missing guid value is written back below; the key is
            // created when absent, as on the first run after install.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.REG_KEY, true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(Config.REG_KEY);
            }

            Object obj = null;
            // Keeps the same P2Guid across restarts: the first run stores a new GUID as a string
            // and later runs parse it back, so page file names and clean-profile requests keep one
            // identity.
            if ((obj = key.GetValue("guid")) == null)
            {
                m_p2Guid = Guid.NewGuid();
                key.SetValue("guid", m_p2Guid.ToString());
            }
            else
            {
                m_p2Guid = new Guid((String)obj);
            }
            key.Close();


            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The resource name is the assembly name plus the embedded file path;
            // GetManifestResourceStream gives null when no such resource exists, which leaves Icon
            // null.
            m_iconStream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".Resources.YouTubeIcon.png");
        }

        /// <summary>
        /// Closes the event log handle when the single instance is collected.
        /// </summary>
        ~Config()
        {
            m_eventLog.Close();
        }


        /// <summary>
        /// The first read runs the constructor with its side effects on event log, folders and
        /// registry; later reads return the same object.
        /// </summary>
        public static Config Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new Config();
                }
                return m_instance;
            }
        }


        public DirectoryInfo HtmlFolder
        {
            get { return m_htDocsFolderInfo; }
            // Creates the assigned folder when missing before it becomes the output folder.
            set
            {
                if (!value.Exists)
                {
                    value.Create();
                }
                m_htDocsFolderInfo = value;
            }
        }


        public Guid P2Guid
        {
            get { return m_p2Guid; }
        }


        public Stream Icon
        {
            get { return m_iconStream; }
        }

        /// <summary>
        /// Gets the profile directory.
        /// </summary>
        /// <value>
        /// The profile directory.
        /// </value>
        public DirectoryInfo ProfileDirectory
        {
            get { return m_profileDirInfo; }
        }
        

        public EventLog EventLog
        {
            get { return m_eventLog; }
        }


        public bool IsEventLogging
        {
            get { return m_bIsEventLogging; }
        }


        public string ServerIP
        {
            get { return GetSetting("ServerBaseUrl", SERVER_IP); }
        }


        /// <summary>
        /// The page template. A relative path is taken from the exe's folder.
        /// </summary>
        public string TemplateFile
        {
            // Path.Combine returns its second argument unchanged when that is rooted, so the
            // built-in absolute path is used as is, while a setting such as youtube.tmpl resolves
            // to that name inside the exe's folder.
            get { return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), GetSetting("TemplateFile", TEMPLATE_FILE)); }
        }


        /// <summary>
        /// The value of an appSettings entry of the exe's config file, else the fallback.
        /// </summary>
        protected static string GetSetting(string name, string fallback)
        {
            // An absent entry yields null and so the fallback.
            return ConfigurationManager.AppSettings[name] ?? fallback;
        }


        public void Log(string msg)
        {
            LogInfo(msg);
        }

        /// <summary>
        /// Unlike LogInfo, LogError and LogWarning, this overload lets exceptions from WriteEntry
        /// reach the caller.
        /// </summary>
        public void Log(string msg, EventLogEntryType eventLogEntryType)
        {
            if (IsEventLogging)
            {
                EventLog.WriteEntry(msg, eventLogEntryType);
            }
        }

        /// <summary>
        /// Exceptions from writing are caught here, so a logging failure does not reach the caller.
        /// </summary>
        public void LogInfo(string msg)
        {
            try
            {
                if (IsEventLogging)
                {
                    EventLog.WriteEntry(msg, System.Diagnostics.EventLogEntryType.Information);
                }
            }
            catch (Exception)
            {
            }
        }

        public void LogError(string msg)
        {
            try
            {
                if (IsEventLogging)
                {
                    EventLog.WriteEntry(msg, System.Diagnostics.EventLogEntryType.Error);
                }
            }
            catch (Exception)
            {
            }
        }

        public void LogWarning(string msg)
        {
            try
            {
                if (IsEventLogging)
                {
                    EventLog.WriteEntry(msg, System.Diagnostics.EventLogEntryType.Warning);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
