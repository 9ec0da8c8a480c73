/*
 * Checks the health of one monitored portal site in a fixed chain of steps and keeps the outcome
 * in instance state for the caller to read afterwards. runTests probes TCP ports, then the portal
 * page over HTTP, then the web service page, and then, unless the web service is disabled, a
 * login, several queries and a logout through one WCF client held in a field. The chain stops at
 * the first failing step, which leaves currentRunStatus false, testTimestamp at that step's start
 * time and the step's message in errorDescription. Each step except logout retries with a wait
 * that grows by retryDelay per attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SELVANO.SELVANOSuite.CalleZa.SELVANOWebService;
using System.ServiceModel;
using System.IO;

namespace SELVANO.SELVANOSuite.CalleZa {
    /// <summary>
    /// Each instance holds one site's settings and the results of its runTests call; instances
    /// share only the static retryDelay and clientLock.
    /// </summary>
    public class MonitorableHost {

        private String webServiceUrl;
        private String username;
        private String password;
        /// <summary>
        /// Created in runTests just before the WCF steps and used by the login, query and logout
        /// calls; it is null before that.
        /// </summary>
        private ServiceClient client;
        /// <summary>
        /// Session token returned by Authenticate and passed to every query and to LogOff; when the
        /// login step is skipped it keeps its default value.
        /// </summary>
        private String webServiceSessionId;
        private int metricsPort;
        private int bizArchitecturePort;
        private int foundationServerPort;
        /// <summary>
        /// Total attempts per step, not extra retries: 3 means at most three tries, and zero or
        /// less means no try at all, so the step fails.
        /// </summary>
        private int retryCount;
        /// <summary>
        /// Assigned to HttpWebRequest.Timeout, so it is in milliseconds; the web service timeout
        /// below works the same way.
        /// </summary>
        private int portalRequestTimeout;
        private int webserviceRequestTimeout;
        /// <summary>
        /// The metrics and BizArchitecture flags each skip both the TCP port check and the matching
        /// web service query; webservicedisabled skips every WCF step.
        /// </summary>
        private bool metricsdisabled;
        private bool bizarchitecturedisabled;
        private bool webservicedisabled;

        /// <summary>
        /// True until a step fails; runTests overwrites it with each step's result in turn.
        /// </summary>
        public bool currentRunStatus { get; set; }
        /// <summary>
        /// Status from the previous program run, supplied by the caller, which compares it with
        /// currentRunStatus to decide whether to notify.
        /// </summary>
        public bool previousRunStatus { get; set; }

        /// <summary>
        /// Reset at the start of each step, so after runTests it holds the start time of the last
        /// step attempted.
        /// </summary>
        public DateTime testTimestamp { get; set; }

        /// <summary>
        /// Each failing step adds one message, and since runTests stops at the first failure, a run
        /// adds at most one entry.
        /// </summary>
        public List<String> errorDescription { get; set; }

        public String portalUrl { get; set; }

        public String hostname { get; set; }

        public String customer { get; set; }

        public String selvanoProductVersion { get; set; }

        /// <summary>
        /// Attempt i (counting from 0) waits retryDelay*(i+1) after failing, so with retryCount 3
        /// the waits are 5 s, then 10 s, and none after the last try.
        /// </summary>
        private static int retryDelay = 5000; //in ms
        /// <summary>
        /// Static, so a single lock spans every instance and every thread.
        /// </summary>
        private static readonly Object clientLock = new Object();
        /// <summary>
        /// Replaced in the constructor; only the value "windows" changes behaviour.
        /// </summary>
        private String webserviceauthentication = "none";
        private String qprauthentication = "prodidedcredentials";

        public MonitorableHost(String portalUrl, String webServiceUrl, String username, String password, bool previousRunStatus, String selvanoProductVersion, int metricsPort, int bizArchitecturePort, int foundationServerPort, int retryCount, int portalRequestTimeout, int webserviceRequestTimeout, bool metricsdisabled, bool bizarchitecturedisabled, bool webservicedisabled, String webserviceauthentication, String qprauthentication, String customer) {
            currentRunStatus = true;
            this.portalUrl = portalUrl;
            // The hostname is the URL without its scheme and path. It is sent as the HTTP Host
            // header, so any port written in the URL stays in it. TCP probes use the host alone.
            hostname = portalUrl.Replace("http://", "").Replace("https://","");
            if (hostname.IndexOf("/") > -1) {
                hostname = hostname.Substring(0, hostname.IndexOf("/"));
            }
            this.webServiceUrl = webServiceUrl;
            this.username = username;
            this.password = password;
            this.previousRunStatus = previousRunStatus;
            errorDescription = new List<String>();
            this.selvanoProductVersion = selvanoProductVersion;
            this.metricsPort = metricsPort;
            this.bizArchitecturePort = bizArchitecturePort;
            this.foundationServerPort = foundationServerPort;
            this.retryCount = retryCount;
            this.portalRequestTimeout = portalRequestTimeout;
            this.webserviceRequestTimeout = webserviceRequestTimeout;
            this.metricsdisabled = metricsdisabled;
            this.bizarchitecturedisabled = bizarchitecturedisabled;
            this.webservicedisabled = webservicedisabled;
            // Lowercased so the later comparisons with "windows" ignore case.
            this.webserviceauthentication = webserviceauthentication.ToLower();
            this.qprauthentication = qprauthentication.ToLower();
            this.customer = customer;
        }

        /// <summary>
        /// Runs the Foundation port check, the Metrics and BizArchitecture port checks unless
        /// disabled, and the portal page check; when the web service is enabled it then runs the
        /// service page check, client setup, login, queries and logout. It returns at the first
        /// failure.
        /// </summary>
        public void runTests() {
            testTimestamp = DateTime.Now;
            // The Foundation port has no disable flag, so this check runs first on every run.
            currentRunStatus = runTCPConnectionTest(foundationServerPort, "Could not connect to Foundation server port " + foundationServerPort + ".");
            if (!currentRunStatus) { return; }
            if (!metricsdisabled) {
                testTimestamp = DateTime.Now;
                currentRunStatus = runTCPConnectionTest(metricsPort, "Could not connect to Metrics server port " + metricsPort + ".");
                if (!currentRunStatus) { return; }
            }
            if (!bizarchitecturedisabled) {
                testTimestamp = DateTime.Now;
                currentRunStatus = runTCPConnectionTest(bizArchitecturePort, "Could not connect to BizArchitecture server port " + bizArchitecturePort + ".");
                if (!currentRunStatus) { return; }
            }
            testTimestamp = DateTime.Now;
            currentRunStatus = runWASTest();
            if (!currentRunStatus) { return; }
            if (!webservicedisabled) {
                testTimestamp = DateTime.Now;
                currentRunStatus = runWSTest();
                if (!currentRunStatus) { return; }

                // Web service calls only happen after the plain HTTP check above has passed.
                // Mono's WCF reads the client's configuration unsafely, so threads create clients one at a time.
                lock (clientLock) { client = new ServiceClient("WSHttpBinding_IService", webServiceUrl + "/wshttp"); }
                // Any value other than "windows" turns off WCF security; the cast throws unless
                // the named endpoint configuration uses WSHttpBinding.
                if (webserviceauthentication != "windows") {
                    ((WSHttpBinding)client.Endpoint.Binding).Security.Mode = SecurityMode.None;
                } else {
                    ((WSHttpBinding)client.Endpoint.Binding).Security.Mode = SecurityMode.Message;
                }
                // With "windows" the login step is skipped and the queries send whatever session
                // id the field holds.
                if (qprauthentication != "windows") {
                    testTimestamp = DateTime.Now;
                    currentRunStatus = runWSLoginTest();
                    if (!currentRunStatus) { return; }
                }
                if (!metricsdisabled) {
                    testTimestamp = DateTime.Now;
                    currentRunStatus = runWSContentTest("[SC].models", "SELVANO Web Service Metrics data access test failed");
                    if (!currentRunStatus) { return; }
                }
                if (!bizarchitecturedisabled) {
                    testTimestamp = DateTime.Now;
                    currentRunStatus = runWSContentTest("[PG].models", "SELVANO Web Service BizArchitecture data access test failed");
                    if (!currentRunStatus) { return; }
                }
                testTimestamp = DateTime.Now;
                currentRunStatus = runWSContentTest("[PO]", "SELVANO Web Service Portal data access test failed");
                if (!currentRunStatus) { return; }
                testTimestamp = DateTime.Now;
                currentRunStatus = runWSContentTest("[UM]", "SELVANO Web Service user management data access test failed");
                if (!currentRunStatus) { return; }
                testTimestamp = DateTime.Now;
                // Logout is the final step, so its result becomes the run's status.
                currentRunStatus = runWSLogoutTest();
            }
        }

        /// <summary>
        /// Fetches portalUrl and passes when the body contains one of the expected page shapes.
        /// Only a WebException, such as a timeout or an error HTTP status, causes a retry. Any
        /// response that arrives ends the loop, so a body without a match fails at once, and other
        /// exception types leave the method.
        /// </summary>
        private bool runWASTest() {
            bool testSucceeded = false;
            HttpWebResponse httpResponse = null;
            String errorMessage = "";
            for (int i = 0; i < retryCount ; i++) {
                String testRequestSummary = null;
                try {
                    HttpWebRequest testRequest = (HttpWebRequest)WebRequest.Create(portalUrl);
                    testRequest.Timeout = portalRequestTimeout;
                    testRequest.Host = hostname;
                    testRequest.Credentials = CredentialCache.DefaultCredentials;
                    httpResponse = (HttpWebResponse)testRequest.GetResponse();
                    StreamReader read = new StreamReader(httpResponse.GetResponseStream());
                    testRequestSummary = read.ReadToEnd();
                    read.Close();
                    read.Dispose();
                    // Success needs either the template-start marker or one of two script-redirect
                    // pages, each matched by a start and an end fragment that include exact CRLF
                    // line breaks.
                    testSucceeded = testRequestSummary.Contains("<!-- [SELVANOTemplateStart: redirectview.tpl] -->") || (testRequestSummary.Contains("<html><head>\r\n<script language=\"JavaScript\">\r\nself.location.replace(\"") && testRequestSummary.Contains("\");\r\n</script>\r\n</head>\r\n<body> </body></html>\r\n")) || (testRequestSummary.Contains("<!DOCTYPE html><html><head>\r\n<script type=\"text/javascript\">\r\nself.location.replace") && testRequestSummary.Contains("</script>\r\n</head>\r\n<body> </body></html>\r\n"));
                    break;
                } catch (WebException e) {
                    errorMessage = e.Message;
                    // Sleeps only when another attempt follows.
                    if (i < retryCount-1) { Thread.Sleep(retryDelay*(i+1)); }
                    continue;
                }
            }
            // The text carries only the last WebException's message.
            if (!testSucceeded) { errorDescription.Add("SELVANO Portal access test failed. " + errorMessage + "."); }
            return testSucceeded;
        }

        /// <summary>
        /// Follows the same pattern as runWASTest, but against webServiceUrl with its own timeout,
        /// and passes when the body holds the quoted phrase.
        /// </summary>
        private bool runWSTest() {
            bool testSucceeded = false;
            HttpWebResponse httpResponse = null;
            String errorMessage = "";
            for (int i = 0; i < retryCount; i++) {
                String testRequestSummary = null;
                try {
                    HttpWebRequest testRequest = (HttpWebRequest)WebRequest.Create(webServiceUrl);
                    testRequest.Timeout = webserviceRequestTimeout;
                    testRequest.Host = hostname;
                    testRequest.Credentials = CredentialCache.DefaultCredentials;
                    httpResponse = (HttpWebResponse)testRequest.GetResponse();
                    StreamReader read = new StreamReader(httpResponse.GetResponseStream());
                    testRequestSummary = read.ReadToEnd();
                    read.Close();
                    read.Dispose();
                    testSucceeded = testRequestSummary.Contains("You have created a service.");
                    break;
                } catch (WebException e) {
                    errorMessage = e.Message;
                    if (i < retryCount-1) { Thread.Sleep(retryDelay * (i + 1)); }
                    continue;
                }
            }
            if (!testSucceeded) { errorDescription.Add("SELVANO Web Service access test failed. " + errorMessage + "."); }
            return testSucceeded;
        }

        /// <summary>
        /// Stores the returned session id on success; on failure the recorded text comes from the
        /// last attempt only.
        /// </summary>
        private bool runWSLoginTest() {
            bool testSucceeded = false;
            String errorMessage = "";
            for (int i = 0; i < retryCount; i++) {
                try {
                    // Any exception from the WCF client, such as a communication error, fault or
                    // timeout, counts as a failed attempt.
                    webServiceSessionId = client.Authenticate(username, password);
                } catch (Exception e) {
                    errorMessage = "SELVANO Web Service login test failed. " + e.Message + ".";
                    if (i < retryCount-1) { Thread.Sleep(retryDelay * (i + 1)); }
                    continue;
                }
                testSucceeded = true;
                break;
            }
            if (!testSucceeded) { errorDescription.Add(errorMessage); }
            return testSucceeded;
        }

        /// <summary>
        /// Any return value counts as success; only an exception fails an attempt, and the query
        /// result is discarded.
        /// </summary>
        private bool runWSContentTest(String query, String errorMessage) {
            bool testSucceeded = false;
            for (int i = 0; i < retryCount; i++) {
                try {
                    client.QueryObjects(webServiceSessionId, query, "", "", "name", "");
                } catch (Exception e) {
                    // The parameter is reused, so each failed attempt appends its exception: after
                    // failures A then B the text reads "prefix A. B.".
                    errorMessage = errorMessage + " " + e.Message + ".";
                    if (i < retryCount-1) { Thread.Sleep(retryDelay * (i + 1)); }
                    continue;
                }
                testSucceeded = true;
                break;
            }
            if (!testSucceeded) { errorDescription.Add(errorMessage); }
            return testSucceeded;
        }

        /// <summary>
        /// Makes a single attempt without retry; an exception marks the run as failed.
        /// </summary>
        private bool runWSLogoutTest() {
            bool testSucceeded = true;
            String errorMessage = "";
            try {
                client.LogOff(webServiceSessionId);
            } catch (Exception e) {
                errorMessage = e.Message;
                testSucceeded = false;
                errorDescription.Add("SELVANO Web Service logout test failed. " + errorMessage + ".");
            }
            return testSucceeded;
        }

        /// <summary>
        /// Opens and immediately closes a plain TCP connection to the portal's host on the given
        /// port. The host comes from Uri.DnsSafeHost, so any port written in portalUrl is ignored.
        /// Any exception counts as a failed attempt.
        /// </summary>
        private bool runTCPConnectionTest(int port, String errorMessage) {
            bool testSucceeded = false;
            String exceptionMessage = "";
            for (int i = 0; i < retryCount; i++) {
                try {
                    TcpClient testConnection = new TcpClient(new Uri(portalUrl).DnsSafeHost, port);
                    testConnection.Close();
                    testSucceeded = true;
                    break;
                }
                catch (Exception e) {
                    exceptionMessage = e.Message;
                    if (i < retryCount-1) { Thread.Sleep(retryDelay * (i+1)); }
                    continue;
                }
            }
            // Combines the caller's prefix with the message of the last exception.
            if (!testSucceeded) { errorDescription.Add(errorMessage + " " + exceptionMessage + "."); }
            return testSucceeded;
        }
    }
}
