/*
 * A Windows Forms client that runs against either a remote host or the local service, depending on
 * localService. Remote calls go through RemoteWire.Send with host, port and fingerprint. Local
 * calls go through ServicePipe.Send. Every toolbar button runs through AddButton, which allows one
 * action at a time and shows any exception in the output box. Most buttons call Send, which builds
 * a request, awaits Request, and then puts the response into rules and basic or opens it in pop-up
 * tables. Rule edits stay in memory until Apply sends them, and editing any connection field
 * clears them through ResetRules.
 */
namespace ArusLimit;
/// <summary>
/// loaded becomes true only after a successful response that carries rules. basic is non-null only
/// when that response also carried service rules, and Apply uses it to choose between the two
/// replace commands. busy is shared by all buttons.
/// </summary>
internal sealed class RemoteClientDialog:Form{readonly TextBox host=new(){Width=180,Text="127.0.0.1"},token=new(){Width=430,UseSystemPasswordChar=true},fingerprint=new(){Width=430},output=new(){Dock=DockStyle.Bottom,Height=90,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};readonly NumericUpDown port=new(){Minimum=1024,Maximum=65535,Value=48732,Width=75};readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};List<NetworkRule> rules=[];LimitRule[]? basic;bool loaded,busy;readonly bool localService;
/// <summary>
/// The "Load rules" button exists only in remote mode. Apply requires loaded. When basic is null it
/// sends only the advanced list with "replace". Otherwise it sends basic and advanced together with
/// "service-replace". Exceptions thrown in these lambdas reach the output box through AddButton.
/// </summary>
public RemoteClientDialog(bool localService=false){this.localService=localService;Text=localService?"ArusLimit — Local Windows Service":"Remote ArusLimit client";Width=950;Height=650;StartPosition=FormStartPosition.CenterScreen;var connection=new TableLayoutPanel{Dock=DockStyle.Top,Height=112,ColumnCount=2,RowCount=3};connection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));connection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));var hostRow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};hostRow.Controls.Add(host);hostRow.Controls.Add(port);connection.Controls.Add(new Label{Text="Host / port"},0,0);connection.Controls.Add(hostRow,1,0);connection.Controls.Add(new Label{Text="Access token"},0,1);connection.Controls.Add(token,1,1);connection.Controls.Add(new Label{Text="TLS fingerprint"},0,2);connection.Controls.Add(fingerprint,1,2);var toolbar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,WrapContents=false,AutoScroll=true};AddButton(toolbar,"Status",()=>Send("status"));if(!localService)AddButton(toolbar,"Load rules",()=>Send("rules"));AddButton(toolbar,"Load service rules",()=>Send("service-rules"));AddButton(toolbar,"Basic rules",()=>{EditBasic();return Task.CompletedTask;});AddButton(toolbar,"History 24h",()=>Send("history"));AddButton(toolbar,"Statistics 7d",()=>Send("statistics"));AddButton(toolbar,"Connections",()=>Send("connections"));AddButton(toolbar,"Start engine",()=>Send("start"));AddButton(toolbar,"Stop engine",()=>Send("stop"));AddButton(toolbar,"Tambah rule",()=>{Edit(null);return Task.CompletedTask;});AddButton(toolbar,"Edit rule",()=>{if(Selected()is{}rule)Edit(rule);return Task.CompletedTask;});AddButton(toolbar,"Hapus",()=>{if(loaded&&Selected()is{}rule){rules.RemoveAll(x=>x.Id==rule.Id);RefreshRows();}return Task.CompletedTask;});AddButton(toolbar,"Apply rules",()=>{if(!loaded)throw new InvalidOperationException("Load rules terlebih dahulu.");if(MessageBox.Show(basic==null?"Ganti advanced rules pada host?":"Ganti seluruh basic dan advanced rules pada service?",Text,MessageBoxButtons.YesNo)==DialogResult.Yes)return Send(basic==null?"replace":"service-replace");return Task.CompletedTask;});
// The Fill grid is added first so it takes only the space left by the docked panels, and
// connection, added last, sits topmost. Any change to the connection fields drops loaded rules so
// they can't be applied to a different endpoint.
foreach(var c in new[]{"Priority","Name","Application","Protocol","Action","Destination","DL/UL rate","Quota MiB"})grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=c});Controls.Add(grid);Controls.Add(output);Controls.Add(toolbar);Controls.Add(connection);connection.Visible=!localService;host.TextChanged+=(_,_)=>ResetRules();port.ValueChanged+=(_,_)=>ResetRules();token.TextChanged+=(_,_)=>ResetRules();fingerprint.TextChanged+=(_,_)=>ResetRules();}
void ResetRules(){loaded=false;basic=null;rules=[];RefreshRows();}
void AddButton(FlowLayoutPanel panel,string title,Func<Task> action){var button=new Button{Text=title,AutoSize=true};button.Click+=async(_,_)=>{if(busy)return;busy=true;host.Enabled=port.Enabled=token.Enabled=fingerprint.Enabled=false;try{await action();}catch(Exception error){if(!IsDisposed)output.Text=error.Message;}finally{busy=false;if(!IsDisposed)host.Enabled=port.Enabled=token.Enabled=fingerprint.Enabled=true;}};panel.Controls.Add(button);}
/// <summary>
/// Selected maps the current row back to a rule through the Guid stored in the row's Tag. Edit
/// passes a copy made with `with`, so cancelling leaves the list untouched. On OK it removes any
/// rule with the same Id and appends the copy, which replaces an edited rule or adds a new one.
/// </summary>
NetworkRule? Selected(){if(grid.CurrentRow?.Tag is Guid id)return rules.FirstOrDefault(x=>x.Id==id);return null;}void Edit(NetworkRule? old){if(!loaded)throw new InvalidOperationException("Load rules terlebih dahulu.");var rule=old==null?new NetworkRule():old with{};using var dialog=new NetworkRuleDialog(rule);if(dialog.ShowDialog(this)!=DialogResult.OK)return;rules.RemoveAll(x=>x.Id==rule.Id);rules.Add(rule);RefreshRows();}
/// <summary>
/// Rows are sorted by Priority, so grid order differs from list order; the Tag keeps the mapping to
/// Id.
/// </summary>
void RefreshRows(){grid.Rows.Clear();foreach(var rule in rules.OrderBy(x=>x.Priority)){var row=grid.Rows.Add(rule.Priority,rule.Name,rule.Application,rule.Protocol,rule.Action,$"{rule.RemoteAddress}:{rule.RemotePort}",RateUnits.Limit(rule.DownloadKbps)+" / "+RateUnits.Limit(rule.UploadKbps),rule.QuotaMiB);grid.Rows[row].Tag=rule.Id;}}
/// <summary>
/// In local mode the service-prefixed commands are renamed to "rules" and "replace" for the pipe,
/// and the token isn't forwarded. The reply's Advanced array becomes Rules and the whole rule set
/// becomes ServiceRules, so local loads always fill basic.
/// </summary>
async Task<RemoteResponse> Request(RemoteRequest request){if(!localService)return await RemoteWire.Send(host.Text.Trim(),(int)port.Value,fingerprint.Text,request);return ServicePipe.Remote(await ServicePipe.Send(ServicePipe.Local(request)));}
/// <summary>
/// Rules are attached only to "replace", and basic plus rules (empty basic if null) only to
/// "service-replace". Days is 7 for statistics and 1 otherwise. A successful reply with rules
/// replaces the list and resets basic from ServiceRules, so a plain remote load clears basic.
/// Pending prompts open a modal list where Allow or Block sends "resolve" with the prompt's Id, and
/// the list closes only when that reply is Ok.
/// </summary>
async Task Send(string command){var response=await Request(new RemoteRequest(token.Text,command,command=="replace"?rules:null,command=="service-replace"?new ServiceRules(basic??[],rules.ToArray()):null,Days:command=="statistics"?7:1));if(IsDisposed)return;output.Text=response.Message;if(response.Ok&&response.Rules!=null){rules=response.Rules;loaded=true;RefreshRows();basic=response.ServiceRules?.Basic;}if(response.Applications!=null)output.AppendText(Environment.NewLine+string.Join(Environment.NewLine,response.Applications));if(response.History!=null)ShowRows("Connection history",response.History);if(response.Statistics!=null)ShowRows("Daily statistics",response.Statistics);if(response.Connections!=null)ShowRows("Observed connections",response.Connections);if(response.Prompts is {Length:>0}prompts){using var dialog=new Form{Text="Service firewall prompts",Width=850,Height=400,StartPosition=FormStartPosition.CenterParent};var list=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,DataSource=response.Prompts.ToList(),SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44};foreach(var allow in new[]{true,false}){var button=new Button{Text=allow?"Allow session":"Block session",AutoSize=true};button.Click+=async(_,_)=>{if(list.CurrentRow?.DataBoundItem is not ServicePrompt prompt)return;button.Enabled=false;try{var reply=await Request(new RemoteRequest(token.Text,"resolve",PromptId:prompt.Id,Allow:allow));MessageBox.Show(reply.Message);if(reply.Ok)dialog.Close();}catch(Exception error){MessageBox.Show(error.Message);}finally{if(!button.IsDisposed)button.Enabled=true;}};actions.Controls.Add(button);}dialog.Controls.Add(list);dialog.Controls.Add(actions);dialog.ShowDialog(this);}}
/// <summary>
/// Shows any result array in a modal, read-only grid bound to a copy of the rows, with columns
/// sized to their content.
/// </summary>
void ShowRows<T>(string title,T[] rows){using var dialog=new Form{Text=title,Width=1100,Height=570,StartPosition=FormStartPosition.CenterParent};dialog.Controls.Add(new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells,DataSource=rows.ToList()});dialog.ShowDialog(this);}
/// <summary>
/// Requires service rules to have been loaded. Saving checks every non-new row: a non-empty path,
/// two rates that RateUnits.TryParse accepts and LimitRule.ValidRate passes, and Enabled counting
/// only when the cell holds true. Two paths that differ only in letter case are rejected as
/// duplicates. Any failure shows a message and leaves basic and the dialog as they were. A valid
/// result replaces basic in memory only, until Apply sends it.
/// </summary>
void EditBasic(){if(basic==null)throw new InvalidOperationException("Load service rules terlebih dahulu.");using var dialog=new Form{Text="Service basic bandwidth rules (bit/s – Gbit/s)",Width=900,Height=480,StartPosition=FormStartPosition.CenterParent};var list=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=true,AllowUserToDeleteRows=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};foreach(var column in new[]{"Executable path","Download rate","Upload rate"})list.Columns.Add(column,column);list.Columns.Add(new DataGridViewCheckBoxColumn{HeaderText="Enabled"});foreach(var rule in basic)list.Rows.Add(rule.Path,RateUnits.Editable(rule.DownloadKbps,null),RateUnits.Editable(rule.UploadKbps,null),rule.Enabled);var save=new Button{Dock=DockStyle.Bottom,Height=35,Text="Save changes locally"};save.Click+=(_,_)=>{try{list.EndEdit();var next=new List<LimitRule>();foreach(DataGridViewRow row in list.Rows){if(row.IsNewRow)continue;var path=Convert.ToString(row.Cells[0].Value)?.Trim()??"";if(path.Length==0||!RateUnits.TryParse(Convert.ToString(row.Cells[1].Value),out double down)||!RateUnits.TryParse(Convert.ToString(row.Cells[2].Value),out double up)||!LimitRule.ValidRate(down)||!LimitRule.ValidRate(up))throw new ArgumentException("Path dan rate tidak valid.");next.Add(new(path,down,up,row.Cells[3].Value is true));}if(next.Select(x=>x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=next.Count)throw new ArgumentException("Path duplikat.");basic=next.ToArray();dialog.DialogResult=DialogResult.OK;}catch(Exception error){MessageBox.Show(error.Message);}};dialog.Controls.Add(list);dialog.Controls.Add(save);dialog.ShowDialog(this);}}
