// Stand-in for the monitoring agent (agent\VMMonitorAgent.exe), which is not in this repository.
// It answers the desktop's HTTP requests from memory: it measures this machine's CPU (overall and
// per logical processor) and memory load, keeps pairing, devices, the journal, support messages
// and started programs, and takes the phone's part through plain POSTs under /phone/. It reads no
// sensors, enforces no limits, has no GPU control, relays nothing and shuts nothing down.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VMMonitor
{
    internal static class Agent
    {
        private sealed class Failure : Exception
        {
            public readonly int Status;
            public Failure(int status, string message) : base(message) { Status = status; }
        }

        private static readonly object Gate = new object();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly Dictionary<string, long> Ranges = new Dictionary<string, long>
        {
            { "hour", 3600 }, { "day", 86400 }, { "week", 604800 }, { "month", 2592000 }, { "year", 31536000 }
        };
        private static int port;
        private static string token;
        private static Dictionary<string, object> invite;
        private static Dictionary<string, object> powerTimer;
        private static Dictionary<string, object> lastLocate;
        private static bool controlEnabled;
        private static int historyRevision = 1;
        private static readonly List<Dictionary<string, object>> Pending = new List<Dictionary<string, object>>();
        private static readonly List<Dictionary<string, object>> Devices = new List<Dictionary<string, object>>();
        private static readonly List<Dictionary<string, object>> Audit = new List<Dictionary<string, object>>();
        private static readonly List<Dictionary<string, object>> Messages = new List<Dictionary<string, object>>();
        private static readonly List<Dictionary<string, object>> Samples = new List<Dictionary<string, object>>();
        private static readonly Dictionary<Dictionary<string, object>, Process> Targets = new Dictionary<Dictionary<string, object>, Process>();

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static int Main(string[] args)
        {
            // This stand-in changes no system settings, so there is nothing to restore.
            if (args.Contains("--restore-before-uninstall")) return 0;
            if (!int.TryParse(Environment.GetEnvironmentVariable("PCMON_PORT"), out port) || port <= 0 || port > 65535) port = 18764;
            token = Environment.GetEnvironmentVariable("PCMON_TOKEN") ?? "";
            // The agent lives only as long as the desktop that started it.
            Process parent;
            try { parent = Process.GetProcessById(int.Parse(Environment.GetEnvironmentVariable("PCMON_PARENT_PID") ?? "")); }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException) { return 1; }
            // Polled, because Mono's WaitForExit does not wait for a process that is not its child.
            new Thread(() => { while (!parent.HasExited) Thread.Sleep(1000); Environment.Exit(0); }) { IsBackground = true }.Start();
            new Thread(Sample) { IsBackground = true }.Start();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private static string Id() => Guid.NewGuid().ToString("N");

        private static void Sample()
        {
            PerformanceCounter cpu = null;
            try { cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpu.NextValue(); }
            catch (Exception) { cpu = null; }
            PerformanceCounter[] cores = null;
            try
            {
                cores = Enumerable.Range(0, Environment.ProcessorCount).Select(n => new PerformanceCounter("Processor", "% Processor Time", n.ToString())).ToArray();
                foreach (var core in cores) core.NextValue();
            }
            catch (Exception) { cores = null; }
            var memory = new Microsoft.VisualBasic.Devices.ComputerInfo();
            while (true)
            {
                Thread.Sleep(5000);
                // A value the platform can't give is left out.
                var sample = new Dictionary<string, object> { { "ts", Now }, { "count", 1 } };
                try { if (cpu != null) sample["cpu_percent"] = Math.Round(cpu.NextValue(), 1); } catch (Exception) { }
                try { if (cores != null) sample["details"] = new Dictionary<string, object> { { "cpu", cores.Select(core => Math.Round(core.NextValue(), 1)).ToList() } }; } catch (Exception) { }
                try { sample["ram_percent"] = Math.Round(100.0 * (memory.TotalPhysicalMemory - memory.AvailablePhysicalMemory) / memory.TotalPhysicalMemory, 1); } catch (Exception) { }
                lock (Gate)
                {
                    Samples.Add(sample);
                    Samples.RemoveAll(row => (long)row["ts"] < Now - Ranges["year"]);
                }
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                int status = 200;
                object answer;
                try
                {
                    string head = ReadHead(stream);
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] request = lines[0].Split(' ');
                    var headers = lines.Skip(1).Where(line => line.Contains(':'))
                        .ToDictionary(line => line.Substring(0, line.IndexOf(':')).Trim().ToLowerInvariant(), line => line.Substring(line.IndexOf(':') + 1).Trim());
                    int length = headers.TryGetValue("content-length", out string value) ? int.Parse(value) : 0;
                    byte[] body = new byte[length];
                    for (int read = 0; read < length;)
                    {
                        int count = stream.Read(body, read, length - read);
                        if (count <= 0) throw new Failure(400, "Запрос оборван.");
                        read += count;
                    }
                    var data = length > 0 ? Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)) : null;
                    string[] target = request[1].Split(new[] { '?' }, 2);
                    var query = target.Length > 1
                        ? target[1].Split('&').Select(pair => pair.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "")
                        : new Dictionary<string, string>();
                    string path = target[0];
                    if (path.StartsWith("/desktop/"))
                    {
                        if (!headers.TryGetValue("authorization", out string bearer) || token.Length == 0 || bearer != "Bearer " + token)
                            throw new Failure(401, "Нет доступа к агенту.");
                        lock (Gate) answer = Desktop(request[0], path.Substring("/desktop/".Length), query, data ?? new Dictionary<string, object>());
                    }
                    else if (path.StartsWith("/phone/") && request[0] == "POST")
                        lock (Gate) answer = Phone(path.Substring("/phone/".Length), data ?? new Dictionary<string, object>());
                    else throw new Failure(404, "Неизвестный запрос.");
                }
                catch (Failure failure) { status = failure.Status; answer = new { detail = failure.Message }; }
                // The desktop hung up before its request was whole: nobody waits for an answer.
                catch (IOException) { return; }
                catch (Exception ex) { status = 400; answer = new { detail = "Некорректный запрос: " + ex.Message }; }
                // The answer holds the live lists, so it is written out under the same lock.
                byte[] text;
                lock (Gate) text = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : status == 404 ? "Not Found" : "Bad Request";
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + text.Length + "\r\nConnection: close\r\n\r\n");
                try { stream.Write(header, 0, header.Length); stream.Write(text, 0, text.Length); }
                catch (IOException) { }
            }
        }

        private static string ReadHead(Stream stream)
        {
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 4] != '\r' || head[head.Count - 3] != '\n' || head[head.Count - 2] != '\r' || head[head.Count - 1] != '\n')
            {
                int next = stream.ReadByte();
                if (next < 0 || head.Count > 65536) throw new IOException();
                head.Add((byte)next);
            }
            return Encoding.ASCII.GetString(head.ToArray());
        }

        private static void Record(string action, object device = null)
        {
            Audit.Add(new Dictionary<string, object> { { "ts", Now }, { "action", action }, { "device", device } });
        }

        private static Dictionary<string, object> Find(List<Dictionary<string, object>> rows, object id, string missing)
        {
            return rows.FirstOrDefault(row => Equals(row["id"], id)) ?? throw new Failure(404, missing);
        }

        private static Dictionary<string, object> Ok() => new Dictionary<string, object> { { "ok", true } };

        private static void Expire()
        {
            // A timer whose deadline has passed just ends; the stand-in shuts nothing down.
            if (powerTimer != null && (long)powerTimer["deadline"] <= Now) powerTimer = null;
            // One-hour access ends when its hour has passed.
            Devices.RemoveAll(device => device["access_expires_at"] is long end && end <= Now);
            foreach (var ended in Targets.Where(pair => { try { return pair.Value.HasExited; } catch (Exception) { return true; } }).Select(pair => pair.Key).ToList())
                Targets.Remove(ended);
        }

        private static void LiftLimits()
        {
            foreach (var row in Targets.Keys) { row["cpu"] = 0; row["ram"] = 0; }
        }

        private static object Desktop(string method, string path, Dictionary<string, string> query, Dictionary<string, object> data)
        {
            Expire();
            string[] parts = path.Split('/');
            switch (path)
            {
                case "status":
                case "tray-status":
                    var status = new Dictionary<string, object>
                    {
                        { "control_enabled", controlEnabled }, { "pending", Pending }
                    };
                    if (powerTimer != null) status["power_timer"] = powerTimer;
                    if (lastLocate != null) status["last_locate"] = lastLocate;
                    if (path == "tray-status") return status;
                    status["online"] = true;
                    status["devices"] = Devices;
                    status["active_device"] = "";
                    status["audit"] = Audit;
                    status["history_revision"] = historyRevision;
                    status["history_path"] = "Память агента-заглушки (на диск не сохраняется)";
                    return status;
                case "snapshot":
                    return Snapshot();
                case "history":
                    long span = Ranges.TryGetValue(query.TryGetValue("range", out string range) ? range : "", out long seconds) ? seconds : 3600;
                    int buckets = query.TryGetValue("buckets", out string count) && int.TryParse(count, out int limit) && limit > 0 ? limit : 144;
                    var inside = Samples.Where(row => (long)row["ts"] >= Now - span).ToList();
                    // Evenly spaced samples when there are more than the buckets asked for.
                    var chosen = inside.Count <= buckets ? inside : Enumerable.Range(0, buckets).Select(i => inside[(int)((long)i * inside.Count / buckets)]).ToList();
                    return new Dictionary<string, object> { { "samples", chosen } };
                case "pair":
                    byte[] random = new byte[4];
                    using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                    string code = (BitConverter.ToUInt32(random, 0) % 1000000).ToString("D6");
                    invite = new Dictionary<string, object>
                    {
                        { "code", code }, { "url", "http://127.0.0.1:" + port + "/phone/pair?code=" + code }, { "expires_at", Now + 60 }
                    };
                    return invite;
                case "control":
                    controlEnabled = Convert.ToBoolean(data["value"]);
                    // Stopping control lifts the programs' limits.
                    if (!controlEnabled) LiftLimits();
                    Record(controlEnabled ? "Управление разрешено" : "Управление остановлено");
                    return Ok();
                case "power/cancel":
                    if (powerTimer == null || !Equals(powerTimer["id"], data.TryGetValue("id", out object id) ? id : null))
                        throw new Failure(404, "Таймер выключения не найден.");
                    powerTimer = null;
                    return Ok();
                case "support":
                    if (method == "POST")
                    {
                        Messages.Add(new Dictionary<string, object> { { "sender", "owner" }, { "created_at", Now }, { "text", Convert.ToString(data["text"]) } });
                        return Ok();
                    }
                    return new Dictionary<string, object> { { "messages", Messages } };
                case "resources":
                    return new Dictionary<string, object>
                    {
                        { "targets", Targets.Keys.ToList() }, { "gpus", new object[0] },
                        { "cpu_min", 10 }, { "cpu_max", 95 }, { "ram_min", 256 }, { "ram_max", 32768 }
                    };
                case "resources/start":
                    string program = Convert.ToString(data["path"]);
                    if (!File.Exists(program)) throw new Failure(404, "Программа не найдена.");
                    Process started = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(program) });
                    var row = new Dictionary<string, object>
                    {
                        { "id", Id() }, { "name", Path.GetFileName(program) }, { "pid", started.Id }, { "cpu", Convert.ToInt32(data["cpu"]) }, { "ram", Convert.ToInt32(data["ram"]) }
                    };
                    Targets[row] = started;
                    return row;
                case "resources/limits":
                    // The stand-in records limits but doesn't enforce them.
                    var limited = Find(Targets.Keys.ToList(), data.TryGetValue("id", out object target) ? target : null, "Программа не найдена.");
                    limited["cpu"] = Convert.ToInt32(data["cpu"]);
                    limited["ram"] = Convert.ToInt32(data["ram"]);
                    return Ok();
                case "resources/gpu":
                case "resources/gpu/consent":
                    throw new Failure(404, "Видеокарта не найдена.");
                case "restore":
                    controlEnabled = false;
                    LiftLimits();
                    Record("Настройки восстановлены");
                    return Ok();
                case "history/delete":
                    Samples.Clear();
                    historyRevision++;
                    return Ok();
            }
            if (parts.Length == 3 && parts[0] == "pair" && (parts[2] == "approve" || parts[2] == "deny"))
            {
                var request = Find(Pending, parts[1], "Запрос на привязку не найден.");
                if (!Equals(request["fingerprint"], data.TryGetValue("fingerprint", out object fingerprint) ? fingerprint : null))
                    throw new Failure(400, "Отпечаток ключа не совпадает.");
                Pending.Remove(request);
                if (parts[2] == "approve")
                {
                    bool remember = data.TryGetValue("remember", out object keep) && Convert.ToBoolean(keep);
                    // Without remember, access lasts one hour.
                    Devices.Add(new Dictionary<string, object> { { "id", request["id"] }, { "name", request["name"] }, { "access_expires_at", remember ? (object)null : Now + 3600 } });
                }
                return Ok();
            }
            if (parts.Length == 3 && parts[0] == "devices" && parts[2] == "revoke")
            {
                var device = Find(Devices, parts[1], "Устройство не найдено.");
                Devices.Remove(device);
                Record("Доступ устройства отозван", device["name"]);
                return Ok();
            }
            throw new Failure(404, "Неизвестный запрос.");
        }

        private static object Phone(string path, Dictionary<string, object> data)
        {
            switch (path)
            {
                case "pair":
                    if (invite == null || (long)invite["expires_at"] <= Now || !Equals(invite["code"], Convert.ToString(data.TryGetValue("code", out object code) ? code : null)))
                        throw new Failure(400, "Код привязки недействителен.");
                    string fingerprint = Convert.ToString(data.TryGetValue("fingerprint", out object value) ? value : "");
                    if (fingerprint.Length != 12 || !fingerprint.All(Uri.IsHexDigit)) throw new Failure(400, "Отпечаток ключа должен состоять из 12 шестнадцатеричных цифр.");
                    invite = null;
                    string name = data.TryGetValue("name", out object phone) && phone != null ? Convert.ToString(phone) : "Телефон";
                    var request = new Dictionary<string, object>
                    {
                        { "id", Id() }, { "name", name }, { "fingerprint", fingerprint },
                        { "remember", data.TryGetValue("remember", out object remember) && Convert.ToBoolean(remember) },
                        { "network_region", new Dictionary<string, object> { { "scope", "lan" } } }
                    };
                    Pending.Add(request);
                    Record("Запрос на привязку", name);
                    return request;
                case "locate":
                    object device = data.TryGetValue("device", out object named) ? named : null;
                    lastLocate = new Dictionary<string, object> { { "ts", Now }, { "device", device } };
                    Record("locate", device);
                    return Ok();
                case "power":
                    long seconds = Convert.ToInt64(data["seconds"]);
                    powerTimer = new Dictionary<string, object> { { "id", Id() }, { "action", "shutdown" }, { "deadline", Now + seconds }, { "started_at", Now } };
                    Record("Таймер выключения компьютера");
                    return powerTimer;
            }
            throw new Failure(404, "Неизвестный запрос.");
        }

        private static Dictionary<string, object> Snapshot()
        {
            var cpu = new Dictionary<string, object> { { "cores_logical", Environment.ProcessorCount } };
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    if (key?.GetValue("ProcessorNameString") is string model) cpu["model"] = model.Trim();
            }
            catch (Exception) { }
            var ram = new Dictionary<string, object>();
            try { ram["total"] = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory; } catch (Exception) { }
            var partitions = new List<object>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady && drive.TotalSize > 0)
                        partitions.Add(new Dictionary<string, object> { { "mountpoint", drive.Name }, { "fstype", drive.DriveFormat }, { "free", drive.AvailableFreeSpace }, { "total", drive.TotalSize } });
                }
                catch (Exception) { }
            }
            return new Dictionary<string, object>
            {
                { "host", Environment.MachineName }, { "cpu", cpu }, { "ram", ram },
                { "disks", new Dictionary<string, object> { { "partitions", partitions } } },
                { "network", new Dictionary<string, object> { { "interfaces", System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(i => i.Name).ToList() } } },
                { "history_details", true }
            };
        }
    }
}
