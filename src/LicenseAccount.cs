/*
 * Keeps a per-user license session in a JSON file under the local application data folder,
 * encrypted with DPAPI, and judges access from an offline certificate tied to a hashed machine
 * identifier. Reads and writes of that file go through a named cross-process mutex, so several
 * processes can share it. Any write that follows a network call only lands if the file still holds
 * the token that call used. TryAccess is the access check, and a separate process started with
 * "--session-watch" polls the server every 30 seconds and shows a popup when the session ends.
 * CreateWindow builds the WPF account dialog for sign-in, registration, password reset, key
 * redemption and sign-out, with all server traffic going through Call as JSON POST requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;

internal static class LicenseAccount
{
    /// <summary>
    /// Runs once before any other member is used. It adds TLS 1.2 to the process-wide protocol set
    /// used by the HttpWebRequest calls in Call, and the |= keeps any protocols that were already
    /// enabled.
    /// </summary>
    static LicenseAccount()
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Creates a new serializer on each access. Deserialized dictionaries hold their values as
    /// objects, and Value turns them into strings.
    /// </summary>
    private static JavaScriptSerializer Json
    {
        get { return new JavaScriptSerializer(); }
    }

    private static string DirectoryPath
    {
        // The state file, the device fallback file and every mutex and event name are derived from
        // this folder, so all processes of one Windows user share the same files and locks.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENBETRA"); }
    }

    private static string StatePath
    {
        get { return Path.Combine(DirectoryPath, "license-account.dat"); }
    }

    private static string DevicePath
    {
        get { return Path.Combine(DirectoryPath, "license-device.dat"); }
    }

    /// <summary>
    /// Picks the Russian or English text. The exception messages thrown in Endpoint, StateGuard and
    /// Call bypass this and appear in the dialog's message line as written.
    /// </summary>
    private static string T(bool english, string ru, string en)
    {
        return english ? en : ru;
    }

    /// <summary>
    /// Returns "" for a null dictionary, a missing key or a null value, so callers can compare
    /// strings without null checks. A JSON true comes back as "True", which is why the "paid" and
    /// "transferred" values are lowercased before they are compared. The invariant culture keeps
    /// 1.5 as "1.5" on any system locale.
    /// </summary>
    private static string Value(Dictionary<string, object> data, string key)
    {
        object value;
        if (data == null || !data.TryGetValue(key, out value) || value == null) return "";
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static string Endpoint
    {
        get
        {
            // An environment variable may override the server address; otherwise the built-in
            // default is used.
            string endpoint = Environment.GetEnvironmentVariable("ZENBETRA_LICENSE_URL");
            if (string.IsNullOrWhiteSpace(endpoint)) endpoint = "https://license.example";
            Uri url;
            if (!Uri.TryCreate(endpoint.TrimEnd('/'), UriKind.Absolute, out url)
                || (url.Scheme != Uri.UriSchemeHttps && (url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback))
                || !string.IsNullOrEmpty(url.UserInfo)
                || !string.IsNullOrEmpty(url.Query)
                || !string.IsNullOrEmpty(url.Fragment))
                throw new InvalidOperationException("Для удалённого сервера лицензий необходим адрес HTTPS.");
            return url.AbsoluteUri.TrimEnd('/');
        }
    }

    private static string MutexName(string purpose)
    {
        // Local\ names are scoped to the Windows session. The suffix is the 64-hex-digit SHA-256
        // of DirectoryPath with the dashes removed, so purpose "AccountState" becomes the fixed
        // prefix, ".AccountState." and those 64 digits.
        using (SHA256 sha = SHA256.Create())
            return "Local\\ZENBETRA." + purpose + "." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(DirectoryPath))).Replace("-", "");
    }

    private static Dictionary<string, object> ReadState()
    {
        // Locked read for callers that do not already hold a StateGuard; code inside a guard calls
        // ReadStateCore directly.
        using (var guard = new StateGuard()) return ReadStateCore();
    }

    private static Dictionary<string, object> ReadStateCore()
    {
        try
        {
            // Every failure yields an empty dictionary, and callers treat that as signed out.
            // Failures include a missing file, data encrypted for another Windows user, corrupt
            // bytes and invalid JSON.
            if (!File.Exists(StatePath)) return new Dictionary<string, object>();
            byte[] protectedData = File.ReadAllBytes(StatePath);
            byte[] data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
        }
        catch (Exception) { return new Dictionary<string, object>(); }
    }

    /// <summary>
    /// Locked, unconditional write. Use SaveForToken instead when the data came from a request made
    /// with a specific token.
    /// </summary>
    private static void SaveState(Dictionary<string, object> state)
    {
        using (var guard = new StateGuard()) SaveStateCore(state);
    }

    private static void SaveStateCore(Dictionary<string, object> state)
    {
        // Writes to a temporary file and then swaps it in, so a reader never sees a half-written
        // file. File.Replace requires the target to exist, hence the Move on the first save. A
        // .tmp file left behind by a crash is simply overwritten next time.
        Directory.CreateDirectory(DirectoryPath);
        // Unlike reads, disk and DPAPI errors here propagate to the caller.
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(state)), null, DataProtectionScope.CurrentUser);
        string tempPath = StatePath + ".tmp";
        File.WriteAllBytes(tempPath, data);
        if (File.Exists(StatePath)) File.Replace(tempPath, StatePath, null);
        else File.Move(tempPath, StatePath);
    }

    /// <summary>
    /// Performs the check and the write under one lock. It returns false when another process has
    /// signed out or signed in since the caller read its token; callers then reload the file
    /// instead of restoring the old token.
    /// </summary>
    private static bool SaveForToken(Dictionary<string, object> state, string expectedToken)
    {
        using (var guard = new StateGuard())
        {
            if (Value(ReadStateCore(), "token") != expectedToken) return false;
            SaveStateCore(state);
            return true;
        }
    }

    /// <summary>
    /// Carries the HTTP status and the server's "code" field as Reason, for example 401 with
    /// "session_replaced". Call throws it only when an error response body is JSON with a non-empty
    /// "error" field.
    /// </summary>
    internal sealed class LicenseHttpException : Exception
    {
        public readonly HttpStatusCode StatusCode;
        public readonly string Reason;
        public LicenseHttpException(HttpStatusCode status, string message, string reason = "")
            : base(message) { StatusCode = status; Reason = reason; }
    }

    /// <summary>
    /// Cross-process lock on the state file for the span of a using block. It waits up to 10
    /// seconds and then throws IOException. If a previous owner died while holding the mutex, the
    /// wait still grants ownership through AbandonedMutexException, so the catch continues and
    /// Dispose releases normally. Ownership belongs to the thread, so creation and Dispose must
    /// happen on the same thread, as every using block here ensures.
    /// </summary>
    private sealed class StateGuard : IDisposable
    {
        private readonly Mutex mutex;
        public StateGuard()
        {
            mutex = new Mutex(false, MutexName("AccountState"));
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException("Account storage is busy"); }
            catch (AbandonedMutexException) { }
        }
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }

    /// <summary>
    /// Clears the session that used expectedToken and returns true only if this call did the
    /// clearing. An empty expectedToken never matches anything. Email, endpoint and language are
    /// kept so the dialog can prefill the address. Token, device and certificate are dropped, and
    /// reason is stored as the notice; an empty reason, as at sign-out, produces no notice because
    /// every reader checks Length &gt; 0.
    /// </summary>
    private static bool ClearSession(string expectedToken, string reason)
    {
        using (var guard = new StateGuard())
        {
            var state = ReadStateCore();
            // Compare-and-swap: a newly completed sign-in has a new token.
            if (expectedToken.Length == 0 || Value(state, "token") != expectedToken) return false;
            SaveStateCore(new Dictionary<string, object>
            {
                {"email", Value(state, "email")},
                {"endpoint", Value(state, "endpoint")},
                {"language", Value(state, "language")},
                {"signout_notice", reason}
            });
            return true;
        }
    }

    /// <summary>
    /// Maps a reason code to text. "account_blocked" and "session_replaced" have their own
    /// messages, and everything else, including "" and "session_expired", gets the expired-session
    /// text.
    /// </summary>
    private static string SessionNotice(bool english, string reason)
    {
        if (reason == "account_blocked")
            return T(english, "Аккаунт заблокирован администратором. Обратитесь в поддержку.", "Your account has been blocked by the administrator. Contact support.");
        return reason == "session_replaced"
            ? T(english, "На этом устройстве выполнен выход: аккаунт открыт на другом компьютере. ZENBETRA рассчитан на одно устройство.", "You were signed out because your account was opened on another computer. ZENBETRA supports one device at a time.")
            : T(english, "Срок входа истёк. Войдите снова по почте и паролю.", "Your session expired. Sign in again with your email and password.");
    }

    /// <summary>Stable non-reversible machine identifier.</summary>
    private static string Device()
    {
        // Prefers the Windows MachineGuid from HKLM. Any failure in reading it, including a
        // missing key or value, leaves raw empty.
        string raw = "";
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                raw = Convert.ToString(key.GetValue("MachineGuid"));
        }
        catch (Exception) { }
        // Fallback identifier: a random GUID stored DPAPI-encrypted in the device file. It is
        // created on the first failed read and reused after that. An error while writing it
        // propagates out of Device.
        if (string.IsNullOrWhiteSpace(raw))
        {
            Directory.CreateDirectory(DirectoryPath);
            try { raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(DevicePath), null, DataProtectionScope.CurrentUser)); }
            catch (Exception)
            {
                raw = Guid.NewGuid().ToString("N");
                File.WriteAllBytes(DevicePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(raw), null, DataProtectionScope.CurrentUser));
            }
        }
        using (var sha = SHA256.Create())
        {
            // Hashes a fixed prefix plus the lowercased id, so one GUID gives the same result in
            // any letter case. The result is 64 lowercase hex characters, matching both
            // state["device"] and the certificate's "device" claim.
            byte[] hashed = sha.ComputeHash(Encoding.UTF8.GetBytes("ZENBETRA-device-v1:" + raw.ToLowerInvariant()));
            return BitConverter.ToString(hashed).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Unix time in seconds, the same unit as the certificate's "expires" claim.
    /// </summary>
    private static double NowSeconds()
    {
        return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    /// <summary>
    /// Converts base64url to standard base64 by mapping - and _ back to + and / and padding to a
    /// multiple of four. For example, "eyJhYg" (6 characters) gets "==" appended. Malformed input
    /// throws FormatException, which CertificateIsCurrent catches.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        string base64 = value.Replace('-', '+').Replace('_', '/');
        while (base64.Length % 4 != 0) base64 += "=";
        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Requires exactly two dot-separated parts and reads the claims from the first one. The device
    /// must match, paid must be true or "1", and expires must be numeric and later than now. Any
    /// exception returns false. expires is set once it parses, even when it has already passed.
    /// </summary>
    private static bool CertificateIsCurrent(string certificate, string expectedDevice, out double expires)
    {
        expires = 0;
        try
        {
            string[] parts = (certificate ?? "").Split('.');
            if (parts.Length != 2) return false;
            var claims = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(DecodeBase64Url(parts[0])));
            if (Value(claims, "device") != expectedDevice) return false;
            if (Value(claims, "paid").ToLowerInvariant() != "true" && Value(claims, "paid") != "1") return false;
            if (!double.TryParse(Value(claims, "expires"), NumberStyles.Float, CultureInfo.InvariantCulture, out expires)) return false;
            return expires > NowSeconds();
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns false with a generic prompt unless the state holds a token and an email for this
    /// machine and the current endpoint. Otherwise it asks the server to "check" and caches the
    /// returned certificate; message is empty on success.
    /// </summary>
    public static bool TryAccess(bool english, out string message)
    {
        message = T(english, "Войдите в аккаунт и активируйте подписку.", "Sign in and activate a subscription.");
        Dictionary<string, object> state = ReadState();
        string token = Value(state, "token");
        string device = Device();
        if (token.Length == 0 || Value(state, "email").Length == 0
            || Value(state, "device") != device || Value(state, "endpoint") != Endpoint)
        {
            // Shows why the last session ended instead of the generic sign-in prompt.
            if (Value(state, "signout_notice").Length > 0) message = SessionNotice(english, Value(state, "signout_notice"));
            return false;
        }
        // Started before the network call, so the watcher also runs when the check later falls
        // back to the offline certificate.
        StartSessionWatch();
        try
        {
            Dictionary<string, object> result = Call("check", new Dictionary<string, object> { {"device", device} }, token);
            string certificate = Value(result, "offline_certificate");
            double untrustedExpires;
            // A response without a current certificate for this device denies access and leaves
            // the stored state unchanged.
            if (!CertificateIsCurrent(certificate, device, out untrustedExpires)) return false;
            state["device"] = device;
            state["offline_certificate"] = certificate;
            state["public_key"] = Value(result, "public_key");
            // Logout, another computer or a block may invalidate the server session while
            // this request is in flight. Never turn the stale in-memory token into a new cache.
            if (!SaveForToken(state, token)) return false;
            message = "";
            return true;
        }
        catch (LicenseHttpException e)
        {
            // For a 401, the session is cleared only if the file still holds this token. The
            // notice uses the raw Reason, and an empty Reason gives the same expired text as the
            // "session_expired" that is stored.
            if (e.StatusCode == HttpStatusCode.Unauthorized)
            {
                ClearSession(token, e.Reason.Length > 0 ? e.Reason : "session_expired");
                message = SessionNotice(english, e.Reason);
            }
            // A 403 drops the cached certificate so the offline fallback below stops granting
            // access. Other statuses that carry a JSON error, such as 500, return false with the
            // generic prompt and leave the cache as it is.
            if (e.StatusCode == HttpStatusCode.Forbidden) { state.Remove("offline_certificate"); SaveForToken(state, token); message = T(english, "Подписка не активна. Введите код активации.", "The subscription is inactive. Enter an activation key."); }
            return false;
        }
        catch (Exception)
        {
            // Any ZENBETRA Settings process may have revoked this token while the
            // network request was failing; never resurrect it from the stale snapshot.
            double expires;
            // Offline grace period: when the server cannot be reached, access continues until the
            // cached certificate's expires claim passes.
            if (Value(ReadState(), "token") == token && CertificateIsCurrent(Value(state, "offline_certificate"), device, out expires)) { message = ""; return true; }
            return false;
        }
    }

    /// <summary>
    /// Posts body as JSON to the endpoint plus "/api/" plus path; for example, "check" goes to
    /// ".../api/check". It returns the parsed response or throws. "status" and "check" are the
    /// frequent background calls and get 8-second timeouts; all other calls get 35 seconds. Sign-in
    /// calls pass an empty token, so no Authorization header is sent.
    /// </summary>
    private static Dictionary<string, object> Call(string path, Dictionary<string, object> body, string token)
    {
        var request = (HttpWebRequest)WebRequest.Create(Endpoint + "/api/" + path);
        request.Method = "POST";
        request.ContentType = "application/json; charset=utf-8";
        request.Timeout = path == "status" || path == "check" ? 8000 : 35000;
        request.ReadWriteTimeout = request.Timeout;
        if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
        try
        {
            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(data, 0, data.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }
        catch (WebException e)
        {
            // An HTTP error with a JSON body containing "error" becomes a LicenseHttpException. A
            // non-JSON body makes Deserialize throw ArgumentException, which is ignored here. JSON
            // without "error", or no response at all (timeout, DNS failure), ends in the generic
            // InvalidOperationException with the WebException as its inner exception.
            if (e.Response != null)
                using (e.Response)
                using (var reader = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    try
                    {
                        var error = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        string message = Value(error, "error");
                        if (message.Length > 0) throw new LicenseHttpException(((HttpWebResponse)e.Response).StatusCode, message, Value(error, "code"));
                    }
                    catch (ArgumentException) { }
                    // Network/proxy failures may return an HTML body behind a 4xx/5xx code.
            throw new InvalidOperationException("Сервер лицензий недоступен. Проверьте подключение и повторите попытку.", e);
        }
    }

    /// <summary>
    /// Returns one of five results. "none" means there is no token or it belongs to another
    /// endpoint. "active" means the status call succeeded. "unavailable" means a network failure or
    /// a non-401 error. A reason code is returned when this call cleared the session. "changed"
    /// means the file's token had already changed, because another process signed out or in.
    /// </summary>
    private static string PollSession()
    {
        Dictionary<string, object> state = ReadState();
        string token = Value(state, "token");
        if (token.Length == 0 || Value(state, "endpoint") != Endpoint) return "none";
        try
        {
            Call("status", new Dictionary<string, object>(), token);
            return "active";
        }
        catch (LicenseHttpException e)
        {
            if (e.StatusCode != HttpStatusCode.Unauthorized) return "unavailable";
            string reason = e.Reason.Length > 0 ? e.Reason : "session_expired";
            return ClearSession(token, reason) ? reason : "changed";
        }
        catch (Exception) { return "unavailable"; }
    }

    /// <summary>Starts the background session watcher process unless one is already running.</summary>
    private static void StartSessionWatch()
    {
        // An existing named mutex means a watcher is running. WaitHandleCannotBeOpenedException
        // means none exists, so execution continues to the launch. Any other error, such as access
        // denied, gives up without launching.
        try { using (Mutex.OpenExisting(MutexName("SessionWatch"))) return; }
        catch (WaitHandleCannotBeOpenedException) { }
        catch (Exception) { return; }
        try
        {
            // Inside the settings executable itself, the same file is relaunched. Otherwise a
            // fixed path under the roaming application data folder is used. The process starts
            // hidden, and a missing file is skipped silently.
            string exe = Assembly.GetExecutingAssembly().Location;
            if (!string.Equals(Path.GetFileName(exe), "ZENBETRA-Settings.exe", StringComparison.OrdinalIgnoreCase))
                exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk\\ApplicationPlugins\\WO.bundle\\Contents\\Win64\\2024\\ZENBETRA-Settings.exe");
            if (File.Exists(exe))
                Process.Start(new ProcessStartInfo(exe, "--session-watch") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Sets the named stop event, then polls every 100 ms, up to 50 times (about 5 seconds), until
    /// the watcher's mutex disappears. If the event does not exist, no watcher is running and the
    /// outer catch returns at once. It also returns after the 50 tries even if the watcher is still
    /// alive.
    /// </summary>
    public static void StopSessionWatch()
    {
        try
        {
            // Signal the watcher to stop, then wait briefly for it to exit.
            using (var stop = EventWaitHandle.OpenExisting(MutexName("SessionWatchStop")))
                stop.Set();
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    // The handle is closed immediately; keeping it open would hold the named mutex
                    // alive and the loop would never see it disappear.
                    using (Mutex.OpenExisting(MutexName("SessionWatch"))) { }
                    Thread.Sleep(100);
                }
                catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(100); return; }
            }
        }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    /// <summary>
    /// Entry point for the "--session-watch" process. Creating the named mutex with initial
    /// ownership marks a watcher as running and makes a second instance return 0 at once. Every
    /// exit path returns 0.
    /// </summary>
    public static int RunSessionWatch()
    {
        bool created;
        using (var mutex = new Mutex(true, MutexName("SessionWatch"), out created))
        {
            if (!created) return 0;
            try
            {
                using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, MutexName("SessionWatchStop")))
                {
                    // Clears a stop signal left from an earlier stop if the named event object
                    // still exists; otherwise this watcher would quit on its first check.
                    stop.Reset();
                    while (!stop.WaitOne(0))
                    {
                        // The language is read again on each round, so the popup follows the
                        // latest sign-in's choice.
                        bool english = Value(ReadState(), "language") == "en";
                        string result = PollSession();
                        // "none" ends the watcher because there is nothing left to watch.
                        // "active", "unavailable" and "changed" wait 30 seconds and poll again.
                        if (result == "none") return 0;
                        if (result == "session_replaced" || result == "session_expired" || result == "account_blocked")
                        {
                            // The popup blocks the loop until it is closed or stop is signalled.
                            // After that, the watcher exits if no token remains, and keeps
                            // watching if a new sign-in happened meanwhile.
                            ShowSessionEnded(result, english, stop);
                            if (Value(ReadState(), "token").Length == 0) return 0;
                        }
                        // Doubles as the 30-second poll interval and a prompt exit when
                        // StopSessionWatch signals the event.
                        if (stop.WaitOne(TimeSpan.FromSeconds(30))) return 0;
                    }
                }
            }
            finally { mutex.ReleaseMutex(); }
        }
        return 0;
    }

    /// <summary>
    /// Modal notice for a session that ended. A 200 ms DispatcherTimer checks the stop handle, so
    /// StopSessionWatch can close the popup without user action. ShowDialog runs its own dispatcher
    /// loop, which lets the timer tick while this method blocks. The timer starts on Loaded and
    /// stops on Closed.
    /// </summary>
    private static void ShowSessionEnded(string reason, bool english, WaitHandle stop)
    {
        var popup = new Window
        {
            Title = "ZENBETRA", Width = 460, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FontFamily = new FontFamily("Segoe UI"), Background = Brush("#FDFDFE")
        };
        var content = new StackPanel { Margin = new Thickness(28) };
        // Replaces the window's content with the framed layout and places content in its second
        // row. Children added afterwards still appear because they go into the same StackPanel
        // instance.
        ApplyChrome(popup, content, english);
        content.Children.Add(Text(T(english, "Выполнен выход", "Signed out"), 24, "#202124"));
        var message = Text(SessionNotice(english, reason), 13, "#69717F");
        message.Margin = new Thickness(0, 16, 0, 14);
        content.Children.Add(message);
        content.Children.Add(Text(T(english, "Чтобы войти снова, откройте «Аккаунт» в ZENBETRA.", "Open Account in ZENBETRA to sign in again."), 13, "#69717F"));
        var close = Button(T(english, "Понятно", "Got it"), true);
        close.Margin = new Thickness(0, 22, 0, 0);
        close.Click += delegate { popup.Close(); };
        content.Children.Add(close);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += delegate { if (stop.WaitOne(0)) popup.Close(); };
        popup.Loaded += delegate { timer.Start(); };
        popup.Closed += delegate { timer.Stop(); };
        popup.ShowDialog();
    }

    /// <summary>
    /// Parses hex colour strings such as "#FDFDFE" into a new brush on each call.
    /// </summary>
    private static Brush Brush(string color) { return (Brush)new BrushConverter().ConvertFromString(color); }
    private static TextBlock Text(string value, int size = 13, string color = "#69717F")
    { return new TextBlock { Text = value, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap }; }
    /// <summary>
    /// Parses the style from XAML on each call. It gives a rounded surface whose opacity drops to
    /// .86 on hover and .70 when pressed, dims the whole button to .48 when disabled, and adds a
    /// blue border under keyboard focus. primary selects the blue, semibold variant.
    /// </summary>
    private static Button Button(string value, bool primary = false)
    {
        Style style = (Style)XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
            "<Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>" +
            "<Border Name='Surface' CornerRadius='13' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
            "<ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='.86'/></Trigger>" +
            "<Trigger Property='IsPressed' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='.70'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.48'/></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='BorderBrush' Value='#91BFFF'/><Setter TargetName='Surface' Property='BorderThickness' Value='1'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        return new Button
        {
            Content = value, Style = style, Height = 42, HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 14, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal, Padding = new Thickness(18, 0, 18, 0), Margin = new Thickness(0),
            Background = Brush(primary ? "#007AFF" : "#F0F2F6"),
            Foreground = Brush(primary ? "#FFFFFF" : "#626976"),
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand
        };
    }
    /// <summary>
    /// type must be "TextBox" or "PasswordBox" and is inserted into both TargetType attributes. The
    /// template keeps a ScrollViewer named PART_ContentHost, the part those controls need in order
    /// to host their text.
    /// </summary>
    private static Style FieldStyle(string type)
    { return (Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='" + type + "'><Setter Property='BorderBrush' Value='#E0E3E9'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Background' Value='White'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='" + type + "'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='10'><ScrollViewer Name='PART_ContentHost'/></Border></ControlTemplate></Setter.Value></Setter><Style.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter Property='BorderBrush' Value='#91BFFF'/></Trigger></Style.Triggers></Style>"); }
    private static Border Card(UIElement content)
    { return new Border { Background = Brush("#F4F5F8"), CornerRadius = new CornerRadius(13), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 14), Child = content }; }


    /// <summary>
    /// Takes the icon from the owner and replaces it with the "AppLogo" manifest resource, loaded
    /// as XAML, when that resource exists. The window becomes borderless and transparent, so the
    /// rounded Border is the visible frame. This must run before the window is shown, because WPF
    /// rejects AllowsTransparency changes after that.
    /// </summary>
    private static void ApplyChrome(Window window, UIElement content, bool english)
    {
        ImageSource icon = window.Owner == null ? null : window.Owner.Icon;
        using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AppLogo"))
        {
            // Frozen because the same icon instance serves both window.Icon and the title-bar
            // Image.
            if (iconStream != null) { icon = (ImageSource)XamlReader.Load(iconStream); icon.Freeze(); }
        }
        window.Icon = icon;
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.ResizeMode = ResizeMode.NoResize;
        window.UseLayoutRounding = true;
        // A fixed license window must still remain reachable (and unmaximized) on a
        // small notebook display or one where Settings opens beside the AutoCAD ribbon.
        window.MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height);
        var grid = new Grid();
        // Row 0 is the 60-pixel title bar and row 1 holds the caller's content.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        grid.RowDefinitions.Add(new RowDefinition());
        var titleBar = new Grid { Margin = new Thickness(24, 0, 24, 0), Background = Brushes.Transparent };
        // Drags the borderless window from anywhere on the bar. The centred title has
        // IsHitTestVisible false, so clicks on it still reach the bar.
        titleBar.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { window.DragMove(); };
        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // Native chromeless dialogs draw no built-in caption buttons.
        var lightTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Ellipse Fill='{TemplateBinding Background}'/></ControlTemplate>");
        // Round ellipse-template buttons, close on the left and minimize after it. The automation
        // names give screen readers a label, since the buttons show no text.
        var close = new Button { Width = 16, Height = 16, Background = Brush("#FF6058"), BorderThickness = new Thickness(0), Template = lightTemplate, Margin = new Thickness(0, 0, 9, 0), ToolTip = T(english, "Закрыть", "Close"), Cursor = Cursors.Hand };
        AutomationProperties.SetName(close, T(english, "Закрыть окно", "Close window"));
        close.Click += delegate { window.Close(); };
        controls.Children.Add(close);
        var minimize = new Button { Width = 16, Height = 16, Background = Brush("#FFBD2E"), BorderThickness = new Thickness(0), Template = lightTemplate, ToolTip = T(english, "Свернуть", "Minimize"), Cursor = Cursors.Hand };
        AutomationProperties.SetName(minimize, T(english, "Свернуть окно", "Minimize window"));
        minimize.Click += delegate { window.WindowState = WindowState.Minimized; };
        controls.Children.Add(minimize);
        titleBar.Children.Add(controls);
        var title = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        title.Children.Add(new Image { Source = icon, Width = 23, Height = 23, Margin = new Thickness(0, 0, 9, 0) });
        title.Children.Add(new TextBlock { Text = "ZENBETRA", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("#707580"), VerticalAlignment = VerticalAlignment.Center });
        titleBar.Children.Add(title);
        grid.Children.Add(titleBar);
        Grid.SetRow(content, 1);
        grid.Children.Add(content);
        // The 10-pixel margin leaves a transparent band around the 22-radius rounded frame, which
        // has a 1-pixel border.
        window.Content = new Border { Margin = new Thickness(10), CornerRadius = new CornerRadius(22), Background = Brush("#FDFDFE"), BorderBrush = Brush("#E1E3E8"), BorderThickness = new Thickness(1), Child = grid };
    }

    /// <summary>
    /// Builds the account dialog, in which one window serves both the signed-out auth panel and the
    /// signed-in account panel. All behaviour lives in closures sharing locals: state (a working
    /// copy of the stored dictionary), mode ("login", "register" or "reset"), busy, showActivation,
    /// confirmTouched and moved. update recomputes every visibility, label and default button from
    /// them, and request runs Call off the UI thread.
    /// </summary>
    public static Window CreateWindow(Window owner, bool english)
    {
        var window = new Window
        {
            Title = T(english, "ZENBETRA · Аккаунт", "ZENBETRA · Account"), Width = 490, Height = 740, Owner = owner,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            FontFamily = new FontFamily("Segoe UI"), Background = Brush("#FDFDFE")
        };
        var content = new StackPanel { Margin = new Thickness(26) };
        // The first row scrolls the content and the auto-sized second row holds the footer with
        // the continue or close button.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition());
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var next = Button(T(english, "Перейти к работе", "Continue to work"), true);
        next.Margin = new Thickness(0);
        next.IsDefault = true;
        var footer = new Border
        {
            Background = Brush("#FDFDFE"),
            CornerRadius = new CornerRadius(0, 0, 21, 21),
            BorderBrush = Brush("#ECEEF3"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(26, 16, 26, 20),
            Child = next
        };
        Grid.SetRow(footer, 1);
        page.Children.Add(footer);
        ApplyChrome(window, page, english);
        next.Click += delegate { window.Close(); };
        var heading = Text("", 24, "#202124");
        content.Children.Add(heading);
        var message = Text("", 13, "#A74735");
        message.Margin = new Thickness(0, 14, 0, 14);
        var state = ReadState();
        // A token issued by another server must never be sent to this server, even
        // when a local zero-day test temporarily moves to an HTTPS address.
        if (Value(state, "endpoint") != Endpoint) state = new Dictionary<string, object>();
        var status = Text("", 13, "#69717F");
        content.Children.Add(Card(status));
        var auth = new StackPanel();
        content.Children.Add(auth);
        var tabs = new Grid();
        tabs.ColumnDefinitions.Add(new ColumnDefinition());
        tabs.ColumnDefinitions.Add(new ColumnDefinition());
        // The tabs are plain buttons; update paints the current mode's tab white with blue text.
        var signTab = Button(T(english, "Вход", "Sign in"), false); var registerTab = Button(T(english, "Регистрация", "Register"), false); signTab.Margin = registerTab.Margin = new Thickness(0);
        Grid.SetColumn(registerTab, 1); tabs.Children.Add(signTab); tabs.Children.Add(registerTab);
        auth.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = Brush("#F0F2F6"), Padding = new Thickness(4), Margin = new Thickness(0, 6, 0, 20), Child = tabs });
        var email = new TextBox { Style = FieldStyle("TextBox"), FontSize = 14, Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 14), Text = Value(state, "email") };
        auth.Children.Add(Text(T(english, "Почта", "Email"), 13, "#69717F")); auth.Children.Add(email);
        // MaxLength 128 enforces the upper end of the 10–128 rule; the lower end is checked in
        // submit.
        var password = new PasswordBox { Style = FieldStyle("PasswordBox"), FontSize = 14, Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 14), MaxLength = 128 };
        auth.Children.Add(Text(T(english, "Пароль", "Password"), 13, "#69717F")); auth.Children.Add(password);
        // Holds the fields used only for registration and reset: the confirmation box, mismatch
        // hint, send-code button and code box. update collapses it in login mode.
        var extra = new StackPanel(); auth.Children.Add(extra);
        extra.Children.Add(Text(T(english, "От 10 до 128 символов. Подтвердите пароль.", "10–128 characters. Confirm your password."), 13, "#69717F"));
        var confirm = new PasswordBox { Name = "ConfirmPassword", Style = FieldStyle("PasswordBox"), FontSize = 14, Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 4), MaxLength = 128 };
        extra.Children.Add(confirm);
        var mismatch = Text(T(english, "Пароли не совпадают", "Passwords do not match"), 12, "#B96666");
        mismatch.Margin = new Thickness(2, 0, 0, 8);
        mismatch.Visibility = Visibility.Collapsed;
        extra.Children.Add(mismatch);
        var send = Button(T(english, "Подтвердить почту", "Verify email"), false); extra.Children.Add(send); send.Margin = new Thickness(0, 8, 0, 12);
        // Limited to 6 characters for the emailed verification code.
        var code = new TextBox { Style = FieldStyle("TextBox"), FontSize = 14, Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 12), MaxLength = 6 };
        extra.Children.Add(Text(T(english, "Код подтверждения из письма", "Verification code from email"), 13, "#69717F")); extra.Children.Add(code);
        var submit = Button("", true); submit.Margin = new Thickness(0, 12, 0, 8); submit.IsDefault = true; auth.Children.Add(submit);
        var reset = Button(T(english, "Забыли пароль?", "Forgot password?"), false); auth.Children.Add(reset);
        reset.HorizontalAlignment = HorizontalAlignment.Left; reset.Background = Brush("#FDFDFE"); reset.Foreground = Brush("#007AFF"); reset.Padding = new Thickness(2, 9, 2, 9); reset.FontSize = 13;
        // Shown only in login mode.
        var legacyPassword = Text(T(english, "Уже есть аккаунт без пароля? Откройте «Регистрация» с той же почтой. Действующая подписка сохранится.", "Already have an account without a password? Register with the same email. Your subscription will be preserved."), 13, "#69717F");
        legacyPassword.Margin = new Thickness(0, 12, 0, 12);
        auth.Children.Add(legacyPassword);

        var account = new StackPanel(); content.Children.Add(account);
        var movedText = Text(T(english, "На предыдущем устройстве выполнен выход. ZENBETRA рассчитан на одно устройство.", "Your previous device was signed out. ZENBETRA supports one device at a time."), 13, "#356994");
        var movedCard = Card(movedText);
        movedCard.Background = Brush("#EDF5FF");
        account.Children.Add(movedCard);
        var activationBox = new StackPanel();
        activationBox.Children.Add(Text(T(english, "Код активации подписки", "Subscription activation key"), 16, "#202124"));
        activationBox.Children.Add(Text(T(english, "Код используется один раз. При следующих входах вводить его не нужно.", "A key is redeemed once. You do not need it for subsequent sign-ins."), 13, "#69717F"));
        var key = new TextBox { Style = FieldStyle("TextBox"), FontSize = 14, Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 12) };
        activationBox.Children.Add(key);
        var redeem = Button(T(english, "Активировать", "Activate"), true);
        activationBox.Children.Add(redeem);
        var activationCard = Card(activationBox);
        account.Children.Add(activationCard);
        var extend = Button(T(english, "Продлить подписку", "Extend subscription"), false);
        account.Children.Add(extend);
        var refresh = Button(T(english, "Обновить статус", "Refresh status"), false); refresh.Margin = new Thickness(0, 12, 0, 12); account.Children.Add(refresh);
        var logout = Button(T(english, "Выйти", "Sign out"), false); account.Children.Add(logout);
        content.Children.Add(message);
        string mode = "login";
        bool busy = false;
        bool showActivation = false;
        bool confirmTouched = false;
        bool moved = false;
        // Tints the password box red for a rejected or too-short password; typing in the password
        // or email field clears the tint.
        Action<bool> markPasswordInvalid = invalid =>
        {
            password.BorderBrush = Brush(invalid ? "#D28A8A" : "#E0E3E9");
            password.Background = Brush(invalid ? "#FFFBFB" : "#FFFFFF");
        };
        // The hint shows only outside login mode, once the confirmation has text or a submit was
        // attempted, and only while the two passwords differ. For example, in register mode
        // "abcdefghij" against "abc" shows it, and clearing the confirmation hides it again.
        Action validatePasswords = () =>
        {
            bool show = mode != "login" && (confirmTouched || confirm.Password.Length > 0) && password.Password != confirm.Password;
            confirm.BorderBrush = Brush(show ? "#D28A8A" : "#E0E3E9");
            confirm.Background = Brush(show ? "#FFFBFB" : "#FFFFFF");
            mismatch.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        };
        // Emptying the confirmation resets confirmTouched, hiding the hint until the next submit
        // sets it again.
        confirm.PasswordChanged += delegate { confirmTouched = confirm.Password.Length > 0; validatePasswords(); };
        password.PasswordChanged += delegate { markPasswordInvalid(false); validatePasswords(); };
        email.TextChanged += delegate { markPasswordInvalid(false); };
        // Declared as null first so the lambdas below can refer to each other.
        Action update = null;
        Action<Dictionary<string, object>> saveLogin = null;
        Func<string, Dictionary<string, object>, string, Task<Dictionary<string, object>>> request = null;
        update = delegate
        {
            bool hasToken = Value(state, "token").Length > 0;
            double expires;
            // Works from the in-memory state rather than the file, and calls Device again, which
            // reads the registry on every update.
            bool active = CertificateIsCurrent(Value(state, "offline_certificate"), Device(), out expires);
            auth.Visibility = hasToken ? Visibility.Collapsed : Visibility.Visible;
            account.Visibility = hasToken ? Visibility.Visible : Visibility.Collapsed;
            extra.Visibility = mode == "login" ? Visibility.Collapsed : Visibility.Visible;
            reset.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
            legacyPassword.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
            signTab.Background = Brush(mode == "login" ? "#FFFFFF" : "#F0F2F6"); registerTab.Background = Brush(mode == "register" ? "#FFFFFF" : "#F0F2F6");
            signTab.Foreground = Brush(mode == "login" ? "#007AFF" : "#737985"); registerTab.Foreground = Brush(mode == "register" ? "#007AFF" : "#737985");
            footer.Visibility = hasToken ? Visibility.Visible : Visibility.Collapsed;
            next.Content = active ? T(english, "Перейти к работе", "Continue to work") : T(english, "Закрыть", "Close");
            next.IsEnabled = !busy;
            // Enter triggers the continue button when a subscription is active, Activate when it
            // is inactive or being extended, and the submit button while signed out.
            next.IsDefault = hasToken && active != false && !showActivation;
            redeem.IsDefault = hasToken && (!active || showActivation);
            submit.IsDefault = !hasToken;
            movedCard.Visibility = moved ? Visibility.Visible : Visibility.Collapsed;
            heading.Text = hasToken ? T(english, "Ваш аккаунт", "Your account") : mode == "login" ? T(english, "Вход", "Sign in") : mode == "register" ? T(english, "Регистрация", "Register") : T(english, "Новый пароль", "Reset password");
            submit.Content = mode == "login" ? T(english, "Войти", "Sign in") : mode == "register" ? T(english, "Зарегистрироваться", "Create account") : T(english, "Сохранить пароль", "Save password");
            // The expiry comes from the certificate's Unix seconds, converted to local time. The
            // formats are dd.MM.yyyy for Russian and "MMM d, yyyy" for English; the invariant
            // culture keeps month names in English.
            status.Text = hasToken ? Value(state, "email") + "\n" + (active ? T(english, "Подписка активна до ", "Subscription active until ") + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(expires).ToLocalTime().ToString(T(english, "dd.MM.yyyy", "MMM d, yyyy"), CultureInfo.InvariantCulture) : T(english, "Подписка не активна. Введите код активации.", "Subscription inactive. Enter an activation key.")) : T(english, "Войдите по почте и паролю. Для регистрации подтвердите почту кодом из письма.", "Sign in with email and password. Verify your email when registering.");
            activationCard.Visibility = !active || showActivation ? Visibility.Visible : Visibility.Collapsed;
            extend.Visibility = active && !showActivation ? Visibility.Visible : Visibility.Collapsed;
            auth.IsEnabled = account.IsEnabled = !busy;
        };
        // Replaces the whole state with the server's response, adding this endpoint and the
        // window's language. It is written unconditionally, so a fresh sign-in overwrites whatever
        // the file held. moved comes from the server's "transferred" flag. Errors from SaveState
        // propagate to the submit handler's catch.
        saveLogin = delegate(Dictionary<string, object> result)
        {
            state = new Dictionary<string, object> { {"email", Value(result, "email")}, {"token", Value(result, "token")}, {"device", Value(result, "device")}, {"offline_certificate", Value(result, "offline_certificate")}, {"public_key", Value(result, "public_key")}, {"endpoint", Endpoint}, {"language", english ? "en" : "ru"} };
            SaveState(state);
            moved = Value(result, "transferred").ToLowerInvariant() == "true";
            password.Clear(); confirm.Clear(); code.Clear();
            showActivation = false;
            update();
            StartSessionWatch();
        };
        // Marks the dialog busy and shows "Connecting…" while Call runs on the thread pool; the
        // await resumes on the UI thread. On any error it shows the exception message and returns
        // null. finally clears busy and refreshes the UI.
        request = async delegate(string path, Dictionary<string, object> body, string token)
        {
            busy = true;
            update();
            message.Foreground = Brush("#69717F");
            message.Text = T(english, "Подключаемся…", "Connecting…");
            try
            {
                var result = await Task.Run(delegate { return Call(path, body, token); });
                message.Foreground = Brush("#237A43");
                return result;
            }
            catch (LicenseHttpException e)
            {
                // A 401 on login means a wrong email or password, so the password box turns red
                // unless the account is blocked.
                if (path == "password-login" && e.StatusCode == HttpStatusCode.Unauthorized && e.Reason != "account_blocked") markPasswordInvalid(true);
                // A 401 on a token-carrying call means the server ended the session. The session
                // is cleared only if the file still holds this token, then the state is reloaded
                // so update shows the auth panel.
                if (e.StatusCode == HttpStatusCode.Unauthorized && token.Length > 0)
                {
                    ClearSession(token, e.Reason.Length > 0 ? e.Reason : "session_expired");
                    state = ReadState();
                    moved = false;
                }
                message.Foreground = Brush("#A74735");
                message.Text = e.Message;
                return null;
            }
            catch (Exception e)
            {
                message.Foreground = Brush("#A74735");
                message.Text = e.Message;
                return null;
            }
            finally { busy = false; update(); }
        };
        signTab.Click += delegate { mode = "login"; message.Text = ""; markPasswordInvalid(false); validatePasswords(); update(); };
        registerTab.Click += delegate { mode = "register"; message.Text = ""; markPasswordInvalid(false); validatePasswords(); update(); };
        // Reset mode is reachable only through this link and returns to the tabs through signTab
        // or registerTab.
        reset.Click += delegate { mode = "reset"; message.Text = ""; markPasswordInvalid(false); validatePasswords(); update(); };
        send.Click += async delegate
        {
            // The purpose is "reset" in reset mode and "register" otherwise; the button is hidden
            // in login mode.
            var data = new Dictionary<string, object> { {"email", email.Text.Trim()}, {"purpose", mode == "reset" ? "reset" : "register"} };
            var response = await request("code", data, "");
            if (response != null) message.Text = Value(response, "message");
        };
        submit.Click += async delegate
        {
            message.Foreground = Brush("#A74735");
            string plainPassword = password.Password;
            markPasswordInvalid(false);
            // Local checks run before any request; for example, a 9-character password is rejected
            // here.
            if (plainPassword.Length < 10)
            {
                markPasswordInvalid(true);
                message.Text = T(english, "Пароль: не менее 10 символов.", "Password: at least 10 characters.");
                password.Focus();
                return;
            }
            if (mode != "login" && plainPassword != confirm.Password)
            {
                confirmTouched = true;
                validatePasswords();
                message.Text = "";
                confirm.Focus();
                return;
            }
            // Each of the three modes returns a login result that saveLogin stores, so a completed
            // reset also signs the user in.
            string path = mode == "login" ? "password-login" : mode == "register" ? "register" : "reset-password";
            var data = new Dictionary<string, object> { {"email", email.Text.Trim()}, {"password", plainPassword}, {"code", code.Text.Trim()}, {"device", Device()} };
            var result = await request(path, data, "");
            if (result == null) return;
            // After a transfer from another device, the moved card replaces the server's text
            // message.
            try { saveLogin(result); message.Text = moved ? "" : Value(result, "message"); }
            catch (Exception e) { message.Text = e.Message; }
        };
        refresh.Click += async delegate
        {
            string token = Value(state, "token");
            var result = await request("status", new Dictionary<string, object>(), token);
            if (result == null) return;
            // A status response without a certificate stores "", which update then shows as
            // inactive.
            state["offline_certificate"] = Value(result, "offline_certificate"); state["public_key"] = Value(result, "public_key");
            // If another process replaced or cleared the token meanwhile, the file's version is
            // loaded instead of saving.
            try { if (!SaveForToken(state, token)) state = ReadState(); update(); message.Text = ""; }
            catch (Exception e) { message.Text = e.Message; }
        };
        redeem.Click += async delegate
        {
            var data = new Dictionary<string, object> { {"code", key.Text.Trim()} };
            string token = Value(state, "token");
            var result = await request("redeem", data, token);
            if (result == null) return;
            // showActivation is reset so the activation card hides once the new certificate is
            // current.
            state["offline_certificate"] = Value(result, "offline_certificate"); state["public_key"] = Value(result, "public_key"); showActivation = false;
            try { if (!SaveForToken(state, token)) state = ReadState(); key.Clear(); update(); message.Text = Value(result, "message"); }
            catch (Exception e) { message.Text = e.Message; }
        };
        // Shows the activation card while the subscription is still active, so another key can be
        // redeemed.
        extend.Click += delegate { showActivation = true; update(); };
        logout.Click += async delegate
        {
            string token = Value(state, "token");
            // The server's answer is not checked, and the local session is cleared whether or not
            // the logout request succeeded.
            await request("logout", new Dictionary<string, object>(), token);
            // An empty reason leaves no notice. StopSessionWatch also closes any watcher popup.
            try { ClearSession(token, ""); StopSessionWatch(); state = ReadState(); moved = false; update(); message.Text = T(english, "Вы вышли на этом компьютере.", "Signed out on this computer."); }
            catch (Exception e) { message.Text = e.Message; }
        };
        // Pick up a sign-out made by another process while the window is open.
        var stateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Every 2 seconds the file is read off the UI thread, since the mutex wait can block for
        // up to 10 seconds. A tick is skipped while a request is running or the previous read is
        // still pending.
        bool syncing = false;
        stateTimer.Tick += async delegate
        {
            if (busy || syncing) return;
            syncing = true;
            try
            {
                var current = await Task.Run(delegate { return ReadState(); });
                // Only a change of token counts, which covers sign-out and sign-in by other
                // processes.
                if (Value(current, "token") != Value(state, "token"))
                {
                    state = current;
                    moved = false;
                    update();
                    if (Value(current, "signout_notice").Length > 0)
                    {
                        message.Foreground = Brush("#A74735");
                        message.Text = SessionNotice(english, Value(current, "signout_notice"));
                    }
                }
            }
            catch (Exception) { }
            finally { syncing = false; }
        };
        // The watcher starts only when the dialog opens with a stored token; a later sign-in
        // starts it through saveLogin.
        window.Loaded += delegate { stateTimer.Start(); if (Value(state, "token").Length > 0) StartSessionWatch(); };
        window.Closed += delegate { stateTimer.Stop(); };
        // Shows why the previous session ended when the dialog opens signed out.
        if (Value(state, "signout_notice").Length > 0)
            message.Text = SessionNotice(english, Value(state, "signout_notice"));
        update();
        return window;
    }

    /// <summary>
    /// Shows the dialog modally and returns after it closes.
    /// </summary>
    public static void Show(Window owner, bool english)
    {
        CreateWindow(owner, english).ShowDialog();
    }
}
