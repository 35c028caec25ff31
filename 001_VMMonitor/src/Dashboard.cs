/*
 * Main WPF window of the program. Until an agreement marker file exists it shows a consent screen;
 * after that it builds a sidebar shell and six pages (overview charts, devices and pairing, audit
 * log, support chat, settings, resource limits), and Navigate rebuilds the page for each. A
 * DispatcherTimer ticking every second (every three when hidden) drives Tick. Tick polls the local
 * agent for status, history, support messages and resource limits, each on its own schedule.
 * Results go into shared dictionaries (status, pair, hardware, history, resources) that the draw
 * methods read. Network and power events also start update checks, and Finish must run before the
 * window can actually close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace VMMonitor {
internal sealed class Dashboard:Window {
/// <summary>
/// Consent is recorded only by this file existing in the data directory. Terms writes a timestamp
/// into it, but nothing here reads that content, so HasConsent turns true as soon as the file
/// exists.
/// </summary>
static readonly string Agreement=Path.Combine(Data.DirectoryPath,"agreement-v2.accepted");
internal static bool HasConsent{get{return File.Exists(Agreement);}}
/// <summary>
/// The same text appears on the first-run Terms screen and at the bottom of Settings, so editing it
/// changes both places.
/// </summary>
const string Conditions="VM Monitor хранит на этом ПК историю графиков и индекс имён и размеров файлов на локальных дисках. Устанавливайте программу с разрешения владельца компьютера. При привязке сверьте отпечаток ключа на телефоне. Подтверждённый телефон может просматривать статистику, менять ограничения видеокарт и выбранных программ. При включённом управлении он видит запущенные процессы и их нагрузку, может завершать процессы пользователя. Ему также доступно дерево локальных дисков, копирование, переименование, удаление файлов и папок и открытие их расположения на ПК. Телефон может выключить или перезагрузить ПК, а также назначить выключение по таймеру. Таймер можно отменить на ПК или телефоне. Управление можно остановить в настройках, а телефон отвязать в разделе «Устройства».";
/// <summary>
/// MiB turns byte-per-second series into MiB/s. CoresPerPage caps how many per-core charts show at
/// once: with 20 logical cores the pages hold 8, 8 and 4 charts.
/// </summary>
const double MiB=1_048_576;const int CoresPerPage=8;
static App Shell{get{return(App)Application.Current;}}
/// <summary>
/// A minimized window counts as not visible, the same as a hidden one. Polling rates, the tick
/// interval and notifications all depend on this.
/// </summary>
bool DashboardVisible{get{return IsVisible&&WindowState!=WindowState.Minimized;}}
/// <summary>
/// releaseTimer runs an update check every minute. connectionTimer is a one-second debounce: every
/// network or power event restarts it, so a burst of events produces a single check one second
/// after the last one.
/// </summary>
readonly DispatcherTimer releaseTimer=new DispatcherTimer{Interval=TimeSpan.FromMinutes(1)},connectionTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
string updateStatus="";
Dictionary<string,object> hardware=new Dictionary<string,object>();
readonly List<Plot> metricPlots=new List<Plot>();
readonly OwnerAgent agent=new OwnerAgent();
readonly DispatcherTimer tick=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
/// <summary>
/// Cancelled in Finish so that update checks still in flight stop with the window.
/// </summary>
readonly CancellationTokenSource stop=new CancellationTokenSource();
/// <summary>
/// checkAfterNetworkChange records an event that arrived while a check was running, so the check's
/// finally block queues one more check. lastCheck is when the latest check started.
/// </summary>
bool checkAfterNetworkChange;DateTime lastCheck;
string chartLayout,selectedGpu,selectedDisk;bool showCores;int corePage;StackPanel chartCards;TextBlock graphPeriod,relayState;
/// <summary>
/// statusRequest and group have different jobs. statusRequest numbers each status poll so an older
/// response can be recognised and dropped. group is the index of the chart category tab, from 0 to
/// 5.
/// </summary>
bool running,finished,polling,autoCheck,initialized,historyBusy,checkedInitialPair;int statusRequest;string lastPollError;PowerTimerOverlay powerOverlay;int group;
DateTime nextStatus,nextHistory,nextSupport;
StackPanel deviceList,auditList,messages;TextBlock code,remaining,pairStage,pairHeading,pairGuide,updateLabel,archivePath;PairingTile qr;StackPanel pairRequests;Grid pairingGrid;StackPanel pairingInfo;Button issuePair,releasePair;DateTime linkedNoticeUntil;Button controlToggle,startToggle;bool rotating;DateTime nextInvite;
StackPanel workloadRows,gpuRows;TextBlock resourcesStamp;DateTime nextLimits;bool loadingLimits;int resourceRequest,activeLimitCount;
/// <summary>
/// Does nothing when the launcher is disabled. It must be paired with StopAutomaticUpdates, which
/// removes these exact handlers. NetworkChange and SystemEvents are static events and keep a
/// reference to this window for as long as a handler stays attached.
/// </summary>
void StartAutomaticUpdates(){
if(!LauncherClient.Enabled)return;
updateStatus=LauncherClient.LastCheckMessage();
releaseTimer.Tick+=ScheduledUpdate;
connectionTimer.Tick+=ConnectionSettled;
System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged+=NetworkAvailable;
System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged+=NetworkChanged;
Microsoft.Win32.SystemEvents.PowerModeChanged+=PowerChanged;
// Marks a check as just done, so CheckWhenOpened does not fire again within the first 10 seconds.
lastCheck=DateTime.UtcNow;
releaseTimer.Start();
}
void StopAutomaticUpdates(){
if(!LauncherClient.Enabled)return;
releaseTimer.Stop();connectionTimer.Stop();
releaseTimer.Tick-=ScheduledUpdate;
connectionTimer.Tick-=ConnectionSettled;
System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged-=NetworkAvailable;
System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged-=NetworkChanged;
Microsoft.Win32.SystemEvents.PowerModeChanged-=PowerChanged;
}
void ScheduledUpdate(object sender,EventArgs args){CheckUpdate(false);}
/// <summary>
/// Queues a check only when three things hold: automatic updates are running, no check is in
/// progress, and the last check started at least 10 seconds ago.
/// </summary>
internal void CheckWhenOpened(){if(releaseTimer.IsEnabled&&!autoCheck&&(DateTime.UtcNow-lastCheck).TotalSeconds>=10)QueueUpdate();}
/// <summary>
/// Reacts only when the network becomes available, not when it is lost.
/// </summary>
void NetworkAvailable(object sender,System.Net.NetworkInformation.NetworkAvailabilityEventArgs args){
if(args.IsAvailable)QueueUpdate();
}
void NetworkChanged(object sender,EventArgs args){QueueUpdate();}
void PowerChanged(object sender,Microsoft.Win32.PowerModeChangedEventArgs args){
if(args.Mode==Microsoft.Win32.PowerModes.Resume)QueueUpdate();
}
/// <summary>
/// NetworkChange and SystemEvents raise their events on other threads, so the timer restart is
/// posted to the dispatcher at Background priority. The HasShutdownStarted test avoids posting to a
/// dispatcher that is shutting down. Stop followed by Start resets the one-second wait.
/// </summary>
void QueueUpdate(){
if(!Dispatcher.HasShutdownStarted)Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,new Action(delegate{
if(!finished){connectionTimer.Stop();connectionTimer.Start();}
}));
}
/// <summary>
/// A one-shot handler: it stops its own timer. If a check is already running it only sets the flag,
/// and the finally block of CheckUpdate then queues a fresh check.
/// </summary>
void ConnectionSettled(object sender,EventArgs args){
connectionTimer.Stop();
if(autoCheck){checkAfterNetworkChange=true;return;}
CheckUpdate(false);
}
/// <summary>
/// The text is always stored in updateStatus. It reaches the screen only when the Settings page
/// (tab 4) is built, and Settings seeds its label from this field.
/// </summary>
void UpdateCaption(string text){
updateStatus=text;if(tab==4&&updateLabel!=null)updateLabel.Text=text;
}
/// <summary>
/// autoCheck guards against re-entry, and finished is checked again after each await because Finish
/// can run during one. A null result from UpdatePackage.Check means the installed version is
/// current. UpdateWhileRunning is told whether the window is hidden or minimized. Its result
/// "current", "failed" or any other value picks one of three captions. Only explicit checks show
/// the exception message; automatic ones show a generic retry note.
/// </summary>
async Task CheckUpdate(bool explicitCheck){
if(!LauncherClient.Enabled){if(explicitCheck)UpdateCaption("В тестовом профиле автоматическая установка отключена.");return;}
if(finished||autoCheck)return;autoCheck=true;lastCheck=DateTime.UtcNow;
try{
if(explicitCheck)UpdateCaption("Проверяем наличие обновления…");
var update=await UpdatePackage.Check(stop.Token);if(finished)return;
if(update==null){UpdateCaption("Установлена актуальная версия. Проверено в "+DateTime.Now.ToString("HH:mm")+".");return;}
UpdateCaption("Доступна версия "+update.Version+". Запускаем автоматическую установку…");
// The first argument is true when the user cannot see the dashboard, meaning hidden or minimized.
var result=await LauncherClient.UpdateWhileRunning(!IsVisible||WindowState==WindowState.Minimized,stop.Token);
if(!finished)UpdateCaption(result=="current"?"Установлена актуальная версия":result=="failed"?"Помощнику не удалось установить обновление. VM Monitor повторит попытку автоматически.":"Проверим обновление снова автоматически.");
}catch(Exception exception){
if(!finished)UpdateCaption(explicitCheck?"Не удалось обновить программу. "+exception.Message:"Обновление сейчас недоступно. Повторим проверку автоматически.");
}finally{
autoCheck=false;
if(checkAfterNetworkChange&&!finished){checkAfterNetworkChange=false;QueueUpdate();}
}
}
/// <summary>
/// Lookups that tolerate nulls: a null source, a missing key or a value of another type all return
/// null. Chains such as Map(Map(sample,"details"),"gpus") therefore end in null instead of
/// throwing.
/// </summary>
static Dictionary<string,object> Map(Dictionary<string,object> source,string key){
object value;return source!=null&&source.TryGetValue(key,out value)?value as Dictionary<string,object>:null;
}
static System.Collections.IList ArrayOf(Dictionary<string,object> source,string key){
object value;return source!=null&&source.TryGetValue(key,out value)?value as System.Collections.IList:null;
}
/// <summary>
/// Reads the n-th entry of details.cpu and returns NaN when there is no value. With four entries
/// and n=5, the result is NaN; a null entry also gives NaN.
/// </summary>
static double CoreValue(Dictionary<string,object> sample,int n){
var cpu=ArrayOf(Map(sample,"details"),"cpu");
return cpu==null||n>=cpu.Count||cpu[n]==null?double.NaN:Convert.ToDouble(cpu[n],System.Globalization.CultureInfo.InvariantCulture);
}
/// <summary>
/// Converts bytes to gibibytes with at most one decimal: 17179869184 bytes gives "16", and
/// 1610612736 gives "1.5" (the separator follows the current culture). Zero or negative input shows
/// a dash.
/// </summary>
static string Capacity(double bytes){return bytes>0?(bytes/1_073_741_824.0).ToString("0.#")+" ГиБ":"—";}
static string CpuSpecs(Dictionary<string,object> cpu){return "Ядра  "+Data.L(cpu,"cores_physical","—")+"     Потоки  "+Data.L(cpu,"cores_logical","—");}
/// <summary>
/// Joins the distinct, non-empty module model names with " · ". If there are none it falls back to
/// a generic memory title.
/// </summary>
static string MemoryModel(Dictionary<string,object> ram){var names=Data.Rows(ram,"modules").Select(m=>Data.L(m,"model","")).Where(m=>m.Length>0).Distinct().ToList();return names.Count>0?string.Join(" · ",names):"Оперативная память";}
/// <summary>
/// Uses the interface names from the snapshot. If none are listed, it uses the snapshot's host
/// value, and then the local machine name.
/// </summary>
string NetworkTitle(){var names=ArrayOf(Map(hardware,"network"),"interfaces")?.OfType<string>().ToList();return names==null||names.Count==0?Data.L(hardware,"host",Environment.MachineName):string.Join(", ",names);}
/// <summary>
/// Flat reads a top-level numeric key of each sample. Device reads details[type][id][key]. Both
/// divide by scale, and a missing value becomes NaN.
/// </summary>
static Series Flat(string key,string name,string color="#70e5ad",double scale=1){return new Series(name,color,sample=>Data.N(sample,key,double.NaN)/scale);}
static Series Device(string type,string id,string key,string name,string color="#70e5ad",double scale=1){return new Series(name,color,sample=>Data.N(Map(Map(Map(sample,"details"),type),id),key,double.NaN)/scale,true);}
/// <summary>
/// Builds the overview header: machine name, time-period label, relay caption, category tabs and
/// range buttons. Switching tab or range calls Navigate(0), which rebuilds the whole page. Setting
/// chartLayout to null forces DrawHistory to create fresh chart cards.
/// </summary>
void Overview(){
var stack=Column();var heading=new DockPanel();graphPeriod=Look.Label("",12,"#9cabba");DockPanel.SetDock(graphPeriod,Dock.Right);heading.Children.Add(graphPeriod);heading.Children.Add(Look.Label(Environment.MachineName,21,"#eff7f3",true));stack.Children.Add(heading);
relayState=Look.Label(RelayCaption(),12,"#9cabba");stack.Children.Add(relayState);
// next copies i so that each button's lambda keeps its own category index.
var tabs=Row();var names=new[]{"Процессор","Память","Видеокарты","Диски","Сеть","Характеристики"};for(int i=0;i<names.Length;i++){int next=i;tabs.Children.Add(Look.Button(names[i],()=>{group=next;Navigate(0);},i==group));}stack.Children.Add(tabs);
// Range buttons are hidden on the characteristics tab (group 5). Choosing a new range clears the
// cached history and sets nextHistory to MinValue, so the next Tick fetches that range at once;
// clicking the current range does nothing.
if(group!=5){var ranges=Row();foreach(var r in this.ranges){string key=r.Key;ranges.Children.Add(Look.Button(r.Value,()=>{if(range==key)return;range=key;history.Clear();nextHistory=DateTime.MinValue;Navigate(0);},range==key));}stack.Children.Add(ranges);}
page.Children.Add(Look.Box(stack,20));
chartCards=Column();page.Children.Add(chartCards);chartLayout=null;DrawHistory();
}
/// <summary>
/// Until a status reply containing "online" has arrived, the caption says the connection is still
/// being checked.
/// </summary>
string RelayCaption(){
if(!status.ContainsKey("online"))return "Проверка связи с сервером…";
return Data.B(status,"online")?"Сервер aureolin на связи":"Сервер aureolin недоступен";
}
/// <summary>
/// For "gpus", ids from the snapshot are numbered in order, so ids a and b become "GPU 1 · name"
/// and "GPU 2 · name"; entries without an id use no number. Any other category takes disk models
/// from disks.io. Ids that appear only in history details are then added with the id as the label,
/// so devices missing from the current snapshot keep their charts.
/// </summary>
Dictionary<string,string> Equipment(string category){
var names=new Dictionary<string,string>();
if(category=="gpus")foreach(var g in Data.Rows(Map(hardware,"gpu"),"gpus")){string id=Data.L(g,"id","");if(id.Length>0)names[id]="GPU "+(names.Count+1)+" · "+Data.L(g,"name",id);}
else foreach(var kv in Map(Map(hardware,"disks"),"io")??new Dictionary<string,object>()){var io=kv.Value as Dictionary<string,object>;if(io!=null)names[kv.Key]=Data.L(io,"model",kv.Key);}
foreach(var row in history){var section=Map(Map(row,"details"),category)??new Dictionary<string,object>();foreach(var id in section.Keys)if(!names.ContainsKey(id))names[id]=id;}
return names;
}
/// <summary>
/// Runs only on the overview tab. It serializes everything that decides which cards exist into a
/// signature and rebuilds the cards only when that signature changes. Group 5 is the exception and
/// is rebuilt every time. Either way, the new rows are pushed into every registered plot, so an
/// ordinary refresh updates data without recreating controls.
/// </summary>
void DrawHistory(){
if(tab!=0||chartCards==null)return;
// With the skip setting on, only rows with ram_percent above 0 and a count above 0 are kept. A
// missing count defaults to 1, so the row stays.
var rows=Data.SkipEmptyGraphs?history.Where(r=>Data.N(r,"ram_percent")>0&&Data.N(r,"count",1)>0).ToList():history;
// The period label spans the ts of the first and last kept rows. It is blank when there are no
// rows or on the characteristics tab.
graphPeriod.Text=rows.Count==0||group==5?"":Data.LocalTime(Data.N(rows[0],"ts",0)).ToString("dd.MM HH:mm")+" — "+Data.LocalTime(Data.N(rows[rows.Count-1],"ts",0)).ToString("dd.MM HH:mm");
var cpu=Map(hardware,"cpu");var cpuModel=Data.L(cpu,"model","Процессор");
// Takes the larger of the hardware thread count and the longest per-sample cpu array, so older
// samples with more threads still get charts.
int logicalCores=Math.Max((int)Data.N(cpu,"cores_logical",0),rows.Select(r=>ArrayOf(Map(r,"details"),"cpu")?.Count??0).DefaultIfEmpty(0).Max());
// Clamps the page into range. With 20 cores the last page is (20-1)/8 = 2. With 0 cores, C#
// division of -1 by 8 truncates to 0.
corePage=Math.Max(0,Math.Min(corePage,(logicalCores-1)/CoresPerPage));
var gpus=group==2?Equipment("gpus"):group==3?Equipment("disks"):new Dictionary<string,string>();
// True when some sample has an overall gpu_percent but no per-GPU details. GpuCharts then adds an
// extra archive entry under the empty id.
bool gpuArchive=group==2&&history.Any(r=>!double.IsNaN(Data.N(r,"gpu_percent",double.NaN))&&(Map(Map(r,"details"),"gpus")?.Count??0)==0);
var ram=Map(hardware,"ram");var iface=NetworkTitle();
var paging=Data.L(Map(hardware,"paging"),"source","");
// If the snapshot does not name a paging source, the last non-empty source found in the history
// rows is used.
if(paging.Length==0)paging=rows.Select(r=>Data.L(Map(Map(r,"details"),"paging"),"source","")).LastOrDefault(s=>s.Length>0);
var signature=Data.Serialize(new{group,cpu=cpuModel,cpuSpecs=CpuSpecs(cpu),memory=Data.N(ram,"total",0),memoryModel=MemoryModel(ram),net=iface,paging,logicalCores,showCores,corePage,gpus,selectedGpu,selectedDisk,gpuArchive});
// Clearing metricPlots together with the cards ensures the foreach below pushes data only to plots
// that are on screen. The memory tab adds a paging chart only for the two known paging sources.
if(group==5||signature!=chartLayout){chartLayout=signature;metricPlots.Clear();chartCards.Children.Clear();switch(group){case 0:CpuCharts(cpu,cpuModel,logicalCores);break;case 1:AddChart(chartCards,MemoryModel(ram),Capacity(Data.N(ram,"total"))+" · занятая память","%",Flat("ram_percent","Используется","#82c8f3"));if(paging=="windows_pages"||paging=="linux_swap")PagingChart(paging);break;case 2:GpuCharts(gpus,gpuArchive);break;case 3:DiskCharts(gpus);break;case 4:AddChart(chartCards,iface,"Скорость входящего трафика","МиБ/с",Flat("net_down_bps","Приём","#70e5ad",MiB));AddChart(chartCards,iface,"Скорость исходящего трафика","МиБ/с",Flat("net_up_bps","Отправка","#82c8f3",MiB));break;case 5:Characteristics();break;}}
foreach(var plot in metricPlots)plot.Set(rows);
}
/// <summary>
/// Both series return NaN for samples whose paging source differs from the chosen one. Samples
/// recorded under another source are therefore left blank instead of being plotted with the wrong
/// meaning.
/// </summary>
void PagingChart(string source){
bool linux=source=="linux_swap";
Series Paging(string key,string title,string color){return new Series(title,color,sample=>{var section=Map(Map(sample,"details"),"paging");return Data.L(section,"source","")==source?Data.N(section,key,double.NaN):double.NaN;},true);}
AddChart(chartCards,MemoryModel(Map(hardware,"ram")),linux?"Linux · обмен страницами со swap":"Windows · обмен страницами с диском, включая отображённые файлы","стр./с",
Paging("in_pages_s",linux?"Из swap в ОЗУ":"С диска в ОЗУ","#70e5ad"),Paging("out_pages_s",linux?"Из ОЗУ в swap":"Из ОЗУ на диск","#82c8f3"));
}
/// <summary>
/// Builds one card: title, caption, legend, plot and reading line. The Plot callback updates the
/// reading text and swaps the unit shown in the caption. Each plot is added to metricPlots, which
/// is how DrawHistory feeds it new rows.
/// </summary>
void AddChart(Panel parent,string model,string metric,string unit,params Series[] series){
var card=Column();card.Children.Add(Look.Label(model,17,"#eff7f3",true));
var caption=Look.Label(metric+" · "+unit,13,"#9cabba");card.Children.Add(caption);
var reading=Look.Label("",13,"#eff7f3");
var plot=new Plot(model+" · "+metric,unit,series,(text,shownUnit)=>{
reading.Text=text;caption.Text=metric+" · "+shownUnit;
});
var keys=Row();foreach(var item in series){var key=Look.Label("●  "+item.Name,12,item.Color);key.Margin=new Thickness(0,0,18,0);keys.Children.Add(key);}card.Children.Add(keys);card.Children.Add(plot);card.Children.Add(reading);parent.Children.Add(Look.Box(card,15));metricPlots.Add(plot);
}
/// <summary>
/// The per-core toggle is disabled when no core count is known. The page arrows appear only when
/// cores exceed one page. On page 1 of 20 cores the label reads "9–16 из 20", and the next arrow
/// stays enabled while (page+1)*8 is below the core count.
/// </summary>
void CpuCharts(Dictionary<string,object> cpu,string model,int cores){
var header=Row();var toggle=Look.Button(showCores?"Скрыть логические процессоры":"Подробнее · логические процессоры",()=>{showCores=!showCores;DrawHistory();},showCores);toggle.IsEnabled=cores>0;header.Children.Add(toggle);
if(showCores&&cores>CoresPerPage){var prev=Look.Button("←",()=>{corePage--;DrawHistory();},false);prev.IsEnabled=corePage>0;prev.ToolTip="Предыдущие процессоры";var next=Look.Button("→",()=>{corePage++;DrawHistory();},false);next.IsEnabled=(corePage+1)*CoresPerPage<cores;next.ToolTip="Следующие процессоры";header.Children.Add(prev);var range=Look.Label((corePage*CoresPerPage+1)+"–"+Math.Min((corePage+1)*CoresPerPage,cores)+" из "+cores,13,"#eff7f3");range.VerticalAlignment=VerticalAlignment.Center;range.Margin=new Thickness(0,0,8,6);header.Children.Add(range);header.Children.Add(next);}
chartCards.Children.Add(header);
AddChart(chartCards,model,CpuSpecs(cpu)+"     Загрузка","%",Flat("cpu_percent","Все потоки","#70e5ad"));
// Per-core charts use a two-column grid. n copies the loop index for each series lambda.
if(showCores){var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=2};for(int i=corePage*CoresPerPage;i<Math.Min(cores,(corePage+1)*CoresPerPage);i++){int n=i;AddChart(grid,model,"Логический процессор "+(n+1),"%",new Series("Загрузка","#70e5ad",sample=>CoreValue(sample,n),true));}chartCards.Children.Add(grid);}
AddChart(chartCards,model,CpuSpecs(cpu)+"     Температура","°C",Flat("cpu_temp_c","Процессор","#eaba75"));
}
/// <summary>
/// Shows no selector for fewer than two devices. A click stores the choice through the callback and
/// redraws; because the selection is part of the layout signature, the cards are rebuilt.
/// </summary>
void ChooseDevices(Dictionary<string,string> devices,string selected,Action<string> choose){
if(devices.Count<2)return;var selector=Row();
foreach(var item in devices){var id=item.Key;selector.Children.Add(Look.Button(item.Value,()=>{choose(id);DrawHistory();},id==selected));}
chartCards.Children.Add(selector);
}
/// <summary>
/// The archive entry is added to the dictionary the caller passed in. A saved selection that no
/// longer exists falls back to the first key. The archive entry is charted from the top-level
/// gpu_percent and gpu_temp_c values.
/// </summary>
void GpuCharts(Dictionary<string,string> gpus,bool archive){
if(archive)gpus[""]="Основная видеокарта · архив";
if(gpus.Count==0){chartCards.Children.Add(Look.Box(Look.Label("Данные видеокарт пока недоступны.",14),20));return;}
string id=selectedGpu!=null&&gpus.ContainsKey(selectedGpu)?selectedGpu:gpus.Keys.First();
ChooseDevices(gpus,id,key=>selectedGpu=key);
string name=gpus[id];
if(id==""){AddChart(chartCards,name,"Загрузка","%",Flat("gpu_percent","GPU"));AddChart(chartCards,name,"Температура","°C",Flat("gpu_temp_c","GPU","#eaba75"));return;}
// gpu can be null if the id is known only from history; the video memory suffix is then omitted.
var gpu=Data.Rows(Map(hardware,"gpu"),"gpus").FirstOrDefault(g=>Data.L(g,"id","")==id);
var vram=Data.N(gpu,"mem_total")>0?" · "+Capacity(Data.N(gpu,"mem_total")):"";
AddChart(chartCards,name,"Загрузка GPU и видеопамяти"+vram,"%",Device("gpus",id,"util_gpu","GPU"),Device("gpus",id,"mem_percent","Видеопамять","#82c8f3"));
AddChart(chartCards,name,"Температура GPU","°C",Device("gpus",id,"temp_c","GPU","#eaba75"));
}
void DiskCharts(Dictionary<string,string> disks){
// Each disk is labelled "model · id" unless the model equals the id. The empty id is always added
// as an aggregate entry, so a machine with no per-disk data shows only the aggregate charts and no
// selector.
var devices=disks.ToDictionary(k=>k.Key,k=>k.Value==k.Key?k.Key:k.Value+" · "+k.Key);devices[""]="Все диски";
string id=selectedDisk!=null&&devices.ContainsKey(selectedDisk)?selectedDisk:devices.Keys.First();
ChooseDevices(devices,id,key=>selectedDisk=key);string name=devices[id];
// The aggregate view uses the top-level disk counters. The per-disk views below read
// details.disks[id].
if(id==""){AddChart(chartCards,name,"Скорость","МиБ/с",Flat("disk_read_bps","Чтение","#70e5ad",MiB),Flat("disk_write_bps","Запись","#82c8f3",MiB));AddChart(chartCards,name,"Операции в секунду","IOPS",Flat("disk_read_iops","Чтение"),Flat("disk_write_iops","Запись","#82c8f3"));AddChart(chartCards,name,"Занятое пространство","%",Flat("storage_percent","Занято","#eaba75"));return;}
AddChart(chartCards,name,"Активное время","%",Device("disks",id,"busy_percent","Активность"));
AddChart(chartCards,name,"Скорость","МиБ/с",Device("disks",id,"read_bps","Чтение","#70e5ad",MiB),Device("disks",id,"write_bps","Запись","#82c8f3",MiB));
AddChart(chartCards,name,"Операции в секунду","IOPS",Device("disks",id,"read_iops","Чтение"),Device("disks",id,"write_iops","Запись","#82c8f3"));
AddChart(chartCards,name,"Температура диска","°C",Device("disks",id,"temp_c","Датчик","#eaba75"));
AddChart(chartCards,name,"Средняя задержка завершённых операций","мс",Device("disks",id,"read_latency_ms","Чтение"),Device("disks",id,"write_latency_ms","Запись","#82c8f3"));
}
/// <summary>
/// Builds a static hardware list from the latest snapshot. DrawHistory rebuilds it on every refresh
/// because group 5 bypasses the signature check.
/// </summary>
void Characteristics(){
var stack=Column();
var cpu=Map(hardware,"cpu");Heading(stack,Data.L(cpu,"model","Процессор"),CpuSpecs(cpu));
var ram=Map(hardware,"ram");Heading(stack,"Оперативная память",Capacity(Data.N(ram,"total")));
foreach(var module in Data.Rows(ram,"modules"))Heading(stack,Data.L(module,"model","Модуль памяти"),Capacity(Data.N(module,"capacity"))+(Data.N(module,"speed_mhz")>0?" · "+Data.L(module,"speed_mhz","")+" МГц":""));
foreach(var gpu in Data.Rows(Map(hardware,"gpu"),"gpus"))Heading(stack,Data.L(gpu,"name","Видеокарта"),"Видеопамять  "+Capacity(Data.N(gpu,"mem_total")));
foreach(var kv in Map(Map(hardware,"disks"),"io")??new Dictionary<string,object>()){var io=kv.Value as Dictionary<string,object>;if(io!=null)Heading(stack,Data.L(io,"model",kv.Key),kv.Key);}
foreach(var part in Data.Rows(Map(hardware,"disks"),"partitions"))Heading(stack,Data.L(part,"mountpoint","Раздел")+"   "+Data.L(part,"fstype",""),"Свободно "+Capacity(Data.N(part,"free"))+" из "+Capacity(Data.N(part,"total")));
Heading(stack,"Сетевые интерфейсы",NetworkTitle());
chartCards.Children.Add(Look.Box(stack,20));
}
/// <summary>
/// Page ids index labels. Pages 2, 3 and 5 are opened from Settings, so for those the sidebar
/// highlights Settings and a back button is added. Every navigation clears the warning banner and
/// scrolls to the top.
/// </summary>
void Navigate(int id){
tab=id;page.Children.Clear();scroll.ScrollToTop();Warn("");
// navButtons holds all six buttons, including the three that are never placed in the sidebar, so
// all of them are recoloured.
for(int i=0;i<navButtons.Count;i++){
int selected=id==2||id==3||id==5?4:id;
navButtons[i].Background=Look.Brush(i==selected?"#253d36":"#111a21");
navButtons[i].BorderBrush=Look.Brush(i==selected?"#3d6252":"#111a21");
}
if(id==2||id==3||id==5){var back=Look.Button("←  Настройки",()=>Navigate(4),false);back.HorizontalAlignment=HorizontalAlignment.Left;page.Children.Add(back);}
var title=Look.Label(labels[id],38,"#eff7f3",true);title.Margin=new Thickness(0,0,0,16);page.Children.Add(title);
// Id 4 and any other value fall through to Settings.
switch(id){case 0:Overview();break;case 1:Devices();break;case 2:Audit();break;case 3:Support();break;case 5:ResourceLimits();break;default:Settings();break;}
Look.Enter(page);
}
/// <summary>
/// announcedRequests holds the pairing request ids already announced, so each request causes only
/// one navigation and notification. decidedRequests holds ids approved or denied here; they are
/// hidden from pending until the agent drops them, and at most 32 are kept.
/// </summary>
readonly Grid layout=new Grid();readonly StackPanel nav=new StackPanel(),page=new StackPanel();readonly HashSet<string> announcedRequests=new HashSet<string>();readonly Queue<string> decidedRequests=new Queue<string>();readonly TextBlock location=Look.Label("",12),control=Look.Label("",12);readonly TextBlock feedback=Look.Label("",13,"#eaba75");readonly Border feedbackBar=new Border{Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,0,8),CornerRadius=new CornerRadius(9),Background=Look.Brush("#29271f"),Visibility=Visibility.Collapsed};
readonly ScrollViewer scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};readonly string[] labels={"Обзор","Устройства","Журнал","Поддержка","Настройки","Ограничения"},glyphs={"\uE9D9","\uE8CC","\uE81C","\uE8BD","\uE713","\uE9D5"};
readonly List<Button> navButtons=new List<Button>();
Dictionary<string,object> status=new Dictionary<string,object>(),pair=new Dictionary<string,object>();
List<Dictionary<string,object>> history=new List<Dictionary<string,object>>();
/// <summary>
/// tab starts at -1 so that no page-specific branch runs before the first navigation. The range
/// keys are sent to the agent as the history range.
/// </summary>
int tab=-1;string range="hour";readonly Dictionary<string,string> ranges=new Dictionary<string,string>{{"hour","Час"},{"day","Сутки"},{"week","Неделя"},{"month","Месяц"},{"year","Год"}};
public Dashboard(){
// Each window size limit is capped by the screen work area, so small screens never get a window
// larger than they can show.
Title="VM Monitor";System.Windows.Rect area=SystemParameters.WorkArea;Width=Math.Min(1140,area.Width);Height=Math.Min(790,area.Height);MinWidth=Math.Min(780,area.Width);MinHeight=Math.Min(585,area.Height);WindowStartupLocation=WindowStartupLocation.CenterScreen;FontFamily=new FontFamily("Inter, Segoe UI");Background=Look.Brush("#0d1319");
Look.DarkFrame(this);
// While the window is visible and not finished, closing is cancelled. With consent given the
// window only hides and keeps running. Without consent, Quit is scheduled to run after this
// handler returns. Once finished is set, or the window is already hidden, the close goes ahead.
Closing+=delegate(object s,System.ComponentModel.CancelEventArgs e){if(finished||!IsVisible)return;e.Cancel=true;if(HasConsent)Hide();else Dispatcher.BeginInvoke(new Action(Quit));};
// Setting finished on session end lets Windows log off or shut down without the Closing handler
// cancelling it.
Application.Current.SessionEnding+=delegate{finished=true;};tick.Tick+=async delegate{await Tick();};
IsVisibleChanged+=delegate{VisibilityChanged();};StateChanged+=delegate{VisibilityChanged();};
}
/// <summary>
/// Slows the tick to 3 seconds while hidden. When the dashboard becomes visible again, the status,
/// history and limit schedules are reset and a tick runs at once, so the user sees fresh data.
/// </summary>
void VisibilityChanged(){
tick.Interval=TimeSpan.FromSeconds(DashboardVisible?1:3);
if(!DashboardVisible||!running||finished)return;
nextStatus=nextHistory=nextLimits=DateTime.MinValue;
Tick();
}
/// <summary>
/// Update checks start before the consent decision, so they also run while the Terms screen is
/// shown.
/// </summary>
public void Initialize(){StartAutomaticUpdates();if(HasConsent)Launch();else Terms();}
/// <summary>
/// The shell is built only once, but the agent start can be repeated, as the restart button in
/// Settings does. If the start fails, running stays false, so Tick does nothing and the error
/// appears in the banner and header.
/// </summary>
void Launch(){
if(!initialized){initialized=true;BuildShell();Navigate(0);}
try{agent.Start();running=true;nextStatus=DateTime.MinValue;nextHistory=DateTime.MinValue;tick.Interval=TimeSpan.FromSeconds(DashboardVisible?1:3);tick.Start();Warn("");}catch(Exception exception){running=false;Warn(exception.Message);location.Text="Агент остановлен";}
}
void BuildShell(){
// Two columns: a fixed 192-pixel sidebar and the content area.
Content=layout;var bg=new System.Windows.Media.LinearGradientBrush(Color.FromRgb(20,39,35),Color.FromRgb(13,19,25),35);bg.Freeze();layout.Background=bg;
layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(192)});layout.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
var side=new Grid{Background=Look.Brush("#111a21")};side.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});side.RowDefinitions.Add(new RowDefinition());side.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
var brand=new StackPanel{Margin=new Thickness(22,30,12,35)};
var brandRow=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
// The brand icon is taken from the icon associated with this process's own executable.
brandRow.Children.Add(new Image{Source=System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName).Handle,Int32Rect.Empty,System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(32,32)),Width=32,Height=32,Margin=new Thickness(0,0,9,0)});
brandRow.Children.Add(Look.Label("VM Monitor",20,"#eff7f3",true));
brand.Children.Add(brandRow);
side.Children.Add(brand);
Grid.SetRow(nav,1);nav.Margin=new Thickness(11,0,8,0);side.Children.Add(nav);
for(int i=0;i<labels.Length;i++){
int id=i;var button=Look.Button(labels[i],()=>Navigate(id),false);
var caption=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
caption.Children.Add(new TextBlock{Text=glyphs[i],FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=17,Foreground=Look.Brush("#70e5ad"),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,11,0)});
caption.Children.Add(Look.Label(labels[i],14,"#eff7f3"));
button.Content=caption;button.HorizontalContentAlignment=HorizontalAlignment.Left;button.Padding=new Thickness(12,11,10,11);
navButtons.Add(button);
}
// Only overview, devices and settings appear in the sidebar; the other three pages are reached
// from Settings.
foreach(var visible in new[]{0,1,4})nav.Children.Add(navButtons[visible]);
var footer=new StackPanel{Margin=new Thickness(21,16,16,20)};
footer.Children.Add(Look.Label("Этот компьютер",12));
footer.Children.Add(Look.Label(Environment.MachineName,16,"#eff7f3",true));
control.Margin=new Thickness(0,8,0,0);
footer.Children.Add(control);
footer.Children.Add(limitIndicator);
Grid.SetRow(footer,2);side.Children.Add(footer);layout.Children.Add(side);
var content=new DockPanel{Margin=new Thickness(26,22,22,12)};
var header=new DockPanel{Margin=new Thickness(0,0,0,14)};
header.Children.Add(Look.Label("Рабочая станция",13));
location.HorizontalAlignment=HorizontalAlignment.Right;header.Children.Add(location);
DockPanel.SetDock(header,Dock.Top);content.Children.Add(header);
feedbackBar.Child=feedback;DockPanel.SetDock(feedbackBar,Dock.Top);content.Children.Add(feedbackBar);
scroll.Content=page;
content.Children.Add(scroll);
Grid.SetColumn(content,1);layout.Children.Add(content);
}
/// <summary>
/// An empty or null text hides the banner completely.
/// </summary>
void Warn(string text){feedback.Text=text;feedbackBar.Visibility=String.IsNullOrEmpty(text)?Visibility.Collapsed:Visibility.Visible;}
/// <summary>
/// While the action runs the button is disabled, so double clicks cannot start it twice. Any
/// exception is shown in the banner, and the finally block always re-enables the button. The null
/// check covers a click arriving before the variable is assigned.
/// </summary>
Button AsyncButton(string text,Func<Task> action,bool selected=false){
Button button=null;button=Look.Button(text,async delegate{if(button==null||!button.IsEnabled)return;button.IsEnabled=false;try{await action();}catch(Exception exception){Warn(exception.Message);}finally{button.IsEnabled=true;}},selected);
return button;
}
static StackPanel Column(){return new StackPanel();}
static WrapPanel Row(){return new WrapPanel{Margin=new Thickness(0,8,0,0)};}
static void Heading(Panel p,string text,string detail=null){p.Children.Add(Look.Label(text,19,"#eff7f3",true));if(detail!=null)p.Children.Add(new TextBlock{Text=detail,FontSize=13,Foreground=Look.Brush("#9cabba"),Margin=new Thickness(0,5,0,10)});}
static bool Confirm(Window owner,string text,string title){return MessageBox.Show(owner,text,title,MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;}
/// <summary>
/// Asks the agent to turn control off. When the window is hidden the banner would go unseen, so a
/// failure is also sent as a shell notification. Status and limits are refreshed whether or not the
/// request succeeded.
/// </summary>
internal async Task StopControl(){
if(!running)return;
try{await agent.Request("control",new{value=false});}catch(Exception exception){Warn(exception.Message);if(!IsVisible)Shell.Notify("VM Monitor · проверьте ограничения",exception.Message);}
try{await RefreshStatus();await FetchLimits(false);}catch(Exception exception){Warn(exception.Message);}
}
/// <summary>
/// Each branch has its own schedule. Status is polled every second when the dashboard is visible
/// and either a pairing code is live or the devices tab is open; otherwise every 3 seconds, in
/// compact form while hidden. The polling flag stops polls from overlapping. History is fetched on
/// the overview tab when due, support every 15 seconds on its tab, and limits every 6 seconds on
/// the limits page and every 20 seconds elsewhere, only while visible.
/// </summary>
async Task Tick(){
if(finished||!running)
    return;
var now=DateTime.UtcNow;
if(tab==1&&DashboardVisible)UpdateCountdown();
// A failure stores its text in lastPollError, so the next successful poll clears exactly this
// banner and no unrelated warning.
if(!polling&&now>=nextStatus){polling=true;nextStatus=now.AddSeconds(DashboardVisible&&(Data.N(pair,"expires_at")>DateTimeOffset.UtcNow.ToUnixTimeSeconds()||tab==1)?1:3);try{await RefreshStatus(!DashboardVisible);}catch(Exception exception){location.Text="Агент недоступен";lastPollError=exception.Message;if(IsVisible)Warn(lastPollError);}finally{polling=false;}}
if(tab==0&&DashboardVisible&&!historyBusy&&now>=nextHistory){
await RefreshHistory();
}
if(tab==3&&DashboardVisible&&now>=nextSupport){nextSupport=now.AddSeconds(15);await RefreshSupport();}
if(DashboardVisible&&now>=nextLimits&&!loadingLimits){nextLimits=now.AddSeconds(tab==5?6:20);await FetchLimits(false);}
}
/// <summary>
/// Every call takes a new number, and a reply is dropped if another call started meanwhile. In
/// tray-only mode a compact reply updates the power timer, locate notices and tray text; the method
/// stops there unless the dashboard has become visible in the meantime.
/// </summary>
async Task RefreshStatus(bool trayOnly=false){
int request=++statusRequest;
if(trayOnly){
var compact=await agent.Request("tray-status");
if(finished||request!=statusRequest)return;
SyncPowerTimer(compact);AnnounceLocate(compact);
RefreshTray(Data.B(compact,"control_enabled"),Data.Rows(compact,"pending").Any(p=>!decidedRequests.Contains(Data.L(p,"id",""))));
if(!DashboardVisible)return;
}
var current=await agent.Request("status");
if(finished||request!=statusRequest)return;
// Requests already decided here are removed from the agent's pending list. Either "id" or
// "request_id" identifies a request.
if(decidedRequests.Count>0)current["pending"]=Data.Rows(current,"pending").Where(p=>!decidedRequests.Contains(Data.L(p,"id",Data.L(p,"request_id","")))).ToArray();
status=current;
SyncPowerTimer(current);AnnounceLocate(current);
location.Text="Агент на связи   ·   "+DateTime.Now.ToString("HH:mm:ss");if(feedback.Text==lastPollError)Warn("");lastPollError=null;
// Runs once, on the first status that lists devices. If nothing is paired yet, the user is taken
// from the overview to the devices page.
if(!checkedInitialPair&&IsVisible&&status.ContainsKey("devices")){checkedInitialPair=true;if(tab==0&&Data.Rows(status,"devices").Count==0)Navigate(1);}
var pending=Data.Rows(status,"pending");
// Ids that are no longer pending are forgotten, so the set stays small and a request that returns
// would be announced again.
announcedRequests.IntersectWith(pending.Select(p=>Data.L(p,"id","")));
// Each new request is announced once: it opens the devices page and scrolls up. A notification is
// sent only when the dashboard is visible but not the active window.
foreach(var item in pending){string id=Data.L(item,"id","");if(announcedRequests.Contains(id)||!IsEnabled)continue;announcedRequests.Add(id);if(tab!=1)Navigate(1);if(DashboardVisible&&!IsActive)Shell.Notify("Запрос на привязку телефона",Data.L(item,"name","Телефон")+" · сверьте отпечаток ключа.");scroll.ScrollToTop();}
bool enabled=Data.B(status,"control_enabled");string active=Data.L(status,"active_device","");
control.Text=enabled?(active!=""?"Управляет "+active:"Управление разрешено"):"Управление выключено";control.Foreground=Look.Brush(enabled?"#eaba75":"#9cabba");
RefreshTray(enabled,pending.Count>0);
string revision=Data.L(status,"history_revision","");
// A changed history revision from the agent drops cached history and forces an immediate refetch.
// The very first revision only initialises the field.
if(historyRevision!=""&&revision!=historyRevision){history.Clear();nextHistory=DateTime.MinValue;}
historyRevision=revision;
if(tab==0&&relayState!=null)relayState.Text=RelayCaption();
// Redrawing happens only when the serialized pending or device list changes, so checkboxes and
// layout are not rebuilt on every poll.
if(tab==1){string fingerprint=Data.Serialize(Data.Rows(status,"pending"))+Data.Serialize(Data.Rows(status,"devices"));if(fingerprint!=deviceFingerprint){deviceFingerprint=fingerprint;DrawDevices();}}
if(tab==2){string fingerprint=Data.Serialize(Data.Rows(status,"audit"));if(fingerprint!=auditFingerprint){auditFingerprint=fingerprint;DrawAudit();}}
if(tab==4&&archivePath!=null){archivePath.Text=Data.L(status,"history_path","Ожидание агента…");ControlCaption();}
}
string deviceFingerprint="",auditFingerprint="",seenActionKey="";string historyRevision="";
readonly Dictionary<string,bool> rememberRequests=new Dictionary<string,bool>();
string linkedPhone="";
readonly TextBlock limitIndicator=Look.Label("",12);
Dictionary<string,object> resources=new Dictionary<string,object>();string resourceState="";string supportDraft="";
/// <summary>
/// The ts string identifies each locate event, so each one is handled once. Events more than 15
/// seconds away from now, such as one already recorded at startup, are marked as seen without any
/// notice.
/// </summary>
void AnnounceLocate(Dictionary<string,object> current){
object value;
if(!current.TryGetValue("last_locate",out value)||!(value is Dictionary<string,object> locate))return;
string key=Data.L(locate,"ts","");
if(key==seenActionKey)return;
seenActionKey=key;
if(Math.Abs((DateTime.Now-Data.LocalTime(Data.N(locate,"ts",0))).TotalSeconds)>=15)return;
string device=Data.L(locate,"device","Телефон");
Shell.Notify("VM Monitor · Найти компьютер",device+" запросил сигнал.");
if(DashboardVisible)Warn("Сигнал поиска от "+device+".");
}
/// <summary>
/// Only a "shutdown" timer with a 32-character hex id and a deadline that is in the future and no
/// greater than 253402300799 is shown; anything else dismisses the overlay. The negated comparisons
/// also reject a NaN deadline. The same id keeps its overlay, and a new id replaces it.
/// </summary>
void SyncPowerTimer(Dictionary<string,object> current){
object value;current.TryGetValue("power_timer",out value);
var timer=value as Dictionary<string,object>;string id=timer==null?null:Data.L(timer,"id","");
double deadline=timer==null?0:Data.N(timer,"deadline",0);
if(timer==null||Data.L(timer,"action","")!="shutdown"||id==null||id.Length!=32||!id.All(Uri.IsHexDigit)||!(deadline>DateTimeOffset.UtcNow.ToUnixTimeSeconds())||!(deadline<=253402300799.0)){powerOverlay?.Dismiss();return;}
if(powerOverlay?.TimerId==id)return;
powerOverlay?.Dismiss();
var overlay=new PowerTimerOverlay(id,(long)deadline,(long)Data.N(timer,"started_at",0),CancelPowerTimer);
// The handler clears the field only if it still points to this overlay, so an old overlay closing
// late cannot detach a newer one.
powerOverlay=overlay;overlay.Closed+=delegate{if(powerOverlay==overlay)powerOverlay=null;};overlay.Show();
}
/// <summary>
/// Passed to the overlay as its cancel callback. After the agent accepts, raising statusRequest
/// discards any status reply already in flight that could still show the timer, and the next poll
/// is brought forward.
/// </summary>
internal async Task CancelPowerTimer(string id){
await agent.Request("power/cancel",new{id});
if(finished)return;
statusRequest++;
if(powerOverlay?.TimerId==id)powerOverlay.Dismiss();
nextStatus=DateTime.MinValue;
}
internal string PowerTimerId{get{return powerOverlay?.TimerId;}}
/// <summary>
/// nextHistory is set first (12 seconds for the hour range, 90 otherwise), so a failure does not
/// retry on every tick. The snapshot is fetched before 144-bucket history, with details requested
/// only if the snapshot allows them. If the range or skip setting changed during the awaits, the
/// result is discarded and an immediate refetch is scheduled.
/// </summary>
async Task RefreshHistory(){if(historyBusy)return;historyBusy=true;string requested=range;bool skipEmpty=Data.SkipEmptyGraphs;nextHistory=DateTime.UtcNow.AddSeconds(range=="hour"?12:90);try{hardware=await agent.Request("snapshot");string details=Data.B(hardware,"history_details")?"&details=1"+(skipEmpty?"&online_only=1":""):"";var next=await agent.Request("history?range="+requested+"&buckets=144"+details);if(requested!=range||skipEmpty!=Data.SkipEmptyGraphs||finished){nextHistory=DateTime.MinValue;return;}history=Data.Rows(next,"samples");if(tab==0)DrawHistory();}catch(Exception exception){if(tab==0)Warn(exception.Message);}finally{historyBusy=false;}}
public void Finish(){
// finished is set first so that continuations still pending give up. The token is cancelled before
// it is disposed.
finished=true;tick.Stop();powerOverlay?.Close();StopAutomaticUpdates();stop.Cancel();agent.Dispose();stop.Dispose();
}
void Quit(){finished=true;Shell.Shutdown();}
/// <summary>
/// Builds the pairing card: code tile, info column and action buttons. Below it is the list of
/// linked devices. ShowPair, SizePair and DrawDevices later fill these controls from status and
/// pair.
/// </summary>
void Devices(){
var card=Column();
pairHeading=Look.Label("Привязать телефон",19,"#eff7f3",true);pairHeading.Margin=new Thickness(0,0,0,8);
pairGuide=Look.Label("Откройте сканер в приложении или введите код вручную.",13);pairGuide.Margin=new Thickness(0,0,0,10);
card.Children.Add(pairHeading);card.Children.Add(pairGuide);
var row=new Grid();pairingGrid=row;row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition());
qr=new PairingTile{VerticalAlignment=VerticalAlignment.Top};row.Children.Add(qr);
var info=Column();pairingInfo=info;info.Margin=new Thickness(20,0,0,0);info.VerticalAlignment=VerticalAlignment.Center;
pairStage=Look.Label("",15,"#eff7f3",true);code=Look.Label("••• •••",35,"#70e5ad",true);code.FontFamily=new FontFamily("Consolas, Courier New");remaining=Look.Label("",13);
info.Children.Add(pairStage);info.Children.Add(code);info.Children.Add(remaining);
issuePair=AsyncButton("Показать новый код",NewPair,true);issuePair.HorizontalAlignment=HorizontalAlignment.Left;issuePair.Margin=new Thickness(0,12,0,0);info.Children.Add(issuePair);
// With exactly one phone linked it revokes that phone directly; with several it scrolls to the
// device list to choose.
releasePair=AsyncButton("Отвязать телефон…",async delegate{var phones=Data.Rows(status,"devices");if(phones.Count==1)await RevokePhone(phones[0]);else deviceList?.BringIntoView();});releasePair.HorizontalAlignment=HorizontalAlignment.Left;releasePair.Margin=new Thickness(0,12,0,0);info.Children.Add(releasePair);
// The layout is recomputed only for width changes of the current pairing grid, since an old grid
// can still raise events after navigation.
Grid.SetColumn(info,1);row.Children.Add(info);row.SizeChanged+=delegate(object s,SizeChangedEventArgs e){if(e.WidthChanged&&pairingGrid==s)SizePair();};card.Children.Add(row);
pairRequests=Column();card.Children.Add(pairRequests);
page.Children.Add(Look.Box(card,20));
deviceList=Column();page.Children.Add(deviceList);
DrawDevices();
}
/// <summary>
/// Sets both the visible label and the accessible name so screen readers follow the current state.
/// </summary>
void ControlCaption(){
if(controlToggle==null)return;
string label=Data.B(status,"control_enabled")?"Остановить управление":"Разрешить управление…";
controlToggle.Content=label;
AutomationProperties.SetName(controlToggle,label);
}
/// <summary>
/// Turning control off needs no confirmation. Turning it on asks first and then refreshes status,
/// so the caption and tray pick up the change.
/// </summary>
async Task ToggleControl(){
bool next=!Data.B(status,"control_enabled");
if(!next){await StopControl();return;}
if(!Confirm(this,"Разрешить привязанному телефону управлять громкостью, сигналом поиска, лимитами выбранных программ и доступных видеокарт?","Управление с телефона"))return;
await agent.Request("control",new{value=next});
await RefreshStatus();
}
/// <summary>
/// Fetches no new code while one is being fetched or while any phone is pending or linked. The
/// returned pair replaces the old one and ends any "just linked" notice.
/// </summary>
async Task NewPair(){
if(rotating||Data.Rows(status,"pending").Count>0||Data.Rows(status,"devices").Count>0)return;
rotating=true;try{pair=await agent.Request("pair",new{});linkedPhone="";if(tab==1)ShowPair();}finally{rotating=false;}
}
/// <summary>
/// left rounds up the seconds until expiry: 30.2 seconds ahead gives 31. The code counts as live
/// only if it has 6 characters and time remains. Phase priority is: unconfirmed request (pending
/// and not linked), then linked, then live code, then inactive. A live code is shown as two groups
/// of three characters.
/// </summary>
void ShowPair(){
if(qr==null||tab!=1)return;
var pending=Data.Rows(status,"pending");var phones=Data.Rows(status,"devices");
// The name of a phone just approved stays on screen for the 5-second notice window set in
// DecidePair.
if(DateTime.UtcNow>=linkedNoticeUntil)linkedPhone="";
bool linked=phones.Count>0||linkedPhone!="";
string value=Data.L(pair,"code","");int left=(int)Math.Ceiling(Data.N(pair,"expires_at",0)-DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0);
bool live=left>0&&value.Length==6;bool unconfirmed=pending.Count>0&&!linked;
pairHeading.Text=unconfirmed?"Подтвердите сопряжение":linked?"Этот компьютер":"Привязать телефон";
pairGuide.Visibility=unconfirmed||linked?Visibility.Collapsed:Visibility.Visible;
PairingPhase phase=unconfirmed?PairingPhase.Matching:linked?PairingPhase.Linked:live?PairingPhase.Code:PairingPhase.Inactive;
qr.SetState(live&&!linked?Data.L(pair,"url",""):null,phase);
string shown=live?value.Substring(0,3)+" "+value.Substring(3):"••• •••";
if(code.Text!=shown){code.Text=shown;Look.Enter(code);}
code.Visibility=unconfirmed||phase==PairingPhase.Linked?Visibility.Collapsed:Visibility.Visible;
issuePair.Visibility=unconfirmed||linked?Visibility.Collapsed:Visibility.Visible;
issuePair.IsEnabled=status.ContainsKey("devices");
releasePair.Visibility=phones.Count>0?Visibility.Visible:Visibility.Collapsed;
releasePair.Content=phones.Count>1?"Выбрать устройство для отвязки":"Отвязать телефон…";AutomationProperties.SetName(releasePair,(string)releasePair.Content);
pairStage.Text=unconfirmed?"Проверка ключа телефона":linked?"Телефон привязан":"Код для приложения";
remaining.Text=unconfirmed?"Сверьте отпечаток на телефоне с тем, что показан ниже.":phones.Count>1?"Сохранены прежние привязки. Чтобы подключить новый телефон, сначала отзовите доступ у прежних.":linked?phones.Count==1?Data.L(phones[0],"name","Телефон")+" · "+AccessTerm(phones[0]):linkedPhone+" · ключ сохранён на этом ПК":live?"Действует ещё "+left+" с":rotating?"Получаем приглашение…":Data.B(status,"online")?"Одноразовый код действует минуту":"Ожидание соединения с сервером…";
SizePair();
}
/// <summary>
/// With phones present the tile is fixed at 118 pixels. Otherwise, widths under 555 stack the info
/// column under the tile at 95% of the width, and wider grids use half; both are clamped to
/// 160–360. A width of 500 gives 475 stacked; a width of 900 gives 450, capped to 360.
/// </summary>
void SizePair(){
double width=pairingGrid?.ActualWidth??0;if(width<1)return;
bool hasPhones=Data.Rows(status,"pending").Count>0||Data.Rows(status,"devices").Count>0||linkedPhone!="";
bool stacked=!hasPhones&&width<555;
double size=hasPhones?118:Math.Max(160,Math.Min(360,Math.Floor(width*(stacked?.95:.5))));
qr.Height=qr.Width=size;Grid.SetColumnSpan(qr,stacked?2:1);Grid.SetRow(pairingInfo,stacked?1:0);Grid.SetColumn(pairingInfo,stacked?0:1);Grid.SetColumnSpan(pairingInfo,stacked?2:1);
pairingInfo.Margin=stacked?new Thickness(0,12,0,0):new Thickness(20,0,0,0);
}
/// <summary>
/// Drops an expired pair. A new code is requested automatically, at most every 10 seconds, only
/// when the devices tab is visible, the relay is online, no phone is linked or pending, and no
/// linked notice is showing.
/// </summary>
void UpdateCountdown(){
if(pair.Count>0&&Data.N(pair,"expires_at",0)<=DateTimeOffset.UtcNow.ToUnixTimeSeconds())pair=new Dictionary<string,object>();
if(pair.Count==0&&IsVisible&&tab==1&&!rotating&&DateTime.UtcNow>=nextInvite&&DateTime.UtcNow>=linkedNoticeUntil&&Data.B(status,"online")&&status.ContainsKey("devices")&&Data.Rows(status,"devices").Count==0&&Data.Rows(status,"pending").Count==0){nextInvite=DateTime.UtcNow.AddSeconds(10);RequestVisibleInvite();}
ShowPair();
}
/// <summary>
/// An async void wrapper for the timer path, so failures reach the banner instead of being
/// unobserved.
/// </summary>
async void RequestVisibleInvite(){try{await NewPair();}catch(Exception exception){if(tab==1)Warn(exception.Message);}}
/// <summary>
/// Rebuilds both the pending request cards and the device list. rememberRequests keeps each
/// request's checkbox state across these rebuilds, and entries for requests that are gone are
/// dropped.
/// </summary>
void DrawDevices(){
if(deviceList==null)return;deviceList.Children.Clear();pairRequests.Children.Clear();
var pending=Data.Rows(status,"pending");
var phones=Data.Rows(status,"devices");
var ids=new HashSet<string>(pending.Select(p=>Data.L(p,"id",Data.L(p,"request_id",""))));
foreach(var stale in rememberRequests.Keys.Where(key=>!ids.Contains(key)).ToArray())rememberRequests.Remove(stale);
foreach(var item in pending){
var confirmation=Column();string name=Data.L(item,"name","Телефон");
var heading=Look.Label(name,17,"#eff7f3",true);heading.Margin=new Thickness(0,0,0,8);confirmation.Children.Add(heading);
confirmation.Children.Add(Look.Label("Отпечаток ключа",12));
string fingerprint=Data.L(item,"fingerprint","");
var key=Look.Label(FormatFingerprint(fingerprint),21,"#eaba75",true);key.FontFamily=new FontFamily("Consolas, Courier New");confirmation.Children.Add(key);
string id=Uri.EscapeDataString(Data.L(item,"id",Data.L(item,"request_id","")));
// A request without a "remember" key counts as remembering. When the phone declines, the checkbox
// is disabled and access is shown as one hour.
bool phoneRemembers=!item.ContainsKey("remember")||Data.B(item,"remember");
bool saved;if(!phoneRemembers||!rememberRequests.TryGetValue(id,out saved))saved=true;
var remember=new CheckBox{Content="Запомнить устройство",IsEnabled=phoneRemembers,Foreground=Look.Brush("#eff7f3"),IsChecked=phoneRemembers&&saved,FontSize=14,Margin=new Thickness(0,12,0,4)};
var validity=Look.Label("",12);
void UpdateAccess(){bool forever=phoneRemembers&&remember.IsChecked==true;rememberRequests[id]=forever;validity.Text=forever?"Доступ до отвязки.":"Доступ на один час.";}
UpdateAccess();remember.Checked+=delegate{UpdateAccess();};remember.Unchecked+=delegate{UpdateAccess();};confirmation.Children.Add(remember);confirmation.Children.Add(validity);
var terms=Look.Label("Телефон получит доступ к графикам и управлению этим ПК. Он сможет просматривать процессы и завершать процессы пользователя, видеть файлы и папки на локальных дисках, копировать, переименовывать, удалять их и открывать расположение в Проводнике. Эти действия доступны при включённом управлении. Отозвать доступ можно здесь.",13);terms.Margin=new Thickness(0,6,0,0);confirmation.Children.Add(terms);
var buttons=Row();
var allow=AsyncButton("Принять",()=>DecidePair(id,name,fingerprint,true,phoneRemembers&&remember.IsChecked==true),true);
// Approval is possible only when no phone is linked and the fingerprint is exactly 12 hex
// characters.
allow.IsEnabled=phones.Count==0&&fingerprint.Length==12&&fingerprint.All(Uri.IsHexDigit);allow.Padding=new Thickness(21,11,21,11);buttons.Children.Add(allow);
buttons.Children.Add(AsyncButton("Отказаться",()=>DecidePair(id,name,fingerprint,false,false)));
confirmation.Children.Add(buttons);
var map=new PhoneOrbitMap(item);
var cartography=Column();cartography.Children.Add(new Border{CornerRadius=new CornerRadius(12),Background=Look.Brush("#091723"),Child=map});
var sourceNote=Look.Label(map.Report,12);sourceNote.Margin=new Thickness(1,5,0,0);cartography.Children.Add(sourceNote);
var row=new Grid{Margin=new Thickness(0,14,0,0)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.4,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Grid.SetColumn(confirmation,1);confirmation.VerticalAlignment=VerticalAlignment.Center;
row.Children.Add(cartography);row.Children.Add(confirmation);
// Below 575 pixels the map and the confirmation are stacked and the map is made shorter.
row.SizeChanged+=delegate(object s,SizeChangedEventArgs e){if(!e.WidthChanged)return;
bool narrow=e.NewSize.Width<575;
Grid.SetColumnSpan(cartography,narrow?2:1);Grid.SetRow(confirmation,narrow?1:0);Grid.SetColumn(confirmation,narrow?0:1);Grid.SetColumnSpan(confirmation,narrow?2:1);
confirmation.Margin=narrow?new Thickness(0,12,0,0):new Thickness(20,0,0,0);map.Height=narrow?185:232;};
pairRequests.Children.Add(row);
}
var existing=Column();Heading(existing,"Привязанные устройства");
if(phones.Count==0)existing.Children.Add(Look.Label("Телефоны пока не привязаны",14));
foreach(var phone in phones){
var line=new DockPanel{Margin=new Thickness(0,9,0,0)};
string name=Data.L(phone,"name","Телефон");
var remove=AsyncButton("Отвязать",()=>RevokePhone(phone));DockPanel.SetDock(remove,Dock.Right);line.Children.Add(remove);
var text=Column();text.Children.Add(Look.Label(name,15,"#eff7f3"));text.Children.Add(Look.Label(AccessTerm(phone),12));line.Children.Add(text);existing.Children.Add(line);
}
deviceList.Children.Add(Look.Box(existing,20));ShowPair();
}
/// <summary>
/// An expiry above 0 and below 4102444800 is shown as a date; any other value means access lasts
/// until the phone is unlinked.
/// </summary>
static string AccessTerm(Dictionary<string,object> phone){double expires=Data.N(phone,"access_expires_at");return expires>0&&expires<4102444800.0?"Доступ до "+Data.LocalTime(expires).ToString("dd.MM, HH:mm"):"Доступ до отвязки";}
async Task RevokePhone(Dictionary<string,object> phone){
if(!Confirm(this,"Отозвать доступ устройства «"+Data.L(phone,"name","Телефон")+"» к этому ПК?","Отвязать устройство"))return;
await agent.Request("devices/"+Uri.EscapeDataString(Data.L(phone,"id",""))+"/revoke",new{});
linkedPhone="";await RefreshStatus();
}
/// <summary>
/// Approval is refused while a phone is linked, and the agent must answer with ok. The unescaped id
/// is then queued in decidedRequests (oldest dropped beyond 32), removed from the local pending
/// list, and redrawn at once; the status refresh comes after.
/// </summary>
async Task DecidePair(string id,string name,string fingerprint,bool allow,bool remember){
if(allow&&Data.Rows(status,"devices").Count>0)throw new InvalidOperationException("Сначала отвяжите текущий телефон.");
bool done=Data.B(await agent.Request("pair/"+id+(allow?"/approve":"/deny"),new{fingerprint,remember}),"ok");
if(!done)throw new InvalidOperationException("Агент ещё не подтвердил результат сопряжения.");
decidedRequests.Enqueue(Uri.UnescapeDataString(id));if(decidedRequests.Count>32)decidedRequests.Dequeue();
linkedPhone=allow?name:"";linkedNoticeUntil=DateTime.UtcNow.AddSeconds(5);pair=new Dictionary<string,object>();
status["pending"]=Data.Rows(status,"pending").Where(p=>Uri.EscapeDataString(Data.L(p,"id",Data.L(p,"request_id","")))!=id).ToArray();
if(tab==1)DrawDevices();await RefreshStatus();
}
/// <summary>
/// A 12-character fingerprint becomes three upper-case groups of four separated by two spaces:
/// "a1b2c3d4e5f6" gives "A1B2  C3D4  E5F6". Other lengths are returned unchanged.
/// </summary>
static string FormatFingerprint(string fp){
if(fp.Length!=12)return fp;
return String.Join("  ",Enumerable.Range(0,3).Select(i=>fp.Substring(i*4,4).ToUpperInvariant()));
}
void Audit(){auditList=Column();page.Children.Add(auditList);DrawAudit();}
/// <summary>
/// Shows entries newest first, by ts. An entry without a device is attributed to this PC.
/// </summary>
void DrawAudit(){
if(auditList==null)return;auditList.Children.Clear();
var rows=Data.Rows(status,"audit").OrderByDescending(a=>Data.N(a,"ts",0)).ToList();
if(rows.Count==0){auditList.Children.Add(Look.Box(Look.Label("В журнале пока нет действий",15),20));return;}
foreach(var row in rows){var c=Column();Heading(c,ActionTitle(Data.L(row,"action","")),Data.LocalTime(Data.N(row,"ts",0)).ToString("dd.MM.yyyy · HH:mm:ss")+"    "+Data.L(row,"device","Этот ПК"));auditList.Children.Add(Look.Box(c,13));}
}
/// <summary>
/// Known actions get readable titles; any other action string is shown as it is.
/// </summary>
static string ActionTitle(string action){
switch(action){
case "control/locate":case "locate":return "Сигнал поиска компьютера";
case "volume/up":return "Увеличение громкости";
case "volume/down":return "Уменьшение громкости";
default:return action;
}
}
bool trayControlEnabled;bool trayPairPending;
/// <summary>
/// A null argument keeps the last known value, so FetchLimits can refresh the limit count without
/// knowing the control state. The tray text is assigned only when it changes.
/// </summary>
void RefreshTray(bool? controlEnabled=null,bool? pairPending=null){
if(Shell.Tray==null)return;if(controlEnabled.HasValue)trayControlEnabled=controlEnabled.Value;if(pairPending.HasValue)trayPairPending=pairPending.Value;
string control=trayControlEnabled?"Управление разрешено":"Управление выключено";
string text=trayPairPending?"VM Monitor · Откройте запрос на привязку телефона":"VM Monitor · "+control+" · лимиты: "+activeLimitCount;
if(Shell.Tray.Text!=text)Shell.Tray.Text=text;
}
/// <summary>
/// Only while the dashboard is not visible. It shares the nextLimits throttle with Tick, so
/// hovering refreshes limits at most every 20 seconds.
/// </summary>
internal async Task RefreshTrayOnHover(){
if(!running||finished||DashboardVisible||loadingLimits||DateTime.UtcNow<nextLimits)return;
nextLimits=DateTime.UtcNow.AddSeconds(20);await FetchLimits(false);
}
/// <summary>
/// Builds the limits page. Setting nextLimits to MinValue makes the next tick fetch fresh data for
/// the rows rendered here.
/// </summary>
void ResourceLimits(){
var card=Column();Heading(card,"Программы и видеокарты","Лимиты CPU и памяти действуют на экземпляры программ, которые вы запустили через VM Monitor. Мощность GPU задаётся для всей видеокарты.");
resourcesStamp=Look.Label("",12);card.Children.Add(resourcesStamp);
var buttons=Row();buttons.Children.Add(AsyncButton("Обновить",()=>FetchLimits(true)));buttons.Children.Add(AsyncButton("Остановить управление и снять лимиты…",async delegate{if(!Confirm(this,"Остановить удалённое управление, снять ограничения программ и восстановить мощность GPU?","Остановить управление"))return;await StopControl();}));card.Children.Add(buttons);
page.Children.Add(Look.Box(card,20));
var launch=Column();Heading(launch,"Запустить программу с лимитами","CPU — от 10 до 95 % всей вычислительной мощности. Память — от 256 до 32768 МиБ. Ноль снимает соответствующее ограничение. При нехватке памяти программа может завершиться с ошибкой.");
var inputs=Row();var cpu=NumberInput(inputs,"CPU, %","0");var ram=NumberInput(inputs,"Память, МиБ","0");launch.Children.Add(inputs);
var browse=AsyncButton("Выбрать EXE и запустить…",async delegate{
var limits=ReadLimits(cpu,ram);
var dialog=new Microsoft.Win32.OpenFileDialog{Title="Выбрать программу для запуска",Filter="Программы Windows (*.exe)|*.exe",DefaultExt=".exe",CheckFileExists=true,CheckPathExists=true,Multiselect=false};
if(dialog.ShowDialog(this)!=true)return;
string executable=Path.GetFullPath(dialog.FileName);
if(!String.Equals(Path.GetExtension(executable),".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Выберите исполняемый файл .exe.");
string text=executable+"\n\n"+Describe(limits.Item1,limits.Item2)+"\n\nVM Monitor запустит новый экземпляр с обычными правами текущего пользователя. Ограничения будут применены к этому экземпляру программы. При нехватке памяти возможны ошибки.";
if(!Confirm(this,text,"Запустить выбранную программу?"))return;
await agent.Request("resources/start",new{path=executable,cpu=limits.Item1,ram=limits.Item2});await FetchLimits(true);
},true);browse.HorizontalAlignment=HorizontalAlignment.Left;launch.Children.Add(browse);
page.Children.Add(Look.Box(launch,20));
workloadRows=Column();gpuRows=Column();
page.Children.Add(workloadRows);page.Children.Add(gpuRows);
RenderResources();nextLimits=DateTime.MinValue;
}
/// <summary>
/// MaxLength 6 bounds the typed number. The whole text is selected on focus so a new value replaces
/// the old one.
/// </summary>
static TextBox NumberInput(Panel parent,string caption,string value){
var stack=Column();stack.Margin=new Thickness(0,0,12,8);stack.Children.Add(Look.Label(caption,13));
var box=new TextBox{Text=value,Width=110,MaxLength=6,Margin=new Thickness(0,4,0,0)};AutomationProperties.SetName(box,caption);
box.GotKeyboardFocus+=delegate{box.SelectAll();};stack.Children.Add(box);parent.Children.Add(stack);return box;
}
/// <summary>
/// NumberStyles.None rejects signs, spaces and separators, so "-5" fails to parse. 0 is always
/// accepted and means no limit; otherwise the value must be in range, so CPU 5 with a minimum of 10
/// is rejected.
/// </summary>
static int ReadNumber(TextBox field,string label,int min,int max){
int value;if(!Int32.TryParse(field.Text,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out value)||(value!=0&&(value<min||value>max)))throw new InvalidOperationException(label+" · введите 0 или значение от "+min+" до "+max+".");return value;
}
/// <summary>
/// Bounds come from the agent's resources reply; the defaults apply only until one arrives.
/// </summary>
Tuple<int,int> ReadLimits(TextBox cpu,TextBox ram){
int c=ReadNumber(cpu,"CPU, %",(int)Data.N(resources,"cpu_min",10),(int)Data.N(resources,"cpu_max",95));int r=ReadNumber(ram,"Память, МиБ",(int)Data.N(resources,"ram_min",256),(int)Data.N(resources,"ram_max",32768));return Tuple.Create(c,r);
}
static string Describe(int cpu,int ram){return "CPU "+(cpu==0?"без лимита":cpu+" %")+"    ·    Память "+(ram==0?"без лимита":ram+" МиБ");}
/// <summary>
/// A user request bypasses the loadingLimits guard. The numbering makes only the latest reply
/// count. activeLimitCount adds one for each target CPU limit and each target memory limit above
/// zero, plus one for each GPU awaiting restoration: one target with CPU 50 and memory 0 plus one
/// such GPU gives 2.
/// </summary>
async Task FetchLimits(bool userInitiated){
if(loadingLimits&&!userInitiated)return;loadingLimits=true;int request=++resourceRequest;
try{
var next=await agent.Request("resources");
if(finished||request!=resourceRequest)return;
string serialized=Data.Serialize(next);bool changed=serialized!=resourceState;
resources=next;
activeLimitCount=Data.Rows(next,"targets").Sum(t=>(Data.N(t,"cpu")>0?1:0)+(Data.N(t,"ram")>0?1:0))+Data.Rows(next,"gpus").Count(g=>Data.B(g,"restoration_pending"));
limitIndicator.Text=activeLimitCount==0?"Ограничения сняты":"Активных ограничений: "+activeLimitCount;
limitIndicator.Foreground=Look.Brush(activeLimitCount==0?"#9cabba":"#eaba75");
RefreshTray();
// The page is redrawn on a user request, or when the data changed and no text box has focus, so a
// periodic poll does not wipe a value being typed. resourceState is updated only when redrawing,
// so a change skipped for focus is picked up on a later poll.
if(tab==5){if((userInitiated||changed)&&!(Keyboard.FocusedElement is TextBox)||userInitiated){resourceState=serialized;RenderResources();}resourcesStamp.Text="Обновлено "+DateTime.Now.ToString("HH:mm:ss");}
}catch(Exception exception){if(request!=resourceRequest)return;if(tab==5&&resourcesStamp!=null)resourcesStamp.Text="Список ресурсов недоступен · "+exception.Message;if(userInitiated)throw;}
finally{if(request==resourceRequest)loadingLimits=false;}
}
/// <summary>
/// Does nothing until ResourceLimits has created the row panels. Each managed program gets its own
/// inputs, whose Apply and Clear buttons send its id with the new limits.
/// </summary>
void RenderResources(){
if(workloadRows==null||gpuRows==null)return;
workloadRows.Children.Clear();gpuRows.Children.Clear();
var managed=Column();Heading(managed,"Запущенные под контролем программы");
var targets=Data.Rows(resources,"targets");
if(targets.Count==0)managed.Children.Add(Look.Label("Список пуст",14));
foreach(var target in targets){
string id=Data.L(target,"id","");string name=Data.L(target,"name","Программа");
var block=Column();block.Margin=new Thickness(0,12,0,0);Heading(block,name+"   ·   PID "+Data.L(target,"pid",""),Describe((int)Data.N(target,"cpu",0),(int)Data.N(target,"ram",0)));
var inputs=Row();var cpu=NumberInput(inputs,"CPU, %",Data.L(target,"cpu","0"));var ram=NumberInput(inputs,"Память, МиБ",Data.L(target,"ram","0"));block.Children.Add(inputs);
var buttons=Row();
// Confirmation is asked only when a memory limit is set, since that is the limit that can make the
// program fail.
buttons.Children.Add(AsyncButton("Применить",async delegate{var limits=ReadLimits(cpu,ram);if(limits.Item2>0&&!Confirm(this,"Применить к «"+name+"»?\n\n"+Describe(limits.Item1,limits.Item2)+"\n\nЛимит памяти может привести к ошибкам в программе.","Изменить лимиты"))return;await agent.Request("resources/limits",new{id,cpu=limits.Item1,ram=limits.Item2});await FetchLimits(true);},true));
buttons.Children.Add(AsyncButton("Снять оба лимита",async delegate{await agent.Request("resources/limits",new{id,cpu=0,ram=0});await FetchLimits(true);}));
block.Children.Add(buttons);managed.Children.Add(block);
}
workloadRows.Children.Add(Look.Box(managed,20));
var gpus=Column();Heading(gpus,"Мощность видеокарт","Лимит действует на все программы, использующие адаптер. NVIDIA задаёт мощность в ваттах, AMD ADLX — смещение в процентах от штатного уровня.");
var items=Data.Rows(resources,"gpus");
if(items.Count==0)gpus.Children.Add(Look.Label("Совместимые видеокарты не обнаружены",14));
foreach(var gpu in items)GpuControls(gpus,gpu);
gpuRows.Children.Add(Look.Box(gpus,20));
}
/// <summary>
/// Unsupported adapters show only their reason. In percent mode the suffix picks the *_pct fields
/// and max is capped at 0, so only negative offsets are possible. min rounds up, max rounds down,
/// and step is at least 1.
/// </summary>
void GpuControls(Panel parent,Dictionary<string,object> gpu){
string name=Data.L(gpu,"name","Видеокарта"),id=Data.L(gpu,"id","");
var block=Column();block.Margin=new Thickness(0,10,0,0);parent.Children.Add(block);
if(!Data.B(gpu,"supported")){Heading(block,name,Data.L(gpu,"reason","Драйвер не поддерживает запись лимита мощности."));return;}
bool percent=Data.L(gpu,"unit","")=="percent";string suffix=percent?"_pct":"_w";string unit=percent?" %":" Вт";
int min=(int)Math.Ceiling(Data.N(gpu,"min"+suffix,0));int max=(int)Math.Floor(Data.N(gpu,"max"+suffix,0));if(percent)max=Math.Min(0,max);
int current=(int)Math.Round(Data.N(gpu,"current"+suffix,0));int step=Math.Max(1,(int)Data.N(gpu,"step_pct",1));
bool consent=Data.B(gpu,"remote_allowed");
Heading(block,name,"Сейчас "+current+unit+"   ·   Штатно "+Data.L(gpu,"default"+suffix,"")+unit+"   ·   Диапазон "+min+"…"+max+unit+(percent?"   ·   Шаг "+step+" %":""));
if(Data.B(gpu,"restoration_pending")){
string reason=Data.L(gpu,"reason","");
block.Children.Add(Look.Label(String.IsNullOrEmpty(reason)?"Сохранено исходное значение для восстановления.":"Требуется восстановление. "+reason,13,"#eaba75"));
}
var row=Row();
var cap=NumberInput(row,percent?"Смещение, %":"Мощность, Вт",current.ToString());
block.Children.Add(row);
var allow=new CheckBox{Foreground=Look.Brush("#9cabba"),Content="Разрешить разовый запрос Windows UAC для подписанного nvidia-smi",Margin=new Thickness(0,4,0,8)};
if(!percent)block.Children.Add(allow);
var buttons=Row();
// On the watts path, elevate goes both in the body and as the third Request argument. The checkbox
// is cleared before sending, so each elevation covers one request.
async Task Send(int value){
if(percent)await agent.Request("resources/gpu",new{id,percent=value});
else{bool elevate=allow.IsChecked==true;allow.IsChecked=false;await agent.Request("resources/gpu",new{id,watts=value,elevate},elevate);}
await FetchLimits(true);
}
// In percent mode, 0 is accepted; otherwise the value must be negative, within min…max, and on the
// step grid counted from min. With min -50 and step 5, -35 passes (15 % 5 = 0) and -33 fails.
// Watts go through ReadNumber.
async Task Apply(){
int value;
if(percent){
if(!Int32.TryParse(cap.Text,System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out value)||(value!=0&&(value<min||value>max||value>0||(value-min)%step!=0)))throw new InvalidOperationException("Введите 0 или отрицательное смещение в диапазоне "+min+"…"+max+" % с шагом "+step+" %.");
}else value=ReadNumber(cap,"Мощность, Вт",min,max);
// 0 restores the default, so it needs no confirmation.
if(value!=0&&!Confirm(this,"Установить "+value+unit+" для всего адаптера «"+name+"»? Изменение затронет все программы, работающие с ним.","Мощность видеокарты"))return;
await Send(value);
}
buttons.Children.Add(AsyncButton("Применить на ПК",Apply));
buttons.Children.Add(AsyncButton("Восстановить мощность",()=>Send(0)));
// Granting phone access asks for confirmation; revoking sends at once. Both refresh the list so
// the button label flips.
async Task ToggleRemote(){
bool next=!consent;
if(!next||Confirm(this,"Разрешить привязанным телефонам изменять мощность всего адаптера «"+name+"» в диапазоне "+min+"…"+max+unit+" при включённом удалённом управлении? Действие затрагивает все программы на этой видеокарте.","Отдельное согласие на GPU")){
await agent.Request("resources/gpu/consent",new{id,value=!consent});await FetchLimits(true);
}
}
buttons.Children.Add(AsyncButton(consent?"Отозвать доступ телефона к GPU":"Разрешить телефону менять мощность…",()=>ToggleRemote(),consent));
block.Children.Add(buttons);
}
/// <summary>
/// Shows the consent screen in place of the shell. The accept button is enabled only while the
/// checkbox is ticked.
/// </summary>
void Terms(){
var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
var stack=Column();stack.MaxWidth=750;stack.Margin=new Thickness(36,38,36,30);
stack.Children.Add(Look.Label("VM Monitor",16,"#70e5ad",true));var title=Look.Label("Добро пожаловать",38,"#eff7f3",true);title.Margin=new Thickness(0,6,0,20);stack.Children.Add(title);
var card=Column();Heading(card,"Пользовательское соглашение",Conditions);Heading(card,"Обновления программы","VM Monitor автоматически проверяет и устанавливает подписанные обновления. Во время установки мониторинг ненадолго приостанавливается.");Heading(card,"Политика конфиденциальности","На ПК сохраняются измерения загрузки, температуры, дисковых и сетевых скоростей, имя ПК, привязки и журнал действий. Для связи с телефонами сервер relay.example получает идентификатор ПК, имя, локальный адрес и порт, данные сетевого адаптера для пробуждения по локальной сети, отпечаток сертификата и диагностические показатели. Администраторы могут просматривать диагностические графики. Минутные диагностические измерения хранятся на сервере 30 дней. Привязанный телефон может получить сведения о выбранных владельцем программах, установленных лимитах и видеокартах. При подключении из внешней сети запросы телефона и ответы ПК проходят через сервер. Переписка со службой поддержки хранится на сервере 90 дней. Ключи доступа используются для проверки устройств. При привязке реле по публичному сетевому адресу определяет примерный регион выхода телефона в интернет и показывает его на телефоне и ПК. При VPN может отображаться регион его сервера. К ПК можно привязать один телефон одновременно, а без отметки «Запомнить устройство» доступ действует до одного часа. Индекс дисков хранится на ПК. При подключении через сервер запрошенные телефоном имена, размеры файлов и папок и команды управления ими проходят через этот сервер. На телефоне кэш графиков очищается каждые три дня. Удаление истории доступно на ПК и привязанном телефоне. Запросы по данным и конфиденциальности принимает встроенная поддержка.");stack.Children.Add(Look.Box(card,20));
var accept=new CheckBox{Content="Принимаю пользовательское соглашение и политику конфиденциальности",FontSize=15,Foreground=Look.Brush("#eff7f3"),Margin=new Thickness(0,0,0,16)};
var startWithWindows=new CheckBox{Content="Запускать VM Monitor при входе в Windows",IsChecked=true,FontSize=15,Foreground=Look.Brush("#eff7f3"),Margin=new Thickness(0,0,0,12)};
var buttons=Row();
// Order matters: the directory is created, the autostart choice saved, and the marker written
// before Launch. HasConsent is therefore already true when the shell replaces this screen. Any
// failure keeps the user here and shows the message.
var start=Look.Button("Принять и открыть",()=>{try{Directory.CreateDirectory(Data.DirectoryPath);Data.SetAutoStart(startWithWindows.IsChecked==true);File.WriteAllText(Agreement,DateTimeOffset.UtcNow.ToString("O"));Launch();}catch(Exception exception){MessageBox.Show(this,exception.Message,"VM Monitor");}},true);start.IsEnabled=false;
accept.Checked+=delegate{start.IsEnabled=true;};accept.Unchecked+=delegate{start.IsEnabled=false;};
stack.Children.Add(startWithWindows);stack.Children.Add(accept);buttons.Children.Add(start);buttons.Children.Add(Look.Button("Выйти",Quit));stack.Children.Add(buttons);
scroll.Content=stack;Content=scroll;Look.Enter(stack);
}
/// <summary>
/// The draft is mirrored into supportDraft, so text survives navigating away and back. Sending
/// trims the text, refuses an empty message, and reloads the thread after a success.
/// </summary>
void Support(){
var card=Column();Heading(card,"Написать в поддержку","Здесь же можно задать вопрос о конфиденциальности или удалении данных.");
var input=new TextBox{Text=supportDraft,MinHeight=76,MaxLength=2000,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
input.TextChanged+=delegate{supportDraft=input.Text;};
AutomationProperties.SetName(input,"Текст сообщения в поддержку");
card.Children.Add(input);
var buttons=Row();
buttons.Children.Add(AsyncButton("Отправить",async delegate{var text=input.Text.Trim();if(text.Length==0){Warn("Введите сообщение.");return;}await agent.Request("support",new{text});input.Clear();Warn("");await RefreshSupport();},true));
buttons.Children.Add(AsyncButton("Обновить переписку",RefreshSupport));
card.Children.Add(buttons);
page.Children.Add(Look.Box(card,20));
messages=Column();page.Children.Add(messages);nextSupport=DateTime.MinValue;
}
bool loadingMessages;
/// <summary>
/// The guard prevents overlapping loads. A reply that arrives after the user left the support tab
/// is dropped without touching the page.
/// </summary>
async Task RefreshSupport(){
if(loadingMessages)return;loadingMessages=true;
try{var next=await agent.Request("support");if(tab!=3)return;messages.Children.Clear();var rows=Data.Rows(next,"messages");
if(rows.Count==0){messages.Children.Add(Look.Label("Сообщений пока нет",14));return;}
foreach(var m in rows.OrderByDescending(m=>Data.N(m,"created_at",0))){
var c=Column();string sender=Data.L(m,"sender","")=="support"?"Поддержка":"Вы";
c.Children.Add(Look.Label(sender+"   ·   "+Data.LocalTime(Data.N(m,"created_at",0)).ToString("dd.MM HH:mm"),12,"#70e5ad"));
c.Children.Add(Look.Label(Data.L(m,"text",""),15,"#eff7f3"));
messages.Children.Add(Look.Box(c,15));
}
}catch(Exception exception){if(tab==3)Warn(exception.Message);}finally{loadingMessages=false;}
}
void Settings(){
var historyView=Column();Heading(historyView,"Отображение графиков");
var skipEmpty=new CheckBox{Content="Игнорировать пустые интервалы",IsChecked=Data.SkipEmptyGraphs,Foreground=Look.Brush("#eff7f3"),FontSize=15,Margin=new Thickness(0,8,0,6)};
// The setting is saved and the cached history cleared so the next tick refetches with the new
// filter. If saving fails, the checkbox reverts to the stored value.
skipEmpty.Click+=delegate{try{Data.SetSkipEmptyGraphs(skipEmpty.IsChecked==true);history.Clear();nextHistory=DateTime.MinValue;}catch(Exception exception){skipEmpty.IsChecked=Data.SkipEmptyGraphs;Warn(exception.Message);}};
historyView.Children.Add(skipEmpty);
historyView.Children.Add(Look.Label("Соединять точки за время работы ПК по измерениям с загрузкой памяти выше 0 %.",13));
page.Children.Add(Look.Box(historyView,20));
var controlPanel=Column();Heading(controlPanel,"Управление с телефона","Выберите программы для ограничений и настройте доступ к видеокартам. Остановка управления снимает действующие ограничения.");
var row=Row();
row.Children.Add(Look.Button("Программы и видеокарты",()=>Navigate(5)));
controlToggle=AsyncButton("",ToggleControl);
row.Children.Add(controlToggle);
ControlCaption();
row.Children.Add(Look.Button("Журнал действий",()=>Navigate(2)));
row.Children.Add(Look.Button("Поддержка",()=>Navigate(3)));
controlPanel.Children.Add(row);
page.Children.Add(Look.Box(controlPanel,20));
var startup=Column();Heading(startup,"Запуск и восстановление");
var startRow=Row();
// The toggle flips the stored autostart flag, and StartCaption relabels the button from the new
// value.
startToggle=AsyncButton("",delegate{Data.SetAutoStart(!Data.AutoStart);StartCaption();return Task.CompletedTask;});
StartCaption();
startRow.Children.Add(startToggle);
startRow.Children.Add(AsyncButton("Повторить запуск агента",delegate{Launch();return Task.CompletedTask;}));
// Autostart is switched off before the agent is asked to restore. Status is refreshed even when
// that request throws, and the success text appears only if it did not.
startRow.Children.Add(AsyncButton("Восстановить настройки…",async delegate{
if(!Confirm(this,"Остановить управление, снять ограничения ресурсов и восстановить громкость? Автозапуск будет выключен.","Восстановление"))return;
Data.SetAutoStart(false);StartCaption();try{await agent.Request("restore",new{ok=true});}finally{await RefreshStatus();}Warn("Настройки восстановлены.");}));
startup.Children.Add(startRow);
page.Children.Add(Look.Box(startup,20));
var storage=Column();Heading(storage,"Хранилище графиков","Обновления программы сохраняют историю. Очистка удаляет измерения и историю графиков из рабочей базы.");
archivePath=Look.Label(Data.L(status,"history_path","Ожидание пути к базе…"),13,"#82c8f3");
// After deletion, the local history cache is emptied and a refetch scheduled, so the cleared
// charts disappear right away.
storage.Children.Add(archivePath);var clearHistory=AsyncButton("Очистить историю…",async delegate{if(!Confirm(this,"Удалить накопленные графики из рабочей базы этого компьютера? Это действие необратимо. Новый сбор продолжится.","Очистить историю"))return;await agent.Request("history/delete",new{ok=true});history.Clear();nextHistory=DateTime.MinValue;await RefreshStatus();Warn("История графиков очищена.");});
clearHistory.HorizontalAlignment=HorizontalAlignment.Left;clearHistory.Margin=new Thickness(0,10,0,0);storage.Children.Add(clearHistory);
page.Children.Add(Look.Box(storage,20));
var updates=Column();Heading(updates,"Обновления","Установлена версия "+Data.Version+". Новые версии устанавливаются автоматически при запуске и во время работы. Без интернета можно продолжать пользоваться программой.");
updateLabel=Look.Label(updateStatus,13,"#70e5ad");updates.Children.Add(updateLabel);
var updateRow=Row();
updateRow.Children.Add(AsyncButton("Проверить обновления",()=>CheckUpdate(true)));
updates.Children.Add(updateRow);
page.Children.Add(Look.Box(updates,20));
var legal=Column();Heading(legal,"Пользовательское соглашение",Conditions);Heading(legal,"Политика конфиденциальности","На ПК сохраняются измерения загрузки, температуры, дисковых и сетевых скоростей, имя ПК, привязки и журнал действий. Для связи с телефонами сервер relay.example получает идентификатор ПК, имя, локальный адрес и порт, данные сетевого адаптера для пробуждения по локальной сети, отпечаток сертификата и диагностические показатели. Администраторы могут просматривать диагностические графики. Минутные диагностические измерения хранятся на сервере 30 дней. Привязанный телефон может получить сведения о выбранных владельцем программах, установленных лимитах и видеокартах. При подключении из внешней сети запросы телефона и ответы ПК проходят через сервер. Переписка со службой поддержки хранится на сервере 90 дней. Ключи доступа используются для проверки устройств. При привязке реле по публичному сетевому адресу определяет примерный регион выхода телефона в интернет и показывает его на телефоне и ПК. При VPN может отображаться регион его сервера. К ПК можно привязать один телефон одновременно, а без отметки «Запомнить устройство» доступ действует до одного часа. Индекс дисков хранится на ПК. При подключении через сервер запрошенные телефоном имена, размеры файлов и папок и команды управления ими проходят через этот сервер. На телефоне кэш графиков очищается каждые три дня. Удаление истории доступно на ПК и привязанном телефоне. Запросы по данным и конфиденциальности принимает встроенная поддержка.");page.Children.Add(Look.Box(legal,20));
}
/// <summary>
/// Sets the label and the accessible name from the current autostart flag, so the button always
/// offers the opposite action.
/// </summary>
void StartCaption(){
string label=Data.AutoStart?"Выключить автозапуск":"Включить автозапуск";startToggle.Content=label;AutomationProperties.SetName(startToggle,label);
}
}
}
