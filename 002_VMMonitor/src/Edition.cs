/*
 * Holds the product's fixed identity text and settings that can be overridden from the
 * environment: profile folders, named event names, the owner port and update-package checks. The
 * environment-backed properties re-read their variables on every access, so a test setup can
 * redirect the data folder, port and relay without code changes. When a desktop data folder is
 * supplied, event names get a path-derived suffix so separate profiles don't share events.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace VMMonitor {
    internal static class Edition {
        public const string Name = "VM Monitor";
        public const string Key = "VMMonitor";
        public const string Origin = "https://vm.dalvovia.ru";
        /// <summary>
        /// Both strings are constants, so PairingPrivacy is joined into this text at compile time.
        /// </summary>
        public const string Privacy = "На ПК сохраняются измерения загрузки, температуры, дисковых и сетевых скоростей, имя ПК, привязки и журнал действий. Для связи с телефонами сервер monitor.example получает идентификатор ПК, имя, локальный адрес и порт, данные сетевого адаптера для пробуждения по локальной сети, отпечаток сертификата и диагностические показатели. Администраторы могут просматривать диагностические графики. Минутные диагностические измерения хранятся на сервере 30 дней. Привязанный телефон может получить сведения о выбранных владельцем программах, установленных лимитах и видеокартах. При подключении из внешней сети запросы телефона и ответы ПК проходят через сервер. Переписка со службой поддержки хранится на сервере 90 дней. Ключи доступа используются для проверки устройств. " + PairingPrivacy + " На телефоне кэш графиков очищается каждые три дня. Удаление истории доступно на ПК и привязанном телефоне. Запросы по данным и конфиденциальности принимает встроенная поддержка.";
        const string PairingPrivacy = "При привязке реле по публичному сетевому адресу определяет примерный регион выхода телефона в интернет и показывает его на телефоне и ПК. При VPN может отображаться регион его сервера. К ПК можно привязать один телефон одновременно, а без отметки «Запомнить устройство» доступ действует до одного часа. Индекс дисков хранится на ПК. При подключении через сервер запрошенные телефоном имена, размеры файлов и папок и команды управления ими проходят через этот сервер.";
        /// <summary>
        /// Origin is listed too, so the main site also counts as an approved source in PackageUrl.
        /// </summary>
        public static readonly string[] UpdateOrigins = new[] { "https://updates-vm.dalvovia.ru", Origin };
        public static string Profile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoVia", Key);
        /// <summary>
        /// The variable wins whenever it is set; otherwise the data lives in a desktop subfolder of
        /// Profile.
        /// </summary>
        public static string DesktopProfile => Environment.GetEnvironmentVariable("VMMON_DESKTOP_DATA") ?? Path.Combine(Profile, "desktop");
        /// <summary>
        /// True only when the relay variable parses as an absolute URL whose host is loopback, such
        /// as localhost.
        /// </summary>
        public static bool SkipUpdate => Uri.TryCreate(Environment.GetEnvironmentVariable("PCMON_RELAY_URL"), UriKind.Absolute, out var u) && u.IsLoopback;
        public static bool IsFixture => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VMMON_DESKTOP_DATA"));
        public static string EventName(string channel) {
            var fixture = "";
            // Hashes the upper-cased full path and keeps the first 16 hex characters, so paths
            // differing only in letter case share one suffix.
            if (IsFixture) using (var sha = System.Security.Cryptography.SHA256.Create()) fixture = "." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(DesktopProfile).ToUpperInvariant()))).Replace("-", "").Substring(0, 16);
            return "Local\\DalvoVia.VMMonitor." + channel + ".2" + fixture;
        }
        /// <summary>
        /// Falls back to 18764 when the variable is unset, non-numeric, or outside 1 to 65535.
        /// </summary>
        public static int ActiveOwnerPort { get { return int.TryParse(Environment.GetEnvironmentVariable("PCMON_PORT"), out var p) && p > 0 && p <= 65535 ? p : 18764; } }
        /// <summary>
        /// Redirects are not followed, so a download cannot be moved off the approved origins.
        /// </summary>
        public static System.Net.Http.HttpClientHandler UpdateHandler() { return new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }; }
        /// <summary>
        /// Build &gt;= 0 with Revision &lt; 0 requires a three-part version; 1.2.3 matches only the
        /// exact text of one origin followed by the MSI path for 1.2.3.
        /// </summary>
        public static bool PackageUrl(Uri url, Version version) { return version.Build >= 0 && version.Revision < 0 && UpdateOrigins.Any(origin => url.OriginalString == origin + "/downloads/VMMonitor-Windows-" + version + "-x64.msi"); }
        /// <summary>
        /// Leaves the start info unchanged.
        /// </summary>
        public static void ConfigureAgent(System.Diagnostics.ProcessStartInfo info) { }
    }
}
