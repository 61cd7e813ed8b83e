/*
 * Gates a desktop application behind an online account check, with a local secret stored per
 * Windows user and application id. Configure fixes the application id once and loads any stored
 * secret, and it must run before RequireAsync or Watch. Pair creates that secret and opens the
 * browser with its hash, RequireAsync posts the secret to the server and caches a successful
 * answer for at most 30 seconds, and Ensure wraps both in a blocking dialog. Watch rechecks every
 * second in the background, and the shared static state that all of these touch is guarded by a
 * semaphore and Interlocked calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObdeRex {
    public static class DesktopLicense {
        const string Endpoint = "https://license-api.example/api/desktop/check";
        const string Website = "https://account.example/desktop-auth.html";
        /// <summary>
        /// Monotonic time base for validUntil, so that changes to the wall clock cannot extend or
        /// cut short a cached approval.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly SemaphoreSlim CheckLock = new SemaphoreSlim(1, 1);
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        static string appId;
        static string secret;
        static bool requiresAccount = true;
        static string sessionFile;
        /// <summary>
        /// Clock millisecond reading until which the last approval stays valid, and 0 means that
        /// the server must be asked again.
        /// </summary>
        static long validUntil;

        public static void Configure(string id, bool accountRequired = true) {
            // The id must be in the fixed list, and a later call may only repeat the same id with
            // the same mode, which then returns early.
            if (Array.IndexOf(new[] { "compi", "divi", "eddie", "fig", "lingo", "lupa", "pcspa", "refes", "reno" }, id) < 0) throw new ArgumentException("Aplicación inválida.");
            if (appId != null && appId != id) throw new InvalidOperationException("Aplicación inválida.");
            if (appId == id && requiresAccount != accountRequired) throw new InvalidOperationException("El modo de acceso ya está configurado.");
            if (appId == id) return;
            appId = id;
            requiresAccount = accountRequired;
            if (!requiresAccount) return;
            sessionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeVex", "Licenses", id, "session.bin");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try {
                // The stored secret is decrypted with the current user's DPAPI key and the id as
                // entropy, matching what Pair writes. A missing, corrupt or foreign file leaves
                // secret null.
                secret = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(sessionFile), Encoding.UTF8.GetBytes(id), DataProtectionScope.CurrentUser));
                if (secret.Length != 64) secret = null;
            } catch { secret = null; }
        }

        public static void Require() { RequireAsync().GetAwaiter().GetResult(); }

        public static async Task RequireAsync() {
            if (appId == null) throw new InvalidOperationException("Licencia no configurada.");
            if (!requiresAccount) return;
            if (Clock.ElapsedMilliseconds < Interlocked.Read(ref validUntil)) return;
            await CheckLock.WaitAsync().ConfigureAwait(false);
            try {
                // Checked again under the lock so that callers who queued behind a successful
                // check return without making a second request.
                if (Clock.ElapsedMilliseconds < Interlocked.Read(ref validUntil)) return;
                // Cleared before the request so that any exception leaves the license expired
                // rather than keeping the old window.
                Interlocked.Exchange(ref validUntil, 0);
                if (secret == null) throw new InvalidOperationException("Iniciá sesión con tu cuenta de GB Studio.");
                var started = Clock.ElapsedMilliseconds;
                using (var body = new StringContent("{\"app\":\"" + appId + "\",\"secret\":\"" + secret + "\"}", Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(Endpoint, body).ConfigureAwait(false))
                using (var r = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                    var by = (Reply)new DataContractJsonSerializer(typeof(Reply)).ReadObject(r);
                    // 202 means pairing was started but the browser step is not finished yet.
                    if (response.StatusCode == HttpStatusCode.Accepted) throw new InvalidOperationException("Terminá de iniciar sesión en el navegador y conectá la aplicación.");
                    if (!response.IsSuccessStatusCode || !by.authorized || by.app != appId) throw new InvalidOperationException(by.error ?? "No pudimos comprobar tu acceso a GB Studio.");
                    // The server's window is capped at 30 s and counted from when the request
                    // started. For example, started=1000 and validForMs=120000 give
                    // validUntil=31000.
                    var delay = Math.Min(30000, by.validForMs);
                    // This rejects a window that is not positive or that lapsed in transit. For
                    // example, started=1000 and delay=500 with the reply read at 1600 fails.
                    if (delay <= 0 || started + delay <= Clock.ElapsedMilliseconds) throw new InvalidOperationException("Tu acceso venció. Revisá tu prueba o suscripción.");
                    Interlocked.Exchange(ref validUntil, started + delay);
                }
            } catch (HttpRequestException) {
                throw new InvalidOperationException("Conectate a internet para verificar tu acceso a GB Studio.");
            } catch (TaskCanceledException) {
                throw new InvalidOperationException("No pudimos conectarnos a GB Studio. Revisá tu conexión y volvé a intentar.");
            } finally { CheckLock.Release(); }
        }

        static void Pair() {
            if (!requiresAccount) return;
            // 32 random bytes become 64 lowercase hex characters, which is the length Configure
            // accepts on reload.
            var raw = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(raw);
            secret = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(sessionFile));
            File.WriteAllBytes(sessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(appId), DataProtectionScope.CurrentUser));
            string code;
            // The URL carries the SHA-256 hex of the secret, not the secret itself.
            using (var hash = SHA256.Create()) code = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(secret))).Replace("-", "").ToLowerInvariant();
            // Forces the next check to go to the server, now using the new secret.
            Interlocked.Exchange(ref validUntil, 0);
            Process.Start(new ProcessStartInfo(Website + "#app=" + appId + "&code=" + code) { UseShellExecute = true });
        }

        public static bool Ensure() {
            string error;
            // A synchronous check runs first, so the dialog appears only when access is not
            // granted.
            try { Require(); return true; } catch (Exception e) { error = e.Message; }
            using (var form = new Form())
            using (var timer = new System.Windows.Forms.Timer()) {
                form.Text = "Tu cuenta de GB Studio";
                form.ClientSize = new Size(440, 425);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false; form.MinimizeBox = false;
                form.BackColor = Color.FromArgb(17, 17, 17); form.ForeColor = Color.White;
                form.Font = new Font("Segoe UI", 11);
                var eyebrow = new Label { Text = "GB STUDIO", ForeColor = Color.FromArgb(255, 96, 211), Left = 28, Top = 25, Width = 380 };
                var title = new Label { Text = "Tu cuenta, tus aplicaciones.", Left = 28, Top = 65, Width = 390, Height = 70, Font = new Font("Segoe UI", 20, FontStyle.Bold) };
                var message = new Label { Text = error, Left = 28, Top = 145, Width = 385, Height = 90 };
                var pair = new Button { Text = "Iniciar sesión en el navegador", Left = 28, Top = 245, Width = 384, Height = 48, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 96, 211), ForeColor = Color.Black };
                var retry = new Button { Text = "Ya la conecté · volver a comprobar", Left = 28, Top = 304, Width = 384, Height = 40, FlatStyle = FlatStyle.Flat };
                var hint = new Label { Text = "Usá la misma cuenta que en GB Studio. Requiere internet. Reinstalar no reinicia la prueba.", Left = 28, Top = 363, Width = 385, Height = 52, Font = new Font("Segoe UI", 9), ForeColor = Color.Silver };
                form.Controls.AddRange(new Control[] { eyebrow, title, message, pair, retry, hint });
                var busy = false; var authorized = false;
                // This runs on the UI thread. busy stops the 3-second timer and the retry button
                // from overlapping requests, and success closes the dialog with authorized set.
                Func<Task> attempt = async () => {
                    if (busy) return; busy = true; pair.Enabled = retry.Enabled = false;
                    try { await RequireAsync(); authorized = true; form.Close(); return; }
                    catch (Exception e) { if (!form.IsDisposed) message.Text = e.Message; }
                    finally { busy = false; if (!form.IsDisposed) pair.Enabled = retry.Enabled = true; }
                };
                // Pairing replaces the stored secret, and the timer then keeps polling until the
                // browser step completes.
                pair.Click += (s, e) => { try { Pair(); message.Text = "Completá el inicio de sesión en el navegador y conectá esta aplicación."; } catch (Exception ex) { message.Text = ex.Message; } };
                retry.Click += async (s, e) => await attempt();
                timer.Interval = 3000; timer.Tick += async (s, e) => await attempt();
                form.Shown += (s, e) => timer.Start();
                form.FormClosed += (s, e) => timer.Stop();
                form.ShowDialog();
                // This is false when the user closes the dialog without a successful check.
                return authorized;
            }
        }

        public static IDisposable Watch(Action<string> onDenied) {
            if (appId == null) throw new InvalidOperationException("Licencia no configurada.");
            if (!requiresAccount) return new NoopWatcher();
            // checking skips timer ticks while an earlier async check is still running, because
            // the timer does not wait for the callback.
            var checking = 0;
            var notified = 0;
            // The first check runs after 1 s and then every second. Any failure also clears
            // validUntil so that the next tick asks the server again.
            return new System.Threading.Timer(async _ => {
                if (Interlocked.Exchange(ref checking, 1) == 1) return;
                try {
                    await RequireAsync().ConfigureAwait(false);
                    Interlocked.Exchange(ref notified, 0);
                } catch (Exception e) {
                    Interlocked.Exchange(ref validUntil, 0);
                    // onDenied fires once per run of failures and is armed again after the next
                    // success. It runs on a thread-pool thread.
                    if (Interlocked.Exchange(ref notified, 1) == 0) onDenied(e.Message);
                } finally { Interlocked.Exchange(ref checking, 0); }
            }, null, 1000, 1000);
        }

        /// <summary>
        /// Returned when no account is required, so callers can always dispose the result.
        /// </summary>
        sealed class NoopWatcher : IDisposable {
            public void Dispose() { }
        }
    }

    [DataContract]
    sealed class Reply {
        [DataMember] public bool authorized;
        [DataMember] public string app;
        [DataMember] public string error;
        [DataMember] public long validForMs;
    }
}
