using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalleZa.Tests {
    [Collection("servers")]
    public class DatabaseTests {
        private readonly Servers servers;

        public DatabaseTests(Servers servers) {
            this.servers = servers;
        }

        [Fact]
        public void EachSiteIsLoggedThroughTheProcedure() {
            new CalleZaUser().Run("run", Servers.Configuration(servers.StandInSite("Acme", "http://localhost/portal", "http://localhost/selvanows")
                + Servers.Site("Bravo", "http://localhost/down", "http://localhost/downws"), servers.ConnectionString));
            // Expecting exactly two rows only holds while no other test passes a connection
            // string; the other tests use the empty default, so nothing else writes to the shared
            // RowsFile.
            String[][] rows = File.ReadAllLines(servers.RowsFile).Select(row => row.Split('\t')).ToArray();
            Assert.Equal(2, rows.Length);
            String[] up = rows.Single(row => row.Contains("@customer=Acme")), down = rows.Single(row => row.Contains("@customer=Bravo"));
            Assert.Equal(new[] { "LogSiteTest", "@customer=Acme", "@testResult=1" }, up.Take(3));
            Assert.Equal("@errorMessage=", up[4]);
            Assert.Equal("@testResult=0", down[2]);
            Assert.StartsWith("@errorMessage=Could not connect to Foundation server port ", down[4]);
            Assert.StartsWith("@testRunTime=", up[5]);
            // Both calls carry the same test run time, so one time stamp is expected for a whole
            // run.
            Assert.Equal(up[5], down[5]);
        }
    }
}
