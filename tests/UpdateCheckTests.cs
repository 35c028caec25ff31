extern alias launcher;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Edition = launcher::VMMonitor.Edition;
using UpdatePackage = launcher::VMMonitor.UpdatePackage;

namespace VMMonitor.Tests
{
    public class UpdateCheckTests
    {
        [Fact]
        public async System.Threading.Tasks.Task CheckRoutesSkipsAMissingMirrorAndRefusesATamperedManifest()
        {
            byte[] installer = Encoding.ASCII.GetBytes("installer");
            string envelope = Manifest.Sign(new
            {
                version = "9.1.0", versionCode = 90, size = installer.Length,
                sha256 = Manifest.Hex(SHA256.Create().ComputeHash(installer)),
                url = Edition.UpdateOrigins[0] + "/downloads/VMMonitor-Windows-9.1.0-x64.msi"
            });
            string served = envelope;
            using (var missing = new Origin(context => Origin.Send(context, 404, new byte[0])))
            using (var mirror = new Origin(context => Origin.Send(context, context.Request.Url.AbsolutePath == "/v1/updates/windows" ? 200 : 404, Encoding.UTF8.GetBytes(served))))
            using (var client = new HttpClient())
            {
                var origins = new[] { missing.Address, mirror.Address };
                UpdatePackage package = await UpdatePackage.CheckRoutes(client, origins);
                Assert.Equal("9.1.0", package.Version);
                Assert.Equal(installer.Length, package.Size);
                Assert.Equal(SHA256.Create().ComputeHash(installer), package.Digest);

                // One changed byte of the signed payload breaks the signature.
                var outer = launcher::VMMonitor.Data.Parse(envelope);
                byte[] payload = Convert.FromBase64String((string)outer["payload"]);
                payload[10] ^= 1;
                outer["payload"] = Convert.ToBase64String(payload);
                served = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(outer);
                await Assert.ThrowsAsync<CryptographicException>(() => UpdatePackage.CheckRoutes(client, origins));
            }
        }
    }
}
