/*
 * Signs players in against the launcher API, keeps the bearer token encrypted with DPAPI for the
 * current Windows user, fetches server status and a signed update manifest, downloads package byte
 * ranges for the updater, and starts the game only after hashing its executable. Auth owns the
 * session: Login or Restore sets Token and Username through Accept, and Client.Request reads
 * Auth.Token for every /updates/ route, so a session must exist before Check or Install.
 * Client.Install records the verified executable path in current, which Launch requires, so
 * Install must succeed in this process before Launch. Main holds a session-local mutex, so a
 * second launcher only activates the first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EG {
/// <summary>
/// Server status read from /api/status; each field is nullable, so a member missing from the JSON
/// stays null instead of becoming false or zero.
/// </summary>
[DataContract] sealed class Status {
    [DataMember] public bool? duel, team;
    [DataMember] public int? online;
}

[DataContract] sealed class Envelope {
    [DataMember] public string payload, signature;
}

[DataContract] sealed class Entry {
    [DataMember] public string path, sha256;
    [DataMember] public long size, offset, compressed;
}

/// <summary>
/// Holds the signed-in session in static properties; Token and Username are set only by Accept and
/// cleared by Restore, Forget and a failed save in Login.
/// </summary>
static class Auth {
    [DataContract] sealed class Credentials {
        [DataMember] public string username, password;
    }
    /// <summary>
    /// Body of the login and me replies; token is used only after login, and error is read only
    /// from 401/403 bodies.
    /// </summary>
    [DataContract] sealed class Reply {
        [DataMember] public string token { get; set; }
        [DataMember] public string username { get; set; }
        [DataMember] public bool active { get; set; }
        [DataMember] public string error { get; set; }
    }
    /// <summary>
    /// Internal rejection carrying whether the server answered 401 (Expired) rather than 403;
    /// Restore uses the flag to choose between returning false and rethrowing, and CheckPlay
    /// converts it to SessionDeniedException.
    /// </summary>
    sealed class Denied : UnauthorizedAccessException {
        public readonly bool Expired;
        public Denied(string message, bool expired) : base(message) { Expired = expired; }
    }

    internal static string Token { get; private set; }
    internal static string Username { get; private set; }
    static string SessionFile { get { return Path.Combine(Client.Base, "session-ru.bin"); } }
    /// <summary>
    /// DPAPI entropy built from the site address; the blob written by Save unprotects in Load only
    /// with the same entropy, and a different Site makes Load hit CryptographicException and return
    /// null.
    /// </summary>
    static byte[] Entropy { get { return Encoding.UTF8.GetBytes("CybeTor.launcher/1 " + Client.Site); } }
    /// <summary>
    /// \A and \z anchor the whole string, unlike $, which also matches before a final newline; null
    /// becomes empty and fails the 3-character minimum.
    /// </summary>
    static bool ValidName(string s) { return Regex.IsMatch(s ?? "", "\\A[a-zA-Z0-9_]{3,24}\\z"); }
    /// <summary>
    /// Accepts 16 to 2048 characters from a base64/URL-safe set plus up to two '=' padding
    /// characters; a 15-character, empty or null token fails.
    /// </summary>
    static bool ValidToken(string s) { return Regex.IsMatch(s ?? "", "\\A[A-Za-z0-9._~+/-]{16,2048}={0,2}\\z"); }

    /// <summary>
    /// Buffers the whole body in 2 KB reads and throws InvalidDataException before more than 16384
    /// bytes are held. For example, after eight full reads (16384 bytes), any further non-empty
    /// read throws.
    /// </summary>
    static Reply Read(Stream stream) {
        using (MemoryStream data = new MemoryStream()) {
            byte[] buffer = new byte[2048];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                if (data.Length + read > 16384) throw new InvalidDataException("Слишком большой ответ сервера.");
                data.Write(buffer, 0, read);
            }
            data.Position = 0;
            return (Reply)new DataContractJsonSerializer(typeof(Reply)).ReadObject(data);
        }
    }

    /// <summary>
    /// Performs one JSON call to /api/launcher/{action} and maps failures to what callers branch
    /// on: Denied for 401/403, IOException for other HTTP or network errors and bad JSON, and
    /// OperationCanceledException once the token is cancelled.
    /// </summary>
    static Reply Exchange(string action, string bearer, Credentials credentials, CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        Uri u = new Uri(Client.Site + "/api/launcher/" + action);
        // Refuses a non-HTTPS URI or one carrying user info, a query or a fragment before any
        // request exists, so the bearer header and credentials go only to this HTTPS endpoint.
        if (u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0) throw new InvalidOperationException("Требуется защищённое подключение к серверу.");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(u);
        // me is the only GET. Redirects are off, so a 3xx answer fails the OK check instead of
        // being followed. logout gets a 3.5 s timeout against 16 s for the other actions.
        request.Method = action == "me" ? "GET" : "POST";
        request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = action == "logout" ? 3500 : 16000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.UserAgent = "CybeTor-Launcher/0.6"; request.Accept = "application/json"; request.Headers["X-EG-Client"] = "launcher";
        if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        // Registering Abort ties cancellation to the in-flight request; the aborted call surfaces
        // as a WebException, which the handlers below turn into OperationCanceledException.
        using (CancellationTokenRegistration abort = cancel.Register(request.Abort)) {
            try {
                if (request.Method == "POST") {
                    // The body is built in a MemoryStream first so ContentLength is known up
                    // front, which sending without write buffering requires.
                    request.ContentType = "application/json"; request.AllowWriteStreamBuffering = false;
                    using (MemoryStream data = new MemoryStream()) {
                        // The finally zeroes the buffer holding the serialized password after
                        // sending, whether or not the write succeeded.
                        try {
                            // Calls without credentials send the empty JSON object {}.
                            if (credentials == null) { data.WriteByte((byte)'{'); data.WriteByte((byte)'}'); }
                            else new DataContractJsonSerializer(typeof(Credentials)).WriteObject(data, credentials);
                            request.ContentLength = data.Length;
                            using (Stream output = request.GetRequestStream()) output.Write(data.GetBuffer(), 0, (int)data.Length);
                        } finally { Array.Clear(data.GetBuffer(), 0, (int)data.Length); }
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    // logout ignores the body and returns null for any non-error response.
                    if (action == "logout") return null;
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Сервер отклонил запрос.");
                    // A null result from Read becomes InvalidDataException, so callers never
                    // receive a null Reply except from logout.
                    using (Stream stream = response.GetResponseStream()) return Read(stream) ?? throw new InvalidDataException("Сервер вернул пустой ответ.");
                }
            } catch (WebException e) {
                // A WebException without an HTTP response (DNS failure, timeout, abort) gives code
                // 0 and ends in the generic connection message; the using closes any error
                // response.
                using (HttpWebResponse response = e.Response as HttpWebResponse) {
                    cancel.ThrowIfCancellationRequested();
                    int code = response == null ? 0 : (int)response.StatusCode;
                    if (code == 401 || code == 403) {
                        string message = null;
                        // The error body is read on a best-effort basis; any failure leaves
                        // message null, so the fixed text below is used.
                        try { using (Stream stream = response.GetResponseStream()) message = Read(stream)?.error; } catch { }
                        // Blank server text, or text over 300 characters, is replaced: 401 picks
                        // the credentials message and marks Expired, and 403 picks the
                        // account-access message.
                        if (string.IsNullOrWhiteSpace(message) || message.Length > 300) message = code == 401 ? "Проверьте имя пользователя и пароль." : "Доступ к игре закрыт. Проверьте аккаунт на сайте.";
                        throw new Denied(message, code == 401);
                    }
                    if (code == 429) throw new IOException("Слишком много попыток. Попробуйте войти позже.");
                    throw new IOException("Сервер входа недоступен. Проверьте соединение и повторите попытку.");
                }
            } catch (Exception) when (cancel.IsCancellationRequested) {
                // Any other exception raised while cancellation is requested is reported as
                // OperationCanceledException; exceptions thrown inside the WebException handler
                // above are not caught again here.
                throw new OperationCanceledException(cancel);
            } catch (SerializationException) {
                // Malformed JSON in a 200 response is reported as IOException rather than
                // SerializationException.
                throw new IOException("Не удалось прочитать ответ сервера входа.");
            }
        }
    }

    /// <summary>
    /// Writes the DPAPI-protected token to a uniquely named temp file, then swaps it in with
    /// File.Replace or File.Move, so SessionFile holds either the old blob or the new one. The
    /// finally zeroes the plaintext bytes and removes the temp file if the swap failed. ASCII
    /// encoding matches ValidToken, which Accept has already applied.
    /// </summary>
    static void Save(string token) {
        Directory.CreateDirectory(Client.Base);
        string temp = SessionFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] secret = Encoding.ASCII.GetBytes(token);
        try {
            File.WriteAllBytes(temp, ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(SessionFile)) File.Replace(temp, SessionFile, null); else File.Move(temp, SessionFile);
        } finally { Array.Clear(secret, 0, secret.Length); if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Returns null when the file is absent, empty, larger than 16384 bytes, or cannot be
    /// unprotected (another Windows user, other entropy, damaged data); other IO errors propagate
    /// to the caller.
    /// </summary>
    static string Load() {
        if (!File.Exists(SessionFile)) return null;
        try {
            using (FileStream input = File.OpenRead(SessionFile)) using (BinaryReader reader = new BinaryReader(input)) {
                if (input.Length <= 0 || input.Length > 16384) return null;
                byte[] secret = ProtectedData.Unprotect(reader.ReadBytes((int)input.Length), Entropy, DataProtectionScope.CurrentUser);
                try { return Encoding.ASCII.GetString(secret); } finally { Array.Clear(secret, 0, secret.Length); }
            }
        } catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// Gate shared by Restore and Login. An inactive account raises Denied with Expired false, so
    /// Restore deletes the session and rethrows instead of returning false.
    /// </summary>
    static void Accept(Reply reply, string token) {
        if (!reply.active) throw new Denied("Активируйте личный ключ в аккаунте на сайте и войдите снова.", false);
        if (!ValidName(reply.username) || !ValidToken(token)) throw new InvalidDataException("Сервер не подтвердил данные аккаунта.");
        Token = token; Username = reply.username;
    }

    /// <summary>
    /// Clears the in-memory session first, so only a successful Accept leaves someone signed in.
    /// With no valid stored token it returns false and keeps the file. A 401 deletes the file and
    /// returns false. A 403 or an inactive account deletes the file and rethrows. Network errors
    /// propagate and keep the file.
    /// </summary>
    internal static bool Restore(CancellationToken token) {
        token.ThrowIfCancellationRequested(); Username = null; Token = null;
        string bearer = Load();
        if (!ValidToken(bearer)) return false;
        try { Reply reply = Exchange("me", bearer, null, token); token.ThrowIfCancellationRequested(); Accept(reply, bearer); return true; } catch (Denied e) { Forget(); if (e.Expired) return false; throw; }
    }

    /// <summary>
    /// Revalidates the in-memory token with a fresh me call before play. Every server rejection, an
    /// inactive account, or a different username (compared ignoring case) becomes
    /// SessionDeniedException. Unlike Restore, it neither saves nor deletes the session.
    /// </summary>
    internal static void CheckPlay(CancellationToken token) {
        string bearer = Token;
        if (!ValidToken(bearer) || !ValidName(Username)) throw new SessionDeniedException("Войдите в аккаунт.");
        Reply reply;
        try { reply = Exchange("me", bearer, null, token); }
        catch (Denied e) { throw new SessionDeniedException(e.Message); }
        token.ThrowIfCancellationRequested();
        if (!ValidName(reply.username)) throw new InvalidDataException("Сервер не подтвердил данные аккаунта.");
        if (!reply.active || !String.Equals(Username, reply.username, StringComparison.OrdinalIgnoreCase)) throw new SessionDeniedException("Сеанс недействителен. Войдите в аккаунт заново.");
    }

    internal static void Login(string username, string password, CancellationToken token, bool remember = true) {
        token.ThrowIfCancellationRequested();
        if (!ValidName(username)) throw new ArgumentException("Имя должно содержать от 3 до 24 латинских букв, цифр или знаков подчёркивания.");
        int length = 0;
        // Counts Unicode code points: a surrogate pair advances i one extra step and counts once,
        // while a lone surrogate or a NUL character is rejected. For example, ten emoji occupy 20
        // chars but give length 10.
        for (int i = 0; i < (password == null ? 0 : password.Length); i++) {
            if (char.IsSurrogatePair(password, i)) i++;
            else if (char.IsSurrogate(password[i]) || password[i] == 0) throw new ArgumentException("Пароль содержит недопустимый символ.");
            length++;
        }
        // The 10–128 range applies to the code-point count; a whitespace-only password fails even
        // at a valid length.
        if (length < 10 || length > 128 || String.IsNullOrWhiteSpace(password)) throw new ArgumentException("Пароль должен содержать от 10 до 128 символов.");
        Credentials credentials = new Credentials { username = username, password = password };
        Reply reply;
        // The finally drops the password from the credentials object whether the exchange
        // succeeded or threw.
        try { reply = Exchange("login", null, credentials, token); }
        finally { credentials.password = null; }
        // Accept validates the returned token and sets the session before the disk step, so the
        // token reaching Save has already passed ValidToken.
        token.ThrowIfCancellationRequested(); Accept(reply, reply.token);
        // With remember false, any earlier session file is deleted, so the next start does not
        // restore an older sign-in.
        try {
            if (remember) Save(reply.token);
            else if (File.Exists(SessionFile)) File.Delete(SessionFile);
        } catch {
            // If saving or deleting fails, the new session is cleared in memory and its token is
            // revoked on the server in the background, so the caller gets IOException with nobody
            // signed in.
            Username = null; Token = null; Revoke(reply.token);
            throw new IOException("Windows не удалось сохранить сеанс. Проверьте права на папку лаунчера.");
        }
    }

    /// <summary>
    /// Fire-and-forget logout on a thread-pool task without cancellation; every error is swallowed
    /// and nothing waits for the result. A null or empty token is skipped.
    /// </summary>
    static void Revoke(string previous) {
        if (String.IsNullOrEmpty(previous)) return;
        Task.Run(delegate { try { Exchange("logout", previous, null, CancellationToken.None); } catch { } });
    }

    static void Forget() {
        Username = null; Token = null;
        if (File.Exists(SessionFile)) File.Delete(SessionFile);
    }

    /// <summary>
    /// Captures the token before Forget clears it, so the finally still revokes it on the server
    /// even if deleting the session file throws.
    /// </summary>
    internal static void Logout() {
        string previous = Token;
        try { Forget(); }
        finally { Revoke(previous); }
    }
}

/// <summary>
/// Exception for sessions that need a new sign-in or are refused; thrown by CheckPlay,
/// Client.Request, Check and Range so callers can tell it from network failures.
/// </summary>
sealed class SessionDeniedException : UnauthorizedAccessException {
    internal SessionDeniedException(string message) : base(message) { }
}

/// <summary>
/// root caches Root after its first read. current holds the executable path confirmed by the last
/// Install in this process; setting Root or starting Install clears it, so Launch needs a fresh
/// Install after any folder change.
/// </summary>
static class Client {
    static string current, root;
    public static string Site { get { return Environment.GetEnvironmentVariable("EG_SITE") ?? "https://ru.launcher.example"; } }
    /// <summary>
    /// Launcher state (session, installed version, chosen folder) lives under the per-user local
    /// application data folder.
    /// </summary>
    internal static string Base { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeTor", "Launcher"); } }
    static string versionPath { get { return Path.Combine(Base, "installed.txt"); } }
    static string rootPath { get { return Path.Combine(Base, "location.txt"); } }

    /// <summary>
    /// Same temp-file-then-replace pattern as Auth.Save, so a reader sees either the old or the new
    /// contents; text is written as UTF-8 without a byte-order mark.
    /// </summary>
    static void Store(string path, string value) {
        Directory.CreateDirectory(Base); string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, value, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Passes the folder through Updater.ValidateRoot. An existing folder without the .eg-install
    /// marker is refused when any matching executable has a _Data folder that lacks
    /// StreamingAssets/online-compatibility.txt. A folder that does not exist yet passes after
    /// ValidateRoot alone.
    /// </summary>
    static string SafeFolder(string folder) {
        string safe = Updater.ValidateRoot(folder);
        if (Directory.Exists(safe) && !File.Exists(Path.Combine(safe, ".eg-install")))
            foreach (string executable in Directory.EnumerateFiles(safe, "EasternGambit-*.exe")) {
                string data = Path.Combine(safe, Path.GetFileNameWithoutExtension(executable) + "_Data");
                if (Directory.Exists(data) && !File.Exists(Path.Combine(data, "StreamingAssets", "online-compatibility.txt"))) throw new IOException("Здесь установлена версия разработчика. Выберите другую папку.");
            }
        return safe;
    }
    /// <summary>
    /// Enforces the limit on bytes actually read, not only on the declared length. For example,
    /// with a 4096 limit, a 5000-byte body throws on the read that would cross 4096.
    /// </summary>
    static void CopyToLimit(this Stream source, MemoryStream dest, int limit) {
        byte[] buffer = new byte[32768]; int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { if (dest.Length + read > limit) throw new InvalidDataException("Превышен размер ответа."); dest.Write(buffer, 0, read); }
    }
    public static string Root {
        // Reads location.txt once and caches it; a missing, blank or unreadable file gives the
        // Game folder beside the Launcher folder. The value is not validated here; callers pass it
        // through SafeFolder.
        get { if (root == null) { string fallback = Path.Combine(Path.GetDirectoryName(Base), "Game"); try { root = File.Exists(rootPath) ? File.ReadAllText(rootPath).Trim() : fallback; if (String.IsNullOrWhiteSpace(root)) root = fallback; } catch (IOException) { root = fallback; } } return root; }
        // Validates before storing, then clears current so Launch needs a new Install for the new
        // folder.
        set { string safe = SafeFolder(value); Store(rootPath, safe); root = safe; current = null; }
    }
    /// <summary>
    /// True when the .eg-install marker exists, or when some matching executable is reported by
    /// Updater.IsInstalled and has its _Data folder; any exception, including SafeFolder's refusal,
    /// gives false.
    /// </summary>
    public static bool Installed {
        get {
            try {
                string folder = SafeFolder(Root);
                return File.Exists(Path.Combine(folder, ".eg-install")) || (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "EasternGambit-*.exe").Any(p => Updater.IsInstalled(folder, Path.GetFileName(p)) && Directory.Exists(Path.Combine(folder, Path.GetFileNameWithoutExtension(p) + "_Data"))));
            } catch { return false; }
        }
    }

    /// <summary>
    /// Only /updates/ routes carry the bearer token and client header, and they throw
    /// SessionDeniedException when nobody is signed in; /api/status goes out anonymously.
    /// Decompression is off, so lengths and ranges refer to the raw bytes.
    /// </summary>
    static HttpWebRequest Request(string route) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Site + route);
        r.AllowAutoRedirect = false; r.Timeout = 16000; r.ReadWriteTimeout = 24000;
        r.AutomaticDecompression = DecompressionMethods.None;
        if (route.StartsWith("/updates/", StringComparison.Ordinal)) {
            string bearer = Auth.Token;
            if (String.IsNullOrEmpty(bearer)) throw new SessionDeniedException("Войдите в аккаунт.");
            r.Headers["X-EG-Client"] = "launcher"; r.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        }
        r.UserAgent = "CybeTor-Launcher/0.6"; r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); return r;
    }
    static byte[] Fetch(string route, int limit, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        HttpWebRequest request = Request(route);
        using (CancellationTokenRegistration abort = token.Register(request.Abort))
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream source = response.GetResponseStream())
        using (MemoryStream data = new MemoryStream()) {
            // ContentLength is -1 when the header is absent, which passes this check; CopyToLimit
            // still bounds the body.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException("Неожиданный ответ сервера.");
            CopyToLimit(source, data, limit); return data.ToArray();
        }
    }
    /// <summary>
    /// Runs without a cancellation token, so it is bounded only by the request timeouts.
    /// </summary>
    public static Status Ping() { return Release.Read<Status>(Fetch("/api/status", 4096, CancellationToken.None)); }
    /// <summary>
    /// True only for 401 or 403 responses; failures without a response give false.
    /// </summary>
    static bool Denied(WebException e) { HttpWebResponse r = e.Response as HttpWebResponse; return r != null && (r.StatusCode == HttpStatusCode.Unauthorized || r.StatusCode == HttpStatusCode.Forbidden); }

    public static void PreparePlay(CancellationToken token) {
        Auth.CheckPlay(token);
    }

    /// <summary>
    /// The installed sequence from installed.txt, floored at 600, is passed to Release.Parse; a
    /// missing or non-numeric file means 600. For example, a file containing 612 passes 612, and
    /// one containing 550 passes 600.
    /// </summary>
    public static Release Check(CancellationToken token) {
        int version = 600;
        try {
            if (File.Exists(versionPath) && Int32.TryParse(File.ReadAllText(versionPath), out int installed)) version = Math.Max(600, installed);
            byte[] signed = Fetch("/updates/manifest.json", 12 * 1024 * 1024, token); token.ThrowIfCancellationRequested(); return Release.Parse(signed, version);
        }
        catch (WebException e) { bool denied = Denied(e); if (e.Response != null) e.Response.Close(); token.ThrowIfCancellationRequested(); if (denied) throw new SessionDeniedException("Нужен повторный вход или активация на сайте."); throw new IOException("Сервер обновлений недоступен. Проверьте подключение и повторите.", e); }
    }

    /// <summary>
    /// Requests bytes offset..offset+length-1 of the package and returns a stream only if the
    /// answer is 206 with exactly that length, no content encoding and the exact Content-Range. For
    /// example, offset 1000, length 500 and download 10000 expect "bytes 1000-1499/10000".
    /// </summary>
    internal static Stream Range(Release r, long offset, long length, CancellationToken token) {
        // The check is written as offset > download - length, so it cannot overflow the way offset
        // + length could.
        if (offset < 0 || length <= 0 || offset > r.download - length) throw new InvalidDataException("Ошибочный диапазон загрузки.");
        long end = offset + length - 1;
        for (int attempt = 0; ; attempt++) {
            token.ThrowIfCancellationRequested();
            HttpWebRequest request = Request("/updates/" + r.pack + ".bin"); request.AddRange(offset, end);
            // On success the registration is handed to ResponseStream, so cancellation can still
            // abort the body read after return; on failure it is disposed in the catch.
            CancellationTokenRegistration abort = token.Register(request.Abort);
            HttpWebResponse response = null;
            try {
                response = (HttpWebResponse)request.GetResponse();
                string expected = String.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", offset, end, r.download);
                if (response.StatusCode != HttpStatusCode.PartialContent || response.ContentLength != length || response.Headers["Content-Range"] != expected || !String.IsNullOrEmpty(response.ContentEncoding)) throw new InvalidDataException("Сервер вернул неверную часть пакета.");
                return new ResponseStream(response, abort);
            } catch (Exception e) {
                abort.Dispose();
                if (response != null) response.Close();
                WebException failure = e as WebException;
                if (failure != null) {
                    bool denied = Denied(failure); if (failure.Response != null) failure.Response.Close();
                    if (denied) throw new SessionDeniedException("Доступ к загрузке закрыт. Проверьте аккаунт на сайте.");
                }
                token.ThrowIfCancellationRequested();
                // Only WebExceptions are retried. A mismatched response (InvalidDataException) is
                // rethrown at once, and 401/403 are never retried.
                if (!(e is WebException)) throw;
                // Three attempts in total, waiting 500 ms and then 1000 ms between them. The wait
                // ends early on cancellation, and the check at the top of the loop then throws.
                if (attempt >= 2) throw new IOException("Загрузка прервалась. Нажмите «Повторить», чтобы продолжить.", e);
                token.WaitHandle.WaitOne(500 * (attempt + 1));
            }
        }
    }

    /// <summary>
    /// Forward-only wrapper that owns the response, its body stream and the cancellation
    /// registration, and releases all three on Dispose; Length reports the validated
    /// Content-Length.
    /// </summary>
    sealed class ResponseStream : Stream {
        readonly Stream content; readonly HttpWebResponse response; readonly CancellationTokenRegistration registration;
        public ResponseStream(HttpWebResponse r, CancellationTokenRegistration c) { response = r; registration = c; content = r.GetResponseStream(); }
        protected override void Dispose(bool disposing) { if (disposing) { registration.Dispose(); content.Dispose(); response.Close(); } base.Dispose(disposing); }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override bool CanRead { get { return true; } }
        public override long Length { get { return response.ContentLength; } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override int Read(byte[] b, int at, int count) { return content.Read(b, at, count); }
        public override long Seek(long p, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long n) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int at, int n) { throw new NotSupportedException(); }
        public override void Flush() { }
    }

    /// <summary>
    /// Clears current first, so a failed or cancelled install leaves Launch refusing, and refuses
    /// while the game runs. installed.txt and location.txt are written only after Run finishes and
    /// IsInstalled confirms r.exe; current is set last.
    /// </summary>
    public static void Install(Release r, CancellationToken token, Action<string, long, long> progress) {
        string destination = SafeFolder(Root); current = null;
        using (Process running = RunningGame())
            if (running != null) throw new IOException("Закройте игру перед проверкой обновлений.");
        try {
            // The range delegate binds this release and token, so each part fetched through it
            // gets Range's validation, retries and cancellation.
            new Updater(destination, r.files, (at, size) => Range(r, at, size, token), token, progress).Run();
            if (!Updater.IsInstalled(destination, r.exe)) throw new IOException("Установка не завершена. Повторите проверку.");
            Store(versionPath, r.sequence.ToString(CultureInfo.InvariantCulture));
            Store(rootPath, destination);
            current = Path.Combine(destination, r.exe);
        } catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
    }

    /// <summary>
    /// Returns the first process whose main module path equals a versioned executable in the game
    /// folder. The caller owns and must dispose the returned Process; every other Process is
    /// disposed in the finally. A process whose module cannot be read (Win32Exception) counts as a
    /// match, and one that has exited is skipped.
    /// </summary>
    public static Process RunningGame() {
        string folder = SafeFolder(Root);
        if (!Directory.Exists(folder)) return null;
        foreach (string candidate in Directory.EnumerateFiles(folder, "EasternGambit-*.exe")) {
            // Only names with digits and dots after the dash qualify, so other files matching the
            // wildcard are ignored.
            if (!Regex.IsMatch(Path.GetFileName(candidate), "^EasternGambit-[0-9.]+\\.exe$", RegexOptions.IgnoreCase)) continue;
            Process match = null;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(candidate))) {
                try {
                    if (match == null && !p.HasExited && String.Equals(p.MainModule.FileName, candidate, StringComparison.OrdinalIgnoreCase)) { match = p; continue; }
                } catch (InvalidOperationException) { continue; } catch (Win32Exception) { if (match == null) match = p; continue; } finally { if (!ReferenceEquals(match, p)) p.Dispose(); }
            }
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Starts the game only if no game process is found, the path equals what the last Install in
    /// this process confirmed, and the file's SHA-256 matches r.executableHash, compared ignoring
    /// case.
    /// </summary>
    public static Process Launch(Release r) {
        using (Process running = RunningGame())
            if (running != null) throw new IOException("Игра уже запущена.");
        string executable = Path.Combine(SafeFolder(Root), r.exe);
        if (current != executable || !Updater.IsInstalled(Root, r.exe)) throw new IOException("Сначала проверьте файлы игры.");
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // BitConverter gives dash-separated uppercase hex; removing the dashes gives the
            // 64-character form compared with the manifest value.
            if (!String.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), r.executableHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Исполняемый файл изменён. Проверьте файлы игры.");
            ProcessStartInfo info = new ProcessStartInfo(executable);
            // UseShellExecute false starts the file directly without a shell association lookup;
            // the working directory is the game folder.
            info.WorkingDirectory = Root; info.UseShellExecute = false;
            return Process.Start(info) ?? throw new IOException("Windows не удалось запустить игру.");
        }
    }

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr handle);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr handle, int cmd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr handle);
    public static void BringForward(IntPtr window) {
        // 9 is SW_RESTORE, which restores a minimized window before it is focused.
        if (window == IntPtr.Zero) return; if (IsIconic(window)) ShowWindowAsync(window, 9); SetForegroundWindow(window);
    }
    /// <summary>
    /// Brings forward another process with this process name in the same Windows session that has a
    /// main window; each Process is disposed by the using. If none qualifies, a message box is
    /// shown instead.
    /// </summary>
    static void ActivateExisting() {
        using (Process current = Process.GetCurrentProcess())
        foreach (Process p in Process.GetProcessesByName(current.ProcessName)) {
            using (p)
            try {
                if (p.Id == current.Id || p.SessionId != current.SessionId) continue;
                // Gives a just-started instance up to 1.5 s to create its window before the handle
                // is checked.
                p.WaitForInputIdle(1500);
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                BringForward(p.MainWindowHandle);
                return;
            } catch (InvalidOperationException) { continue; } catch (Win32Exception) { continue; }
        }
        MessageBox.Show("Лаунчер уже открыт.", "Игровой лаунчер");
    }
    [STAThread] static void Main() {
        bool created;
        // The mutex is in the session-local namespace and is held for the whole run by the using,
        // so a second start in the same session sees created false.
        using (Mutex startup = new Mutex(true, @"Local\CybeTorLauncher06", out created)) {
            if (!created) { ActivateExisting(); return; }
            // Restricts HttpWebRequest traffic to TLS 1.2 for this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 6;
            // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2; if the call is refused or the
            // export is missing, the older system-wide DPI awareness call is used.
            try { if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware(); } catch (EntryPointNotFoundException) { SetProcessDPIAware(); }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions escaping Application.Run are shown in a message box, after which Main
            // returns and the mutex is released.
            try { Application.Run(new Shell()); } catch (Exception e) { MessageBox.Show(e.Message, "Игровой лаунчер"); }
        }
    }
}
}
