// Stand-in for the BradaTor server, written from the client's side (src/AVD3BradaTorModule/ACreqing/ACreqQueue.cs): it sets up ACReq
// sessions, takes the reports and the error packets that clients send over UDP, and serves anime titles over HTTP (GET /anime/{id}).
// It listens on this machine only.
using AVD3BradaTorModule.ACreqing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BradaTorServer
{
    public sealed class BradaTorServer : IDisposable
    {
        private readonly Dictionary<string, string> users;
        private readonly IReadOnlyDictionary<int, string> titles;
        private readonly short minVersion;
        private readonly bool disabled;
        private readonly TextWriter log;
        private readonly UdpClient udpClient;
        private readonly HttpListener? httpListener;
        private readonly Dictionary<string, (string User, byte[] Key)> sessions = new();
        private readonly Dictionary<string, (byte[] Data, int Received)> incoming = new();

        public int UdpPort => ((IPEndPoint)udpClient.Client.LocalEndPoint!).Port;
        public ConcurrentQueue<string> Received { get; } = new();
        public string AckCode { get; init; } = "202";

        public BradaTorServer(IDictionary<string, string> users, IReadOnlyDictionary<int, string> titles, int udpPort, int httpPort, short minVersion, bool disabled, TextWriter log)
        {
            this.users = new(users, StringComparer.OrdinalIgnoreCase);
            this.titles = titles;
            this.minVersion = minVersion;
            this.disabled = disabled;
            this.log = log;

            udpClient = new UdpClient(new IPEndPoint(Dns.GetHostAddresses("localhost")[0], udpPort));
            new Thread(ReceiveDatagrams) { IsBackground = true }.Start();
            if (httpPort != 0)
            {
                httpListener = new HttpListener();
                httpListener.Prefixes.Add($"http://localhost:{httpPort}/");
                httpListener.Start();
                new Thread(ServeHttp) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            udpClient.Dispose();
            httpListener?.Close();
        }

        private void ReceiveDatagrams()
        {
            while (true)
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram;
                try
                {
                    datagram = udpClient.Receive(ref remote);
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
                {
                    return;
                }
                try
                {
                    switch (datagram[0])
                    {
                        case 11: StartSession(datagram, remote); break;
                        case 31: ReceiveACReq(datagram, remote); break;
                        case 7: Show($"Error from {remote}: {Encoding.UTF8.GetString(Inflate(datagram[2..]))}"); break;
                        default: log.WriteLine($"Unknown packet type {datagram[0]} from {remote}"); break;
                    }
                }
                catch (Exception ex)
                {
                    log.WriteLine($"Bad packet from {remote}: {ex.Message}");
                }
            }
        }

        // ident: IDHEX!milHash!user|client|version|appHash
        private void StartSession(byte[] datagram, IPEndPoint remote)
        {
            var ident = Encoding.UTF8.GetString(ACreqQueue.AESDecrypt(datagram[2..], ACreqQueue.GenIVKey(), PaddingMode.PKCS7));
            var idHex = ident[..4];
            var fields = ident.Split('!', 3)[2].Split('|');
            var user = fields[0];
            var key = RandomNumberGenerator.GetBytes(16);
            var ik = ACreqQueue.GenIVKey(key, user, users.GetValueOrDefault(user, ""));

            var reply = ACreqQueue.AESEncrypt(ik[16..], ik, PaddingMode.None)
                .Concat(key)
                .Concat(BitConverter.GetBytes((short)3291))
                .Concat(BitConverter.GetBytes(short.Parse(fields[2])))
                .Append(disabled ? (byte)0 : (byte)1)
                .Concat(BitConverter.GetBytes(minVersion))
                .Concat(Encoding.ASCII.GetBytes(idHex))
                .ToArray();
            sessions[remote + "/" + idHex] = (user, key);
            udpClient.Send(reply, reply.Length, remote);
            log.WriteLine($"Session {idHex} for {user} ({fields[1]} {fields[2]})");
        }

        // datagram: 31, random byte, IDHEX, data length (2 bytes), offset (2 bytes), data
        private void ReceiveACReq(byte[] datagram, IPEndPoint remote)
        {
            var sessionId = remote + "/" + Encoding.ASCII.GetString(datagram, 2, 4);
            var length = datagram[6] | datagram[7] << 8;
            var offset = datagram[8] | datagram[9] << 8;
            var (data, received) = incoming.GetValueOrDefault(sessionId, (new byte[length], 0));
            Buffer.BlockCopy(datagram, 10, data, offset, datagram.Length - 10);
            incoming[sessionId] = (data, received += datagram.Length - 10);
            if (received < length)
                return;

            incoming.Remove(sessionId);
            var session = sessions[sessionId];
            var ik = ACreqQueue.GenIVKey(session.Key, session.User, users.GetValueOrDefault(session.User, ""));
            var report = Encoding.UTF8.GetString(Inflate(ACreqQueue.AESDecrypt(data, ik, PaddingMode.Zeros)));

            var ack = Encoding.UTF8.GetBytes(AckCode + "|" + (sbyte)datagram[1] + sessionId[^4..]);
            udpClient.Send(ack, ack.Length, remote);
            Show($"Report from {session.User}: {report}");
        }

        private void Show(string text)
        {
            Received.Enqueue(text);
            log.WriteLine(text);
        }

        private static byte[] Inflate(byte[] data)
        {
            using var output = new MemoryStream();
            using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                zlib.CopyTo(output);
            return output.ToArray();
        }

        private void ServeHttp()
        {
            while (httpListener!.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = httpListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
                if (segments.Length == 2 && segments[0] == "anime" && int.TryParse(segments[1], out var id) && titles.TryGetValue(id, out var title))
                {
                    var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { titles = new[] { new { title } } }));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(json);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                log.WriteLine($"GET {context.Request.Url.AbsolutePath} {context.Response.StatusCode}");
                context.Response.Close();
            }
        }

        // BradaTorServer [--user=NAME:APIKEY]... [--anime=ID=TITLE]... [--udp-port=9000] [--http-port=9001] [--min-version=0] [--disabled] [--ack-code=202]
        public static void Main(string[] args)
        {
            string[] Values(string name) => args.Where(a => a.StartsWith(name + "=")).Select(a => a[(name.Length + 1)..]).ToArray();
            var httpPort = int.Parse(Values("--http-port").FirstOrDefault() ?? "9001");
            using var server = new BradaTorServer(
                Values("--user").ToDictionary(x => x.Split(':', 2)[0], x => x.Split(':', 2)[1]),
                Values("--anime").ToDictionary(x => int.Parse(x.Split('=', 2)[0]), x => x.Split('=', 2)[1]),
                int.Parse(Values("--udp-port").FirstOrDefault() ?? "9000"),
                httpPort,
                short.Parse(Values("--min-version").FirstOrDefault() ?? "0"),
                args.Contains("--disabled"),
                Console.Out)
            { AckCode = Values("--ack-code").FirstOrDefault() ?? "202" };
            Console.WriteLine($"BradaTor stand-in server: UDP localhost:{server.UdpPort}, HTTP http://localhost:{httpPort}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
