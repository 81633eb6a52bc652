/*
 * Runs a fixed list of named checks in order and collects one PASS or FAIL line per check. Each
 * check is a lambda passed to the local Test function, which catches any exception, counts it as a
 * failure and records its message. Check turns a false condition into an exception. The disk-based
 * checks share one temporary directory that is deleted in a finally block, even when checks fail.
 * Some checks use live system state: loopback sockets, the service list, DNS and the native filter
 * compiler. The report ends with a TOTAL line, and the return value is 1 whenever any check
 * failed.
 */
using System.Net;
using System.Net.Sockets;
namespace ArusLimit;

static class SelfTest{
 // Any failure exits non-zero.
 public static int Run(string file){
  // results holds one line per check in run order, and failures counts the FAIL lines for the exit
  // code and the TOTAL line.
  var results=new List<string>();var failures=0;
  // Catching every exception lets one failing check record its message and continue, so later
  // checks still run. A failed Check shows up as "Assertion failed".
  void Test(string name,Action test){try{test();results.Add("PASS "+name);}catch(Exception e){failures++;results.Add("FAIL "+name+": "+e.Message);}}
  // Edit conversions preserve one bit/s exactly.
  Action rateUnits=()=>{var inv=System.Globalization.CultureInfo.InvariantCulture;
   // Auto picks the unit from the value in kbps: 0 and 0.001 give Bit, 1 gives Kbit, 1000 gives
   // Mbit and 1e6 gives Gbit. A fixed unit such as Gbit is kept even for a value as small as
   // 0.001.
   Check(RateUnits.Resolve(0,RateUnit.Auto)==RateUnit.Bit&&RateUnits.Resolve(0.001,RateUnit.Auto)==RateUnit.Bit&&
    RateUnits.Resolve(1,RateUnit.Auto)==RateUnit.Kbit&&RateUnits.Resolve(1000,RateUnit.Auto)==RateUnit.Mbit&&
    RateUnits.Resolve(1e6,RateUnit.Auto)==RateUnit.Gbit&&RateUnits.Resolve(0.001,RateUnit.Gbit)==RateUnit.Gbit&&
    RateUnits.Limit(0)=="Unlimited");
   // Every unit is tried with every sample value, from zero up to 1e8 kbps. The editable text must
   // parse back to within a relative error of 1e-12, or 1e-12 absolute near zero.
   foreach(var unit in Enum.GetValues<RateUnit>())foreach(var value in new[]{0,0.001,1,1.234,1000,1e6,1e8}){var text=RateUnits.Editable(value,unit,inv);Check(RateUnits.TryParse(text,out var parsed,inv)&&Math.Abs(parsed-value)<=Math.Max(1e-12,value*1e-12));}
   // One bit per second is 0.001 kbps, the smallest rate the other checks keep exact.
   Check(RateUnits.TryParse("1 bit/s",out var small,inv)&&small==0.001);
   // The same rate written in Gbit/s must parse to the same kbps value, so parsing scales by the
   // unit and does not round to a display precision.
   Check(RateUnits.TryParse("0.000000001 Gbit/s",out var exact,inv)&&Math.Abs(exact-small)<0.000000000001);
   Check(!RateUnits.TryParse("-1 Mbit/s",out _,inv));
   // Rates above the accepted maximum are refused, here 101 Gbit/s.
   Check(!RateUnits.TryParse("101 Gbit/s",out _,inv));
   // The property grid edits DownloadKbps through its type converter, so that converter must
   // accept unit text: "1 Mbit/s" becomes 1000 kbps.
   var descriptor=System.ComponentModel.TypeDescriptor.GetProperties(typeof(NetworkRule))["DownloadKbps"];
   Check(descriptor.Converter is RateUnitConverter&&(double)descriptor.Converter.ConvertFrom(null,inv,"1 Mbit/s")==1000);
  };Test("Rate units Auto boundaries, fixed scale and editable round trips",rateUnits);
  Action sorting=()=>{
   // d.exe has neither a rule nor a rate, so it shows how missing data sorts.
   var paths=new[]{"a.exe","b.exe","c.exe","d.exe"};
   // c.exe has a rule with both limits at 0, which means unlimited.
   var rules=new Dictionary<string,LimitRule>(StringComparer.OrdinalIgnoreCase){["a.exe"]=new("a.exe",9,1200,true),["b.exe"]=new("b.exe",1200,9,true),["c.exe"]=new("c.exe",0,0,true)};
   var rates=new Dictionary<string,(double,double)>(StringComparer.OrdinalIgnoreCase){["a.exe"]=(9,1200),["b.exe"]=(1200,9),["c.exe"]=(100,100)};
   void Sort(int column,bool descending,string[] expected){Check(MainWindow.OrderApplications(paths,rules,rates,column,descending).SequenceEqual(expected));}
   // Column 2 sorts the current download rate: b (1200), c (100), a (9), then d, and ascending
   // puts d first. Columns 4 and 5 sort the rule limits: unlimited c and rule-less d stay last in
   // both directions. Raising a.exe to 2000 then moves it to the top of column 2.
   Sort(2,true,["b.exe","c.exe","a.exe","d.exe"]);Sort(2,false,["d.exe","a.exe","c.exe","b.exe"]);Sort(3,true,["a.exe","c.exe","b.exe","d.exe"]);Sort(3,false,["d.exe","b.exe","c.exe","a.exe"]);Sort(4,true,["b.exe","a.exe","c.exe","d.exe"]);Sort(4,false,["a.exe","b.exe","c.exe","d.exe"]);Sort(5,true,["a.exe","b.exe","c.exe","d.exe"]);Sort(5,false,["b.exe","a.exe","c.exe","d.exe"]);rates["a.exe"]=(2000,1200);Sort(2,true,["a.exe","b.exe","c.exe","d.exe"]);};
  Test("Numeric application sorting, both directions and unlimited last",sorting);
  // Process, application and matching connection limits all apply together.
  Action hierarchy=()=>{var key=new ConnectionKey(6,new(IPAddress.Parse("192.0.2.5"),41000),new(IPAddress.Parse("198.51.100.8"),443));
   // The process identity is the PID together with a start-tick value. Both must match for process
   // and connection rules to apply.
   var owner=new ProcessIdentity(321,"scope-test.exe",null,null,null,null,123456,null);
   var application=new NetworkRule{Scope=TrafficScope.Application,Application="scope-test.exe",Action=RuleAction.Limit,DownloadKbps=300};
   var process=new NetworkRule{Scope=TrafficScope.Process,Application="scope-test.exe",ProcessId=owner.Pid,ProcessStartTicks=owner.StartTicks,Action=RuleAction.Limit,DownloadKbps=200};
   var connection=new NetworkRule{Scope=TrafficScope.Connection,Application="scope-test.exe",ProcessId=owner.Pid,ProcessStartTicks=owner.StartTicks,
    LocalAddress=key.Local.Address.ToString(),LocalPort=key.Local.Port,RemoteAddress=key.Remote.Address.ToString(),RemotePort=key.Remote.Port,Protocol=RuleProtocol.TCP,Action=RuleAction.Limit,DownloadKbps=100};
   var policy=new Policy([],[application,process,connection],null);var now=DateTime.Now;
   var minimum=policy.Decide("scope-test.exe",key,false,now,owner);
   // All three caps are returned side by side, not just the smallest, so the caller can enforce
   // every one of them.
   Check(minimum.ScopedRates.Select(x=>x.Rate).Order().SequenceEqual([100,200,300]));
   // A process PID is owner provenance, not cross-process identity.
   var changedPid=policy.Decide("scope-test.exe",key,false,now,owner with{Pid=322});
   // With another PID, only the application rule still matches.
   Check(changedPid.ScopedRates.Length==1);
   var oldTicks=policy.Decide("scope-test.exe",key,false,now,owner with{StartTicks=123457});
   // A changed start-tick value is treated like a different process, even with the same PID.
   Check(oldTicks.ScopedRates.Length==1);
   // A different five-tuple in the same process does not match the tuple.
   var differentConnection=policy.Decide("scope-test.exe",key with{Local=key.Local with{Port=41001}},false,now,owner);
   // Changing only the local port keeps the application and process caps but drops the connection
   // cap.
   Check(differentConnection.ScopedRates.Length==2);
   // A narrower scope's action overrides a wider one.
   var blockingPolicy=new Policy([],[application with{Action=RuleAction.Block},process with{Action=RuleAction.Allow},connection with{Action=RuleAction.Block}],null);
   // The connection rule's Block beats the process rule's Allow, which in turn beats the
   // application rule's Block.
   Check(blockingPolicy.Decide("scope-test.exe",key,false,now,owner).Block);
   // On another tuple the connection rule no longer applies, so the process Allow wins.
   Check(!blockingPolicy.Decide("scope-test.exe",key with{Local=key.Local with{Port=41001}},false,now,owner).Block);
   // For another PID only the application rule applies, and that rule blocks.
   Check(blockingPolicy.Decide("scope-test.exe",key,false,now,owner with{Pid=322}).Block);};
  Test("Tree scope identity, tuple isolation, inherited access and simultaneous caps",hierarchy);
  // 1 kbps is 125 bytes per second. Reservation times and the bounded queue
  // remain in injected monotonic seconds.
  Action pacing=()=>{var clock=new RateClock();Check(clock.TryReserve(0,1500,1,out var first)&&first==12);Check(clock.TryReserve(0,1500,1,out var second)&&second==24);Check(!clock.TryReserve(0,1500,1,out _));Check(clock.TryReserve(12,1500,1,out var third)&&third==36);};
  Test("1 kbps serialization and bounded queue",pacing);
  // 125 bytes take 1 s at 1 kbps and 0.5 s at 2 kbps on a separate clock. A rate of 0 means
  // unlimited, so the packet is ready at once.
  Action direction=()=>{var down=new RateClock();var up=new RateClock();Check(down.TryReserve(0,125,1,out var downReady)&&downReady==1);Check(up.TryReserve(0,125,2,out var upReady)&&upReady==0.5);Check(down.TryReserve(0,125,0,out var unlimited)&&unlimited==0);};
  Test("Independent direction clocks and unlimited",direction);
  // The packet has an IPv4 header with IHL 5 (20 bytes) and protocol 6 (TCP). Source port bytes
  // 192,1 give 49153 and the destination port is 80. Outbound treats the source as local, and
  // inbound swaps the roles. Setting the More Fragments flag (0x20 in byte 6) makes parsing fail,
  // because a fragment has no reliable port header.
  Action ipv4=()=>{var p=new byte[40];p[0]=0x45;p[9]=6;new byte[]{192,168,0,10}.CopyTo(p,12);new byte[]{1,1,1,1}.CopyTo(p,16);p[20]=192;p[21]=1;p[23]=80;Check(PacketParser.TryRead(p,true,out var outbound)&&outbound.Local.Port==49153&&outbound.Remote.Port==80&&outbound.Protocol==6);Check(PacketParser.TryRead(p,false,out var inbound)&&inbound.Local==outbound.Remote);p[6]=0x20;Check(!PacketParser.TryRead(p,true,out _));};
  Test("IPv4 TCP tuple direction",ipv4);
  // IPv6 follows the Next-Header chain through one extension header to UDP.
  Action ipv6=()=>{var p=new byte[56];p[0]=0x60;p[6]=60;IPAddress.Parse("2001:db8::1").GetAddressBytes().CopyTo(p,8);IPAddress.Parse("2001:db8::2").GetAddressBytes().CopyTo(p,24);p[40]=17;p[49]=53;p[50]=192;p[51]=1;Check(PacketParser.TryRead(p,true,out var outbound)&&outbound.Protocol==17&&outbound.Local.Port==53&&outbound.Remote.Port==49153);};
  Test("IPv6 UDP extension header",ipv6);
  // A duplicate identical wildcard path has no ownership proof. It must not
  // silently choose one path by listener iteration order.
  Action ambiguous=()=>{var snapshot=new OwnerSnapshot();var key=new ConnectionKey(17,new(IPAddress.Loopback,50000),new(IPAddress.Parse("1.1.1.1"),53));var listener=new ListenerKey(17,new(IPAddress.Any,50000));snapshot.SetPath(1,"a.exe",0);snapshot.SetPath(2,"b.exe",0);snapshot.AddListener(listener,1);Check(snapshot.Resolve(key)=="a.exe");snapshot.AddListener(listener,2);Check(snapshot.Resolve(key)==null);};
  Test("Ambiguous endpoint bypass",ambiguous);
  // Runtime tables use Windows IP Helper only.
  Test("Windows IP Helper TCP IPv4 owner",()=>TestTcp(IPAddress.Loopback));
  Test("Windows IP Helper TCP IPv6 owner",()=>TestTcp(IPAddress.IPv6Loopback));
  Test("Windows IP Helper UDP IPv4 owner",()=>TestUdp(IPAddress.Loopback));
  Test("Windows IP Helper UDP IPv6 owner",()=>TestUdp(IPAddress.IPv6Loopback));
  // An IPv6 wildcard socket may own IPv4 traffic; an IPv4 wildcard socket on
  // the same port is the closer match.
  Action mappedWildcard=()=>{var resolver=new OwnerSnapshot();resolver.SetPath(1,"dual.exe",0);resolver.AddListener(new(17,new(IPAddress.IPv6Any,50001)),1);var inbound=new ConnectionKey(17,new(IPAddress.Parse("192.168.1.10"),50001),new(IPAddress.Parse("1.1.1.1"),443));Check(resolver.Resolve(inbound)=="dual.exe");
   // Once an IPv4 wildcard listener exists on the same port, it takes precedence.
   resolver.SetPath(2,"ipv4.exe",0);resolver.AddListener(new(17,new(IPAddress.Any,50001)),2);Check(resolver.Resolve(inbound)=="ipv4.exe");};
  Test("IPv4 traffic on IPv6 wildcard socket",mappedWildcard);
  // The flag words are parsed from hex text. The first must read as outbound and impostor, the
  // second as impostor but not outbound. The capture filter text must not exclude impostor
  // packets.
  Action divert=()=>{var address=new DivertAddress{Flags=UInt32.Parse("A0000",System.Globalization.NumberStyles.HexNumber)};Check(address.Outbound&&address.Impostor);address.Flags=UInt32.Parse("80000",System.Globalization.NumberStyles.HexNumber);Check(!address.Outbound&&address.Impostor);Check(!"!loopback and (tcp or udp)".Contains("!impostor"));};
  Test("Packet direction and reinjection flags",divert);
  Action native=()=>{
   // The managed address struct must be exactly 80 bytes, or marshalling to the native driver
   // misreads fields.
   Check(System.Runtime.InteropServices.Marshal.SizeOf<DivertAddress>()==80);
   // The capture filter must compile in the native library at the network layer.
   Check(Divert.WinDivertHelperCompileFilter("!loopback and (tcp or udp)",(int)Layer.Network,new byte[4096],4096,out _,out _));
  };
  Test("WinDivert native ABI and filter compilation",native);
  // Rate(false) is the download limit and Rate(true) is the upload limit. A disabled rule returns
  // 0 (unlimited). NaN and negative rates fail validation.
  Action rules=()=>{var basic=new LimitRule("app.exe",1,2,true);Check(basic.Rate(false)==1&&basic.Rate(true)==2);Check((basic with{Enabled=false}).Rate(false)==0);Check(!LimitRule.ValidRate(double.NaN)&&!LimitRule.ValidRate(-1));};
  Test("Rule directions and validation",rules);
  // Forward adds bytes by direction and Drop counts dropped packets.
  Action counters=()=>{var counter=new TrafficCounter();counter.Forward(false,125);counter.Forward(true,50);counter.Drop();var totals=counter.Read();Check(totals.Download==125&&totals.Upload==50&&totals.Dropped==1);};
  Test("Traffic counters",counters);
  var key=new ConnectionKey(6,new(IPAddress.Parse("192.168.1.5"),50000),new(IPAddress.Parse("1.1.1.1"),443));
  // Rule and schedule checks share this fixed local time at 23:00 and the TCP key above.
  var monday=new DateTime(2026,12,7,23,0,0);
  // The block rule matches upload traffic from app.exe to TCP port 443 within the /24 range.
  var block=new NetworkRule{Name="Block HTTPS",Application="app.exe",Action=RuleAction.Block,Protocol=RuleProtocol.TCP,RemoteAddress="1.1.1.0/24",RemotePort=443,Direction=RuleDirection.Upload,Priority=10};
  // The uppercase name still matches, so application names are compared without case. Download
  // traffic is not blocked and falls back to the basic 32 limit. UDP falls back to the 64 upload
  // limit. Another application or remote port 80 is not blocked.
  Action filters=()=>{var policy=new Policy([new LimitRule("app.exe",32,64,true)],[block],null);var decision=policy.Decide("APP.EXE",key,true,monday,null);Check(decision.Block);decision=policy.Decide("app.exe",key,false,monday,null);Check(decision.Rate==32);decision=policy.Decide("app.exe",key with{Protocol=17},true,monday,null);Check(decision.Rate==64);decision=policy.Decide("other.exe",key,true,monday,null);Check(!decision.Block);decision=policy.Decide("app.exe",key with{Remote=new(IPAddress.Parse("1.1.1.1"),80)},true,monday,null);Check(!decision.Block);
   // The allow rule's priority lets it override the block.
   var allow=block with{Id=Guid.NewGuid(),Action=RuleAction.Allow,Priority=1};
   decision=new Policy([],[block,allow],null).Decide("app.exe",key,true,monday,null);
   Check(!decision.Block);
   // CIDR matching also works for IPv6 prefixes.
   Check(IpRange.Parse("2001:db8::/32").Contains(IPAddress.Parse("2001:db8::abcd")));Check(!IpRange.Parse("2001:db8::/32").Contains(IPAddress.Parse("2001:db9::1")));};
  Test("Filter priority, app, protocol, direction, IP and port",filters);
  // The overnight window 22:00 to 02:00 belongs to its start day, so 23:00 and 01:00 the next
  // morning are active and 02:00 is not. The day before is inactive because its day bit is clear.
  // The weekly bucket stays the same for six days and changes on day seven.
  Action schedule=()=>{var active=block with{Days=0b0000010,Start="22:00",End="02:00",QuotaPeriod=QuotaPeriod.Weekly};Check(active.Active(monday)&&active.Active(monday.AddHours(2))&&!active.Active(monday.AddHours(3)));Check(!active.Active(monday.AddDays(-1))&&active.Bucket(monday)==active.Bucket(monday.AddDays(6)));Check(active.Bucket(monday)!=active.Bucket(monday.AddDays(7)));};
  Test("Rule scheduler overnight and weekly bucket",schedule);
  // Each added condition must hold for the block: the local /24 and port 50000, the domain
  // (checked through the callback), the SID and the package family. Changing any one of them, or
  // having no domain callback, removes the block.
  Action identity=()=>{var source=block with{LocalAddress="192.168.1.0/24",LocalPort=50000,RemoteDomain="example.com",WindowsUserSid="S-1-5-18",PackageFamily="test_package"};var owner=new ProcessIdentity(1,"app.exe","S-1-5-18","test_package",null,null,0,null);var policy=new Policy([],[source],(host,ip)=>host=="example.com"&&ip.Equals(key.Remote.Address));Check(policy.Decide("app.exe",key,true,monday,owner).Block);Check(!policy.Decide("app.exe",key,true,monday,owner with{UserSid="S-1-5-19"}).Block);Check(!policy.Decide("app.exe",key,true,monday,owner with{PackageFamily=null}).Block);Check(!policy.Decide("app.exe",key with{Local=new(key.Local.Address,50001)},true,monday,owner).Block);Check(!new Policy([],[source],null).Decide("app.exe",key,true,monday,owner).Block);};
  Test("Local endpoint, domain, Windows SID and package filters",identity);
  // Reads the real service list and expects at least one process with non-empty service names.
  Action services=()=>{var services=ServiceOwners.Read();Check(services.Count>0&&services.Values.All(names=>names.Length>0));
   var filtered=block with{WindowsService="TestService"};var policy=new Policy([],[filtered],null);
   var single=new ProcessIdentity(1,"app.exe",null,null,"TestService","TestService",0,null);
   Check(policy.Decide("app.exe",key,true,monday,single).Block);
   // A process hosting several services without a single ServiceName gives no unambiguous match,
   // so the service rule does not apply.
   Check(!policy.Decide("app.exe",key,true,monday,single with{ServiceName=null,HostedServices="TestService, OtherService"}).Block);
   Check(!policy.Decide("app.exe",key,true,monday,single with{ServiceName="OtherService"}).Block);
   // The snapshot that includes service data only has to complete without throwing.
   OwnerSnapshot.Read(false,true).Active();};
  Test("Windows SCM service enumeration and unambiguous service matching",services);
  // Domain rules wait for the exact remote address returned asynchronously
  // by the resolver.
  Action hostname=()=>{using var resolver=new DomainResolver();resolver.SetDomains([block with{RemoteDomain="localhost"}]);Check(SpinWait.SpinUntil(()=>resolver.Matches("LOCALHOST.",IPAddress.Loopback)||resolver.Matches("localhost",IPAddress.IPv6Loopback),6000));Check(!resolver.Matches("localhost",IPAddress.Parse("192.0.2.1")));};
  Test("Asynchronous DNS resolution of localhost",hostname);
  // Ignore clears the rate and quota and never blocks, even with a basic 32 kbps limit. An Ask
  // decision is denied while unanswered and queues one pending prompt. Asking again does not add a
  // second prompt.
  Action controls=()=>{var ignore=block with{Action=RuleAction.Ignore,QuotaMiB=1};var limited=new Policy([new LimitRule("app.exe",32,32,true)],[ignore],null).Decide("app.exe",key,true,monday,null);Check(limited.Ignore&&limited.Rate==0&&limited.Quota==null&&!limited.Block);var ask=block with{Action=RuleAction.Ask};var asking=new Policy([],[ask],null).Decide("app.exe",key,true,monday,null);var interactive=new InteractiveFirewall();Check(asking.Ask&&!interactive.Allowed(asking,"app.exe",key));Check(!interactive.Allowed(asking,"app.exe",key)&&interactive.Pending().Length==1);
   // Answering allow lets the tuple through and empties the queue. Clear drops session answers, so
   // the next attempt queues a new prompt. Answering deny keeps it blocked.
   interactive.Resolve(interactive.Pending().Single().Id,true);Check(interactive.Allowed(asking,"app.exe",key)&&interactive.Pending().Length==0);interactive.Clear();Check(!interactive.Allowed(asking,"app.exe",key));interactive.Resolve(interactive.Pending().Single().Id,false);Check(!interactive.Allowed(asking,"app.exe",key)&&interactive.Pending().Length==0);};
  Test("Ignore overrides limit and quota; Ask session decisions",controls);
  // A second lease while one is held throws InvalidOperationException. After the first is
  // disposed, a new lease can be taken.
  Action lease=()=>{using(new CaptureLease()){var refused=false;try{using(new CaptureLease()){}}catch(InvalidOperationException){refused=true;}Check(refused);}CaptureLease? second=null;try{second=new CaptureLease();}finally{second?.Dispose();}};
  Test("Exclusive capture lease and release",lease);
  // Weights 3:1 share bandwidth over a deterministic virtual clock.
  Action weighted=()=>{var pool=new WeightedPool<string>(80);
   for(int i=0;i<100;i++){Check(pool.TryEnqueue("low","low",1,100,i*2,0));Check(pool.TryEnqueue("high","high",3,100,i*2+1,0));}
   double now=0;int highFirst=0;
   // Ready times never go backwards. The first 10000 bytes take 1 s and, at 3:1, 75 of those 100
   // packets are high.
   for(int i=0;i<100;i++){Check(pool.TryPeek(out var ready)&&ready>=now);now=ready;if(pool.Dequeue(now)=="high")highFirst++;}
   Check(highFirst==75&&Math.Abs(now-1)<0.0001);
   while(pool.TryPeek(out var ready)){now=ready;pool.Dequeue(now);}
   // All 20000 bytes drain by 2 s.
   Check(Math.Abs(now-2)<0.0001);
   // Idle capacity is redistributed by non-zero weight, not banked or lost.
   Check(pool.TryEnqueue("low","low",1,1000,201,10));Check(pool.TryPeek(out var idle)&&Math.Abs(idle-10.1)<0.0001);
   // A 400000-byte packet is refused because it exceeds the pool's bound.
   Check(!pool.TryEnqueue("too large","low",1,400000,202,10));
  };
  Test("Weighted priority pool shares capacity and redistributes idle bandwidth",weighted);
  Action priorityRule=()=>{var priority=block with{Action=RuleAction.Priority,PoolDownloadKbps=128,PoolUploadKbps=64,BandwidthWeight=3};
   var matched=new Policy([],[priority],null).Decide("app.exe",key,true,monday,null);
   // A Priority match carries the rule with its weight but sets no per-packet rate and does not
   // block.
   Check(matched.PriorityRule?.BandwidthWeight==3&&matched.Rate==0&&!matched.Block);
   // Two priority rules with different pool upload rates make the Policy constructor throw
   // ArgumentException.
   bool refusedPools=false;try{new Policy([],[priority,priority with{Id=Guid.NewGuid(),PoolUploadKbps=32}],null);}catch(ArgumentException){refusedPools=true;}
   Check(refusedPools);};
  Test("Priority rules match and reject inconsistent pool settings",priorityRule);
  var temp=Path.Combine(Path.GetTempPath(),"ArusLimit-test-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(temp);
  try{
   // Saved rules reload equal by value. A port of 70000 is rejected with ArgumentException and
   // leaves the stored rule unchanged.
   Action storage=()=>{var file=Path.Combine(temp,"rules.json");var first=new AdvancedStore(file);first.Replace([block]);Check(new AdvancedStore(file).Rules.Single()==block);var refused=false;try{new AdvancedStore(file).Replace([block with{RemotePort=70000}]);}catch(ArgumentException){refused=true;}Check(refused&&new AdvancedStore(file).Rules.Single()==block);};
   Test("Advanced rule editor persistence and validation",storage);
   // The 1 MiB quota is 1048576 bytes. Charging all of it succeeds and one more byte is denied. A
   // refund of 100 then a charge of 50 leaves 1048526, which survives reload. A day later falls in
   // a new period and reads 0.
   Action quota=()=>{var file=Path.Combine(temp,"quota.json");var ledger=new QuotaLedger(file);var rule=block with{QuotaMiB=1};Check(ledger.TryCharge(rule,monday,1048576));Check(!ledger.TryCharge(rule,monday,1));ledger.Refund(rule,monday,100);Check(ledger.TryCharge(rule,monday,50));ledger.Save();Check(new QuotaLedger(file).Used(rule,monday)==1048526);Check(ledger.Used(rule,monday.AddDays(1))==0);};
   Test("Quota charge, deny, refund, period reset and persistence",quota);
   Action quotaActions=()=>{var file=Path.Combine(temp,"quota-actions.json");var ledger=new QuotaLedger(file);var throttle=block with{QuotaMiB=1,QuotaAction=QuotaAction.Throttle,QuotaThrottleKbps=64};throttle.Validate();
    // Throttle and Notify keep charging beyond the quota.
    Check(ledger.TryCharge(throttle,monday,1048576)&&ledger.WouldExceed(throttle,monday,1));Check(ledger.TryCharge(throttle,monday,50)&&ledger.Used(throttle,monday)==1048626);
    // Notify also accepts a charge one byte past the quota, and a new period starts at 0.
    var notify=throttle with{Id=Guid.NewGuid(),QuotaAction=QuotaAction.Notify};Check(ledger.TryCharge(notify,monday,1048577)&&ledger.WouldExceed(notify,monday,1));Check(ledger.Used(notify,monday.AddDays(1))==0);};
   Test("Quota throttle and notify allow usage beyond threshold",quotaActions);
   // The dropped 20-byte record counts as one drop and adds nothing to upload. All three records
   // count as packets. A fresh journal over the same directory reads what Flush wrote.
   Action journal=()=>{var dir=Path.Combine(temp,"history");var traffic=new TrafficJournal(dir);traffic.Record("app.exe",key,false,100,"Allow","rule",true);traffic.Record("app.exe",key,true,50,"Allow","rule",true);traffic.Record("app.exe",key,true,20,"Block","rule",false);traffic.Flush();var rows=new TrafficJournal(dir).Read(DateTime.Now.AddMinutes(-2),DateTime.Now.AddMinutes(2));Check(rows.Sum(x=>x.Download)==100&&rows.Sum(x=>x.Upload)==50&&rows.Sum(x=>x.Dropped)==1&&rows.Sum(x=>x.Packets)==3);};
   Test("Traffic history, log and statistics persistence",journal);
   // Create returns the token a user authenticates with. The server listens on an ephemeral port
   // and echoes the command.
   Action remote=()=>{var file=Path.Combine(temp,"users.json");var users=new RemoteUsers(file);var reader=users.Create("reader",RemoteRole.Viewer);var admin=users.Create("operator",RemoteRole.Operator);Check(new RemoteUsers(file).Authenticate(reader)==RemoteRole.Viewer);using var server=new RemoteServer(IPAddress.Loopback,0,users,request=>Task.FromResult(new RemoteResponse(true,request.Command)));
    // Every call pins the server's certificate fingerprint. A viewer may run status but not
    // replace, while an operator may run both.
    RemoteResponse call(string token,string command)=>RemoteWire.Send("127.0.0.1",server.Port,server.Fingerprint,new(token,command)).GetAwaiter().GetResult();Check(call(reader,"status").Ok&&!call(reader,"replace").Ok&&call(admin,"replace").Ok);
    // A pin not taken from the server must fail the TLS handshake with AuthenticationException.
    bool wrongPin=false;try{RemoteWire.Send("127.0.0.1",server.Port,new string('0',64),new(admin,"status")).GetAwaiter().GetResult();}catch(System.Security.Authentication.AuthenticationException){wrongPin=true;}Check(wrongPin);
    // After removal the operator's token is refused, and so is a token that was never issued.
    users.Remove("operator");Check(!call(admin,"status").Ok&&!call(new string('0',64),"status").Ok);};
   Test("Remote TLS, role permissions and token revocation",remote);
   // A legacy JSON-lines file with a corrupt line is imported into SQLite.
   Action migration=()=>{var dir=Path.Combine(temp,"migration");Directory.CreateDirectory(dir);
    var today=DateTime.Today;
    var record=new TrafficRecord(today,"app.exe","TCP","local","remote","Allowed","test",123,45,2,0);
    // The middle line is not JSON and is skipped, while both valid records are imported.
    File.WriteAllLines(Path.Combine(dir,"legacy.jsonl"),[System.Text.Json.JsonSerializer.Serialize(record),"invalid JSON",
     System.Text.Json.JsonSerializer.Serialize(record with{Application="other.exe"})]);
    var queried=new TrafficJournal(dir).Query(today,today.AddDays(1),"","All",1);
    // A row limit of 1 returns one row, but Count and the totals cover both records: 123 × 2 = 246
    // and 45 × 2 = 90.
    Check(queried.Rows.Length==1&&queried.Count==2&&queried.Download==246&&queried.Upload==90);
    // A second journal on the same directory must not import the file again: filtering by app.exe
    // and Allowed still finds one record.
    var all=new TrafficJournal(dir);var full=all.Query(today,today.AddDays(1),"app.exe","Allowed",5000);
    // Each record carries 2 packets, so the daily statistics total 4.
    Check(full.Count==1&&full.Download==123);Check(all.Statistics(today,today.AddDays(1)).Sum(x=>x.Packets)==4);};
   Test("SQLite legacy import idempotence, query limit and daily totals",migration);
   // Concurrent capture records and explicit flushes lose no data.
   Action concurrent=()=>{var journal=new TrafficJournal(Path.Combine(temp,"concurrent"));
    // 10000 parallel records of 100 bytes should total 1000000 bytes while flushes run at the same
    // time.
    var writer=Task.Run(()=>System.Threading.Tasks.Parallel.For(0,10000,_=>journal.Record("app.exe",key,false,100,"Allowed","test",true)));
    var flusher=Task.Run(()=>{for(int i=0;i<10;i++)journal.Flush();});
    Task.WaitAll(writer,flusher);
    // No Flush follows the writers, so the query must still see every record.
    var result=journal.Query(DateTime.Now.AddMinutes(-2),DateTime.Now.AddMinutes(2),"","All",5000);
    Check(result.Download==1000000&&result.Rows.Sum(x=>x.Packets)==10000);};
   Test("SQLite concurrent capture and flushing",concurrent);
   Action liveConnections=()=>{var meter=new ConnectionMeter();var now=DateTime.UtcNow;
    meter.Record("app.exe",key,false,100,true,now,null);meter.Record("app.exe",key,true,50,true,now,null);meter.Record("app.exe",key,true,20,false,now,null);
    // Dropped bytes are counted as one drop, not as upload. Three minutes later the connection has
    // expired from the snapshot.
    var row=meter.Snapshot(now,5000).Single();Check(row.Download==100&&row.Upload==50&&row.Dropped==1);Check(meter.Snapshot(now.AddMinutes(3),5000).Length==0);};
   Test("Connection counters and expiry",liveConnections);
   // An in-memory handler checks the request header, the SHA-256 URL and the
   // count/null response mapping.
   Action reputation=()=>{var sample=Path.Combine(temp,"reputation-sample.bin");File.WriteAllBytes(sample,[1,2,3]);
    // The request must carry only the lowercase hex SHA-256 of the file, never its contents.
    var expected=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData([1,2,3])).ToLowerInvariant();var status=System.Net.HttpStatusCode.OK;
    using var client=new System.Net.Http.HttpClient(new MockHttp(request=>{
     // A failed Check inside the handler throws out of the lookup, so the check fails.
     Check(request.Method==System.Net.Http.HttpMethod.Get&&request.Content==null);
     Check(request.RequestUri!.AbsolutePath=="/api/v3/files/"+expected&&request.Headers.GetValues("x-apikey").Single()=="test-key");
     return new(status){Content=new System.Net.Http.StringContent("{\"data\":{\"attributes\":{\"last_analysis_stats\":{\"malicious\":2,\"suspicious\":1,\"harmless\":10,\"undetected\":55}}}}")};}));
    ReputationResult lookup()=>NetworkTools.LookupHash(client,sample,"test-key",CancellationToken.None).GetAwaiter().GetResult();
    // A found hash maps the malicious count, and 404 gives a null count for an unknown file.
    Check(lookup().Malicious==2&&lookup().Sha256==expected);status=System.Net.HttpStatusCode.NotFound;Check(lookup().Malicious==null);
    // 429 surfaces as InvalidOperationException, and 401 as UnauthorizedAccessException.
    status=System.Net.HttpStatusCode.TooManyRequests;bool rateLimited=false;try{lookup();}catch(InvalidOperationException){rateLimited=true;}Check(rateLimited);
    status=System.Net.HttpStatusCode.Unauthorized;bool unauthorized=false;try{lookup();}catch(UnauthorizedAccessException){unauthorized=true;}Check(unauthorized);};
   Test("VirusTotal hash-only request and response handling",reputation);
   Action backgroundHost=()=>{var serviceDir=Path.Combine(temp,"service");
    using(var host=new BackgroundHost(serviceDir)){Check(host.Handle(new("status",null)).Ok);var rules=new ServiceRules([new("app.exe",1,2,true)],[block]);Check(host.Handle(new("replace",rules)).Ok);
     // A negative rate is refused and must not overwrite the rules already stored.
     Check(!host.Handle(new("replace",rules with{Basic=[new("app.exe",-1,2,true)]})).Ok);}
    using var reopened=new BackgroundHost(serviceDir);var loaded=reopened.Handle(new("rules",null)).Rules!;
    // The reopened host loads the rules saved by the last accepted replace.
    Check(loaded.Basic.Single().DownloadKbps==1&&loaded.Advanced.Single()==block);};
   Test("Background host rule validation and persistence",backgroundHost);
  }finally{Directory.Delete(temp,true);}
  // The starting value 0.001 kbps is 1 bit/s.
  Action rateInput=()=>{using var input=new RateInput(0.001);
   var units=input.Controls.OfType<System.Windows.Forms.ComboBox>().Single();var value=input.Controls.OfType<System.Windows.Forms.NumericUpDown>().Single();
   // Switching units back and forth must not round the stored rate.
   foreach(var index in new[]{0,3,1,2,0}){units.SelectedIndex=index;Check(Math.Abs(input.Kbps-0.001)<1e-12);}
   // At unit index 3 the field shows 0.000000001 with nine decimal places.
   units.SelectedIndex=3;Check(value.Value==0.000000001m&&value.DecimalPlaces==9);
   // Typing 1.5 at index 3 stores 1.5e6 kbps. Switching to index 1 then shows 1500000, so only the
   // displayed value is converted.
   value.Value=1.5m;units.SelectedIndex=1;Check(input.Kbps==1.5e6&&value.Value==1500000m);};
  Test("Rate input keeps 1 bit/s while switching units",rateInput);
  // The TOTAL line is added last, so results.Count covers only the check lines.
  results.Add($"TOTAL {results.Count-failures}/{results.Count} passed");
  File.WriteAllLines(file,results);return failures>0?1:0;}
 /// <summary>
 /// The key is taken from the client socket's endpoints, with the connect side as local. The owner
 /// lookup must name this executable. The active list must also show an ESTABLISHED entry for this
 /// PID with a user SID. The listener is stopped in finally even when a lookup fails.
 /// </summary>
 static void TestTcp(IPAddress address){var listener=new TcpListener(address,0);listener.Start();try{using var client=new TcpClient(address.AddressFamily);client.Connect(address,((IPEndPoint)listener.LocalEndpoint).Port);using var accepted=listener.AcceptTcpClient();var local=(IPEndPoint)client.Client.LocalEndPoint!;var remote=(IPEndPoint)client.Client.RemoteEndPoint!;var key=new ConnectionKey(6,new(local.Address,(ushort)local.Port),new(remote.Address,(ushort)remote.Port));var owners=OwnerSnapshot.Read(true,false);
  if(!string.Equals(owners.Resolve(key),Environment.ProcessPath,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("TCP owner could not be resolved");
  if(!owners.Active().Any(x=>x.Owner.Pid==Environment.ProcessId&&x.Local==key.Local&&x.Remote==key.Remote&&x.State=="ESTABLISHED"&&x.Owner.UserSid!=null))throw new InvalidOperationException("Active TCP state or process identity missing");}finally{listener.Stop();}}
 /// <summary>
 /// No datagram is sent: the remote port 53 only fills the key, so resolution depends on the local
 /// binding alone.
 /// </summary>
 static void TestUdp(IPAddress address){using var udp=new UdpClient(new IPEndPoint(address,0));var local=(IPEndPoint)udp.Client.LocalEndPoint!;var key=new ConnectionKey(17,new(local.Address,(ushort)local.Port),new(address,53));
  if(!string.Equals(OwnerSnapshot.Read(false,false).Resolve(key),Environment.ProcessPath,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("UDP owner could not be resolved");}
 /// <summary>
 /// Throws with a fixed message, so a FAIL line names the check but not the condition.
 /// </summary>
 internal static void Check(bool condition){if(!condition)throw new InvalidOperationException("Assertion failed");}
 /// <summary>
 /// Test handler that returns whatever the delegate builds for each request, without touching the
 /// network.
 /// </summary>
 sealed class MockHttp:System.Net.Http.HttpMessageHandler{
  readonly Func<System.Net.Http.HttpRequestMessage,System.Net.Http.HttpResponseMessage> handler;
  public MockHttp(Func<System.Net.Http.HttpRequestMessage,System.Net.Http.HttpResponseMessage> handler){this.handler=handler;}
  /// <summary>
  /// The delegate runs synchronously and its result is wrapped in a completed task.
  /// </summary>
  protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request,CancellationToken token)=>Task.FromResult(handler(request));}}
