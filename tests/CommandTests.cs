/*
 * Runs CalleZa.exe as a fresh user against the shared servers and checks how it handles unknown
 * commands, configuration files it cannot read, alert mails and the status listing. Each test
 * creates its own CalleZaUser, so stored site statuses never carry over between tests.
 */
using System;
using System.IO;
using Xunit;

namespace CalleZa.Tests {
    [Collection("servers")]
    public class CommandTests {
        private readonly Servers servers;

        public CommandTests(Servers servers) {
            this.servers = servers;
            // Empties the shared mailbox, so mails sent by earlier tests in the collection don't
            // count towards this test's assertions.
            servers.TakeMails();
        }

        [Fact]
        public void UnknownCommandIsRefused() {
            Assert.Contains("Unknown command.", new CalleZaUser().Run("check"));
        }

        [Fact]
        public void MissingOrEmptyConfigurationIsNotRead() {
            String empty = Path.Combine(Servers.TempFolder(), "empty.xml");
            File.WriteAllText(empty, "");
            // Appending ".missing" gives a path that does not exist, so the same message is
            // expected for a missing file and for an empty one.
            Assert.Contains("The configuration file could not be read", new CalleZaUser().Run("run", empty + ".missing"));
            Assert.Contains("The configuration file could not be read", new CalleZaUser().Run("run", empty));
        }

        [Fact]
        public void FailingSiteIsEmailedOnceAtHighPriority() {
            // The site gives no ports of its own. The root-level ports written by Configuration
            // come from ClosedPort, so nothing listens on them, which is why the expected error
            // names the Foundation server port.
            String configuration = Servers.Configuration(Servers.Site("Acme", "http://localhost/down", "http://localhost/downws"));
            CalleZaUser user = new CalleZaUser();
            user.Run("run", configuration);
            String mail = Assert.Single(servers.TakeMails());
            Assert.Contains("X-RcptTo: alerts@localhost, oncall@localhost", mail);
            Assert.Contains("Subject: Hosting monitor: Status of monitored sites changed", mail);
            Assert.Contains("X-Priority: 1", mail);
            Assert.Contains("ERROR ON: http://localhost/down (error: Could not connect to Foundation server port ", mail);
            // The same user, and so the same stored status, runs the same failing site again. No
            // mail is expected because the site's status has not changed.
            user.Run("run", configuration);
            Assert.Empty(servers.TakeMails());
        }

        [Fact]
        public void StatusListsFailingSitesUntilCleared() {
            CalleZaUser user = new CalleZaUser();
            // The address has a capital D, while the status check below looks for lowercase, so
            // the test expects the status listing to hold the address in lower case.
            user.Run("run", Servers.Configuration(Servers.Site("Acme", "http://localhost/Down", "http://localhost/downws")));
            Assert.Contains("http://localhost/down", user.Run("status"));
            Assert.Contains("All error statuses cleared", user.Run("clearerrors"));
            // After clearing, only the header remains: a CRLF after it and then a lone LF, exactly
            // as the test requires.
            Assert.Equal("Site statuses:\r\n\n", user.Run("status"));
        }
    }
}
