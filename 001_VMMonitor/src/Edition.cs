/*
 * Holds this edition's fixed names, privacy text and update origins, along with settings read from
 * environment variables on every access. A loopback relay URL turns updates off. A desktop data
 * path turns on fixture mode, which moves the desktop profile and makes named events unique to
 * that profile. Update downloads go through a handler that does not follow redirects, and a
 * package URL is accepted only if it matches an exact expected form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace VMMonitor {
 static class Edition {
  const string PairingPrivacy="При привязке реле по публичному сетевому адресу определяет примерный регион выхода телефона в интернет и показывает его на телефоне и ПК. При VPN может отображаться регион его сервера. К ПК можно привязать один телефон одновременно, а без отметки «Запомнить устройство» доступ действует до одного часа. Индекс дисков хранится на ПК. При подключении через сервер запрошенные телефоном имена, размеры файлов и папок и команды управления ими проходят через этот сервер.";
  public const string Name="VM Monitor", Key="VMMonitor", Origin="https://vm.dalvovia.ru";
  public static readonly string[] UpdateOrigins={"https://updates-vm.dalvovia.ru", Origin};
  /// <summary>
  /// Privacy splices PairingPrivacy into the middle of its text; both are constants, so the
  /// concatenation is a compile-time constant.
  /// </summary>
  public const string Privacy="На ПК сохраняются измерения загрузки, температуры, дисковых и сетевых скоростей, имя ПК, привязки и журнал действий. Для связи с телефонами сервер vm.dalvovia.ru получает идентификатор ПК, имя, локальный адрес и порт, данные сетевого адаптера для пробуждения по локальной сети, отпечаток сертификата и диагностические показатели. Администраторы могут просматривать диагностические графики. Минутные диагностические измерения хранятся на сервере 30 дней. Привязанный телефон может получить сведения о выбранных владельцем программах, установленных лимитах и видеокартах. При подключении из внешней сети запросы телефона и ответы ПК проходят через сервер. Переписка со службой поддержки хранится на сервере 90 дней. Ключи доступа используются для проверки устройств. "+PairingPrivacy+" На телефоне кэш графиков очищается каждые три дня. Удаление истории доступно на ПК и привязанном телефоне. Запросы по данным и конфиденциальности принимает встроенная поддержка.";
  public static string Profile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DalvoVia",Key);}}
  /// <summary>
  /// True only when PCMON_RELAY_URL parses as an absolute URI with a loopback host; an unset or
  /// relative value gives false.
  /// </summary>
  public static bool SkipUpdate{get{Uri loopback;return Uri.TryCreate(Environment.GetEnvironmentVariable("PCMON_RELAY_URL"),UriKind.Absolute,out loopback)&&loopback.IsLoopback;}}
  public static bool IsFixture{get{return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VMMON_DESKTOP_DATA"));}}
  public static string DesktopProfile{get{return Environment.GetEnvironmentVariable("VMMON_DESKTOP_DATA")??Path.Combine(Profile,"desktop");}}
  /// <summary>
  /// In fixture mode the suffix is the first 16 hex digits of a SHA-256 hash of the upper-cased
  /// full profile path. Two fixtures with different folders therefore get distinct events, while
  /// paths differing only in case share one. The Local\ prefix keeps the name within the current
  /// session.
  /// </summary>
  public static string EventName(string channel){var suffix=""; if(IsFixture){using(var hash=SHA256.Create())suffix="."+BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(DesktopProfile).ToUpperInvariant()))).Replace("-","").Substring(0,16);}return "Local\\DalvoVia."+Key+"."+channel+".2"+suffix;}
  /// <summary>
  /// Falls back to 18764 when the variable is unset, not numeric, or outside 1..65535.
  /// </summary>
  public static int ActiveOwnerPort{get{int port;return int.TryParse(Environment.GetEnvironmentVariable("PCMON_PORT"),out port)&&port>0&&port<=65535?port:18764;}}
  public static HttpClientHandler UpdateHandler(){return new HttpClientHandler{AllowAutoRedirect=false};}
  /// <summary>
  /// The version must have exactly three parts, so it prints as "1.2.3". The URL must equal an
  /// origin plus "/downloads/VMMonitor-Windows-1.2.3-x64.msi" exactly, case included.
  /// </summary>
  public static bool PackageUrl(Uri url,Version version){return version.Build>=0&&version.Revision<0&&UpdateOrigins.Any(origin=>url.OriginalString==origin+"/downloads/"+Key+"-Windows-"+version+"-x64.msi");}
  public static void ConfigureAgent(ProcessStartInfo info){}
 }
}
