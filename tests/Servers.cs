using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CalleZa.Tests {
    /// <summary>
    /// Starts the servers that CalleZa.exe talks to, once for all tests, and writes its
    /// configuration files.
    /// </summary>
    public class Servers : IDisposable {
        /// <summary>
        /// Expects SelvanoServer.exe, TdsServer.exe and CalleZa.exe next to the test assembly.
        /// </summary>
        public static readonly String Here = AppDomain.CurrentDomain.BaseDirectory;
        private readonly String maildir = Path.Combine(TempFolder(), "mail");
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Passed to SelvanoServer in this order as its Foundation, Metrics and BizArchitecture
        /// ports, which StandInSite writes into a site.
        /// </summary>
        public readonly int[] StandInPorts = { ClosedPort(), ClosedPort(), ClosedPort() };
        /// <summary>The stand-in serves its pages on this port as well as on port 80.</summary>
        public readonly int PortalPort = ClosedPort();
        /// <summary>
        /// TdsServer appends one line here per RPC; the file only appears after the first call.
        /// </summary>
        public readonly String RowsFile = Path.Combine(TempFolder(), "rows.txt");
        public readonly String ConnectionString;

        public Servers() {
            // The Mailbox handler stores each message as a separate file under maildir/new, which
            // TakeMails reads.
            Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + maildir, 25);
            Start("mono", "\"" + Path.Combine(Here, "SelvanoServer.exe") + "\" http://localhost:" + PortalPort + "/portal http://localhost/selvanows " + String.Join(" ", StandInPorts), StandInPorts[2]);
            int sqlPort = ClosedPort();
            Start("mono", "\"" + Path.Combine(Here, "TdsServer.exe") + "\" " + sqlPort + " \"" + RowsFile + "\"", sqlPort);
            // SqlClient takes the port after a comma in Data Source.
            ConnectionString = "Data Source=127.0.0.1," + sqlPort + ";User ID=calleza;Password=calleza";
        }

        /// <summary>A site on the SELVANO stand-in, with its server ports.</summary>
        public String StandInSite(String customer, String portalUrl, String webServiceUrl, String values = "") {
            // Extra values follow the port elements inside the same site element.
            return Site(customer, portalUrl, webServiceUrl, "<foundationserverport>" + StandInPorts[0] + "</foundationserverport><metricsport>"
                + StandInPorts[1] + "</metricsport><bizarchitectureport>" + StandInPorts[2] + "</bizarchitectureport>" + values);
        }

        /// <summary>
        /// Polls with a TCP connect up to 100 times, 100 ms apart, so a server gets about 10
        /// seconds to open its port before the fixture fails.
        /// </summary>
        public void Start(String file, String arguments, int port) {
            // The process is recorded before the wait, so Dispose can kill it even if a later
            // server fails to start.
            processes.Add(Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }));
            for (int i = 0; i < 100; i++) {
                try { new TcpClient("127.0.0.1", port).Close(); return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception(file + " did not open port " + port);
        }

        public void Dispose() {
            processes.ForEach(p => p.Kill());
        }

        /// <summary>The raw messages that arrived since the last call.</summary>
        public List<String> TakeMails() {
            String arrived = Path.Combine(maildir, "new");
            // Before the first mail arrives, the Maildir's new folder may not exist yet.
            if (!Directory.Exists(arrived)) { return new List<String>(); }
            List<String> files = Directory.GetFiles(arrived).ToList();
            List<String> mails = files.Select(File.ReadAllText).ToList();
            // Read files are deleted, so the next call returns only mails that arrived after this
            // one.
            files.ForEach(File.Delete);
            return mails;
        }

        public static String TempFolder() {
            // Every call creates a new random folder, so files from different tests or users never
            // collide.
            String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Asks the OS for a free loopback port and releases it at once. Nothing listens there
        /// afterwards, so connections to it are refused; the fixture uses this both for ports that
        /// must fail and for ports given to a server it starts next.
        /// </summary>
        public static int ClosedPort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A configuration file with shared values at the root and the given sites.</summary>
        public static String Configuration(String sites, String connectionString = "") {
            String file = Path.Combine(TempFolder(), "configuration.xml");
            // The root ports are fresh closed ports, so a site without its own port values fails
            // its port checks. Retry count 1 and the timeouts keep failing runs short.
            File.WriteAllText(file, "<qprportalmonitorconfiguration><smtpserver>127.0.0.1</smtpserver>"
                + "<fromemailaddress>calleza@localhost</fromemailaddress><alertemailaddresses>"
                + "<email>alerts@localhost</email><email>oncall@localhost</email></alertemailaddresses>"
                + "<connectionstring>" + connectionString + "</connectionstring><sqlprocedure>LogSiteTest</sqlprocedure>"
                + "<qprproductversion>2026.1</qprproductversion><foundationserverport>" + ClosedPort() + "</foundationserverport>"
                + "<metricsport>" + ClosedPort() + "</metricsport><bizarchitectureport>" + ClosedPort() + "</bizarchitectureport>"
                + "<retrycount>1</retrycount><qprportalrequesttimeout>5000</qprportalrequesttimeout>"
                + "<qprwebservicerequesttimeout>5000</qprwebservicerequesttimeout><metricsdisabled>false</metricsdisabled>"
                + "<bizarchitecturedisabled>false</bizarchitecturedisabled><webservicedisabled>false</webservicedisabled>"
                + "<webserviceauthentication>none</webserviceauthentication><qprauthentication>providedcredentials</qprauthentication>"
                + "<monitorablesites>" + sites + "</monitorablesites></qprportalmonitorconfiguration>");
            return file;
        }

        /// <summary>
        /// The credentials are fixed. Values go just before the closing site tag, so per-site
        /// elements such as ports or authentication follow the common ones.
        /// </summary>
        public static String Site(String customer, String portalUrl, String webServiceUrl, String values = "") {
            return "<site><customer>" + customer + "</customer><qprportaladdress>" + portalUrl + "</qprportaladdress>"
                + "<qprwebserviceaddress>" + webServiceUrl + "</qprwebserviceaddress>"
                + "<username>monitor</username><password>secret</password>" + values + "</site>";
        }
    }

    /// <summary>CalleZa.exe with its own user settings folder.</summary>
    public class CalleZaUser {
        /// <summary>
        /// Runs of the same instance share stored site statuses; a new instance starts with none.
        /// </summary>
        private readonly String dataHome = Servers.TempFolder();

        public String Run(params String[] arguments) {
            // Each argument is wrapped in quotes, so paths containing spaces reach CalleZa as one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Servers.Here, "CalleZa.exe") + "\" " + String.Join(" ", arguments.Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            // Gives each instance its own XDG_DATA_HOME, the per-user data folder the tests rely
            // on to keep CalleZa's state apart between users.
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process process = Process.Start(start)) {
                // Closing stdin makes any read from the console hit end of stream instead of
                // waiting.
                process.StandardInput.Close();
                // The output is read to the end before WaitForExit, so a full pipe cannot block
                // the child while the test waits for it to exit.
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // On a nonzero exit code, the captured output becomes the failure message.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }
    }

    /// <summary>
    /// Every class marked [Collection("servers")] shares one Servers instance, and xUnit runs them
    /// one after another, which the shared mailbox and rows file depend on.
    /// </summary>
    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<Servers> { }
}
