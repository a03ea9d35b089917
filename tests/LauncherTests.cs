/*
 * xUnit tests that start the launcher's server once, through reflection on its private static
 * members, then send hand-written HTTP/1.1 requests over plain TCP and check status lines, headers
 * and bodies. The static readonly port runs Start once for the whole class, so every test shares
 * one server and its room state. The duel tests therefore use different room ids.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

// Drives the launcher's server as Run() joins it: files = LoadFiles(), then StartServer(),
// then real HTTP over a socket to 127.0.0.1 on the launcher's port.
public class LauncherTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
    static readonly int port = Start();

    static int Start()
    {
        // LoadFiles' result is stored in the files field before StartServer runs.
        typeof(Launcher).GetField("files", Private).SetValue(null, typeof(Launcher).GetMethod("LoadFiles", Private).Invoke(null, null));
        typeof(Launcher).GetMethod("StartServer", Private).Invoke(null, null);
        // The port is read only after StartServer has run, so the tests connect to the port the
        // server was left with.
        return (int)typeof(Launcher).GetField("port", Private).GetValue(null);
    }

    static string Raw(string request)
    {
        using (TcpClient c = new TcpClient("127.0.0.1", port))
        {
            NetworkStream s = c.GetStream();
            byte[] req = Encoding.UTF8.GetBytes(request);
            s.Write(req, 0, req.Length);
            // ReadToEnd returns only once the server closes the socket, so each response is read
            // whole.
            return new StreamReader(s, Encoding.UTF8).ReadToEnd();
        }
    }

    static string Http(string method, string path, string body = null)
    {
        string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n";
        // Content-Length counts UTF-8 bytes, not characters. An empty body still sends
        // Content-Length: 0, which the empty-body send case relies on.
        if (body != null) head += "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n";
        // A null body adds nothing to the string, leaving just the blank line that ends the
        // headers.
        return Raw(head + "\r\n" + body);
    }

    /// <summary>
    /// Returns the text after the first blank line. If there is none, IndexOf gives -1 and the
    /// substring starts at index 3.
    /// </summary>
    static string Body(string response) { return response.Substring(response.IndexOf("\r\n\r\n") + 4); }

    [Fact]
    public void ServesTheStartPage()
    {
        string r = Http("GET", "/");
        Assert.StartsWith("HTTP/1.1 200 OK", r);
        Assert.Contains("Content-Type: text/html; charset=utf-8", r);
        Assert.Contains("Cache-Control: no-store", r);
        Assert.Contains("<title>Developer Tycoon — студия игр и техники</title>", Body(r));
    }

    [Fact]
    public void PageErrorsAndHead()
    {
        string missing = Http("GET", "/pages/missing.js");
        Assert.StartsWith("HTTP/1.1 404", missing);
        Assert.Equal("Not found: pages/missing.js", Body(missing));
        // A path with a ".." segment and no Host header must be refused with 403.
        Assert.StartsWith("HTTP/1.1 403", Raw("GET /pages/../pages/index.html HTTP/1.1\r\n\r\n"));
        string head = Http("HEAD", "/pages/index.html");
        Assert.StartsWith("HTTP/1.1 200 OK", head);
        Assert.Equal("", Body(head));
    }

    [Fact]
    public void DuelRoomExchangesConfigAndMessages()
    {
        Assert.Contains("\"port\":" + port + ",", Body(Http("GET", "/api/duel/info")));
        // Room ids are upper-cased, stripped to A-Z, 0-9 and '-', and cut to 24 characters.
        Assert.Equal("{\"ok\":true}", Body(Http("POST", "/api/duel/duel-room!-abcdefghijklmnopq/config", "{\"hero\":1}")));
        // "duel-room!-abcdefghijklmnopq" becomes "DUEL-ROOM-ABCDEFGHIJKLMNOPQ" (27 characters) and
        // is cut to "DUEL-ROOM-" plus A through N.
        Assert.Equal("{\"hero\":1}", Body(Http("GET", "/api/duel/DUEL-ROOM-ABCDEFGHIJKLMN/config")));

        // The seq counter is per room and shared by both slots, so it runs 1, 2, 3.
        Assert.Equal("{\"ok\":true,\"seq\":1}", Body(Http("POST", "/api/duel/DUEL-1/send?slot=0", "{\"a\":1}")));
        Assert.Equal("{\"ok\":true,\"seq\":2}", Body(Http("POST", "/api/duel/DUEL-1/send?slot=1", "{\"b\":2}")));
        Assert.Equal("{\"ok\":true,\"seq\":3}", Body(Http("POST", "/api/duel/DUEL-1/send?slot=0", "{\"a\":3}")));
        // A poll returns only the other slot's messages with seq above since. The cursor is the
        // room's latest seq.
        Assert.Equal("{\"cursor\":3,\"messages\":[{\"seq\":2,\"slot\":1,\"body\":{\"b\":2}}]}", Body(Http("GET", "/api/duel/DUEL-1/poll?slot=0&since=0")));
        Assert.Equal("{\"cursor\":3,\"messages\":[{\"seq\":3,\"slot\":0,\"body\":{\"a\":3}}]}", Body(Http("GET", "/api/duel/DUEL-1/poll?slot=1&since=1")));
    }

    [Fact]
    public void DuelRoomErrors()
    {
        Assert.StartsWith("HTTP/1.1 404", Http("GET", "/api/duel/NO-CONFIG/config"));
        Assert.StartsWith("HTTP/1.1 400", Http("POST", "/api/duel/DUEL-2/send?slot=2", "{}"));
        Assert.StartsWith("HTTP/1.1 400", Http("POST", "/api/duel/DUEL-2/send?slot=0", ""));
        Assert.StartsWith("HTTP/1.1 405", Http("GET", "/api/duel/DUEL-2/send?slot=0"));
        // "!!!" keeps no allowed characters, so the id is empty and the request gets 400.
        Assert.StartsWith("HTTP/1.1 400", Http("GET", "/api/duel/!!!/config"));
        Assert.StartsWith("HTTP/1.1 404", Http("GET", "/api/duel/DUEL-2/nothing"));
        string options = Http("OPTIONS", "/api/duel/DUEL-2/send");
        Assert.StartsWith("HTTP/1.1 204", options);
        Assert.Contains("Access-Control-Allow-Origin: *", options);
    }
}
