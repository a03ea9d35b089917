/*
 * Runs a single-instance Windows launcher that loads game files embedded in the assembly, serves
 * them from a hand-written HTTP server on a local TCP port, and opens them in a Chromium browser's
 * app mode. Main takes a named mutex. A second launch instead focuses the existing game window, or
 * reads the port recorded under local app data and reopens the browser on the still-running
 * server. Run fills the shared files dictionary before StartServer starts the accept thread,
 * writes the port file, then blocks until no visible window with the game title remains, and
 * finally deletes the port file. Each connection is handled on a thread-pool thread: asset
 * requests are allowed only from loopback clients, while requests under the duel API path reach an
 * in-memory room store guarded by a single lock, where two slots swap a config and sequenced
 * messages by long polling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// Windows launcher for Developer Tycoon:
// starts a tiny local HTTP server, serves the embedded game files, and opens
// them from loopback in Edge/Chrome app mode. No Node.js or extra runtime needed.
public class Launcher
{
    /// <summary>
    /// First port tried. StartServer scans this port and the next 24, so 18235 through 18259.
    /// </summary>
    const int BasePort = 18235;
    /// <summary>
    /// Name of the system-wide mutex that Main uses to detect a second launch.
    /// </summary>
    const string AppId = "DeveloperTycoon.SingleInstance.v1";
    const string AppName = "Developer Tycoon";
    /// <summary>
    /// FindGameWindow matches any visible top-level window whose title contains this text, ignoring
    /// case, so the served page's title must include it. It is also the caption of every message
    /// box.
    /// </summary>
    const string WindowTitle = "Developer Tycoon — студия игр и техники";
    const string StartPage = "/pages/index.html";
    const string DataFolder = "DeveloperTycoon";
    /// <summary>
    /// Has no leading slash because HandleClient trims the slash before comparing.
    /// </summary>
    const string ApiPrefix = "api/duel/";
    const int SW_SHOW = 5;
    const int SW_RESTORE = 9;

    /// <summary>
    /// Keyed by slash-separated relative path, ignoring case. Run fills it once before the server
    /// thread starts, and it is only read afterward.
    /// </summary>
    static Dictionary<string, byte[]> files;
    static TcpListener listener;
    /// <summary>
    /// True when the listener is bound to all interfaces; reported by the info action.
    /// </summary>
    static bool lanEnabled;
    /// <summary>
    /// Set by StartServer to the port actually bound.
    /// </summary>
    static int port = BasePort;
    // Serverless PvP room exchange. Two clients use the same room id,
    // POST their battle configuration, then poll each other's messages.
    class DuelRoom
    {
        /// <summary>
        /// Last body POSTed to the config action, returned verbatim on GET. Null until the first
        /// POST.
        /// </summary>
        public string Config;
        /// <summary>
        /// Count of messages ever sent to the room. It keeps growing when old messages are trimmed,
        /// so it serves as the poll cursor.
        /// </summary>
        public int Seq;
        public readonly List<DuelMessage> Messages = new List<DuelMessage>();
        /// <summary>
        /// Refreshed on every API request naming the room. CleanupRooms drops rooms older than six
        /// hours.
        /// </summary>
        public DateTime Touched = DateTime.Now;
    }
    /// <summary>
    /// Guards both the rooms dictionary and every field of every DuelRoom.
    /// </summary>
    static readonly object roomLock = new object();
    static readonly Dictionary<string, DuelRoom> rooms = new Dictionary<string, DuelRoom>(StringComparer.OrdinalIgnoreCase);
    class DuelMessage
    {
        public int Seq;
        /// <summary>
        /// Sender slot, 0 or 1. Poll returns only messages from the other slot.
        /// </summary>
        public int Slot;
        /// <summary>
        /// Inserted unquoted into the poll JSON, so clients are expected to send a JSON value.
        /// </summary>
        public string Body;
    }

    /// <summary>
    /// These user32 imports find the game window by title and bring it to the front.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// WinForms message boxes expect a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        bool created;
        // With initiallyOwned true, created is true only in the process that made the mutex. That
        // process holds it until Main exits.
        using (Mutex guard = new Mutex(true, AppId, out created))
        {
            if (!created)
            {
                FocusExisting();
                return;
            }
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось запустить Developer Tycoon:\n" + ex.Message, WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Keeps the mutex object reachable until Run returns, so the single-instance guard
            // stays held.
            GC.KeepAlive(guard);
        }
    }

    static void FocusExisting()
    {
        // Fast path: a visible game window exists, so it is just raised.
        if (FocusGameWindow()) return;
        // If the window was closed while the server is still alive, reopen the browser on it.
        try
        {
            string pf = PortFile();
            int p;
            // The recorded port must parse as a positive number and accept a TCP connection within
            // 400 ms. A file left by a launcher that no longer listens fails this check.
            if (File.Exists(pf) && int.TryParse(File.ReadAllText(pf).Trim(), out p) && p > 0 && PortAlive(p))
            {
                string browser = FindBrowser();
                if (browser != null) { LaunchBrowser(browser, UrlFor(p)); return; }
            }
        }
        catch (Exception) { }
        // Reached when no window was found, no live server or browser exists, or any step threw.
        MessageBox.Show("Developer Tycoon уже запущен.\nЗакройте окно игры и попробуйте снова.", WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    static bool FocusGameWindow()
    {
        IntPtr wnd = FindGameWindow();
        if (wnd == IntPtr.Zero) return false;
        // A minimized window is restored first so SetForegroundWindow raises a normal-sized
        // window.
        if (IsIconic(wnd)) ShowWindow(wnd, SW_RESTORE);
        ShowWindow(wnd, SW_SHOW);
        SetForegroundWindow(wnd);
        return true;
    }

    /// <summary>
    /// Always loopback, even in LAN mode, because non-API requests from other addresses get 403.
    /// </summary>
    static string UrlFor(int p) { return "http://127.0.0.1:" + p + StartPage; }

    static string PortFile()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolder);
        // Runs on every call, so callers can write the file immediately.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "port.txt");
    }

    static bool PortAlive(int p)
    {
        try
        {
            using (TcpClient c = new TcpClient())
            {
                // BeginConnect plus a 400 ms wait bounds the check. On timeout it returns false
                // and disposing the client abandons the attempt.
                IAsyncResult ar = c.BeginConnect(IPAddress.Loopback, p, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(400)) return false;
                // Throws if the connection was refused; the catch turns that into false.
                c.EndConnect(ar);
                return true;
            }
        }
        catch (Exception) { return false; }
    }

    static void Run()
    {
        // Must run before StartServer, because the server thread reads files without locking.
        files = LoadFiles();
        // An empty dictionary means no resource with the "dt." prefix was embedded.
        if (files.Count == 0) throw new Exception("В сборке нет файлов игры.");
        StartServer();
        // Best-effort. If writing fails, only the second-launch reopen path in FocusExisting is
        // lost.
        try { File.WriteAllText(PortFile(), port.ToString()); } catch (Exception) { }
        string browser = FindBrowser();
        if (browser == null)
        {
            MessageBox.Show("Не найден Microsoft Edge или Google Chrome.\nУстановите браузер на базе Chromium и запустите игру снова.", WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Process browserProcess = LaunchBrowser(browser, UrlFor(port));
        // Blocks the main thread, so the launcher and server live as long as the game window. The
        // server thread is a background thread and ends with the process.
        WaitForGameWindow(browserProcess);
        // Removing the file tells later launches that this server is gone.
        try { File.Delete(PortFile()); } catch (Exception) { }
    }

    static Process LaunchBrowser(string browser, string url)
    {
        // Profile folder sits next to the port file under local app data.
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolder, "browser");
        Directory.CreateDirectory(profile);
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = browser;
        // A dedicated profile keeps Edge/Chrome app-mode from reusing an existing browser window/profile;
        // --start-fullscreen asks Chromium itself for a real fullscreen app window.
        psi.Arguments = "--app=" + url + " --start-fullscreen --window-size=1280,860 --user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --disable-extensions";
        // Starts the executable directly, so the arguments reach it unchanged.
        psi.UseShellExecute = false;
        psi.WorkingDirectory = Path.GetDirectoryName(browser);
        // WaitForGameWindow accepts a null result here.
        return Process.Start(psi);
    }

    static void WaitForGameWindow(Process browserProcess)
    {
        Stopwatch startup = Stopwatch.StartNew();
        bool appeared = false;
        // Checks every 250 ms for up to 25 seconds for a window to appear.
        while (startup.ElapsedMilliseconds < 25000)
        {
            if (HasGameWindow()) { appeared = true; break; }
            Thread.Sleep(250);
        }
        if (!appeared)
        {
            // Edge can hand the page over to an existing instance and exit; if no app window appeared,
            // there is no reason to keep the local server alive.
            if (browserProcess != null) { try { browserProcess.WaitForExit(); } catch (Exception) { } }
            // Short grace delay before Run returns and the process exits.
            Thread.Sleep(1500);
            return;
        }
        // Closing the last game window closes the launcher/server. Because the window is detected through
        // Chromium's process, this works even if Developer Tycoon has no close button of its own.
        while (HasGameWindow()) Thread.Sleep(600);
        // Extra delay before Run deletes the port file and Main exits.
        Thread.Sleep(600);
    }

    static bool HasGameWindow() { return FindGameWindow() != IntPtr.Zero; }

    static IntPtr FindGameWindow()
    {
        IntPtr found = IntPtr.Zero;
        // The callback runs synchronously inside EnumWindows once per top-level window. Returning
        // false stops at the first match, so with several matching windows the first one
        // enumerated wins.
        EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
        {
            if (!IsWindowVisible(hWnd)) return true;
            // Titles are read into a 512-character buffer, so longer titles are cut off before
            // matching.
            StringBuilder text = new StringBuilder(512);
            GetWindowText(hWnd, text, text.Capacity);
            string title = text.ToString();
            if (title.IndexOf(WindowTitle, StringComparison.OrdinalIgnoreCase) >= 0)
            { found = hWnd; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    static void StartServer()
    {
        // First try LAN-capable mode, so another computer on the same Wi-Fi can open
        // http://<IPv4>:18235/pages/index.html. If binding to all interfaces fails,
        // fall back to loopback-only mode on the next free local port.
        for (int p = BasePort; p < BasePort + 25 && listener == null; p++)
        {
            try { TcpListener l = new TcpListener(IPAddress.Any, p); l.Start(); listener = l; port = p; lanEnabled = true; }
            catch (SocketException) { }
        }
        // Runs only if all 25 all-interface binds failed, then tries the same range on loopback.
        for (int p = BasePort; p < BasePort + 25 && listener == null; p++)
        {
            try { TcpListener l = new TcpListener(IPAddress.Loopback, p); l.Start(); listener = l; port = p; lanEnabled = false; }
            catch (SocketException) { }
        }
        if (listener == null) throw new Exception("Не удалось занять локальный порт.");
        // Marked as a background thread so it does not keep the process alive after Main returns.
        Thread t = new Thread(delegate() { ServeLoop(); });
        t.IsBackground = true;
        t.Start();
    }

    static void ServeLoop()
    {
        while (true)
        {
            TcpClient client;
            // Any accept failure ends the loop, and the server then stops taking connections.
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { break; }
            // Each connection goes to the thread pool, so a poll that waits about 12 s does not
            // stop new connections from being accepted.
            ThreadPool.QueueUserWorkItem(HandleClient, client);
        }
    }

    // Raw TCP HTTP handler: no .NET Framework version dependency on HttpListener.
    static void HandleClient(object state)
    {
        TcpClient client = (TcpClient)state;
        try
        {
            using (client)
            {
                // The 5 s receive timeout bounds slow clients. During the header read a timeout
                // just ends the header block; during the body read it is caught below and the
                // connection is dropped.
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 30000;
                NetworkStream stream = client.GetStream();
                Dictionary<string, string> headers;
                byte[] body;
                // One request per connection; every response sends Connection: close.
                string requestLine = ReadRequest(stream, out headers, out body);
                if (string.IsNullOrEmpty(requestLine)) return;
                string[] parts = requestLine.Split(' ');
                if (parts.Length < 2) return;
                string method = parts[0].ToUpperInvariant();
                string path = parts[1];
                string query = "";
                int q = path.IndexOf('?');
                // The query is split off before unescaping, so an encoded '?' stays part of the
                // path.
                if (q >= 0) { query = path.Substring(q + 1); path = path.Substring(0, q); }
                path = Uri.UnescapeDataString(path);
                // Example: "/" becomes "/pages/index.html", then trimming gives
                // "pages/index.html", which matches a key in files.
                if (path == "/" || path.Length == 0) path = StartPage;
                path = path.TrimStart('/').Replace('\\', '/');
                // Matched on the decoded, trimmed path, e.g. "/api/duel/ABC/poll" becomes
                // "api/duel/ABC/poll".
                bool isApi = path.StartsWith(ApiPrefix, StringComparison.OrdinalIgnoreCase);
                // Game assets are loopback-only. The PvP room API intentionally accepts LAN/hotspot clients
                // because there is no public relay or WebSocket server involved.
                if (!isApi && !IsLoopback(client)) { Send(stream, method, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Forbidden"), false); return; }
                if (isApi)
                {
                    // CORS preflight gets an empty 204 with CORS headers, before any room is
                    // touched.
                    if (method == "OPTIONS") { Send(stream, method, 204, "text/plain; charset=utf-8", new byte[0], true); return; }
                    HandleDuel(stream, method, path, query, body);
                    return;
                }
                // Any path containing ".." is refused.
                if (path.Contains("..")) { Send(stream, method, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Forbidden"), false); return; }
                byte[] data;
                // Lookup ignores case, as the files dictionary does.
                if (!files.TryGetValue(path, out data))
                {
                    Send(stream, method, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found: " + path), false);
                    return;
                }
                Send(stream, method, 200, MimeType(path), data, false);
            }
        }
        catch (Exception) { try { client.Close(); } catch (Exception) { } }
    }

    // Reads the header block; with Content-Length we also read the body.
    static string ReadRequest(NetworkStream stream, out Dictionary<string, string> headers, out byte[] body)
    {
        // A repeated header name keeps only its last value.
        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        body = new byte[0];
        MemoryStream ms = new MemoryStream();
        byte[] one = new byte[1];
        // Reads one byte at a time so nothing past the blank line is consumed. The header block is
        // capped at 64 KiB, and parsing then continues with whatever was read.
        while (ms.Length < 65536)
        {
            int n;
            try { n = stream.Read(one, 0, 1); } catch (Exception) { break; }
            if (n <= 0) break;
            ms.WriteByte(one[0]);
            long len = ms.Length;
            if (len >= 4)
            {
                // GetBuffer avoids a copy; only bytes below Length are valid.
                byte[] buf = ms.GetBuffer();
                // Stops at CR LF CR LF, the blank line that ends HTTP headers.
                if (buf[len - 4] == 13 && buf[len - 3] == 10 && buf[len - 2] == 13 && buf[len - 1] == 10) break;
            }
        }
        if (ms.Length == 0) return null;
        // Splitting leaves trailing empty lines; lines[0] is the request line.
        string head = Encoding.UTF8.GetString(ms.ToArray());
        string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        if (lines.Length == 0) return null;
        for (int i = 1; i < lines.Length; i++)
        {
            // c > 0 skips empty lines and lines that start with ':'.
            int c = lines[i].IndexOf(':');
            if (c > 0)
            {
                string name = lines[i].Substring(0, c).Trim();
                string value = lines[i].Substring(c + 1).Trim();
                headers[name] = value;
            }
        }
        int cl = 0;
        string cls;
        // An unparseable Content-Length leaves cl at 0, so no body is read.
        if (headers.TryGetValue("Content-Length", out cls)) int.TryParse(cls, out cl);
        // Only bodies from 1 byte to 1 MiB are read. Larger declared lengths leave body empty and
        // the bytes unread.
        if (cl > 0 && cl <= 1048576)
        {
            body = new byte[cl];
            int got = 0;
            while (got < cl)
            {
                int n = stream.Read(body, got, cl - got);
                if (n <= 0) break;
                got += n;
            }
            // If the peer closes early, body is shortened to the bytes that actually arrived.
            if (got < cl) Array.Resize(ref body, got);
        }
        return lines[0];
    }

    static bool IsLoopback(TcpClient client)
    {
        try
        {
            IPEndPoint ep = client.Client.RemoteEndPoint as IPEndPoint;
            // IsLoopback accepts both 127.x.x.x and ::1.
            return ep != null && IPAddress.IsLoopback(ep.Address);
        }
        catch (Exception) { return false; }
    }

    static void Send(NetworkStream stream, string method, int code, string type, byte[] body, bool cors)
    {
        // Reason phrase chosen by code; any code not listed gets "Error".
        string reason = code == 200 ? "OK" : (code == 204 ? "No Content" : (code == 400 ? "Bad Request" : (code == 403 ? "Forbidden" : (code == 404 ? "Not Found" : (code == 405 ? "Method Not Allowed" : "Error")))));
        StringBuilder head = new StringBuilder();
        head.Append("HTTP/1.1 ").Append(code).Append(' ').Append(reason).Append("\r\n");
        head.Append("Content-Type: ").Append(type).Append("\r\n");
        // Always the full body length, even for HEAD, where only the headers are written.
        head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        head.Append("Cache-Control: no-store\r\n");
        // Only API responses carry CORS headers.
        if (cors)
        {
            head.Append("Access-Control-Allow-Origin: *\r\n");
            head.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            head.Append("Access-Control-Allow-Headers: Content-Type\r\n");
            head.Append("Access-Control-Max-Age: 600\r\n");
        }
        head.Append("Connection: close\r\n");
        head.Append("\r\n");
        byte[] h = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(h, 0, h.Length);
        if (method != "HEAD" && body.Length > 0) stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    static void Json(NetworkStream stream, string method, int code, string json)
    {
        // Always sends CORS headers, so pages from another origin, such as one loaded from another
        // machine's address, can call the API.
        Send(stream, method, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json), true);
    }

    static void HandleDuel(NetworkStream stream, string method, string path, string query, byte[] body)
    {
        // /api/duel/{ROOM}/{ACTION}
        string rest = path.Substring(ApiPrefix.Length);
        // Empty segments are dropped, e.g. "ABC//poll/" gives ["ABC","poll"]. Segments after the
        // action are ignored.
        string[] parts = rest.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) { Json(stream, method, 404, "{\"error\":\"empty\"}"); return; }
        // "info" alone reports the port, LAN mode and addresses. "info/poll" is treated as a room
        // named INFO.
        if (parts.Length == 1 && parts[0].Equals("info", StringComparison.OrdinalIgnoreCase))
        {
            Json(stream, method, 200, "{\"port\":" + port + ",\"lan\":" + (lanEnabled ? "true" : "false") + ",\"ips\":" + LanIpJson() + "}");
            return;
        }
        if (parts.Length < 2) { Json(stream, method, 400, "{\"error\":\"bad path\"}"); return; }
        // Example: "ab c_1" becomes "ABC1".
        string room = SanitizeRoom(parts[0]);
        if (room.Length == 0) { Json(stream, method, 400, "{\"error\":\"bad room\"}"); return; }
        string action = parts[1].ToLowerInvariant();
        DuelRoom r;
        lock (roomLock)
        {
            // Any valid room name with any action creates the room, even when the action turns out
            // to be unknown.
            if (!rooms.TryGetValue(room, out r)) { r = new DuelRoom(); rooms[room] = r; }
            r.Touched = DateTime.Now;
        }
        // Runs on every room request, after this room's Touched refresh, so the current room is
        // never dropped here.
        CleanupRooms();

        if (action == "config")
        {
            if (method == "POST")
            {
                // Config must be 1 to 20000 bytes.
                if (body.Length == 0 || body.Length > 20000) { Json(stream, method, 400, "{\"error\":\"bad config\"}"); return; }
                string cfg = Encoding.UTF8.GetString(body);
                lock (roomLock) { r.Config = cfg; }
                Json(stream, method, 200, "{\"ok\":true}");
                return;
            }
            // Any method other than POST reads the stored config.
            string cfgOut;
            lock (roomLock) { cfgOut = r.Config; }
            if (string.IsNullOrEmpty(cfgOut)) { Json(stream, method, 404, "{\"error\":\"no config\"}"); return; }
            // The stored text is returned as the JSON body exactly as it was posted.
            Json(stream, method, 200, cfgOut);
            return;
        }
        if (action == "send")
        {
            if (method != "POST") { Json(stream, method, 405, "{\"error\":\"POST only\"}"); return; }
            if (body.Length == 0 || body.Length > 60000) { Json(stream, method, 400, "{\"error\":\"bad body\"}"); return; }
            // Slot comes from the query, e.g. "?slot=1"; a missing or invalid slot becomes -1 and
            // is rejected.
            int slot = QueryInt(query, "slot", -1);
            if (slot != 0 && slot != 1) { Json(stream, method, 400, "{\"error\":\"bad slot\"}"); return; }
            string b = Encoding.UTF8.GetString(body);
            int seq;
            lock (roomLock)
            {
                // Incremented under the lock, so every message in the room gets a unique,
                // increasing number across both slots.
                r.Seq++;
                seq = r.Seq;
                r.Messages.Add(new DuelMessage { Seq = seq, Slot = slot, Body = b });
                // Keeps the newest 2000. At 2001 messages the oldest is removed, and a client
                // whose since is older than that simply never sees it.
                if (r.Messages.Count > 2000) r.Messages.RemoveRange(0, r.Messages.Count - 2000);
            }
            Json(stream, method, 200, "{\"ok\":true,\"seq\":" + seq + "}");
            return;
        }
        if (action == "poll")
        {
            if (method != "GET") { Json(stream, method, 405, "{\"error\":\"GET only\"}"); return; }
            int slot = QueryInt(query, "slot", -1);
            // since defaults to 0, meaning every retained message.
            int since = QueryInt(query, "since", 0);
            if (slot != 0 && slot != 1) { Json(stream, method, 400, "{\"error\":\"bad slot\"}"); return; }
            // Short blocking poll: one browser request waits up to ~12 s for the opponent.
            DateTime until = DateTime.Now.AddSeconds(12);
            while (true)
            {
                // Buffer the response outside the mutex: using the client's socket
                // while holding the room-global lock could stall every other battle for seconds.
                bool any = false;
                StringBuilder response = new StringBuilder();
                lock (roomLock)
                {
                    // cursor is the room's latest Seq, including the caller's own messages, so it
                    // can be passed back as the next since. Example: seq 1 from slot 0 and seq 2
                    // from slot 1; a poll with slot=0 and since=0 returns only seq 2, with cursor
                    // 2.
                    response.Append("{\"cursor\":").Append(r.Seq).Append(",\"messages\":[");
                    bool first = true;
                    foreach (DuelMessage m in r.Messages)
                    {
                        if (m.Seq <= since) continue;
                        if (m.Slot == slot) continue;
                        if (!first) response.Append(',');
                        first = false;
                        any = true;
                        response.Append("{\"seq\":").Append(m.Seq).Append(",\"slot\":").Append(m.Slot).Append(",\"body\":").Append(m.Body).Append('}');
                    }
                    response.Append("]}");
                }
                // Answers as soon as the other slot has something past since, or after about 12 s
                // with an empty list. It rechecks every 200 ms, and each waiting poll occupies one
                // pool thread.
                if (any || DateTime.Now >= until) { Json(stream, method, 200, response.ToString()); return; }
                Thread.Sleep(200);
            }
        }
        // Unknown action, though the room was already created above.
        Json(stream, method, 404, "{\"error\":\"unknown action\"}");
    }

    static int QueryInt(string query, string key, int fallback)
    {
        // Returns fallback when the key is absent or has no parseable integer. The first parseable
        // match wins.
        if (string.IsNullOrEmpty(query)) return fallback;
        string[] parts = query.Split(new char[] { '&' });
        for (int i = 0; i < parts.Length; i++)
        {
            int e = parts[i].IndexOf('=');
            if (e <= 0) continue;
            if (!parts[i].Substring(0, e).Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            int v;
            // The value is unescaped before parsing, so "%31" reads as 1.
            if (int.TryParse(Uri.UnescapeDataString(parts[i].Substring(e + 1)), out v)) return v;
        }
        return fallback;
    }

    static string SanitizeRoom(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder();
        // Keeps at most 24 characters from ASCII letters, digits and '-', upper-cased. The caller
        // rejects an empty result.
        for (int i = 0; i < s.Length && sb.Length < 24; i++)
        {
            char c = s[i];
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-') sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    // All non-loopback IPv4 addresses of this PC — the info panel shows them as the
    // address for LAN connections.
    static string LanIpJson()
    {
        List<string> ips = new List<string>();
        try
        {
            // Resolves this machine's own host name to list its addresses.
            IPHostEntry h = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress a in h.AddressList)
            {
                if (a.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(a)) continue;
                string s = a.ToString();
                // Skips 169.254.x.x link-local addresses.
                if (s.StartsWith("169.254.")) continue;
                if (!ips.Contains(s)) ips.Add(s);
            }
        }
        catch (Exception) { }
        // Fallback: connecting a UDP socket sends no packet, but it makes the OS pick the local
        // address of the outbound route.
        if (ips.Count == 0)
        {
            try
            {
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    sock.Connect("8.8.8.8", 65530);
                    IPEndPoint ep = sock.LocalEndPoint as IPEndPoint;
                    if (ep != null && !IPAddress.IsLoopback(ep.Address)) ips.Add(ep.Address.ToString());
                }
            }
            catch (Exception) { }
        }
        StringBuilder sb = new StringBuilder("[");
        for (int i = 0; i < ips.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Dotted IPv4 strings need no JSON escaping.
            sb.Append('"').Append(ips[i]).Append('"');
        }
        sb.Append(']');
        return sb.ToString();
    }

    // Rooms untouched for six hours are dropped.
    static void CleanupRooms()
    {
        DateTime limit = DateTime.Now.AddHours(-6);
        List<string> drop = new List<string>();
        lock (roomLock)
        {
            foreach (KeyValuePair<string, DuelRoom> kv in rooms)
            {
                // Keys are collected first and removed afterward, because a Dictionary cannot be
                // changed while it is being enumerated.
                if (kv.Value.Touched < limit) drop.Add(kv.Key);
            }
            for (int i = 0; i < drop.Count; i++) rooms.Remove(drop[i]);
        }
    }

    // --------------------------------------------------------------------
    // Embedded payload

    static string MimeType(string path)
    {
        // Example: "pages/index.html" gives ".html".
        string ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            case ".html": return "text/html; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".js": return "application/javascript; charset=utf-8";
            case ".json": return "application/json; charset=utf-8";
            case ".png": return "image/png";
            case ".jpg": case ".jpeg": return "image/jpeg";
            case ".svg": return "image/svg+xml";
            case ".ico": return "image/x-icon";
            default: return "application/octet-stream";
        }
    }

    /// <summary>
    /// Resource names use dots for folders. Example: "dt.pages.index.html" loses "dt.", the
    /// extension ".html" is set aside, and "pages.index" becomes "pages/index", giving the key
    /// "pages/index.html".
    /// </summary>
    static Dictionary<string, byte[]> LoadFiles()
    {
        Dictionary<string, byte[]> result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        Assembly asm = Assembly.GetExecutingAssembly();
        string[] exts = new string[] { ".html", ".css", ".js", ".png", ".jpg", ".jpeg", ".svg", ".ico" };
        foreach (string raw in asm.GetManifestResourceNames())
        {
            // Only resources with the "dt." prefix count as game files.
            if (!raw.StartsWith("dt.", StringComparison.Ordinal)) continue;
            string name = raw.Substring(3);
            string suffix = "";
            // The first matching extension in exts wins. A name with none of them gets every dot
            // turned into a slash.
            for (int i = 0; i < exts.Length; i++)
            {
                if (name.EndsWith(exts[i], StringComparison.OrdinalIgnoreCase))
                {
                    suffix = name.Substring(name.Length - exts[i].Length);
                    name = name.Substring(0, name.Length - exts[i].Length);
                    break;
                }
            }
            // Every remaining dot becomes a slash, including dots inside a file name.
            string rel = name.Replace('.', '/') + suffix;
            using (Stream s = asm.GetManifestResourceStream(raw))
            using (MemoryStream ms = new MemoryStream())
            {
                if (s == null) continue;
                s.CopyTo(ms);
                result[rel] = ms.ToArray();
            }
        }
        return result;
    }

    static string FindBrowser()
    {
        // Checked in order: Edge under both Program Files folders, then Chrome under both, then
        // per-user Chrome. The first existing file wins.
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates = new string[]
        {
            Path.Combine(pfx86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pfx86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
        };
        for (int i = 0; i < candidates.Length; i++)
        {
            if (File.Exists(candidates[i])) return candidates[i];
        }
        // If no fixed path exists, the App Paths registry entries for Edge and then Chrome are
        // tried, under HKLM only.
        string fromReg = RegistryGet(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
        if (fromReg != null && File.Exists(fromReg)) return fromReg;
        fromReg = RegistryGet(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
        if (fromReg != null && File.Exists(fromReg)) return fromReg;
        return null;
    }

    static string RegistryGet(string key)
    {
        try
        {
            // Reads the key's default value; a missing key or value yields null.
            object v = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, "", null);
            string s = v as string;
            if (!string.IsNullOrEmpty(s))
            {
                // For a quoted value, returns the text inside the first pair of quotes, e.g. "\"a
                // b\\msedge.exe\" x" gives a b\msedge.exe. An unclosed quote returns the whole
                // string.
                if (s.StartsWith("\""))
                {
                    int end = s.IndexOf('"', 1);
                    if (end > 0) return s.Substring(1, end - 1);
                }
                return s;
            }
        }
        catch (Exception) { }
        return null;
    }
}
