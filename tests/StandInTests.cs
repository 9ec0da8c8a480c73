using System;
using Xunit;

namespace CalleZa.Tests {
    [Collection("servers")]
    public class StandInTests {
        private readonly Servers servers;

        public StandInTests(Servers servers) {
            this.servers = servers;
            servers.TakeMails();
        }

        [Fact]
        public void WorkingSiteRecoversAtNormalPriority() {
            CalleZaUser user = new CalleZaUser();
            // Site adds no ports, so the closed root ports make this first run fail and send an
            // error mail.
            user.Run("run", Servers.Configuration(Servers.Site("Acme", "http://localhost/portal", "http://localhost/selvanows")));
            Assert.Contains("ERROR ON: http://localhost/portal", Assert.Single(servers.TakeMails()));
            user.Run("run", Servers.Configuration(servers.StandInSite("Acme", "http://localhost/portal", "http://localhost/selvanows")));
            String mail = Assert.Single(servers.TakeMails());
            Assert.Contains("error off: http://localhost/portal (tested: ", mail);
            Assert.DoesNotContain("X-Priority: 1", mail);
            Assert.DoesNotContain("http://localhost/portal", user.Run("status"));
        }

        [Fact]
        public void PortalUrlWithPortIsProbedOnItsHost() {
            CalleZaUser user = new CalleZaUser();
            String portal = "http://localhost:" + servers.PortalPort + "/portal";
            user.Run("run", Servers.Configuration(servers.StandInSite("Acme", portal, "http://localhost/selvanows")));
            // A working site with no earlier status is expected to produce no mail at all.
            Assert.Empty(servers.TakeMails());
            Assert.DoesNotContain(portal, user.Run("status"));
        }

        [Fact]
        public void WebServiceFailuresFailTheirSite() {
            new CalleZaUser().Run("run", Servers.Configuration(servers.StandInSite("Acme", "http://localhost/portal", "http://localhost/selvanows/")
                + servers.StandInSite("Bravo", "http://127.0.0.1/portal", "http://localhost/selvanows", "<qprauthentication>windows</qprauthentication>")));
            String mail = Assert.Single(servers.TakeMails());
            Assert.Contains("ERROR ON: http://localhost/portal (error: SELVANO Web Service login test failed.", mail);
            Assert.Contains("ERROR ON: http://127.0.0.1/portal (error: SELVANO Web Service Metrics data access test failed", mail);
        }

        [Fact]
        public void DisabledPartsAreNotTested() {
            CalleZaUser user = new CalleZaUser();
            user.Run("run", Servers.Configuration(Servers.Site("Acme", "http://localhost/portal", "http://localhost/nowebservice",
                "<foundationserverport>" + servers.StandInPorts[0] + "</foundationserverport><metricsdisabled>true</metricsdisabled>"
                + "<bizarchitecturedisabled>true</bizarchitecturedisabled><webservicedisabled>true</webservicedisabled>")));
            Assert.Empty(servers.TakeMails());
            Assert.DoesNotContain("http://localhost/portal", user.Run("status"));
        }

        [Fact]
        public void PagesWithoutTheirMarkersFail() {
            new CalleZaUser().Run("run", Servers.Configuration(servers.StandInSite("Acme", "http://localhost/selvanows", "http://localhost/selvanows")
                + servers.StandInSite("Bravo", "http://localhost/portal", "http://localhost/portal")));
            String mail = Assert.Single(servers.TakeMails());
            Assert.Contains("ERROR ON: http://localhost/selvanows (error: SELVANO Portal access test failed.", mail);
            Assert.Contains("ERROR ON: http://localhost/portal (error: SELVANO Web Service access test failed.", mail);
        }
    }
}
