/*
 * Drives the built service end to end: each test starts it under mono-service in a new or reused
 * working folder, plays the P2 Service itself on a loopback listener, and checks both the lines
 * the service sends and the files it leaves. ServiceRun owns the process, the one accepted
 * connection and a line reader, while ServiceTests builds the XML lines the service receives and
 * checks its replies. Every test waits for the connect handshake in Connected before it sends
 * anything. Dispose stops the process before it frees the port for the next run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace ppYouTubeService.Tests
{
    /// <summary>
    /// Runs the built service under mono-service in its own working folder, with the test as the
    /// P2 Service on 127.0.0.1:8000.
    /// </summary>
    internal class ServiceRun : IDisposable
    {
        /// <summary>
        /// Bounds how long Accept waits for the service to connect; Receive has its own default of
        /// ten seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public readonly string Folder;
        /// <summary>
        /// The port is fixed, so only one run can listen at a time; runs follow one another because
        /// test parallelization is switched off for the assembly.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 8000);
        private readonly Process m_service;
        private TcpClient m_peer;
        private StreamReader m_reader;
        /// <summary>
        /// A read started by Receive that has not finished yet; it is kept across a timeout so the
        /// line it later brings is not lost.
        /// </summary>
        private Task<string> m_pendingLine;

        public ServiceRun(string folder = null)
        {
            // A given folder is reused as it is, so a second run starts on the files a first run
            // left; otherwise a new folder under the temp path gives each run its own state.
            Folder = folder ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(Folder, "catalog.xml"), Catalog.Xml);
            // ReuseAddress lets a later run bind port 8000 again right after an earlier run has
            // stopped its listener, while the old connection may still linger.
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Listening starts before the process does, so the listener queues the service's
            // connection even if it comes before Accept is called.
            m_listener.Start();

            // The -l lock file and the -d working folder both sit in Folder, so the htdocs,
            // profiles and service.lock that the tests look for are under this run's folder.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--debug -l:" + Folder + "/service.lock -d:" + Folder + " "
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ppYouTubeService.exe"));
            start.UseShellExecute = false;
            // Sends the service's event log to files under Folder/eventlog, which EventLogText
            // reads back.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Folder + "/eventlog";
            // Points the YouTube stub inside the service at this run's catalogue instead of
            // youtube-catalog.xml in the working folder.
            start.EnvironmentVariables["YOUTUBE_CATALOG"] = Folder + "/catalog.xml";
            m_service = Process.Start(start);
            // The constructor returns only once the service has connected, so a test can call
            // Receive at once.
            Accept();
        }

        public void Accept()
        {
            // Also used after Disconnect to take the service's next connection; the test fails if
            // none comes within Timeout.
            Task<TcpClient> accept = m_listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(Timeout), "the service did not connect");
            m_peer = accept.Result;
            m_reader = new StreamReader(m_peer.GetStream());
            // A pending read belongs to the old connection's reader, so it is dropped along with
            // that reader.
            m_pendingLine = null;
        }

        public void Disconnect()
        {
            // Closes only the test's end; the listener stays open so the service can connect
            // again.
            m_peer.Close();
        }

        public void Send(string line)
        {
            // Each message is one UTF-8 line ending in a newline.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            m_peer.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The next line from the service, or null when none comes in time.
        /// </summary>
        public XElement Receive(double seconds = 10)
        {
            // Reuses a read still pending from an earlier call that timed out, because
            // StreamReader refuses a second async read while one is in progress.
            m_pendingLine = m_pendingLine ?? m_reader.ReadLineAsync();
            if (!m_pendingLine.Wait(TimeSpan.FromSeconds(seconds)))
            {
                // The pending read stays stored, so the next call picks up the line it brings
                // later.
                return null;
            }
            // If the service closed the connection, the read yields null and parsing throws, which
            // fails the test.
            XElement line = XElement.Parse(m_pendingLine.Result);
            m_pendingLine = null;
            return line;
        }

        public XElement Receive(string name)
        {
            XElement line = Receive();
            // A timeout leaves line null and this line throws, so the test fails on silence just
            // as it does on a wrong message.
            Assert.Equal(name, line.Name.LocalName);
            return line;
        }

        public static string[] Accounts(XElement request)
        {
            // Text of each Account child in order, e.g.
            // <RequestClientInfo><Account>alice</Account></RequestClientInfo> gives { "alice" }.
            return request.Elements("Account").Select(account => account.Value).ToArray();
        }

        public string EventLogText()
        {
            // Joins every .log file under the eventlog folder at any depth; Directory.GetFiles
            // throws if that folder does not exist.
            return string.Join("\n", Directory.GetFiles(Path.Combine(Folder, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        public void Dispose()
        {
            // Sends SIGTERM through the kill command and waits up to ten seconds for the service
            // to exit before closing the connection and the port.
            Process.Start("kill", "-TERM " + m_service.Id).WaitForExit();
            m_service.WaitForExit(10000);
            m_peer.Close();
            m_listener.Stop();
        }
    }

    public class ServiceTests
    {
        private static string ClientInfos(string account, params Guid[] clients)
        {
            // ClientInfos("alice", g) gives <ClientInfos account="alice"><Client
            // .../></ClientInfos>; the account is inserted unescaped, so it must hold no XML
            // special characters.
            return "<ClientInfos account=\"" + account + "\">" + string.Concat(clients.Select(Client)) + "</ClientInfos>";
        }

        private static string Client(Guid client)
        {
            // The friendly name is pc- followed by the first four characters of the GUID's string,
            // e.g. pc-3f2a for a GUID that starts 3f2a.
            return "<Client guid=\"" + client + "\" name=\"pc-" + client.ToString().Substring(0, 4) + "\"/>";
        }

        private static string CleanProfile(string account, params string[] titles)
        {
            // Each clean profile comes from a new random client GUID; its body holds one Song per
            // title, in order, with artist Band.
            return "<CleanProfile client=\"" + Guid.NewGuid() + "\" account=\"" + account + "\">" + Catalog.ProfileXml(titles) + "</CleanProfile>";
        }

        /// <summary>
        /// Checks the handshake the service sends on each connection: first a RequestCleanProfiles
        /// whose only Account is empty, then a RegisterEventListener for all events. Returns that
        /// request's client attribute, the service's own GUID, which the page file names carry as
        /// &lt;guid&gt;_&lt;account&gt;.html.
        /// </summary>
        private static string Connected(ServiceRun run)
        {
            XElement request = run.Receive("RequestCleanProfiles");
            Assert.Equal(new[] { "" }, ServiceRun.Accounts(request));
            Assert.Equal("PP_Event_Mask_AllEvents", (string)run.Receive("RegisterEventListener").Attribute("mask"));
            return (string)request.Attribute("client");
        }

        /// <summary>
        /// The next two lines offer the page to the two clients, once each.
        /// </summary>
        private static void ReceiveOffers(ServiceRun run, Guid first, Guid second)
        {
            // Both offers are read before they are compared, since the order in which they arrive
            // is not fixed.
            string[] clients = { (string)run.Receive("RelayServiceUri").Attribute("client"), (string)run.Receive("RelayServiceUri").Attribute("client") };
            // Sorting moves first's GUID ahead of the other, so this passes only if each client
            // got exactly one offer: arrivals second, first sort to first, second, but first,
            // first stays first, first and fails.
            Assert.Equal(new[] { first.ToString(), second.ToString() }, clients.OrderBy(c => c == first.ToString() ? 0 : 1));
        }

        [Fact]
        public void CleanProfile_OffersPageOfFiveClipsToEachClient()
        {
            using (ServiceRun run = new ServiceRun())
            {
                string p2Guid = Connected(run);
                Guid first = Guid.NewGuid(), second = Guid.NewGuid();
                // The clients holding alice are announced before her profile arrives, and both are
                // then expected to get the offer.
                run.Send(ClientInfos("alice", first, second));
                // All six titles are sent, but only five clips are expected on the page.
                run.Send(CleanProfile("alice", Catalog.Titles));

                ReceiveOffers(run, first, second);
                string page = File.ReadAllText(Path.Combine(run.Folder, "htdocs/p2/" + p2Guid + "_alice.html"));
                // Position of each clip's player URL in the page, or -1 where it is missing.
                int[] positions = Catalog.Titles.Select(title => page.IndexOf("http://video.test/" + title)).ToArray();
                // The first five clips appear in song order, Alpha through Echo, even though the
                // catalogue file lists them in reverse.
                Assert.True(positions[0] >= 0 && positions[0] < positions[1] && positions[1] < positions[2] && positions[2] < positions[3] && positions[3] < positions[4]);
                // Foxtrot, the sixth song, is left off the page.
                Assert.Equal(-1, positions[5]);
                // The stored profile keeps all six songs, Foxtrot included.
                Assert.Contains("title=\"Foxtrot\"", File.ReadAllText(Path.Combine(run.Folder, "profiles/alice.xml")));
            }
        }

        [Fact]
        public void DistributionAndSync_AddHoldersAndRequestReceivedProfiles()
        {
            using (ServiceRun run = new ServiceRun())
            {
                Connected(run);
                Guid x = Guid.NewGuid(), y = Guid.NewGuid();
                run.Send("<ProfileDistributed account=\"bob\" updated=\"2026-12-13T10:00:00Z\">" + Client(x) + "</ProfileDistributed>");
                // The sync with y received carol and sent bob.
                run.Send("<Synchronized>" + Client(y) + "<Received><Info account=\"carol\" updated=\"2026-12-13T10:00:00Z\"/></Received>"
                    + "<Sent><Info account=\"bob\" updated=\"2026-12-13T10:00:00Z\"/></Sent></Synchronized>");
                // Only the received account, carol, is requested; the sent one, bob, is not.
                Assert.Equal(new[] { "carol" }, ServiceRun.Accounts(run.Receive("RequestCleanProfiles")));

                // Neither this message nor the profile update below is expected to bring a reply;
                // they only reach the event log, as the last checks show.
                run.Send("<Message>hello from the test</Message>");
                run.Send("<ProfileUpdated client=\"" + x + "\" account=\"dora\" updated=\"2026-12-13T10:00:00Z\"><Profile/></ProfileUpdated>");
                run.Send(CleanProfile("bob", "Alpha"));
                // bob's page is offered to x, from the distribution, and to y, from the sync.
                ReceiveOffers(run, x, y);
                // One second of silence shows that no further line came for the earlier messages.
                Assert.Null(run.Receive(1));
                Assert.Contains("hello from the test", run.EventLogText());
                Assert.Contains("Profile dora was updated", run.EventLogText());
            }
        }

        [Fact]
        public void CleanProfile_EscapingTheFolder_IsIgnored()
        {
            using (ServiceRun run = new ServiceRun())
            {
                string p2Guid = Connected(run);
                // An account name with ../ should lead to no file and no offer; dave follows as a
                // valid account.
                run.Send(ClientInfos("../evil", Guid.NewGuid()));
                run.Send(CleanProfile("../evil", "Alpha"));
                run.Send(ClientInfos("dave", Guid.NewGuid()));
                run.Send(CleanProfile("dave", "Alpha"));

                // The first offer is for dave, so nothing was offered for ../evil.
                Assert.EndsWith("/" + p2Guid + "_dave.html", (string)run.Receive("RelayServiceUri").Attribute("uri"));
                // Every file under the run's folder except the event log, as a path relative to
                // the folder, sorted.
                string[] written = Directory.GetFiles(run.Folder, "*", SearchOption.AllDirectories)
                    .Where(path => !path.Contains("/eventlog/")).Select(path => path.Substring(run.Folder.Length)).OrderBy(path => path).ToArray();
                // Only dave's page and profile were added beside the catalogue and the lock, so
                // ../evil left no file in the folder.
                Assert.Equal(new[] { "/catalog.xml", "/htdocs/p2/" + p2Guid + "_dave.html", "/profiles/dave.xml", "/service.lock" }, written);
            }
        }

        [Fact]
        public void Restart_RequestsClientsOfStoredProfilesAndReconnects()
        {
            string folder;
            string p2Guid;
            // The first run leaves alice's stored profile and the service's state in the folder.
            using (ServiceRun run = new ServiceRun())
            {
                folder = run.Folder;
                p2Guid = Connected(run);
                run.Send(ClientInfos("alice", Guid.NewGuid()));
                run.Send(CleanProfile("alice", "Alpha"));
                run.Receive("RelayServiceUri");
            }
            // A stored profile whose name fails the account name check, because of the space and
            // the !.
            File.WriteAllText(Path.Combine(folder, "profiles/bad name!.xml"), "<Profile/>");

            using (ServiceRun run = new ServiceRun(folder))
            {
                // The restarted service keeps the same GUID.
                Assert.Equal(p2Guid, Connected(run));
                // It asks for the clients of each stored profile with a valid name: alice, but not
                // bad name!.
                Assert.Equal(new[] { "alice" }, ServiceRun.Accounts(run.Receive("RequestClientInfo")));

                // Dropping the connection must bring the service back on a new connection with the
                // same handshake.
                run.Disconnect();
                run.Accept();
                Connected(run);
            }
        }
    }
}
