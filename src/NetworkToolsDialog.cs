/*
 * Builds a dialog with five rows of controls: database choice, GeoIP lookup, speed test,
 * executable choice and hash lookup. Every action writes its outcome or its exception message into
 * one shared output box. A single busy flag lets only one action run at a time, and one token
 * source, cancelled when the form closes, is passed to every network call.
 */
using System.Net;
namespace ArusLimit;
/// <summary>
/// The database and executable boxes are read-only, so the choosers change them. The executable
/// path can also arrive through the constructor.
/// </summary>
internal sealed class NetworkToolsDialog:Form{private readonly TextBox ip,db,file,key,output;private readonly CancellationTokenSource stop=new();private bool busy;public NetworkToolsDialog(string? selected,string? remoteAddress=null){ip=new TextBox{Width=200,PlaceholderText="Alamat IP"};db=new TextBox{Width=480,ReadOnly=true,PlaceholderText="Pilih GeoLite2 City/Country MMDB"};file=new TextBox{Width=480,ReadOnly=true};key=new TextBox{Width=350,UseSystemPasswordChar=true,PlaceholderText="VirusTotal API key"};output=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};file.Text=selected??"";ip.Text=remoteAddress??"";Text="ArusLimit — Network Tools";Width=890;Height=480;StartPosition=FormStartPosition.CenterParent;
// The busy check and reset go around every action, so a second click on any button is ignored
// until the first await finishes. The IsDisposed checks stop writes to controls that are already
// gone after the form has closed.
var actions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=220,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};FlowLayoutPanel row()=>new(){Width=830,Height=35,WrapContents=false};void Button(FlowLayoutPanel r,string label,Func<Task> action){var b=new Button{Text=label,AutoSize=true};b.Click+=async(_,_)=>{if(busy)return;busy=true;b.Enabled=false;try{await action();}catch(Exception ex){if(!IsDisposed)output.Text=ex.Message;}finally{busy=false;if(!b.IsDisposed)b.Enabled=true;}};r.Controls.Add(b);}
// IPAddress.Parse throws on bad text, and the shared handler shows that message. Passing the token
// to Task.Run only stops a lookup that has not started yet. Mbps values are multiplied by 1000
// (kilobits per second) before formatting. Each request builds its own client with redirects
// turned off.
var databaseRow=row();databaseRow.Controls.Add(db);Button(databaseRow,"Choose MMDB",ChooseMmdb);var lookupRow=row();lookupRow.Controls.Add(ip);Button(lookupRow,"GeoIP lookup",async()=>{string path=db.Text;var address=IPAddress.Parse(ip.Text.Trim());output.Text=await Task.Run(() => NetworkTools.GeoIp(path,address), stop.Token);});var speedRow=row();Button(speedRow,"Measure download + upload",async()=>{if(MessageBox.Show("Uji Cloudflare menggunakan 16 MiB download dan 8 MiB upload. Limit aktif dan kondisi jaringan dapat memengaruhi hasil. Lanjutkan?",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(60)};var result=await NetworkTools.Measure(client,16*1024*1024,8*1024*1024,stop.Token);output.Text=$"Download terukur: {RateUnits.Format(result.DownloadMbps*1000)}\r\nUpload terukur: {(result.UploadMbps is double u ? RateUnits.Format(u*1000) : "—")}\r\nVolume: {result.DownloadBytes:N0} B DL, {result.UploadBytes:N0} B UL";});var executableRow=row();executableRow.Controls.Add(file);Button(executableRow,"Choose EXE",ChooseExe);var hashRow=row();hashRow.Controls.Add(key);Button(hashRow,"Lookup SHA-256",async()=>{if(MessageBox.Show("Kirim hanya hash SHA-256 file ke VirusTotal menggunakan API key yang Anda masukkan?",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(30)};var result=await NetworkTools.LookupHash(client,file.Text,key.Text,stop.Token);output.Text=$"SHA-256: {result.Sha256}\r\nMalicious: {result.Malicious}\r\nSuspicious: {result.Suspicious}\r\nHarmless: {result.Harmless}\r\nUndetected: {result.Undetected}\r\n{result.Message}";});
// The fill-docked output is added before the top-docked panel, so the panel claims its strip
// first. Closing the form cancels any transfer in progress.
actions.Controls.AddRange([databaseRow,lookupRow,speedRow,executableRow,hashRow]);Controls.Add(output);Controls.Add(actions);FormClosing+=(_,_)=>stop.Cancel();}
/// <summary>
/// Each chooser returns a completed Task to match the button helper's signature. Cancelling the
/// chooser leaves the previous path unchanged.
/// </summary>
Task ChooseMmdb(){using var chooser=new OpenFileDialog{Filter="GeoIP database|*.mmdb"};if(chooser.ShowDialog(this)==DialogResult.OK)db.Text=chooser.FileName;return Task.CompletedTask;}Task ChooseExe(){using var chooser=new OpenFileDialog{Filter="Executable|*.exe"};if(chooser.ShowDialog(this)==DialogResult.OK)file.Text=chooser.FileName;return Task.CompletedTask;}
}
