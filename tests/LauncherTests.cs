/*
 * Tests the desktop's LauncherClient and the launcher's entry point. UpdateWhileRunning, called
 * with false inside a fixture profile, must answer "deferred". An unknown switch must make the
 * launcher exit with 2. LastCheckMessage must turn the launcher-result.json record in the profile
 * folder into text for an installed or failed check, and into an empty string for a deferred
 * check, an oversized record or a missing file.
 */
extern alias desktop;
extern alias launcher;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
using LauncherClient = desktop::VMMonitor.LauncherClient;

namespace VMMonitor.Tests
{
    public class LauncherTests
    {
        [Fact]
        public async Task UpdateWhileRunningDefersWhenTheLauncherMayNotMaintainAFixture()
        {
            using (new Fixture())
                Assert.Equal("deferred", await LauncherClient.UpdateWhileRunning(false, CancellationToken.None));
        }

        // "--worker" without its rendezvous also returns 2, but Program.Worker names UpdateSession,
        // whose fields are WPF types, so Mono can't compile it here.
        [Fact]
        public void LauncherRefusesAnUnknownSwitch()
        {
            var main = typeof(launcher::VMMonitor.Program).Assembly.EntryPoint;
            // The entry point is invoked through reflection with one known switch and one unknown
            // switch, and its return value is the exit code.
            Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--launch-only", "--bogus" } }));
        }

        [Fact]
        public void LastCheckMessageReadsTheRecordTheLauncherWrites()
        {
            using (var fixture = new Fixture())
            {
                string file = Path.Combine(fixture.Folder, "launcher-result.json");
                // Each call writes a fresh record with a new request id, then reads the message
                // back, so every assertion sees only its own status.
                string Message(string status, string padding = "")
                {
                    // The names UpdateSession.Work writes.
                    File.WriteAllText(file, new JavaScriptSerializer().Serialize(new
                    {
                        request = Guid.NewGuid().ToString("N"), status, version = "9.1.0", at = 1700000000, restart_required = false, padding
                    }));
                    return LauncherClient.LastCheckMessage();
                }
                Assert.StartsWith("Помощник установил версию 9.1.0 · ", Message("installed"));
                Assert.EndsWith("Проверка повторится автоматически.", Message("failed"));
                Assert.Equal("", Message("deferred"));
                // 16384 characters of padding make the record big enough that, like a missing
                // file, it yields no message.
                Assert.Equal("", Message("installed", new string('x', 16384)));
                File.Delete(file);
                Assert.Equal("", LauncherClient.LastCheckMessage());
            }
        }
    }
}
