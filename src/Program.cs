/*
 * Runs one monitoring pass over the sites listed in an XML configuration file and reports status
 * changes. Main reads the file, builds a MonitorableHost for each site entry, runs each host's
 * tests on its own thread and waits for all of them. The set of failing portal URLs persists
 * between runs in the user setting offSites; it decides each host's previous status and is
 * rewritten after the pass. An email goes out only when some status changed, and when a connection
 * string is configured each host's result is also passed to a stored procedure. Two other commands
 * clear or print the stored set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Data.SqlClient;
using System.Data;

namespace SELVANO.SELVANOSuite.CalleZa {
    public class Program {
        private static Dictionary<String, String> errorDescriptions = new Dictionary<String, String>();

        /// <summary>
        /// Marks a site that started failing; its presence in the body makes the email high
        /// priority.
        /// </summary>
        public const String errorOnMessage = "ERROR ON";

        public const String errorOffMessage = "error off";

        public const String notificationEmailSubject = "Hosting monitor: Status of monitored sites changed";

        /// <summary>
        /// Separator between URLs in offSites, held in an array so it can be passed to
        /// String.Split.
        /// </summary>
        public static String[] PROPERTIES_SEPARATOR = { "#,#" };

        /// <summary>
        /// Accepts "clearerrors", "status" or "run" followed by a configuration file path; the
        /// first two and the rejection branch wait for Enter before exiting.
        /// </summary>
        public static void Main(String[] args) {

            // Empties the stored failing set, so every site counts as previously healthy on the
            // next run.
            if (args!=null && args.Length==1 && args[0] == "clearerrors") {
                CalleZa.Properties.Settings.Default.offSites = "";
                CalleZa.Properties.Settings.Default.Save();
                Console.WriteLine("All error statuses cleared");
                Console.ReadLine();
                Environment.Exit(0);
            }
            else if (args != null && args.Length == 1 && args[0] == "status") {
                Console.WriteLine("Site statuses:\r\n"+CalleZa.Properties.Settings.Default.offSites.Replace(PROPERTIES_SEPARATOR[0],","));
                Console.ReadLine();
                Environment.Exit(0);
            }
            else if (args == null || (args != null && args.Length != 2 || (args != null && args[0] != "run"))) {
                Console.WriteLine("Unknown command.");
                Console.ReadLine();
                Environment.Exit(0);
            }
            String configurationFile = args[1];
            
            String configurationFileContents = null;
            try {
                StreamReader readConfigurationFile = new StreamReader(configurationFile);
                configurationFileContents = readConfigurationFile.ReadToEnd();
                readConfigurationFile.Close();
                readConfigurationFile.Dispose();
                // An empty file is turned into an exception so it takes the same exit path as a
                // read error.
                if (configurationFileContents == null || configurationFileContents == "") {
                    throw new Exception();
                }
            }
            catch (Exception e) {
                Console.WriteLine("The configuration file could not be read:\r\n"+e.Message);
                // Exits with code 0 even though the run could not start.
                Environment.Exit(0);
            }
            XmlDocument configuration = new XmlDocument();
            configuration.LoadXml(configurationFileContents);

            String smtpServer = configuration.SelectSingleNode("/qprportalmonitorconfiguration/smtpserver").InnerText;
            String fromEmailAddress = configuration.SelectSingleNode("/qprportalmonitorconfiguration/fromemailaddress").InnerText;
            XmlNodeList xmlalertEmailAddresses = configuration.SelectNodes("/qprportalmonitorconfiguration/alertemailaddresses/email");
            XmlNodeList xmlMonitorableSites = configuration.SelectNodes("/qprportalmonitorconfiguration/monitorablesites/site");

            List<MonitorableHost> monitorables = new List<MonitorableHost>();
            // offSites holds normalized portal URLs; RemoveEmptyEntries turns an empty setting
            // into an empty set.
            HashSet<String> previousErrors = new HashSet<string>(CalleZa.Properties.Settings.Default.offSites.Split(PROPERTIES_SEPARATOR, StringSplitOptions.RemoveEmptyEntries));

            for (int i = 0; i < xmlMonitorableSites.Count; i++) {
                // Trims invalid path characters at both ends and lowercases. The same
                // normalization is repeated after the threads finish, and both must stay identical
                // or the set lookups stop matching.
                String url = getPropertyFromXML("qprportaladdress", xmlMonitorableSites[i]).Trim(Path.GetInvalidPathChars()).ToLower();
                bool previousSiteStatus = !previousErrors.Contains(url);
                // The host receives the unnormalized address, which it uses for its requests and
                // in the report.
                monitorables.Add(new MonitorableHost(getPropertyFromXML("qprportaladdress", xmlMonitorableSites[i]),
                    getPropertyFromXML("qprwebserviceaddress", xmlMonitorableSites[i]),
                                                     getPropertyFromXML("username", xmlMonitorableSites[i]),
                                                     getPropertyFromXML("password", xmlMonitorableSites[i]),
                                                     previousSiteStatus,
                                                     getPropertyFromXML("qprproductversion", xmlMonitorableSites[i]),
                                                     Int32.Parse(getPropertyFromXML("metricsport", xmlMonitorableSites[i])),
                                                     Int32.Parse(getPropertyFromXML("bizarchitectureport", xmlMonitorableSites[i])),
                                                     Int32.Parse(getPropertyFromXML("foundationserverport", xmlMonitorableSites[i])),
                                                     Int32.Parse(getPropertyFromXML("retrycount", xmlMonitorableSites[i])),
                                                     Int32.Parse(getPropertyFromXML("qprportalrequesttimeout", xmlMonitorableSites[i])),
                                                     Int32.Parse(getPropertyFromXML("qprwebservicerequesttimeout", xmlMonitorableSites[i])),
                                                     getPropertyFromXML("metricsdisabled", xmlMonitorableSites[i]) == "true",
                                                     getPropertyFromXML("bizarchitecturedisabled", xmlMonitorableSites[i]) == "true",
                                                     getPropertyFromXML("webservicedisabled", xmlMonitorableSites[i]) == "true",
                                                     getPropertyFromXML("webserviceauthentication", xmlMonitorableSites[i]),
                                                     getPropertyFromXML("qprauthentication", xmlMonitorableSites[i]),
                                                     getPropertyFromXML("customer", xmlMonitorableSites[i])));
            }
            // One thread per host; thread i belongs to monitorables[i], which the join loop relies
            // on.
            List<Thread> threads = new List<Thread>();
            for (int i = 0; i < monitorables.Count; i++) {
                threads.Add(new Thread(monitorables[i].runTests));
                threads[i].Start();
            }
            // Joining in list order still waits for every thread, and each host's status is read
            // only after its own thread has ended.
            for (int i = 0; i < monitorables.Count; i++) {
                threads[i].Join();
                String url = monitorables[i].portalUrl.Trim(Path.GetInvalidPathChars()).ToLower();
                // Adds newly failing URLs and removes recovered ones; hosts whose state is
                // unchanged leave the set as it is.
                if (previousErrors.Contains(url) && monitorables[i].currentRunStatus == true) {
                    previousErrors.Remove(url);
                }
                else if (!previousErrors.Contains(url) && monitorables[i].currentRunStatus == false) {
                    previousErrors.Add(url);
                }
            }
            // Saved before the email is attempted, so on the next run these hosts already count as
            // changed and a failed send is not repeated.
            CalleZa.Properties.Settings.Default.offSites = String.Join(PROPERTIES_SEPARATOR[0], previousErrors);
            CalleZa.Properties.Settings.Default.Save();

            String emailMessage = "Changed statuses after previous notification:\r\n";
            bool needsNotification = false;
            foreach (MonitorableHost monitorable in monitorables) {
                // Only hosts whose status differs from the stored one appear here; for example,
                // stored as failing and now passing gives "error off: " followed by the URL.
                if (monitorable.currentRunStatus != monitorable.previousRunStatus) {
                    emailMessage += (monitorable.currentRunStatus ? errorOffMessage : errorOnMessage) + ": " + monitorable.portalUrl + (!monitorable.currentRunStatus ? " (error: " + String.Join(", ", monitorable.errorDescription) + ")" : "") + " (tested: " + monitorable.testTimestamp + ")\r\n";
                    needsNotification = true;
                }
            }
            // The rest of the body lists every failing site and then every tested site, whatever
            // changed.
            emailMessage += "\r\nAll active errors:\r\n";
            foreach (MonitorableHost monitorable in monitorables) {
                if (monitorable.currentRunStatus == false) {
                    emailMessage += monitorable.portalUrl + " (error: " + String.Join(", ", monitorable.errorDescription) + ")\r\n";
                }
            }
            emailMessage += "\r\nAll tested sites:\r\n";
            foreach (MonitorableHost monitorable in monitorables) {
                emailMessage += monitorable.customer + ", " + monitorable.selvanoProductVersion + ": " + monitorable.portalUrl + "\r\n";
            }

            // Sent only when at least one status changed in this run.
            if (needsNotification) {
                bool emailSentSuccessfully = false;
                int sentCount = 0;
                // Up to ten attempts with a ten-second pause after each failure; after ten
                // failures the program moves on without a report.
                while (!emailSentSuccessfully && sentCount < 10) {
                    MailMessage notificationEmail = new MailMessage();
                    SmtpClient mailClient = new SmtpClient(smtpServer);
                    notificationEmail.From = new MailAddress(fromEmailAddress);
                    foreach (XmlNode emailAddress in xmlalertEmailAddresses) {
                        notificationEmail.To.Add(emailAddress.InnerText);
                    }
                    notificationEmail.Subject = notificationEmailSubject;
                    notificationEmail.Body = emailMessage;
                    // The whole body is searched; a change line for a site that started failing
                    // carries errorOnMessage.
                    if (emailMessage.Contains(errorOnMessage)) {
                        notificationEmail.Priority = MailPriority.High;
                    }
                    sentCount++;
                    try {
                        mailClient.Send(notificationEmail);
                        emailSentSuccessfully = true;
                    }
                    catch (Exception) {
                        Thread.Sleep(10000);
                    }
                }
            }

            // Both elements must exist; an empty connection string skips the database step.
            String connectionString = configuration.SelectSingleNode("/qprportalmonitorconfiguration/connectionstring").InnerText;
            String procedureName = configuration.SelectSingleNode("/qprportalmonitorconfiguration/sqlprocedure").InnerText;
            SqlConnection sqlConn = new SqlConnection(connectionString);
            if (connectionString != "") {
                sqlConn.Open();
                // One run time is shared by every row, while testTime is each host's last step
                // start.
                DateTime testRunTime = DateTime.Now;
                foreach (MonitorableHost monitorable in monitorables) {
                    // Called once per host; a passing host sends an empty error string because its
                    // list is empty.
                    using (SqlCommand command = new SqlCommand(procedureName, sqlConn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add("@customer", SqlDbType.VarChar).Value = monitorable.customer;
                        command.Parameters.Add("@testResult", SqlDbType.Int).Value = monitorable.currentRunStatus;
                        command.Parameters.Add("@testTime", SqlDbType.DateTime).Value = monitorable.testTimestamp;
                        command.Parameters.Add("@errorMessage", SqlDbType.VarChar).Value = String.Join(", ", monitorable.errorDescription);
                        command.Parameters.Add("@testRunTime", SqlDbType.DateTime).Value = testRunTime;
                        command.ExecuteNonQuery();
                    }
                }
                sqlConn.Close();
                sqlConn.Dispose();
            }
        }

        /// <summary>
        /// Reads a child element of a site node. When the site lacks it, the method looks in the
        /// site's grandparent, the configuration root, so root-level elements act as defaults for
        /// every site; a root retrycount of 3 applies to each site that has none. If neither place
        /// has the element, reading InnerText throws NullReferenceException.
        /// </summary>
        public static String getPropertyFromXML(String tag, XmlNode node) {
            XmlNode value = node.SelectSingleNode(tag);
            if (value == null) {
                return node.ParentNode.ParentNode.SelectSingleNode(tag).InnerText;
            }
            else {
                return value.InnerText;
            }
        }
    }
}
