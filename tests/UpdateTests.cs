/*
 * Tests the launcher's UpdatePackage against loopback Origin servers, using manifests signed with
 * the test release key. Envelope builds a signed manifest for the Installer bytes, taking the size
 * and SHA-256 from those bytes and the URL from the launcher's first update origin unless a test
 * overrides them. CheckRoutes must pass over a mirror that answers 404 and must reject a payload
 * changed after signing. Verify and SignedPackage must take only newer versions with an allowed
 * URL, a well-formed digest and an allowed size. DownloadFrom must resume a broken download on the
 * next mirror and keep only an installer whose digest matches.
 */
extern alias desktop;
extern alias launcher;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Data = launcher::VMMonitor.Data;
using Edition = launcher::VMMonitor.Edition;
using UpdatePackage = launcher::VMMonitor.UpdatePackage;

namespace VMMonitor.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// These 27 bytes are what the mirrors serve, and their length and digest go into every
        /// default envelope.
        /// </summary>
        private static readonly byte[] Installer = Encoding.ASCII.GetBytes("an installer of some length");
        private static readonly byte[] Digest = SHA256.Create().ComputeHash(Installer);

        /// <summary>
        /// Each argument left null is filled from Installer or from the launcher's first update
        /// origin, so a test changes only the field it is probing.
        /// </summary>
        private static string Envelope(string version = "9.1.0", int versionCode = 90, long? size = null, string sha256 = null, string url = null)
        {
            return Manifest.Sign(new
            {
                version, versionCode, size = size ?? Installer.Length,
                sha256 = sha256 ?? Manifest.Hex(Digest),
                url = url ?? Edition.UpdateOrigins[0] + "/downloads/VMMonitor-Windows-" + version + "-x64.msi"
            });
        }

        [Fact]
        public async Task CheckRoutesSkipsAMissingMirrorAndRefusesATamperedManifest()
        {
            string envelope = Envelope();
            string served = envelope;
            // The first origin answers 404 to everything. The second serves the current value of
            // served only at /v1/updates/windows, which also checks the path that CheckRoutes
            // requests.
            using (var missing = new Origin(context => Origin.Send(context, 404, new byte[0])))
            using (var mirror = new Origin(context => Origin.Send(context, context.Request.Url.AbsolutePath == "/v1/updates/windows" ? 200 : 404, Encoding.UTF8.GetBytes(served))))
            using (var client = new HttpClient())
            {
                // The 404 origin comes first, so a returned package shows that CheckRoutes moved
                // on to the next origin.
                var origins = new[] { missing.Address, mirror.Address };
                UpdatePackage package = await UpdatePackage.CheckRoutes(client, origins);
                Assert.Equal("9.1.0", package.Version);
                Assert.Equal(Installer.Length, package.Size);
                Assert.Equal(Digest, package.Digest);

                // One changed byte of the signed payload breaks the signature.
                var outer = Data.Parse(envelope);
                byte[] payload = Convert.FromBase64String((string)outer["payload"]);
                payload[10] ^= 1;
                outer["payload"] = Convert.ToBase64String(payload);
                // The mirror's handler reads served on every request, so reassigning it here makes
                // the next check receive the altered payload under the old signature.
                served = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(outer);
                await Assert.ThrowsAsync<CryptographicException>(() => UpdatePackage.CheckRoutes(client, origins));
            }
        }

        [Fact]
        public void VerifyTakesOnlyNewerPackagesWithinTheRules()
        {
            Assert.NotNull(UpdatePackage.Verify(Envelope()));
            // A version code or version string equal to the launcher's own is not newer, so Verify
            // gives null.
            Assert.Null(UpdatePackage.Verify(Envelope(versionCode: Data.VersionCode)));
            Assert.Null(UpdatePackage.Verify(Envelope(version: Data.Version)));
            Assert.Throws<InvalidDataException>(() => UpdatePackage.SignedPackage(Envelope(url: "https://elsewhere.invalid/downloads/VMMonitor-Windows-9.1.0-x64.msi")));
            Assert.Throws<InvalidDataException>(() => UpdatePackage.SignedPackage(Envelope(sha256: "not a digest")));
            // 536870913 bytes is one byte more than 512 MiB, and SignedPackage refuses it like the
            // foreign host and the malformed digest above.
            Assert.Throws<InvalidDataException>(() => UpdatePackage.SignedPackage(Envelope(size: 536870913L)));

            // A package under the desktop's update servers is one that the launcher may install too.
            string shared = Envelope(url: desktop::VMMonitor.Edition.UpdateOrigins[0] + "/downloads/VMMonitor-Windows-9.1.0-x64.msi");
            Assert.NotNull(UpdatePackage.SignedPackage(shared));
            Assert.NotNull(desktop::VMMonitor.UpdatePackage.SignedPackage(shared));
        }

        [Fact]
        public async Task DownloadResumesOnTheNextMirrorAndKeepsOnlyAVerifiedInstaller()
        {
            using (var fixture = new Fixture())
            using (var client = new HttpClient())
            {
                string folder = Path.Combine(fixture.Folder, "updates");
                // Set by the second mirror's handler to the Range header of the last request it
                // received.
                string range = null;
                // With 27 installer bytes, half is 13: the broken mirror sends bytes 0 to 12, then
                // the second mirror is asked for bytes=13- and answers 206 with the remaining 14
                // bytes.
                int half = Installer.Length / 2;
                // The first mirror announces the whole file but breaks off halfway.
                using (var broken = new Origin(context =>
                {
                    // Announcing the full length, flushing the half and then throwing makes Origin
                    // abort the response, so the client sees a short read, not a complete answer.
                    context.Response.ContentLength64 = Installer.Length;
                    context.Response.OutputStream.Write(Installer, 0, half);
                    context.Response.OutputStream.Flush();
                    throw new IOException();
                }))
                using (var mirror = new Origin(context =>
                {
                    range = context.Request.Headers["Range"];
                    // "bytes=13-" is reduced to 13, and a request without a Range header starts at
                    // 0 with a plain 200.
                    int from = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    if (from > 0) context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (Installer.Length - 1) + "/" + Installer.Length);
                    context.Response.StatusCode = from > 0 ? 206 : 200;
                    context.Response.ContentLength64 = Installer.Length - from;
                    context.Response.OutputStream.Write(Installer, from, Installer.Length - from);
                }))
                {
                    string file = await UpdatePackage.SignedPackage(Envelope()).DownloadFrom(client, new[] { broken.Address, mirror.Address }, null, CancellationToken.None);
                    // The second mirror must have been asked only for the part the broken mirror
                    // did not deliver.
                    Assert.Equal("bytes=" + half + "-", range);
                    Assert.Equal(Path.Combine(folder, Path.GetFileName(file)), file);
                    Assert.EndsWith(".msi", file);
                    Assert.Equal(Installer, File.ReadAllBytes(file));
                    // The updates folder must hold exactly the finished installer and no leftover
                    // partial file.
                    Assert.Equal(new[] { file }, Directory.GetFiles(folder));
                    File.Delete(file);

                    // 64 zeros form a well-formed digest, so SignedPackage accepts it, but it does
                    // not match the bytes that are downloaded.
                    var forged = UpdatePackage.SignedPackage(Envelope(sha256: new string('0', 64)));
                    await Assert.ThrowsAsync<CryptographicException>(() => forged.DownloadFrom(client, new[] { mirror.Address }, null, CancellationToken.None));
                    // The download that failed the digest check must not be left in the updates
                    // folder.
                    Assert.Empty(Directory.GetFiles(folder));
                }
            }
        }
    }
}
