/*
 * Runs as a Windows service that connects to a local P2 service, saves users' clean profiles on
 * disk and, for each received profile, builds a YouTube video page and offers its URL to the
 * clients known for that account. A two-second timer keeps calling TryConnect, which does nothing
 * while connected; the offline callback clears the flag so the next tick reconnects. Callbacks
 * share two dictionaries, each guarded by locking the dictionary itself: saved profile files by
 * account, and page receivers by account. Page building runs on the thread pool and ends in
 * Callback_OnCreateWebsite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.ComponentModel;
using System.Timers;
using System.Configuration.Install;
using PortablePersonality;
using PortablePersonality.ClientApi;
using PortablePersonality.Protocol;

namespace ppYouTubeService
{
    class PpYouTubeService : ServiceBase
    {
        #region Private Attributes

        /// <summary>
        /// Account name to saved profile file; filled from disk at startup and by
        /// Callback_OnReceiveCleanProfile, and read by TryConnect to ask for client infos.
        /// </summary>
        protected Dictionary<String, FileInfo> m_dictLocalProfiles;
        /// <summary>
        /// Account name to the clients that get the page URL for that account; additions from
        /// events skip a client already listed, while Callback_OnReceiveClientInfos replaces the
        /// whole list with the received array.
        /// </summary>
        protected Dictionary<String, List<ClientInfo>> m_dictClientInfos;
        /// <summary>
        /// Set by TryConnect on success and cleared by the offline callback; the timer reconnects
        /// while it is false.
        /// </summary>
        protected bool m_bConnected;
        protected System.Timers.Timer m_timer;
        /// <summary>
        /// Held by TryConnect, so timer ticks that overlap a slow connect do not connect twice.
        /// </summary>
        protected readonly object m_connectLock = new object();
        protected WebsiteCreator m_websiteCreator;

        #endregion


        #region Constructor & Destructor


        /// <summary>
        /// Handlers are attached here, so they are in place before OnStart first connects.
        /// </summary>
        private PpYouTubeService()
        {
            m_dictLocalProfiles = new Dictionary<string, FileInfo>();
            m_dictClientInfos = new Dictionary<string, List<ClientInfo>>();
            m_websiteCreator = new WebsiteCreator();

            // Fires every 2000 ms, repeatedly, once OnStart starts it.
            m_timer = new System.Timers.Timer(2000.0f);
            m_timer.AutoReset = true;
            m_timer.Elapsed += new ElapsedEventHandler(Callback_timer_Elapsed);

            ServiceName = Config.SERVICE_NAME_FOR_WINDOWS;

            pp_Api.Instance.OnEvent_ProfileUpdated += new ReceiveEventHandler_ProfileUpdated(Callback_OnEvent_ProfileUpdated);
            pp_Api.Instance.OnEvent_ProfileDistributed += new ReceiveEventHandler_ProfileDistributed(Callback_OnEvent_ProfileDistributed);
            pp_Api.Instance.OnEvent_Synchronized += new ReceiveEventHandler_Synchronized(Callback_OnEvent_Synchronized);
            pp_Api.Instance.OnReceiveMessage += new ReceiveMessageHandler(Callback_OnReceiveMessage);
            pp_Api.Instance.OnReceiveCleanProfile += new ReceiveProfileHandler(Callback_OnReceiveCleanProfile);
            pp_Api.Instance.OnReceiveClientInfos += new ReceiveClientInfosHandler(Callback_OnReceiveClientInfos);
            pp_Api.Instance.OnServiceOffline += new ServiceEventHandler(Callback_OnServiceOffline);

            LoadLocalProfiles();
        }

        /// <summary>
        /// Disconnects only when a connection was made.
        /// </summary>
        ~PpYouTubeService()
        {
            if (m_bConnected)
            {
                pp_Api.Instance.DisconnectP2();
            }
        }

        #endregion


        #region Start & Stop

        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] { new PpYouTubeService() };

            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Connects once right away instead of waiting two seconds for the first tick; the timer
        /// then retries.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            TryConnect();           

            m_timer.Start();
        }        

        protected override void OnStop()
        {
            m_timer.Stop();
        }

        #endregion


        #region PortablePersonality API Callbacks


        public void Callback_OnServiceOffline()
        {
            Config.Instance.Log("Disconnect from P2 Service");
            m_bConnected = false;
        }

        /// <summary>
        /// An empty array leaves any earlier list untouched; otherwise the account's list is
        /// replaced, not merged.
        /// </summary>
        public void Callback_OnReceiveClientInfos(string accountName, ClientInfo[] clientInfos)
        {
            String msg = "Received Client Info for Account \"" + accountName + "\"\n";
            foreach (ClientInfo info in clientInfos)
            {                
                msg += "Account name[ " + accountName + "] Client Name[ " + info.FriendlyName + " ] Client Guid[ " + info.GUID.ToString() + " ]\n";
            }
            Config.Instance.Log(msg);            

            if (clientInfos.Length > 0)
            {
                lock (m_dictClientInfos)
                {
                    m_dictClientInfos[accountName] = new List<ClientInfo>(clientInfos);
                }
            }
        }


        /// <summary>
        /// Saves the received profile, records its file, then starts the page build in the
        /// background with the account name as async state, which Callback_OnCreateWebsite reads
        /// back from AsyncState.
        /// </summary>
        public void Callback_OnReceiveCleanProfile(Guid guid, MemoryProfile profile)
        {
            Config.Instance.Log("Received Clean Profile. Account name: " + profile.AccountName + "; Client Guid: " + guid.ToString());

            // The account name becomes the file name, so alice gives alice.xml in the profile
            // folder.
            FileInfo fileInfo = new FileInfo(Config.Instance.ProfileDirectory.FullName + profile.AccountName + ".xml");
            // Rejects names that lead out of the folder once resolved: with folder C:\p\ the
            // account name ..\x gives C:\p\..\x.xml, which resolves to C:\x.xml and does not start
            // with C:\p\.
            if (!IsInsideFolder(Config.Instance.ProfileDirectory, fileInfo.FullName))
            {
                Config.Instance.LogWarning("Ignoring profile with invalid account name: " + profile.AccountName);
                return;
            }
            profile.Xml.Save(fileInfo.FullName);

            // The file is saved again on every update, but the account is registered once; the
            // dictionary keeps the first FileInfo.
            lock (m_dictLocalProfiles)
            {
                if (!m_dictLocalProfiles.ContainsKey(profile.AccountName))
                {
                    m_dictLocalProfiles.Add(profile.AccountName, fileInfo);
                }
            }

            // Update website
            m_websiteCreator.BeginCreateWebsite(profile, Callback_OnCreateWebsite, profile.AccountName);
        }

        public void Callback_OnReceiveMessage(string msg)
        {
            Config.Instance.Log("Received message: " + msg);
        }


        #region API Callback Events


        public void Callback_OnEvent_ProfileUpdated(Guid guid, ProfileInfo profileInfo, MemoryProfile profile)
        {
            String msg = "Profile " + profileInfo.AccountName + " was updated.\nUpdate Time: " + profileInfo.LastUpdateUtc.ToLocalTime().ToString();
            Config.Instance.LogInfo(msg);
        }

        /// <summary>
        /// Records the client where the profile was distributed as a receiver of page offers for
        /// that account, creating the account's list when it has none.
        /// </summary>
        public void Callback_OnEvent_ProfileDistributed(ClientInfo clientWhere, ProfileInfo profileInfo)
        {
            String msg = "Profile " + profileInfo.AccountName + " was distributed.\nUpdate Time: " + profileInfo.LastUpdateUtc.ToLocalTime().ToString();
            Config.Instance.LogInfo(msg);

            List<ClientInfo> lstInfo = null;

            lock (m_dictClientInfos)
            {
                if (m_dictClientInfos.TryGetValue(profileInfo.AccountName, out lstInfo))
                {
                    if (!lstInfo.Contains(clientWhere))
                    {
                        lstInfo.Add(clientWhere);
                    }
                }
                else
                {
                    m_dictClientInfos[profileInfo.AccountName] = new List<ClientInfo>(new ClientInfo[] { clientWhere });
                }
            }
        }

        /// <summary>
        /// Every account named in either direction gains clientWith as a receiver, by the same
        /// add-or-create rule as ProfileDistributed; only the received accounts are then requested
        /// as clean profiles.
        /// </summary>
        public void Callback_OnEvent_Synchronized(ClientInfo clientWith, ProfileInfo[] recvProfileInfos, ProfileInfo[] sentProfileInfos)
        {
            List<ClientInfo> lstInfo = null;

            lock (m_dictClientInfos)
            {
                foreach (ProfileInfo profileInfo in recvProfileInfos)
                {
                    if (m_dictClientInfos.TryGetValue(profileInfo.AccountName, out lstInfo))
                    {
                        if (!lstInfo.Contains(clientWith))
                        {
                            lstInfo.Add(clientWith);
                        }
                    }
                    else
                    {
                        m_dictClientInfos[profileInfo.AccountName] = new List<ClientInfo>(new ClientInfo[] { clientWith });
                    }
                }

                foreach (ProfileInfo profileInfo in sentProfileInfos)
                {
                    if (m_dictClientInfos.TryGetValue(profileInfo.AccountName, out lstInfo))
                    {
                        if (!lstInfo.Contains(clientWith))
                        {
                            lstInfo.Add(clientWith);
                        }
                    }
                    else
                    {
                        m_dictClientInfos[profileInfo.AccountName] = new List<ClientInfo>(new ClientInfo[] { clientWith });
                    }
                }
            }
            // Request profiles

            {

                String msg = "P2 Service synchronized with " + clientWith.FriendlyName + ".\nReceived Profiles[to do] Sent Profiles[to do]";
                Config.Instance.LogInfo(msg);


                // Request for profiles
                {
                    // Collects received account names in order; with no received profiles the
                    // request still goes out with an empty array.
                    String[] accountNames = new String[recvProfileInfos.Length];
                    for (int i = 0; i < recvProfileInfos.Length; ++i)
                    {
                        accountNames[i] = recvProfileInfos[i].AccountName;
                    }
                    RequestCleanProfiles(accountNames);
                }

            }
        }


        #endregion


        #endregion

        
        #region Private Method

        /// <summary>
        /// A failure is logged as a failure audit through the overload that does not catch logging
        /// errors; nothing is retried here.
        /// </summary>
        private void RequestCleanProfiles(String[] accountNames)
        {
            PpErrorCodes error = 0;
            if ((error = pp_Api.Instance.RequestCleanProfiles(Config.Instance.P2Guid, accountNames)) != PpErrorCodes.PP_ERROR_NONE)
            {
                Config.Instance.Log("Requesting Clean Profile failed. Error Code: " + error.ToString(), EventLogEntryType.FailureAudit);
            }
            else
            {
                Config.Instance.Log("Requesting Clean Profiles for account names: " + String.Join(", ", accountNames));
            }
        }

        private void RefreshClientInfo()
        {
            RefreshClientInfo(new string[0]);
        }

        private void RefreshClientInfo(string accountName)
        {
            RefreshClientInfo(new String[] { accountName });
        }

        /// <summary>
        /// Every overload ends here; without a connection it logs a warning and sends nothing. The
        /// no-argument form sends an empty array.
        /// </summary>
        private void RefreshClientInfo(string[] arrAccountNames)
        {
            if (!m_bConnected)
            {
                Config.Instance.LogWarning("Requesting Client Info failed because no active connection to the P2 Service detected");
                return;
            }

            PpErrorCodes error = 0;
            if ((error = pp_Api.Instance.RequestClientInfo(arrAccountNames)) != PpErrorCodes.PP_ERROR_NONE)
            {
                Config.Instance.Log("Requesting Client Info failed. Error Code: " + error.ToString(), EventLogEntryType.FailureAudit);
            }
            else
            {
                Config.Instance.Log("Requesting Client Info for account names: " + String.Join(", ", arrAccountNames));
            }
        }


        private static bool IsInsideFolder(DirectoryInfo folder, string path)
        {
            // The trailing separator keeps a sibling with the same prefix out: a path in C:\p2
            // passes a plain prefix test against C:\p but fails against C:\p\. Case is ignored in
            // the comparison.
            string baseDir = folder.FullName;
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }


        protected void LoadLocalProfiles()
        {
            FileInfo[] fileInfos = Config.Instance.ProfileDirectory.GetFiles("*.xml");
            String accountName = null;
            foreach (FileInfo fileInfo in fileInfos)
            {
                // Strips the extension: alice.xml, length 9, minus .xml, length 4, leaves alice;
                // names failing the username format check are skipped.
                accountName = fileInfo.Name.Substring(0, fileInfo.Name.Length - fileInfo.Extension.Length);
                if (PpConverter.IsValidUsernameFormat(accountName))
                {
                    m_dictLocalProfiles.Add(accountName, fileInfo);
                }
            }
        }


        protected void TryConnect()
        {
            lock (m_connectLock)
            {
                if (!m_bConnected)
                {
                    PpErrorCodes error = 0;
                    // A failure only logs; the timer calls again two seconds later.
                    if ((error = pp_Api.Instance.ConnectP2("localhost", 8000)) != PpErrorCodes.PP_ERROR_NONE)
                    {
                        Config.Instance.Log("Not connected with a P2 Service", EventLogEntryType.FailureAudit);
                    }
                    else
                    {
                        Config.Instance.Log("Connected with P2 Service \"localhost:8000\"", EventLogEntryType.SuccessAudit);
                        // The flag is set before the follow-up requests, so RefreshClientInfo
                        // below passes its connected check.
                        m_bConnected = true;

                        // request all clean profiles!
                        RequestCleanProfiles(new String[] { "" });

                        // A failed listener registration is logged but the connection still counts
                        // as made, so later ticks do not retry it.
                        if ((error = pp_Api.Instance.RegisterEventListener(PpEvent.PP_Event_Mask_AllEvents)) != PpErrorCodes.PP_ERROR_NONE)
                        {
                            Config.Instance.Log("Registering Listener to Profile Events failed. ErrorCode: " + error.ToString(), EventLogEntryType.FailureAudit);
                        }

                        if (m_dictLocalProfiles.Count != 0)
                        {
                            // Copies the keys under the lock so profiles added by callbacks
                            // meanwhile do not disturb the enumeration; the request itself runs
                            // outside the lock.
                            List<String> lstAccountNames = new List<string>(m_dictLocalProfiles.Count);
                            lock (m_dictLocalProfiles)
                            {
                                lstAccountNames.AddRange(m_dictLocalProfiles.Keys);
                            }

                            RefreshClientInfo(lstAccountNames.ToArray());
                        }
                    }
                }
            }
        }

        #endregion


        #region Callbacks

        /// <summary>
        /// Runs every two seconds on a thread-pool thread; TryConnect returns at once when already
        /// connected.
        /// </summary>
        protected void Callback_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryConnect();
        }

        #endregion




        /// <summary>
        /// Runs from Complete on the worker thread after the page is built. For account alice the
        /// page goes to HtmlFolder as {P2Guid}_alice.html, and its URL is ServerIP, a slash and
        /// that file name.
        /// </summary>
        public void Callback_OnCreateWebsite(IAsyncResult result)
        {
            String accountName = result.AsyncState as string;
            // EndCreateWebsite returns at once here because Complete set the event before this
            // callback, and it disposes the async result; an empty string comes back when building
            // threw.
            string website = m_websiteCreator.EndCreateWebsite(result);
            string fileName = Config.Instance.P2Guid.ToString() + "_" + accountName + ".html";
            string path = Config.Instance.HtmlFolder.FullName + fileName;

            // The same containment check as for profiles, so an account name with .. cannot write
            // outside the HTML folder.
            if (!IsInsideFolder(Config.Instance.HtmlFolder, path))
            {
                Config.Instance.LogWarning("Ignoring website for invalid account name: " + accountName);
                return;
            }

            m_websiteCreator.StoreFile(website, path);

            string uriString = Config.Instance.ServerIP + "/" + fileName;

            // Exceptions here would otherwise be swallowed by AsyncResult.Complete; one failing
            // relay stops the remaining offers for this page.
            try
            {
                List<ClientInfo> lstTarget = null; 

                // Offers go only to clients already recorded for the account; with none recorded,
                // the page is stored but offered to nobody.
                lock (m_dictClientInfos)
                {
                    if (m_dictClientInfos.TryGetValue(accountName, out lstTarget))
                    {
                        foreach (ClientInfo clientInfo in lstTarget)
                        {
                            pp_Api.Instance.RelayServiceUri(clientInfo.GUID, Config.SERVICE_NAME_FOR_P2, Config.SERVICE_DESCRIPTION_FOR_P2, new Uri(uriString), Config.LABEL_FOR_P2, Config.Instance.Icon);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Config.Instance.LogError("Relaying Service offer failed. Exception: " + ex.ToString());
            }
        }
    }


    /// <summary>
    /// RunInstaller(true) lets the installer tool find this class when the exe is installed; it
    /// registers an automatic-start service under the LocalSystem account.
    /// </summary>
    [System.ComponentModel.RunInstallerAttribute(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;


        public Installer()
        {
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();

            this.serviceInstaller.Description = Config.SERVICE_DESCRIPTION_FOR_WIN;
            this.serviceInstaller.ServiceName = Config.SERVICE_NAME_FOR_WINDOWS;
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // Installer
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller,
            this.serviceProcessInstaller});           
        }

        #endregion
    }
}
