/*
 * Looks up the location of an IP address in a local MMDB database, measures download and upload
 * throughput against Cloudflare's speed endpoints, and fetches a file's SHA-256 analysis counts
 * from VirusTotal. Each method is stateless: the caller supplies the database path, the HttpClient
 * and the cancellation token. The client is neither created nor disposed here. Lookups that find
 * nothing come back as a message or a result with null fields. Bad input and refused requests
 * throw instead.
 */
using MaxMind.GeoIP2;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
namespace ArusLimit;
/// <summary>
/// Plain string results and record results, meant for display as text.
/// </summary>
internal static class NetworkTools
{
 /// <summary>
 /// GeoIp opens a new reader on every call and picks the query from the database's metadata type,
 /// trying "City" before "Country"; any other type throws. Measure starts timing before the GET, so
 /// header latency counts. For example, 16,777,216 bytes in 2 s gives 16,777,216×8/2/1,000,000 ≈
 /// 67.1 Mbps. An upload size of 0 skips the POST and leaves UploadMbps null. LookupHash checks the
 /// key before reading the file. It maps 404 to a result with null counts, and 429/401/403 to
 /// specific exceptions. A missing JSON path makes GetProperty throw, and Number yields null for
 /// absent or non-Int32 fields.
 /// </summary>
 public static string GeoIp(string database,IPAddress address){using var r=new DatabaseReader(database);string t=r.Metadata.DatabaseType;if(t.Contains("City",StringComparison.OrdinalIgnoreCase)){if(!r.TryCity(address,out var c)||c is null)return"Alamat tidak ditemukan dalam database.";return $"{c.Country.Name} ({c.Country.IsoCode}) | {c.City.Name ?? "—"} | {c.Location.TimeZone ?? "—"} | Radius akurasi: {c.Location.AccuracyRadius?.ToString() ?? "—"} km";}if(t.Contains("Country",StringComparison.OrdinalIgnoreCase)){if(!r.TryCountry(address,out var c)||c is null)return "Alamat tidak ditemukan dalam database.";return $"{c.Country.Name} ({c.Country.IsoCode})";}throw new ArgumentException("Pilih database MMDB City atau Country.");}public static async Task<CapacityResult> Measure(HttpClient client,int downloadBytes,int uploadBytes,CancellationToken token){if(downloadBytes<1024 || downloadBytes>67108864 || uploadBytes<0 || uploadBytes>16777216)throw new ArgumentOutOfRangeException(nameof(downloadBytes));var watch=System.Diagnostics.Stopwatch.StartNew();using var response=await client.GetAsync($"{SpeedOrigin}/__down?bytes={downloadBytes}&nonce={Guid.NewGuid():N}",HttpCompletionOption.ResponseHeadersRead,token);response.EnsureSuccessStatusCode();using var stream=await response.Content.ReadAsStreamAsync(token);byte[] buffer=new byte[65536];long received=0;while(received<downloadBytes){int r=await stream.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,downloadBytes-received)),token);if(r==0)break;received+=r;}if(received!=downloadBytes)throw new IOException($"Transfer tidak lengkap: {received:N0}/{downloadBytes:N0} byte.");double download=received*8d/Math.Max(watch.Elapsed.TotalSeconds,.000001)/1000000;double? upload=null;if(uploadBytes>0){using var body=new ByteArrayContent(new byte[uploadBytes]);watch.Restart();using var up=await client.PostAsync(SpeedOrigin+"/__up",body,token);up.EnsureSuccessStatusCode();upload=uploadBytes*8d/Math.Max(watch.Elapsed.TotalSeconds,.000001)/1000000;}return new CapacityResult(download,upload,received,uploadBytes);}public static async Task<ReputationResult> LookupHash(HttpClient client,string path,string key,CancellationToken token){if(string.IsNullOrWhiteSpace(key))throw new ArgumentException("Masukkan API key VirusTotal.");using var stream=File.OpenRead(path);string hash=Convert.ToHexString(await SHA256.HashDataAsync(stream,token)).ToLowerInvariant();using var request=new HttpRequestMessage(HttpMethod.Get,VirusTotalOrigin+"/api/v3/files/"+hash);request.Headers.Add("x-apikey",key.Trim());using var result=await client.SendAsync(request,token);if(result.StatusCode==HttpStatusCode.NotFound)return new ReputationResult(hash,null,null,null,null,"Hash belum ada di VirusTotal.");if(result.StatusCode==HttpStatusCode.TooManyRequests)throw new InvalidOperationException("Batas permintaan VirusTotal tercapai (429).");if(result.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)throw new UnauthorizedAccessException("API key atau izin VirusTotal tidak valid.");result.EnsureSuccessStatusCode();using var doc=JsonDocument.Parse(await result.Content.ReadAsStringAsync(token));var stats=doc.RootElement.GetProperty("data").GetProperty("attributes").GetProperty("last_analysis_stats");return new ReputationResult(hash,Number(stats,"malicious"),Number(stats,"suspicious"),Number(stats,"harmless"),Number(stats,"undetected"),"Hasil analisis terakhir VirusTotal; bukan jaminan keamanan.");}/// <summary>
 /// The speed test and VirusTotal origins: ARUSLIMIT_SPEED_URL and ARUSLIMIT_VIRUSTOTAL_URL when
 /// set, else the public services.
 /// </summary>
 private static string SpeedOrigin=>Origin("ARUSLIMIT_SPEED_URL","https://speed.cloudflare.com");
 private static string VirusTotalOrigin=>Origin("ARUSLIMIT_VIRUSTOTAL_URL","https://www.virustotal.com");
 private static string Origin(string name,string fallback){var value=Environment.GetEnvironmentVariable(name);return string.IsNullOrWhiteSpace(value)?fallback:value.Trim().TrimEnd('/');}
 private static int? Number(JsonElement e,string name)=>e.TryGetProperty(name,out var v)&&v.TryGetInt32(out int n)?n:null;
}
