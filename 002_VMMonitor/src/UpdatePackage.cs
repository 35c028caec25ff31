/*
 * Fetches a signed update manifest from a list of mirror origins, checks its RSA signature against
 * a public key embedded in the assembly, then downloads and hashes the installer it describes.
 * CheckMirrors walks the origins in order and hands each response body to Verify, which goes
 * through SignedPackage. The resulting instance carries the size, SHA-256 digest and path that
 * DownloadFrom later uses to fetch, resume and check the file. Transport failures move on to the
 * next origin, while signature and manifest format errors end the search. StartInstaller launches
 * msiexec on a file that DownloadFrom has returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VMMonitor
{
    /// <summary>
    /// One instance describes a single release taken from a verified manifest; its fields are
    /// filled in by SignedPackage.
    /// </summary>
    internal sealed class UpdatePackage
    {
        /// <summary>
        /// Upper bound on the declared installer size: 536870912 bytes is 512 MiB.
        /// </summary>
        const long Limit = 536870912L;
        /// <summary>
        /// Shared by checks and downloads that do not pass their own client; each request gives up
        /// after 60 seconds, in addition to the per-call cancellation tokens.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(Edition.UpdateHandler()) { Timeout = TimeSpan.FromSeconds(60) };
        public string Version;
        public Uri Url;
        /// <summary>
        /// Expected SHA-256 of the installer, 32 bytes parsed from the manifest's hex text.
        /// </summary>
        public byte[] Digest;
        public long Size;
        /// <summary>
        /// Must be positive; Verify compares it with the running build's code alongside Version.
        /// </summary>
        public int VersionCode;

        /// <summary>
        /// Builds the RSA key from the embedded PEM by walking its DER structure by hand: an outer
        /// SEQUENCE, an algorithm SEQUENCE that is read and discarded, a BIT STRING, and inside it
        /// a SEQUENCE holding the modulus and the exponent.
        /// </summary>
        private static RSAParameters PublicKey()
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-public.pem"))
            using (StreamReader reader = new StreamReader(resource))
            {
                // Removing the armour lines leaves base64 broken by line breaks, which
                // Convert.FromBase64String skips as whitespace.
                string text = reader.ReadToEnd().Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "");
                MemoryStream stream = new MemoryStream(Field(new MemoryStream(Convert.FromBase64String(text)), 48));
                Field(stream, 48);
                // The first byte of BIT STRING content counts unused bits, and it must be zero for
                // a key.
                MemoryStream wrapped = new MemoryStream(Field(stream, 3));
                if (wrapped.ReadByte() != 0) throw new CryptographicException();
                MemoryStream contents = new MemoryStream(Field(wrapped, 48));
                // The modulus comes before the exponent in the inner sequence, so the two Integer
                // reads must stay in this order.
                return new RSAParameters { Modulus = Integer(contents), Exponent = Integer(contents) };
            }
        }

        /// <summary>
        /// Reads a DER INTEGER (tag 2) and drops one leading zero byte, which DER adds when the top
        /// bit is set to keep the number positive; RSAParameters wants plain unsigned big-endian
        /// bytes, so 00 C3 ... becomes C3 ...
        /// </summary>
        private static byte[] Integer(Stream s)
        {
            byte[] bytes = Field(s, 2);
            return bytes.Length > 1 && bytes[0] == 0 ? bytes.Skip(1).ToArray() : bytes;
        }

        /// <summary>
        /// Reads one DER tag-length-value item with the expected tag and returns its value bytes,
        /// leaving the stream just past it. A length byte below 128 is the length itself; otherwise
        /// its low bits give the count of following length bytes, limited here to one to three. For
        /// example 82 01 0A means two length bytes and a length of 266. The remaining-bytes check
        /// uses Length and Position, so the stream must be seekable, as the MemoryStreams passed in
        /// are.
        /// </summary>
        private static byte[] Field(Stream s, int tag)
        {
            if (s.ReadByte() != tag) throw new CryptographicException("Некорректный ключ обновлений.");
            int length = s.ReadByte();
            if (length >= 128)
            {
                int octets = length - 128;
                if (octets < 1 || octets > 3) throw new CryptographicException();
                length = 0;
                for (int i = 0; i < octets; i++)
                {
                    int value = s.ReadByte();
                    if (value < 0) throw new EndOfStreamException();
                    length = (length << 8) | value;
                }
            }
            // A missing length byte leaves length at -1, which this check also rejects.
            if (length < 0 || length > s.Length - s.Position) throw new EndOfStreamException();
            byte[] bytes = new byte[length];
            if (s.Read(bytes, 0, length) != length) throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// Buffers a response body in memory and refuses to grow past limit bytes; with the 32768
        /// limit used for manifests, eight full 4096-byte reads fit exactly and one more byte
        /// throws.
        /// </summary>
        private static async Task<byte[]> ReadBounded(HttpContent content, int limit, CancellationToken cancellation)
        {
            using (Stream source = await content.ReadAsStreamAsync())
            using (MemoryStream result = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int count;
                while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0)
                {
                    // Checked before writing, so the oversized chunk is never appended to the
                    // result.
                    if (result.Length + count > limit)
                        throw new InvalidDataException("Манифест превышает лимит.");
                    result.Write(buffer, 0, count);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Parses a JSON envelope with base64 payload and signature, verifies the signature over
        /// the exact payload bytes with RSA PKCS#1 v1.5 and SHA-256, and only then parses the
        /// payload as JSON and validates each field. Any failure throws, so a returned instance has
        /// a positive version code, a size in 1..Limit, an absolute URL accepted by
        /// Edition.PackageUrl and a 32-byte digest.
        /// </summary>
        internal static UpdatePackage SignedPackage(string envelope)
        {
            Dictionary<string, object> outer = Data.Parse(envelope);
            byte[] payload = Convert.FromBase64String(Data.L(outer, "payload", ""));
            byte[] signature = Convert.FromBase64String(Data.L(outer, "signature", ""));
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(PublicKey());
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("Не удалось подтвердить подпись обновления.");
            }
            // Strict UTF-8 decoding throws on invalid byte sequences instead of substituting
            // replacement characters.
            Dictionary<string, object> d = Data.Parse(new UTF8Encoding(false, true).GetString(payload));
            System.Version version;
            int code;
            long size;
            Uri url;
            // Numeric fields come back from Data.L as text and are parsed here, so each must be
            // present and well-formed.
            if (!System.Version.TryParse(Data.L(d, "version", ""), out version) ||
                !int.TryParse(Data.L(d, "versionCode", ""), out code) ||
                code <= 0 ||
                !long.TryParse(Data.L(d, "size", ""), out size) ||
                size <= 0 || size > Limit)
                throw new InvalidDataException("Некорректная версия или размер обновления.");
            if (!Uri.TryCreate(Data.L(d, "url", ""), UriKind.Absolute, out url) || !Edition.PackageUrl(url, version))
                throw new InvalidDataException("Некорректный адрес установщика.");
            string hash = Data.L(d, "sha256", "");
            // Exactly 64 hex characters, in either case, decode to the 32 bytes of a SHA-256
            // value.
            if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
                throw new InvalidDataException("Некорректная контрольная сумма.");
            return new UpdatePackage
            {
                Version = version.ToString(), VersionCode = code, Url = url, Size = size,
                Digest = Enumerable.Range(0, 32).Select(i => Convert.ToByte(hash.Substring(i * 2, 2), 16)).ToArray()
            };
        }

        /// <summary>
        /// Returns the package only when both the version code and the version number are strictly
        /// greater than the running build's Data values; an equal or older release gives null,
        /// while envelope problems still throw from SignedPackage.
        /// </summary>
        internal static UpdatePackage Verify(string envelope)
        {
            UpdatePackage p = SignedPackage(envelope);
            return p.VersionCode > Data.VersionCode && new System.Version(p.Version) > new System.Version(Data.Version) ? p : null;
        }

        public static Task<UpdatePackage> Check() { return Check(CancellationToken.None); }

        public static Task<UpdatePackage> Check(CancellationToken cancellation)
        {
            // Manual checks allow each origin 10 seconds.
            return CheckMirrors(Http, Edition.UpdateOrigins, cancellation, TimeSpan.FromSeconds(10));
        }

        internal static Task<UpdatePackage> CheckAtStartup(CancellationToken cancellation)
        {
            // The startup path allows each origin only 1.5 seconds before moving to the next.
            return CheckMirrors(Http, Edition.UpdateOrigins, cancellation, TimeSpan.FromMilliseconds(1500));
        }

        /// <summary>
        /// Same search as Check, but with a caller-supplied client and origin list and no
        /// cancellation.
        /// </summary>
        internal static Task<UpdatePackage> CheckRoutes(HttpClient client, string[] origins) { return CheckMirrors(client, origins, CancellationToken.None, TimeSpan.FromSeconds(10)); }

        /// <summary>
        /// Tries origins in order and returns the first verified newer package, or null when every
        /// origin answered 204 or 404 or offered nothing newer. Each attempt runs under a token
        /// linked to the caller's and cancelled after routeTimeout.
        /// </summary>
        internal static async Task<UpdatePackage> CheckMirrors(HttpClient client, string[] origins, CancellationToken cancellation, TimeSpan routeTimeout)
        {
            for (int route = 0; route < origins.Length; ++route)
            {
            try
            {
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    cancellation.ThrowIfCancellationRequested();
                    deadline.CancelAfter(routeTimeout);
                    using (HttpResponseMessage response = await client.GetAsync(origins[route] + "/v1/updates/windows", HttpCompletionOption.ResponseHeadersRead, deadline.Token))
                    using (deadline.Token.Register(response.Dispose))
                    {
                        // 204 and 404 mean this origin publishes no update; continue leaves the
                        // usings and tries the next origin.
                        if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound) continue;
                        response.EnsureSuccessStatusCode();
                        const int limit = 32768;
                        byte[] body = await ReadBounded(response.Content, limit, deadline.Token);
                        // A bad signature or an invalid manifest throws here, and those exception
                        // types are not transport errors, so they end the search instead of
                        // falling through to another mirror.
                        UpdatePackage package = Verify(Encoding.UTF8.GetString(body));
                        // A null result, meaning an equal or older release, moves on to the next
                        // origin.
                        if (package != null) return package;
                    }
                }
            }
            catch (Exception) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
            catch (Exception exception) when (!cancellation.IsCancellationRequested && route + 1 < origins.Length && TransportError(exception)) { }
            }
            return null;
        }

        /// <summary>
        /// Separates failures to deliver data from bad content; ObjectDisposedException arises when
        /// a deadline disposes a response mid-read.
        /// </summary>
        private static bool TransportError(Exception ex)
        {
            return ex is HttpRequestException || ex is IOException || ex is OperationCanceledException ||
                ex is ObjectDisposedException || ex is WebException;
        }

        /// <summary>
        /// Best-effort delete: a locked or forbidden file stays behind without an error, and
        /// File.Delete does not fail for a file that does not exist.
        /// </summary>
        internal static void RemoveTemporary(string path)
        { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

        /// <summary>
        /// Throttles progress to one callback per 80 ms but lets the first (0) and last (total)
        /// values through, so the display starts and ends exactly; the stopwatch restarts only when
        /// a report is sent.
        /// </summary>
        private static void Report(IProgress<UpdateTransfer> progress, Stopwatch interval, bool verifying, long bytes, long total)
        {
            if (bytes == 0 || bytes == total || interval.ElapsedMilliseconds >= 80)
            {
                if (progress != null) progress.Report(new UpdateTransfer(verifying, bytes));
                interval.Restart();
            }
        }

        /// <summary>
        /// Downloads from the same origins used for the manifest check, through the shared client.
        /// </summary>
        public Task<string> DownloadVerified(IProgress<UpdateTransfer> progress, CancellationToken cancellation)
        { return DownloadFrom(Http, Edition.UpdateOrigins, progress, cancellation); }

        /// <summary>
        /// Fetches the installer from one address into the staged file, resuming from whatever an
        /// earlier route already wrote there. An idle token cancels the request after 15 seconds
        /// without data, and each chunk read pushes that deadline back.
        /// </summary>
        private async Task Receive(HttpClient client, Uri address, string staged, byte[] buffer, IProgress<UpdateTransfer> progress, Stopwatch interval, CancellationToken token)
        {
            using (FileStream output = new FileStream(staged, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, buffer.Length, true))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address))
            using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                long received = output.Length;
                // A staged file already at or beyond the full size is discarded and the download
                // restarts from zero.
                if (received >= Size)
                {
                    output.SetLength(0);
                    received = 0;
                }
                // Resume request: with Size 1000 and 400 bytes staged, this asks for bytes 400
                // onward.
                if (received > 0)
                    request.Headers.Range = new RangeHeaderValue(received, null);
                idle.CancelAfter(TimeSpan.FromSeconds(15));
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false))
                using (idle.Token.Register(response.Dispose))
                {
                    response.EnsureSuccessStatusCode();
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                        // The partial response must cover exactly the missing tail, which in the
                        // example above is bytes 400-999 of 1000.
                        if (range == null || range.Unit != "bytes" || range.From != received || range.To != Size - 1 || range.Length != Size)
                            throw new InvalidDataException("Сервер прислал другой диапазон установщика.");
                    }
                    else if (response.StatusCode == HttpStatusCode.OK) { received = 0; output.SetLength(0); }
                    else throw new InvalidDataException("Сервер не передал установщик.");
                    // Content-Length, when present, must equal what remains, 600 in the example.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != Size - received)
                        throw new InvalidDataException("Размер файла на сервере не совпадает с манифестом.");
                    output.Position = received;
                    Report(progress, interval, false, received, Size);
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false)) > 0)
                        {
                            idle.CancelAfter(TimeSpan.FromSeconds(15));
                            received += count;
                            // Throws as soon as the server sends more than the manifest size,
                            // before those bytes are written.
                            if (received > Size) throw new InvalidDataException("Размер файла превышает указанный в манифесте.");
                            // Writes observe only the overall token, not the idle one.
                            await output.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                            Report(progress, interval, false, received, Size);
                        }
                    }
                    // A stream that ends early throws EndOfStreamException, an IOException, which
                    // DownloadFrom treats as a transport error and retries on the next origin with
                    // a Range request.
                    if (received != Size) throw new EndOfStreamException("Сервер прервал загрузку установщика.");
                }
            }
        }

        /// <summary>
        /// Clears earlier staged files, downloads into a fresh GUID-named .part file across the
        /// origins in order, hashes the result, and renames it to .msi only when size and SHA-256
        /// match the manifest. The whole call is limited to 15 minutes.
        /// </summary>
        internal async Task<string> DownloadFrom(HttpClient client, string[] origins, IProgress<UpdateTransfer> progress, CancellationToken cancellation)
        {
            string folder = Path.Combine(Data.DirectoryPath, "updates");
            Directory.CreateDirectory(folder);
            Guid guid;
            // Only names that parse as a 32-digit GUID in "N" form are removed; other files in the
            // folder are left alone.
            foreach (string leftover in Directory.EnumerateFiles(folder, "*.part"))
            { if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(leftover), "N", out guid)) RemoveTemporary(leftover); }
            string staged = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
            // Same GUID name with an .msi extension in the same folder, so the final move is a
            // rename.
            string file = Path.ChangeExtension(staged, ".msi");
            var interval = Stopwatch.StartNew();
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
            deadline.CancelAfter(TimeSpan.FromMinutes(15));
            CancellationToken token = deadline.Token;
            // Any error raised while the token is cancelled, including expiry of the 15-minute
            // deadline, surfaces as OperationCanceledException, and the staged file is deleted on
            // every exit path.
            try
            {
                // 64 KiB buffer shared by the download and the hashing pass.
                const int chunk = 1 << 16;
                var buffer = new byte[chunk];
                Report(progress, interval, false, 0, Size);
                for (int route = 0; route < origins.Length; ++route)
                {
                    token.ThrowIfCancellationRequested();
                    // Each route joins an origin with the manifest URL's path; a route that fails
                    // midway leaves its bytes in the staged file for the next route to resume. The
                    // last origin's error, and any non-transport error, escapes the loop.
                    try { await Receive(client, new Uri(origins[route] + Url.AbsolutePath), staged, buffer, progress, interval, token).ConfigureAwait(false); break; }
                    catch (Exception exception) when (route + 1 < origins.Length && !token.IsCancellationRequested && TransportError(exception))
                    { }
                }
                token.ThrowIfCancellationRequested();
                // Switches the display to the verifying phase, counting again from zero.
                Report(progress, interval, true, 0, Size);
                using (FileStream input = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read, chunk, true))
                using (var hash = SHA256.Create())
                {
                    long verified = 0;
                    int count;
                    // The file is read back from disk rather than hashed while downloading, so
                    // bytes written by earlier routes are covered as well.
                    while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0)
                    {
                        hash.TransformBlock(buffer, 0, count, buffer, 0);
                        verified += count;
                        Report(progress, interval, true, verified, Size);
                    }
                    // An empty final block completes the computation so hash.Hash can be read.
                    hash.TransformFinalBlock(buffer, 0, 0);
                    if (verified != Size || !hash.Hash.SequenceEqual(Digest))
                        throw new CryptographicException("Контрольная сумма установщика не совпала.");
                }
                token.ThrowIfCancellationRequested();
                // The finally block still calls RemoveTemporary on staged, which after this move
                // no longer exists.
                File.Move(staged, file);
                return file;
            }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            finally { RemoveTemporary(staged); }
            }
        }

        /// <summary>
        /// Starts msiexec from the system directory with a passive UI and restart suppressed,
        /// passing VMRESTART=1 as a property, and returns without waiting; the process object is
        /// disposed at once.
        /// </summary>
        internal static void StartInstaller(string file)
        {
            string arguments = "/i \"" + file + "\" /passive /norestart REBOOT=ReallySuppress VMRESTART=1";
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), arguments);
            info.UseShellExecute = false;
            using (Process process = Process.Start(info)) { if (process == null) throw new IOException("Не удалось запустить Windows Installer."); }
        }
    }
}
