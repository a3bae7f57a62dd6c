// Stand-in for the P2 client API (PortablePersonality.ClientApi.pp_Api): a client of the P2
// Service over TCP. Each message is one line holding one XML element; any peer that speaks these
// lines stands in for the P2 Service (the README lists them).
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using PortablePersonality.Protocol;

namespace PortablePersonality.ClientApi
{
    public delegate void ReceiveEventHandler_ProfileUpdated(Guid guid, ProfileInfo profileInfo, MemoryProfile profile);
    public delegate void ReceiveEventHandler_ProfileDistributed(ClientInfo clientWhere, ProfileInfo profileInfo);
    public delegate void ReceiveEventHandler_Synchronized(ClientInfo clientWith, ProfileInfo[] recvProfileInfos, ProfileInfo[] sentProfileInfos);
    public delegate void ReceiveMessageHandler(string msg);
    public delegate void ReceiveProfileHandler(Guid guid, MemoryProfile profile);
    public delegate void ReceiveClientInfosHandler(string accountName, ClientInfo[] clientInfos);
    public delegate void ServiceEventHandler();

    public class pp_Api
    {
        private static readonly pp_Api m_instance = new pp_Api();

        private readonly object m_lock = new object();
        private TcpClient m_client;
        private StreamWriter m_writer;

        public event ReceiveEventHandler_ProfileUpdated OnEvent_ProfileUpdated;
        public event ReceiveEventHandler_ProfileDistributed OnEvent_ProfileDistributed;
        public event ReceiveEventHandler_Synchronized OnEvent_Synchronized;
        public event ReceiveMessageHandler OnReceiveMessage;
        public event ReceiveProfileHandler OnReceiveCleanProfile;
        public event ReceiveClientInfosHandler OnReceiveClientInfos;
        public event ServiceEventHandler OnServiceOffline;

        public static pp_Api Instance
        {
            get { return m_instance; }
        }

        public PpErrorCodes ConnectP2(string host, int port)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(host, port);
            }
            catch (SocketException)
            {
                client.Close();
                return PpErrorCodes.PP_ERROR_CONNECTION_FAILED;
            }
            lock (m_lock)
            {
                DisconnectP2();
                m_client = client;
                m_writer = new StreamWriter(client.GetStream());
            }
            Thread reader = new Thread(ReadLines);
            reader.IsBackground = true;
            reader.Start(client);
            return PpErrorCodes.PP_ERROR_NONE;
        }

        public void DisconnectP2()
        {
            lock (m_lock)
            {
                if (m_client != null)
                {
                    m_client.Close();
                    m_client = null;
                    m_writer = null;
                }
            }
        }

        public PpErrorCodes RequestCleanProfiles(Guid client, string[] accountNames)
        {
            return Send(new XElement("RequestCleanProfiles", new XAttribute("client", client),
                accountNames.Select(name => new XElement("Account", name))));
        }

        public PpErrorCodes RequestClientInfo(string[] accountNames)
        {
            return Send(new XElement("RequestClientInfo", accountNames.Select(name => new XElement("Account", name))));
        }

        public PpErrorCodes RegisterEventListener(PpEvent mask)
        {
            return Send(new XElement("RegisterEventListener", new XAttribute("mask", mask)));
        }

        /// <summary>
        /// Offers a service link to one client. The icon is sent whole, read from its start.
        /// </summary>
        public PpErrorCodes RelayServiceUri(Guid client, string name, string description, Uri uri, string label, Stream icon)
        {
            lock (m_lock)
            {
                MemoryStream iconBytes = new MemoryStream();
                icon.Position = 0;
                icon.CopyTo(iconBytes);
                return Send(new XElement("RelayServiceUri", new XAttribute("client", client), new XAttribute("name", name),
                    new XAttribute("description", description), new XAttribute("uri", uri), new XAttribute("label", label),
                    new XAttribute("icon", Convert.ToBase64String(iconBytes.ToArray()))));
            }
        }

        private PpErrorCodes Send(XElement message)
        {
            lock (m_lock)
            {
                if (m_writer == null)
                {
                    return PpErrorCodes.PP_ERROR_NOT_CONNECTED;
                }
                try
                {
                    m_writer.WriteLine(message.ToString(SaveOptions.DisableFormatting));
                    m_writer.Flush();
                    return PpErrorCodes.PP_ERROR_NONE;
                }
                catch (IOException)
                {
                    return PpErrorCodes.PP_ERROR_NOT_CONNECTED;
                }
            }
        }

        /// <summary>
        /// Raises one event per line until the connection closes, then OnServiceOffline.
        /// </summary>
        private void ReadLines(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        Dispatch(XElement.Parse(line));
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Ignoring line \"" + line + "\": " + ex.Message);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (m_lock)
            {
                if (m_client == client)
                {
                    DisconnectP2();
                }
            }
            if (OnServiceOffline != null)
            {
                OnServiceOffline();
            }
        }

        private void Dispatch(XElement message)
        {
            switch (message.Name.LocalName)
            {
                case "CleanProfile":
                    OnReceiveCleanProfile((Guid)message.Attribute("client"), ToProfile(message));
                    break;
                case "ClientInfos":
                    OnReceiveClientInfos((string)message.Attribute("account"), message.Elements("Client").Select(ToClient).ToArray());
                    break;
                case "ProfileUpdated":
                    OnEvent_ProfileUpdated((Guid)message.Attribute("client"), ToInfo(message), ToProfile(message));
                    break;
                case "ProfileDistributed":
                    OnEvent_ProfileDistributed(ToClient(message.Element("Client")), ToInfo(message));
                    break;
                case "Synchronized":
                    OnEvent_Synchronized(ToClient(message.Element("Client")),
                        message.Elements("Received").Elements("Info").Select(ToInfo).ToArray(),
                        message.Elements("Sent").Elements("Info").Select(ToInfo).ToArray());
                    break;
                case "Message":
                    OnReceiveMessage(message.Value);
                    break;
                default:
                    throw new XmlException("Unknown message " + message.Name);
            }
        }

        private static MemoryProfile ToProfile(XElement message)
        {
            MemoryProfile profile = new MemoryProfile();
            profile.AccountName = (string)message.Attribute("account");
            profile.Xml = new XmlDocument();
            profile.Xml.Load(message.Elements().First().CreateReader());
            return profile;
        }

        private static ProfileInfo ToInfo(XElement element)
        {
            ProfileInfo info = new ProfileInfo();
            info.AccountName = (string)element.Attribute("account");
            info.LastUpdateUtc = ((DateTime)element.Attribute("updated")).ToUniversalTime();
            return info;
        }

        private static ClientInfo ToClient(XElement element)
        {
            ClientInfo info = new ClientInfo();
            info.GUID = (Guid)element.Attribute("guid");
            info.FriendlyName = (string)element.Attribute("name");
            return info;
        }
    }
}
