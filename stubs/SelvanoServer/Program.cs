// Stand-in for the SELVANO suite's servers, for trying and testing CalleZa; it is not the suite.
// Usage: SelvanoServer.exe PORTALURL WEBSERVICEURL FOUNDATIONPORT METRICSPORT BIZARCHITECTUREPORT
// It serves the portal page and the web service page on the ports of their URLs, hosts the web
// service at WEBSERVICEURL/wshttp, and accepts TCP connections on the three server ports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using SELVANO.SELVANOSuite.CalleZa.SELVANOWebService;

namespace SelvanoServer {
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Service : IService {
        private readonly HashSet<String> sessions = new HashSet<String>();

        public String Authenticate(String username, String password) {
            String sessionId = Guid.NewGuid().ToString();
            lock (sessions) { sessions.Add(sessionId); }
            return sessionId;
        }

        public String QueryObjects(String sessionId, String query, String criteria, String sortBy, String attributes, String options) {
            lock (sessions) {
                if (!sessions.Contains(sessionId)) { throw new FaultException("Unknown session."); }
            }
            return "<objects query=\"" + System.Security.SecurityElement.Escape(query) + "\" attributes=\"" + System.Security.SecurityElement.Escape(attributes) + "\"/>";
        }

        public void LogOff(String sessionId) {
            lock (sessions) {
                if (!sessions.Remove(sessionId)) { throw new FaultException("Unknown session."); }
            }
        }
    }

    public static class Program {
        public static void Main(String[] args) {
            Uri portal = new Uri(args[0]), webService = new Uri(args[1]);
            ServiceHost host = new ServiceHost(new Service());
            host.AddServiceEndpoint(typeof(IService), new WSHttpBinding(SecurityMode.None), webService + "/wshttp");
            host.Open();
            HttpListener pages = new HttpListener();
            foreach (int port in new[] { portal.Port, webService.Port }.Distinct()) {
                pages.Prefixes.Add("http://*:" + port + "/");
            }
            pages.Start();
            foreach (String port in args.Skip(2)) {
                TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(port));
                listener.Start();
                new Thread(() => { while (true) { listener.AcceptTcpClient().Close(); } }).Start();
            }
            while (true) {
                HttpListenerContext context = pages.GetContext();
                String path = context.Request.Url.AbsolutePath.TrimEnd('/');
                String page = path == portal.AbsolutePath.TrimEnd('/') ? "<!-- [SELVANOTemplateStart: redirectview.tpl] -->"
                    : path == webService.AbsolutePath.TrimEnd('/') ? "You have created a service." : null;
                if (page == null) {
                    context.Response.StatusCode = 404;
                    page = "Not found";
                }
                byte[] body = Encoding.UTF8.GetBytes("<html><body>" + page + "</body></html>");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
