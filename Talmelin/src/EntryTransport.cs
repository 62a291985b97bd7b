/*
 * Runs one request/response exchange with the entry server and turns failures into user-facing
 * codes and messages. Request connects over TCP and swaps a plaintext start marker using the
 * framing of Send and Receive. It then upgrades the same socket to TLS 1.2, where Certificate
 * decides acceptance, and sends one JSON body and reads one JSON reply. Callers can pass a thrown
 * exception to FailureCode and the resulting code to FailureMessage to get display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

static class EntryTransport
{
    internal static string FailureCode(Exception error)
    {
        // Walks the inner-exception chain, and the first recognised type wins; for example, an
        // IOException wrapping a SocketException with TimedOut yields "connection_timeout".
        for (Exception e = error; e != null; e = e.InnerException)
        {
            if (e is GameWindowTimeoutException) return "game_window_timeout";
            if (e is AuthenticationException) return "secure_connection_failed";
            if (e is TimeoutException) return "connection_timeout";
            SocketException socket = e as SocketException;
            if (socket != null)
                return socket.SocketErrorCode == SocketError.TimedOut ? "connection_timeout" : "server_unreachable";
        }
        // InvalidDataException is checked only on the outermost exception, not on inner ones.
        return error is InvalidDataException ? "protocol_mismatch" : "connection_failed";
    }

    internal static string FailureMessage(string code)
    {
        if (code == "game_window_timeout")
            return "게임 창이 제한 시간 안에 열리지 않았습니다. 게임 실행 상태와 클라이언트 파일을 확인해 주세요.";
        if (code == "connection_timeout")
            return "서버 연결 시간이 초과되었습니다. 잠시 후 다시 시도해 주세요.";
        if (code == "server_unreachable")
            return "서버에 연결할 수 없습니다. 서버 운영 상태와 네트워크를 확인해 주세요.";
        if (code == "secure_connection_failed")
            return "서버 보안 인증에 실패했습니다. 클라이언트 업데이트를 확인해 주세요.";
        if (code == "protocol_mismatch")
            return "서버 응답을 처리할 수 없습니다. 클라이언트를 업데이트해 주세요.";
        // Any unrecognised code, including "connection_failed", gets this generic message.
        return "연결이 중단되었습니다. 잠시 후 다시 시도해 주세요.";
    }

    internal static byte[] ReadExact(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        int offset = 0;
        int read;
        // Read may return fewer bytes than asked, so the loop continues until count bytes arrive
        // or the stream reports end with 0.
        while (offset < count && (read = stream.Read(buffer, offset, count - offset)) > 0)
            offset += read;
        // A short stream throws instead of returning a partial buffer; a count of 0 returns an
        // empty array.
        if (offset != count) throw new EndOfStreamException();
        return buffer;
    }

    internal static void Send(Stream stream, ushort opcode, byte[] body)
    {
        // Receive applies the same 4092-byte limit, so larger bodies are refused before anything
        // is written.
        if (body.Length > 4092) throw new InvalidDataException();
        // The header is little-endian: for opcode 33010 and a 300-byte body the bytes are 0xF2,
        // 0x80, 0x2C, 0x01.
        byte[] header = { (byte)opcode, (byte)(opcode >> 8), (byte)body.Length, (byte)(body.Length >> 8) };
        stream.Write(header, 0, 4);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    internal static byte[] Receive(Stream stream, ushort opcode)
    {
        byte[] header = ReadExact(stream, 4);
        int length = header[2] | (header[3] << 8);
        // The opcode must match the one the caller expects, so a reply of any other type is a
        // protocol error.
        if ((header[0] | (header[1] << 8)) != opcode || length > 4092) throw new InvalidDataException();
        return ReadExact(stream, length);
    }

    internal static bool Certificate(object sender, X509Certificate certificate,
                                     X509Chain chain, SslPolicyErrors errors)
    {
        return ValidateCertificate(certificate, errors, DateTime.UtcNow);
    }

    internal static bool ValidateCertificate(X509Certificate certificate, SslPolicyErrors errors,
                                             DateTime now)
    {
        if (certificate == null) return false;
        using (X509Certificate2 certificate2 = new X509Certificate2(certificate))
        using (SHA256 sha = SHA256.Create())
        {
            // The current time is a parameter, and Certificate supplies UtcNow; the validity
            // bounds are converted to UTC so they compare on the same clock.
            if (now < certificate2.NotBefore.ToUniversalTime()
                || now > certificate2.NotAfter.ToUniversalTime())
                return false;
            string actual = BitConverter.ToString(sha.ComputeHash(certificate2.RawData))
                .Replace("-", "").ToLowerInvariant();
            // The loop ORs the XOR of every character pair with no early exit, and a length
            // difference alone makes the result nonzero.
            int difference = actual.Length ^ EntryApp.Pin.Length;
            for (int index = 0; index < Math.Min(actual.Length, EntryApp.Pin.Length); index++)
                difference |= actual[index] ^ EntryApp.Pin[index];
            // Only the name-mismatch policy error is checked here, so acceptance rests on the hash
            // matching Pin, the validity window and the host name.
            return difference == 0 && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
        }
    }

    internal static Dictionary<string, object> Request(Dictionary<string, object> request)
    {
        using (TcpClient client = new TcpClient())
        {
            IAsyncResult connection = client.BeginConnect(EntryApp.Host, EntryApp.Port, null, null);
            // The connect attempt waits 10 seconds; later reads and writes each time out after 15
            // seconds.
            if (!connection.AsyncWaitHandle.WaitOne(10000)) throw new TimeoutException();
            client.EndConnect(connection);
            client.ReceiveTimeout = 15000;
            client.SendTimeout = 15000;
            using (NetworkStream network = client.GetStream())
            {
                byte[] start = Encoding.ASCII.GetBytes("CAUTH1");
                Send(network, 33008, start);
                byte[] startReply = Receive(network, 33009);
                // The plaintext marker exchange must succeed before TLS starts on the same stream.
                if (Encoding.ASCII.GetString(startReply) != "CAUTH1") throw new AuthenticationException();
                using (SslStream tls = new SslStream(network, false,
                       new RemoteCertificateValidationCallback(Certificate)))
                {
                    tls.ReadTimeout = 15000;
                    tls.WriteTimeout = 15000;
                    tls.AuthenticateAsClient(EntryApp.ServerName, null,
                                             SslProtocols.Tls12, false);
                    string operation = request.ContainsKey("op")
                        ? Convert.ToString(request["op"]) : null;
                    // A device MAC from the socket is added only for login and signup operations.
                    Dictionary<string, object> payload = EntryDeviceMac.Payload(request,
                        operation == "login" || operation == "signup"
                            ? EntryDeviceMac.ForSocket(client) : null);
                    byte[] body = Encoding.UTF8.GetBytes(EntryApp.Json.Serialize(payload));
                    try { Send(tls, 33010, body); }
                    finally
                    {
                        Array.Clear(body, 0, body.Length);
                        payload.Remove("device_mac");
                        payload.Remove("password");
                        payload.Remove("logout_token");
                    }
                    byte[] response = Receive(tls, 33011);
                    Dictionary<string, object> result = EntryApp.Json.Deserialize<Dictionary<string, object>>(
                        new UTF8Encoding(false, true).GetString(response));
                    // The reply is accepted only if version is the int 1, request_id matches the
                    // request's as text, and ok is a bool.
                    if (result == null || !result.ContainsKey("version")
                        || !(result["version"] is int)
                        || (int)result["version"] != 1 || !result.ContainsKey("request_id")
                        || Convert.ToString(result["request_id"])
                            != Convert.ToString(request["request_id"])
                        || !result.ContainsKey("ok") || !(result["ok"] is bool))
                        throw new InvalidDataException();
                    return result;
                }
            }
        }
    }
}
