/*
 * Test helpers that run a PilotServer in-process and build listener clients for it. StandInServer
 * copies the repository's seed database, starts the app on a free local port, and hands out
 * desktop sessions and listener settings for that address. It can stop and restart on the same
 * address, and its WaitFor polls a condition until a deadline.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ascon.Pilot.Common.Connection;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using PilotClient;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;
using Xunit;

namespace PilotFilesListener.Tests
{
    /// <summary>Tests that start a Client share its storage folder, so they run one at a time.</summary>
    [CollectionDefinition("listener", DisableParallelization = true)]
    public class ListenerCollection { }

    /// <summary>The stand-in server in the test process, seeded with a new database id so each gets its own journal.</summary>
    internal sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// Folder the tests upload sources into and expect converted results beside.
        /// </summary>
        public static readonly Guid FolderId = Guid.Parse("20000000-0000-0000-0000-000000000002");
        private readonly string _seed;
        private WebApplication _app;

        public StandInServer(string seed = null)
        {
            _seed = seed;
            // With no seed given, the repository database is copied with a new DatabaseId to a
            // temporary file.
            if (_seed == null)
            {
                var json = JObject.Parse(File.ReadAllText(Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "PilotServer", "database.json")));
                json["DatabaseId"] = Guid.NewGuid();
                _seed = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
                File.WriteAllText(_seed, json.ToString());
            }
            // Port 0 lets the system pick a free port. The real address is read back into Url
            // after start.
            Start("http://127.0.0.1:0");
        }

        public string Url { get; private set; }

        /// <summary>
        /// Can be called again after Stop with the old Url, so a client reconnects to the address
        /// it already knows.
        /// </summary>
        public void Start(string url)
        {
            _app = PilotServer.Program.Build(new[] { "--urls", url, "--seed", _seed });
            _app.StartAsync().Wait();
            Url = _app.Urls.First();
        }

        public void Stop() => _app.StopAsync().Wait();

        public DesktopSession Session(string password = "admin") => new DesktopSession(Url, "demo", "admin", password);

        public ListenerSettings Settings(string password = "admin") => new ListenerSettings
        {
            ChunkSize = 1000,
            ConnectionParams = new ConnectionParams { Server = Url, Database = "demo", UserName = "admin", Password = password }
        };

        /// <summary>A Client as the program makes it, with the converters found in the test's folder.</summary>
        public static Client Listener(OperationManagerFactory factory) =>
            new Client(Logger.Instance, new ConvertersImporter().GetConverters(), factory);

        /// <summary>
        /// Polls every 100 ms and fails the test with "timed out" once the deadline passes.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
            // Deletes the seed file, including one passed in by the caller.
            File.Delete(_seed);
        }
    }
}
