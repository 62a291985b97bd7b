// Stand-in for the game's login server, which is not rebuilt here. It speaks what the launcher's
// EntryTransport speaks: 4-byte little-endian frames (opcode, length, body of at most 4092 bytes),
// the plain CAUTH1 exchange, TLS 1.2 with the certificate in this folder, then one JSON request and
// one JSON reply per connection. Accounts and tokens live in memory only.
// Usage: mono build/server/Server.exe PORT BUNDLE.json
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class LoginServer
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly object sync = new object();
    private static readonly Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>(StringComparer.Ordinal);
    private static string bundlePath;
    private static X509Certificate2 certificate;

    private static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: Server.exe PORT BUNDLE.json"); return 1; }
        bundlePath = Path.GetFullPath(args[1]);
        certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.p12"), "talmelin");
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Say("login server stand-in listening; port=" + args[0]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
        }
    }

    private static void Say(string line) { lock (sync) { Console.WriteLine(line); Console.Out.Flush(); } }

    private static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (var network = client.GetStream())
            {
                var start = Receive(network, 33008);
                if (Encoding.ASCII.GetString(start) != "CAUTH1") return;
                Send(network, 33009, start);
                using (var tls = new SslStream(network))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var request = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Receive(tls, 33010)));
                    var reply = Handle(request);
                    reply["version"] = 1;
                    reply["request_id"] = request.ContainsKey("request_id") ? request["request_id"] : null;
                    Send(tls, 33011, Encoding.UTF8.GetBytes(Json.Serialize(reply)));
                }
            }
        }
        catch (Exception e) { Say("connection failed: " + e.GetType().Name); }
    }

    private static Dictionary<string, object> Handle(Dictionary<string, object> request)
    {
        var op = request.ContainsKey("op") ? Convert.ToString(request["op"]) : "";
        var reply = Answer(op, request);
        Say("op=" + op + " ok=" + reply["ok"] + (reply.ContainsKey("code") ? " code=" + reply["code"] : "")
            + (op == "login" || op == "signup" ? " device_mac=" + (request.ContainsKey("device_mac") ? request["device_mac"] : "none") : ""));
        return reply;
    }

    private static Dictionary<string, object> Answer(string op, Dictionary<string, object> request)
    {
        if (op == "guard_rules")
        {
            var bundle = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(bundlePath, Encoding.UTF8));
            var pages = Pages(bundle);
            var page = request.ContainsKey("page") ? Convert.ToInt32(request["page"]) : -1;
            if (page < 0 || page >= pages.Count) return Refuse("invalid_input", "잘못된 요청입니다.");
            return RulesPage(bundle, pages, page);
        }
        if (op == "guard_report")
        {
            var bundle = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(bundlePath, Encoding.UTF8));
            Say("guard report: stage=" + request["stage"] + " rules_version=" + request["rules_version"] + " hits=" + Json.Serialize(request["hits"]));
            var reply = new Dictionary<string, object> { { "ok", true }, { "rules_version", bundle["rules_version"] } };
            if (bundle.ContainsKey("settings")) reply["settings"] = bundle["settings"];
            return reply;
        }
        if (op == "signup" || op == "login")
        {
            var username = request.ContainsKey("username") ? request["username"] as string : null;
            var password = request.ContainsKey("password") ? request["password"] as string : null;
            var gate = request.ContainsKey("gate") ? request["gate"] as string : null;
            if (!Regex.IsMatch(username ?? "", @"\A[A-Za-z0-9_]{3,32}\z") || !Regex.IsMatch(password ?? "", @"\A[!-~]{8,32}\z")
                || !Regex.IsMatch(gate ?? "", @"\A[0-9a-f]{32}\z"))
                return Refuse("invalid_input", "아이디와 비밀번호 형식을 확인해 주세요.");
            var hash = Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(password)));
            lock (sync)
            {
                string known;
                var exists = accounts.TryGetValue(username, out known);
                if (op == "signup" && exists) return Refuse("username_taken", "이미 사용 중인 아이디입니다.");
                if (op == "login" && (!exists || known != hash)) return Refuse("invalid_credentials", "아이디 또는 비밀번호가 올바르지 않습니다.");
                if (op == "signup") accounts[username] = hash;
                var token = Hex(Guid.NewGuid().ToByteArray());
                tokens[token] = username;
                return new Dictionary<string, object>
                {
                    { "ok", true }, { "code", op == "signup" ? "signed_up" : "logged_in" },
                    { "message", op == "signup" ? "가입했습니다. 게임에 입장합니다." : "로그인했습니다. 게임에 입장합니다." },
                    { "username", username }, { "logout_token", token }
                };
            }
        }
        if (op == "logout")
        {
            var token = request.ContainsKey("logout_token") ? request["logout_token"] as string : null;
            lock (sync)
                if (token == null || !tokens.Remove(token)) return Refuse("invalid_token", "이미 로그아웃된 세션입니다.");
            return new Dictionary<string, object> { { "ok", true }, { "code", "signed_out" } };
        }
        return Refuse("unknown_op", "지원하지 않는 요청입니다.");
    }

    private static Dictionary<string, object> Refuse(string code, string message)
    {
        return new Dictionary<string, object> { { "ok", false }, { "code", code }, { "message", message } };
    }

    private static Dictionary<string, object> RulesPage(Dictionary<string, object> bundle, List<List<object>> pages, int page)
    {
        var reply = new Dictionary<string, object>
        {
            { "ok", true }, { "rules_version", bundle["rules_version"] }, { "pages", pages.Count }, { "rules", pages[page] }
        };
        if (page == 0 && bundle.ContainsKey("settings")) reply["settings"] = bundle["settings"];
        return reply;
    }

    // Rules are cut into pages so that each reply, with the longest request id and page count the
    // launcher can see, fits in one 4092-byte frame.
    private static List<List<object>> Pages(Dictionary<string, object> bundle)
    {
        var pages = new List<List<object>> { new List<object>() };
        foreach (var rule in (ArrayList)bundle["rules"])
        {
            var current = pages[pages.Count - 1];
            current.Add(rule);
            var reply = RulesPage(bundle, pages, pages.Count - 1);
            reply["version"] = 1;
            reply["request_id"] = new string('f', 64);
            reply["pages"] = 999;
            if (current.Count > 1 && Encoding.UTF8.GetByteCount(Json.Serialize(reply)) > 4092)
            {
                current.RemoveAt(current.Count - 1);
                pages.Add(new List<object> { rule });
            }
        }
        return pages;
    }

    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    private static byte[] ReadExact(Stream stream, int count)
    {
        var buffer = new byte[count];
        int offset = 0, read;
        while (offset < count && (read = stream.Read(buffer, offset, count - offset)) > 0) offset += read;
        if (offset != count) throw new EndOfStreamException();
        return buffer;
    }

    private static void Send(Stream stream, ushort opcode, byte[] body)
    {
        if (body.Length > 4092) throw new InvalidDataException("reply over one frame");
        stream.Write(new[] { (byte)opcode, (byte)(opcode >> 8), (byte)body.Length, (byte)(body.Length >> 8) }, 0, 4);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    private static byte[] Receive(Stream stream, ushort opcode)
    {
        var header = ReadExact(stream, 4);
        var length = header[2] | (header[3] << 8);
        if ((header[0] | (header[1] << 8)) != opcode || length > 4092) throw new InvalidDataException("unexpected frame");
        return ReadExact(stream, length);
    }
}
