using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Tests change process-wide environment variables, so none run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VMMonitor.Tests
{
    /// <summary>
    /// A loopback HTTP origin that answers every request with the given handler.
    /// </summary>
    internal sealed class Origin : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Address;

        public Origin(Action<HttpListenerContext> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    try { handle(context); context.Response.Close(); }
                    catch (Exception) { context.Response.Abort(); }
                }
            });
        }

        public static void Send(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// A fixture profile: VMMON_DESKTOP_DATA points at a new temporary folder. Every variable set
    /// through it gets its old value back, and the folder is removed, on Dispose.
    /// </summary>
    internal sealed class Fixture : IDisposable
    {
        private readonly System.Collections.Generic.Dictionary<string, string> saved = new System.Collections.Generic.Dictionary<string, string>();
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public Fixture()
        {
            System.IO.Directory.CreateDirectory(Folder);
            Set("VMMON_DESKTOP_DATA", Folder);
        }

        public void Set(string name, string value)
        {
            if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            System.IO.Directory.Delete(Folder, true);
        }
    }

    internal static class Manifest
    {
        /// <summary>
        /// A signed envelope as the update server sends it: the payload and its RSA-SHA256
        /// signature by the development release key, both in base64.
        /// </summary>
        public static string Sign(object manifest)
        {
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
            using (var key = typeof(Manifest).Assembly.GetManifestResourceStream("test-release-key.xml"))
            using (var reader = new System.IO.StreamReader(key))
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(reader.ReadToEnd());
                byte[] signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
            }
        }

        public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
}
