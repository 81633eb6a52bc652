/*
 * Runs a browser-based sign-in against an account service and keeps the resulting session token
 * for the current Windows user. AccountClient validates the service origin, sends JSON requests on
 * a worker thread, and reads or writes a token file encrypted with DPAPI under a per-origin name.
 * AccountDialog drives the flow: it verifies a stored token, or starts a request with the hash of
 * a fresh verifier, opens the browser, polls claim until a token arrives, saves it, and revokes it
 * on logout. DesktopAccount wires a form button to that dialog, and DesktopVersion blocks startup
 * until the service reports the version as allowed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanriLix
{
    /// <summary>
    /// Property names match the JSON keys exactly, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    internal sealed class AccountUser
    {
        public string id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
    }

    /// <summary>
    /// One reply shape is used for every endpoint: callers read id, code, url and expiresIn after
    /// start, pending, token and user after claim, and user after me, and fields a reply omits stay
    /// null, false or zero.
    /// </summary>
    internal sealed class AccountReply
    {
        public string? id { get; set; }
        public string? code { get; set; }
        public string? url { get; set; }
        public string? token { get; set; }
        public bool pending { get; set; }
        public AccountUser? user { get; set; }
        public int expiresIn { get; set; }
    }

    /// <summary>
    /// Carries the HTTP status of a failed call so callers can branch on it: 401 clears the stored
    /// token, and 404 during login is shown as an expired request.
    /// </summary>
    internal sealed class AccountHttpException : Exception
    {
        public readonly int Status;

        public AccountHttpException(int status)
            : base("Layanan akun mengembalikan status " + status + ".")
        {
            Status = status;
        }
    }

    /// <summary>
    /// Bound to one service origin for its lifetime, and every request URL and the token file path
    /// derive from Origin.
    /// </summary>
    internal sealed class AccountClient
    {
        public readonly Uri Origin;
        private readonly string product;
        private readonly string file;

        public AccountClient(string product)
        {
            this.product = product;
            // The origin is looked up from the environment variable first, then from a text file
            // beside the executable, then from the localhost default.
            var value = Environment.GetEnvironmentVariable("FMM_SOFTWARE_URL");
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farmer-account-url.txt");
            if (string.IsNullOrWhiteSpace(value) && File.Exists(path)) value = File.ReadAllText(path).Trim();
            if (string.IsNullOrWhiteSpace(value)) value = "http://localhost:3000";
            Uri instance;
            // Only https, or plain http on a loopback host, is accepted, and only as a bare origin
            // with path "/" and no query, fragment or user info; a value with any deeper path
            // throws.
            if (!Uri.TryCreate(value, UriKind.Absolute, out instance) || ((instance.Scheme != "https" && !(instance.Scheme == "http" && instance.IsLoopback)) || instance.AbsolutePath != "/" || instance.Query != "" || instance.Fragment != "" || instance.UserInfo != ""))
                throw new InvalidOperationException("URL LanriLix harus berupa origin HTTPS atau localhost.");
            Origin = instance;
            // The file name holds the first 16 hex characters of the SHA-256 of scheme, host and
            // port, so each origin and product pair keeps its own session file.
            file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanriLix", product, "account-" + Hash(instance.GetLeftPart(UriPartial.Authority)).Substring(0, 16) + ".bin");
        }

        /// <summary>
        /// Returns lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters, and is used
        /// both for the login challenge and the file name.
        /// </summary>
        public static string Hash(string value)
        {
            using (var sha256 = SHA256.Create()) return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// 32 random bytes encode to 44 base64 characters including one '=', so the base64url
        /// result is 43 characters. Only its hash is sent on start, and the raw value is revealed
        /// on claim.
        /// </summary>
        public static string NewVerifier()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Returns null when there is no file or DPAPI cannot decrypt it, for example a file
        /// written by another Windows user; other read errors reach the caller.
        /// </summary>
        public string? Load()
        {
            if (!File.Exists(file)) return null;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { return null; }
        }

        /// <summary>
        /// Creates the folder on first save and overwrites any earlier token; the bytes decrypt
        /// only under the same Windows user.
        /// </summary>
        public void Save(string token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }

        public void Clear() { if (File.Exists(file)) File.Delete(file); }

        /// <summary>
        /// The challenge is the hash of the verifier, and the verifier itself stays local until
        /// Claim.
        /// </summary>
        public Task<AccountReply> Start(string verifier) { return Send("start", new { product = product, challenge = Hash(verifier) }, null); }
        public Task<AccountReply> Claim(string id, string verifier) { return Send("claim", new { id = id, verifier = verifier }, null); }
        /// <summary>
        /// A null body makes Send use GET, and the bearer token is attached only on me and logout.
        /// </summary>
        public Task<AccountReply> Me(string token) { return Send("me", null, token); }
        /// <summary>
        /// An empty object still counts as a body, so logout goes out as POST with "{}".
        /// </summary>
        public Task<AccountReply> Logout(string token) { return Send("logout", new { }, token); }

        /// <summary>
        /// The server's login URL is accepted only on the configured origin, with path
        /// /desktop-login and a query of exactly "?request=" followed by the reply id; anything
        /// else throws before the browser is opened.
        /// </summary>
        public Uri BrowserUri(AccountReply reply)
        {
            Uri url;
            if (reply == null || !Uri.TryCreate(reply.url, UriKind.Absolute, out url) || url.GetLeftPart(UriPartial.Authority) != Origin.GetLeftPart(UriPartial.Authority) || url.AbsolutePath != "/desktop-login" || url.Query != "?request=" + reply.id || url.Fragment != "" || url.UserInfo != "")
                throw new InvalidOperationException("URL login tidak valid. Periksa konfigurasi LanriLix.");
            return url;
        }

        /// <summary>
        /// The blocking HttpWebRequest runs inside Task.Run so the UI thread stays responsive while
        /// waiting; paths are resolved under /api/auth/desktop/ on Origin.
        /// </summary>
        private Task<AccountReply> Send(string path, object? body, string? token)
        {
            return Task.Run(() =>
            {
                var request = (HttpWebRequest)WebRequest.Create(new Uri(Origin, "/api/auth/desktop/" + path));
                request.Method = body == null ? "GET" : "POST";
                // With redirects not followed, a 3xx reply reaches the status check below and
                // surfaces as AccountHttpException.
                request.AllowAutoRedirect = false;
                // 10000 ms limits waiting for the response, and ReadWriteTimeout limits each
                // stream read or write.
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                request.Accept = "application/json";
                if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (body != null)
                {
                    var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                    request.ContentType = "application/json";
                    request.ContentLength = json.Length;
                    try { using (var output = request.GetRequestStream()) output.Write(json, 0, json.Length); }
                    catch (WebException error)
                    {
                        // An HTTP error while the body is being sent is reported by its status,
                        // the same way as one from the response; other failures are rethrown
                        // unchanged.
                        if (error.Response is HttpWebResponse) using (var response = (HttpWebResponse)error.Response) throw new AccountHttpException((int)response.StatusCode);
                        throw;
                    }
                }
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // A status outside 200-299 that arrives without an exception, such as a
                        // redirect, is also turned into AccountHttpException.
                        if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new AccountHttpException((int)response.StatusCode);
                        using (var reader = new StreamReader(response.GetResponseStream()))
                            return JsonSerializer.Deserialize<AccountReply>(reader.ReadToEnd())!;
                    }
                }
                catch (WebException error)
                {
                    // Error statuses arrive as WebException carrying the response, whose status is
                    // taken and whose response is disposed before the new exception is thrown.
                    if (error.Response is HttpWebResponse) using (var response = (HttpWebResponse)error.Response) throw new AccountHttpException((int)response.StatusCode);
                    throw;
                }
            });
        }
    }

    /// <summary>
    /// Modal window owning one sign-in session: busy blocks re-entry while a request runs, and
    /// lifetime is cancelled on close so pending awaits stop updating the form.
    /// </summary>
    internal sealed class AccountDialog : Form
    {
        private readonly AccountClient client;
        private readonly Label info = new Label();
        private readonly Label code = new Label();
        private readonly Button action = new Button();
        private readonly Button cancel = new Button();
        private readonly Button browser = new Button();
        /// <summary>
        /// Every await in Restore, Login and Logout checks this before touching the UI again.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Whether token is null decides if the action button signs in or signs out.
        /// </summary>
        private string? token;
        private AccountUser? user;
        public AccountUser? User { get { return user; } }
        private Uri? browserUrl;
        private bool busy;

        public AccountDialog(AccountClient client, string product)
        {
            this.client = client;
            Text = product + " - Akun LanriLix"; Font = new Font("Segoe UI", 10F); ClientSize = new Size(460, 300); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; BackColor = Color.White; ForeColor = Color.FromArgb(24, 39, 65);
            var title = new Label { Text = "Akun LanriLix", Font = new Font("Segoe UI", 19F, FontStyle.Bold), AutoSize = false, Bounds = new Rectangle(24, 20, 412, 40) };
            info.SetBounds(24, 68, 412, 80); code.SetBounds(24, 153, 412, 42); code.Font = new Font("Consolas", 21F, FontStyle.Bold); code.ForeColor = Color.FromArgb(44, 86, 213); code.TextAlign = ContentAlignment.MiddleCenter;
            action.SetBounds(24, 216, 412, 36); action.BackColor = Color.FromArgb(44, 86, 213); action.ForeColor = Color.White; action.FlatStyle = FlatStyle.Flat;
            browser.SetBounds(24, 258, 190, 30); browser.Text = "Buka browser lagi"; browser.Visible = false;
            cancel.SetBounds(322, 258, 114, 30); cancel.Text = "Tutup"; cancel.Click += delegate { Close(); }; browser.Click += delegate { OpenBrowser(); };
            // The busy check keeps a second click from starting a parallel login or logout.
            action.Click += async delegate { if (!busy) { if (token == null) await Login(); else await Logout(); } };
            Controls.AddRange(new Control[] { title, info, code, action, browser, cancel });
            // Cancelling here ends the polling delay in Login early and stops later code from
            // rendering into a closed form.
            FormClosed += delegate { lifetime.Cancel(); };
            // The session check waits until the form is shown, so the dialog appears at once with
            // the checking message.
            Shown += async delegate { await Restore(); }; Render("Memeriksa sesi akun...");
        }

        private void Render(string message)
        {
            // Updates that arrive after the form is closed are dropped.
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            // Button caption follows token and enabling follows busy, so callers set both fields
            // before calling Render.
            info.Text = message; action.Text = token == null ? "Masuk dengan Google" : "Keluar dari aplikasi"; action.Enabled = !busy;
        }
        private void OpenBrowser()
        {
            // Opens the default browser through the shell, and does nothing until a login URL has
            // been stored.
            try { if (browserUrl != null) Process.Start(new ProcessStartInfo(browserUrl.AbsoluteUri) { UseShellExecute = true }); }
            catch { Render("Browser gagal dibuka. Klik Buka browser lagi untuk mencoba kembali."); }
        }

        private async Task Restore()
        {
            busy = true; Render("Memeriksa sesi akun...");
            try
            {
                // A stored token is checked with me before it is trusted; with no file, user stays
                // null and the sign-in prompt is shown.
                token = client.Load(); if (token != null) user = (await client.Me(token)).user;
                // The form may have closed during the request, so nothing more is rendered.
                if (lifetime.IsCancellationRequested) return;
                busy = false; Render(user == null ? "Masuk dengan Google melalui browser untuk menghubungkan akun Anda." : "Masuk sebagai " + user.name + "\n" + user.email);
            }
            catch (AccountHttpException error)
            {
                if (lifetime.IsCancellationRequested) return;
                busy = false;
                // Only 401 discards the stored token; any other status, such as 503, keeps the
                // file for a later check.
                if (error.Status == 401) { client.Clear(); token = null; Render("Sesi berakhir. Silakan masuk kembali."); } else Render("Sesi belum dapat diverifikasi. Periksa koneksi.");
            }
            catch { busy = false; Render("Layanan akun tidak tersedia. Periksa koneksi atau konfigurasi URL."); }
        }

        private async Task Login()
        {
            busy = true; Render("Membuat permintaan login..."); AccountReply? request = null;
            try
            {
                // A fresh verifier is made for each attempt.
                var verifier = AccountClient.NewVerifier(); request = await client.Start(verifier);
                if (lifetime.IsCancellationRequested) return;
                // The URL is validated before the code is shown or the browser opened; an invalid
                // one falls into the generic failure message.
                browserUrl = client.BrowserUri(request); code.Text = request.code; browser.Visible = true; Render("Selesaikan login Google di browser. Cocokkan kode berikut lalu klik Setujui dan hubungkan."); OpenBrowser();
                // The polling window is the server's expiresIn capped at 300 s: expiresIn 600
                // gives 300 s, about 120 claims at 2.5 s apart, while 0 or a negative value skips
                // the loop and shows the expired message.
                var deadline = DateTime.UtcNow.AddSeconds(Math.Min(300, request.expiresIn));
                while (DateTime.UtcNow < deadline)
                {
                    // Throws OperationCanceledException when the dialog closes, which the empty
                    // catch below swallows.
                    await Task.Delay(2500, lifetime.Token);
                    var reply = await client.Claim(request.id!, verifier);
                    // If the dialog closed while the claim was in flight, a token already issued
                    // is revoked so no unsaved session stays active.
                    if (lifetime.IsCancellationRequested) { if (reply.token != null) await client.Logout(reply.token); return; }
                    // pending true means approval has not happened yet, so polling continues.
                    if (!reply.pending)
                    {
                        if (string.IsNullOrEmpty(reply.token) || reply.user == null) throw new InvalidOperationException("Respons sesi tidak valid.");
                        Exception? saveError = null;
                        // A save error is held so the issued token can be revoked on the server
                        // before the error is rethrown.
                        try { client.Save(reply.token!); } catch (Exception error) { saveError = error; }
                        if (saveError != null) { await client.Logout(reply.token!); throw saveError; }
                        // The dialog switches to signed-in state only after the token is stored.
                        token = reply.token; user = reply.user; Render("Masuk sebagai " + user.name + "\n" + user.email); return;
                    }
                }
                // Reached when the deadline passes while every reply was still pending.
                Render("Permintaan kedaluwarsa. Silakan masuk kembali.");
            }
            catch (OperationCanceledException) { }
            catch (AccountHttpException error) { Render(error.Status == 404 ? "Permintaan kedaluwarsa. Silakan masuk kembali." : "Login gagal. Periksa koneksi ke layanan akun."); }
            catch { Render("Login gagal. Pastikan layanan LanriLix tersedia."); }
            finally
            {
                busy = false;
                // The code and browser button are reset only while the form still exists.
                if (!IsDisposed && !lifetime.IsCancellationRequested)
                {
                    code.Text = ""; browser.Visible = false; action.Enabled = true; action.Text = token == null ? "Masuk dengan Google" : "Keluar dari aplikasi";
                }
            }
        }
        /// <summary>
        /// The server is asked to revoke first, and the local file is removed only after that
        /// succeeds or the server answers 401; any other failure keeps both token and file so
        /// logout can be tried again.
        /// </summary>
        private async Task Logout()
        {
            busy = true; Render("Mengakhiri sesi...");
            try { await client.Logout(token!); client.Clear(); token = null; user = null; Render("Anda telah keluar dari aplikasi."); }
            catch (AccountHttpException error)
            {
                if (error.Status == 401) { client.Clear(); token = null; user = null; Render("Anda telah keluar dari aplikasi."); }
                else Render("Gagal keluar. Periksa koneksi dan coba lagi.");
            }
            catch { Render("Gagal keluar. Periksa koneksi dan coba lagi."); }
            finally
            {
                busy = false;
                if (!IsDisposed && !lifetime.IsCancellationRequested)
                {
                    action.Enabled = true; action.Text = token == null ? "Masuk dengan Google" : "Keluar dari aplikasi";
                }
            }
        }
    }

    /// <summary>
    /// Connects an existing form button to the account dialog and keeps a short account caption on
    /// it.
    /// </summary>
    internal static class DesktopAccount
    {
        public static void Attach(Form owner, Button button, string product)
        {
            AccountClient client;
            try { client = new AccountClient(product); }
            catch (Exception error)
            {
                // An invalid origin does not stop the host form; the button shows the error
                // message when clicked.
                button.Click += delegate { MessageBox.Show(owner, error.Message, "Akun LanriLix"); };
                return;
            }
            // On first show, a stored token is checked quietly and the button is labelled with the
            // first word of the user's name, so a two-word name shows only its first word.
            owner.Shown += async delegate(object? sender, EventArgs e)
            {
                try
                {
                    var token = client.Load();
                    if (token == null) return;
                    var reply = await client.Me(token);
                    if (!owner.IsDisposed && reply.user != null) button.Text = "Akun: " + reply.user.name.Split(' ')[0];
                }
                catch (AccountHttpException error)
                {
                    // Only a rejected token is cleared; every other failure, including one from
                    // Clear itself, is ignored so the form still opens.
                    if (error.Status == 401) try { client.Clear(); } catch { }
                }
                catch { }
            };
            button.Click += delegate
            {
                // After the dialog closes, the caption is refreshed from its final user, and no
                // user restores the sign-in caption.
                using (var dialog = new AccountDialog(client, product)) { dialog.ShowDialog(owner); button.Text = dialog.User == null ? "Masuk / Akun" : "Akun: " + dialog.User.name.Split(' ')[0]; }
            };
        }
    }

    /// <summary>
    /// Check accepts this reply only when it echoes the requested code and version.
    /// </summary>
    internal sealed class VersionReply
    {
        public string? code { get; set; }
        public string? current { get; set; }
        public string? minVersion { get; set; }
        public string? status { get; set; }
    }

    /// <summary>
    /// Each product has a release string shown to the user and a shorter version string sent to the
    /// service.
    /// </summary>
    internal static class DesktopVersion
    {
        public const string ArusLimitRelease = "2.6.0";
        public const string ArusLimitVersion = "2.6";
        public const string CerminPhoneRelease = "1.0.0";
        public const string CerminPhoneVersion = "1.0";

        /// <summary>
        /// Synchronous and unauthenticated, using AccountClient only for its validated Origin, so a
        /// bad origin setting throws here like a network error.
        /// </summary>
        public static VersionReply Check(string product, string code, string version)
        {
            var client = new AccountClient(product);
            // code goes into the path as given, while the version is escaped into the query
            // string.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(client.Origin, "/api/app/version/" + code + "?current=" + Uri.EscapeDataString(version)));
            request.AllowAutoRedirect = false; request.Timeout = 8000; request.ReadWriteTimeout = 8000; request.Accept = "application/json";
            // Caching is disabled so each check asks the service afresh.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Only 200 is accepted, which is narrower than the 2xx range Send allows.
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("Status pemeriksaan versi tidak valid.");
                var reply = JsonSerializer.Deserialize<VersionReply>(reader.ReadToEnd());
                // The reply must echo code and version, carry a minimum, and have one of the two
                // known statuses; an empty or unknown status counts as a failed check.
                if (reply == null || reply.code != code || reply.current != version || string.IsNullOrWhiteSpace(reply.minVersion) || (reply.status != "allowed" && reply.status != "update_required"))
                    throw new InvalidOperationException("Respons pemeriksaan versi tidak valid.");
                return reply;
            }
        }

        /// <summary>
        /// Throws unless the service reports the fixed ArusLimit version as allowed, and errors
        /// from Check reach the caller.
        /// </summary>
        public static void RequireServiceVersion()
        {
            var reply = Check("ArusLimit", "NL_APP", ArusLimitVersion);
            if (reply.status != "allowed") throw new InvalidOperationException("ArusLimit wajib diperbarui. Minimum: " + reply.minVersion);
        }

        /// <summary>
        /// Returns true only after the service says allowed; otherwise it shows a modal and repeats
        /// the check each time retry is chosen, returning false on any other close.
        /// </summary>
        public static bool AllowStartup(string product, string code, string version, string release, string slug)
        {
            while (true)
            {
                string message;
                bool blocked = false;
                try
                {
                    var reply = Check(product, code, version);
                    if (reply.status == "allowed") return true;
                    blocked = true;
                    message = "Versi ini sudah tidak didukung. Perbarui aplikasi untuk melanjutkan.\r\n\r\nVersi saat ini: " + release + " (" + version + ")\r\nVersi minimum: " + reply.minVersion!;
                }
                catch (Exception)
                {
                    // Every failure, network or validation, leads to the same retry dialog, so
                    // startup needs a successful check.
                    message = "Versi minimum tidak dapat diperiksa. Pastikan internet dan layanan LanriLix tersedia, lalu coba lagi.\r\n\r\nAplikasi tidak dapat dibuka sebelum pemeriksaan berhasil.";
                }
                using (var dialog = new Form())
                {
                    dialog.Text = product + (blocked ? " - Update wajib" : " - Pemeriksaan versi");
                    dialog.StartPosition = FormStartPosition.CenterScreen; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.Font = new Font("Segoe UI", 10F); dialog.ClientSize = new Size(500, 240);
                    var title = new Label { Text = blocked ? "Pembaruan diperlukan" : "Tidak dapat memeriksa versi", Location = new Point(20, 18), Size = new Size(460, 35), Font = new Font("Segoe UI", 15F, FontStyle.Bold) };
                    var label = new Label { Text = message, Location = new Point(20, 65), Size = new Size(460, 120) };
                    // The download button is enabled only when an update is required, not when the
                    // check failed.
                    var open = new Button { Text = "Buka halaman unduhan", Location = new Point(20, 190), Size = new Size(190, 34), Enabled = blocked };
                    // The download page is /products/ plus slug on the service origin.
                    open.Click += delegate { try { Process.Start(new ProcessStartInfo(new Uri(new AccountClient(product).Origin, "/products/" + slug).AbsoluteUri) { UseShellExecute = true }); } catch { MessageBox.Show(dialog, "Halaman unduhan tidak dapat dibuka.", product); } };
                    var retry = new Button { Text = "Coba lagi", Location = new Point(260, 190), Size = new Size(105, 34), DialogResult = DialogResult.Retry };
                    var cancel = new Button { Text = "Keluar", Location = new Point(375, 190), Size = new Size(105, 34), DialogResult = DialogResult.Cancel };
                    dialog.Controls.AddRange(new Control[] { title, label, open, retry, cancel });
                    dialog.AcceptButton = retry; dialog.CancelButton = cancel;
                    // Closing the window or pressing Escape yields Cancel, so only the retry
                    // button repeats the loop.
                    if (dialog.ShowDialog() != DialogResult.Retry) return false;
                }
            }
        }
    }
}
