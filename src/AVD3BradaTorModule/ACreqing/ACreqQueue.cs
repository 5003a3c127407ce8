/*
 * Sends byte payloads to a remote host over UDP through a two-step exchange: an encrypted identity
 * packet, then, once the reply is verified and supplies a random key, the payload compressed,
 * AES-encrypted and split into datagrams, followed by an acknowledgement reply. Submissions are
 * chained on one continuation task, so they commit in order, and a semaphore allows at most five
 * in flight. One asynchronous receive loop matches replies to queries by a hex id at the end of
 * each reply. A one-second timer fails idle queries. OnCommitResult reports every outcome and can
 * re-queue a failed query.
 */
using AVD3BradaTorModule.Native;
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Dynamic;
using System.Security.Cryptography;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Timers;
using System.Threading.Tasks;
using Ionic.Zlib;

namespace AVD3BradaTorModule.ACreqing
{
    /// <summary>
    /// Three threads share this object's state: the commit chain, the receive callback and the
    /// timer callback. The lock on pendingACReqs guards the queue and socket re-creation, and the
    /// lock on ongoingACReqs guards the in-flight map.
    /// </summary>
    public class ACreqQueue
    {
        private static TraceSourceEx ts = new TraceSourceEx("AVDump3Lib.Acreqing.ACreqQueue");

        public IPEndPoint RemoteHost { get; private set; }
        public int LocalPort { get; private set; }
        /// <summary>
        /// Seconds of inactivity before ProcessTimeouts fails a query, because it is converted with
        /// TimeSpan.FromSeconds.
        /// </summary>
        public int Timeout { get; private set; }
        /// <summary>
        /// Lowercased in the constructor; it goes into the identity text and into every key
        /// derivation.
        /// </summary>
        public string UserName { get; private set; }
        /// <summary>
        /// Used only to derive AES keys and to hash credentials in CommitError; it is never sent as
        /// is.
        /// </summary>
        private string UserPassword { get; set; }
        public string ClientName { get; private set; }
        /// <summary>
        /// Sent in the identity text and compared exactly with the 16-bit build value in each auth
        /// reply.
        /// </summary>
        public int ClientVersion { get; private set; }
        /// <summary>
        /// Counts queued plus in-flight queries: it is incremented on enqueue and decremented only
        /// when OnCommitResult removes a query.
        /// </summary>
        public int PendingQueryCount => pendingQueryCount;
        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event EventHandler<CommitResultEventArgs> CommitResult = delegate { };

        /// <summary>
        /// Yields 1, 2, 3 and so on modulo 65535, so ids always fit the four hex digits used on the
        /// wire; the 65535th call returns 0.
        /// </summary>
        Func<int> idGen;
        /// <summary>
        /// Walks a shuffled permutation of 0 to 255; the byte index wraps after 256 calls, so the
        /// same sequence repeats.
        /// </summary>
        Func<byte> byteGen;

        /// <summary>
        /// Tail of the continuation chain; each enqueue appends one CommitACReq, so commits run one
        /// after another in submission order.
        /// </summary>
        Task commitTask = null;
        System.Timers.Timer timeoutTimer = null;
        /// <summary>
        /// Set only by Terminate; Wait blocks on it.
        /// </summary>
        ManualResetEvent hasCompleted = new(false);

        Queue<ACReq> pendingACReqs = new();
        /// <summary>
        /// In-flight queries by id, from CommitACReq until OnCommitResult removes them.
        /// </summary>
        Dictionary<int, ACReqQuery> ongoingACReqs = new();
        /// <summary>
        /// Five slots: CommitACReq takes one before dequeuing and OnCommitResult returns it when a
        /// query is removed.
        /// </summary>
        Semaphore overlappingACReqs = new(5, 5);
        /// <summary>
        /// Set by ProcessReply when the socket fails, so the next CreateClient call binds a new
        /// UdpClient before sending.
        /// </summary>
        bool createClient = false;
        UdpClient udpClient = null;
        int pendingQueryCount = 0;

        /// <summary>
        /// Computed on the first session and reused for every later one.
        /// </summary>
        string appHash, milHash;

        public bool IsDone { get; private set; } = false;

        /// <summary>
        /// Binds the UDP port and starts the timer and the receive loop at once, so UdpClient's
        /// bind error surfaces here if the port is taken.
        /// </summary>
        public ACreqQueue(IPEndPoint remoteHost, string userName, string userPassword, string clientName, int clientVersion, int timeout, int localPort = 9002)
        {
            RemoteHost = remoteHost;
            Timeout = timeout;
            UserName = userName.ToLowerInvariant();
            UserPassword = userPassword;
            ClientName = clientName;
            ClientVersion = clientVersion;
            LocalPort = localPort;

            // A trivial starting task, so the first ContinueWith has something to chain to.
            commitTask = Task.Factory.StartNew(() => { });

            byte rndIndex = 0;
            var rnd = new Random();
            // Shuffles the 256 byte values by ordering them on random keys.
            var range = Enumerable.Range(0, 256).Select(ldItem => (byte)ldItem).OrderBy(ldItem => rnd.Next()).ToArray();
            byteGen = () => { return range[rndIndex++]; };

            var nextId = 1;
            // Example: when nextId reaches 65535, 65535 % 65535 gives id 0, and the next call
            // gives 1 again.
            idGen = () => { return nextId++ % 65535; };

            timeoutTimer = new System.Timers.Timer()
            {
                Interval = 1000,
                AutoReset = true,
                Enabled = true
            };

            // Exceptions are caught here so they do not escape the timer thread.
            timeoutTimer.Elapsed += (s, e) =>
            {
                try
                {
                    ProcessTimeouts();
                }
                catch (Exception)
                {
                    ts.TraceInformation("ProcessTimeouts threw an exception");
                }
            };

            timeoutTimer.Start();

            // Uses the remote host's address family, so an IPv6 remote gets an IPv6 socket.
            udpClient = new UdpClient(LocalPort, RemoteHost.AddressFamily);
            // Arms the first receive; each ProcessReply call arms the next one.
            udpClient.BeginReceive(new AsyncCallback(ProcessReply), null);
        }

        /// <summary>
        /// A null acreqData is allowed: the query then only authenticates, and success is reported
        /// after the auth reply.
        /// </summary>
        public void QueryACReq(byte[] acreqData, object tag) => QueryACReq(new ACReq() { Data = acreqData, Tag = tag });

        /// <summary>
        /// Also used by OnCommitResult to re-queue the same ACReq on retry.
        /// </summary>
        private void QueryACReq(ACReq acreq)
        {
            using (ts.CreateActivity("QueryACReq", acreq))
            {
                lock (pendingACReqs)
                {
                    pendingACReqs.Enqueue(acreq);
                    Interlocked.Increment(ref pendingQueryCount);
                    // The continuation is appended under the same lock as the enqueue, so each
                    // queued item gets exactly one continuation that dequeues exactly one item.
                    // ContinueWith runs whether or not the previous commit faulted.
                    commitTask = commitTask.ContinueWith(task => CommitACReq());
                }
            }
        }

        private void CommitACReq()
        {
            // Blocks the whole chain while five queries are in flight. Because continuations run
            // in sequence, later commits wait until OnCommitResult releases a slot.
            overlappingACReqs.WaitOne();

            ACReq acreq = null;
            // Never empty here, because each continuation matches exactly one earlier Enqueue.
            lock (pendingACReqs) acreq = pendingACReqs.Dequeue();

            using (ts.CreateActivity("CommitACReq", true, acreq))
            {
                ACReqQuery query = null;
                lock (ongoingACReqs)
                {
                    // The id is taken under the map lock, so generating and inserting it happen in
                    // one step for concurrent commits.
                    var id = idGen();
                    ts.TraceInformation("Creating new OngoingACReqQuery Id({0})", id);
                    query = new ACReqQuery()
                    {
                        ACReq = acreq,
                        RandomByte = byteGen(),
                        Id = id,
                    };

                    ongoingACReqs.Add(query.Id, query);
                }

                using (ts.CreateActivity(nameof(ACReqQuery), query))
                {
                    ts.TraceInformation("QueryId: {0}", query.Id);
                    try
                    {
                        // Raw payloads over 128 KiB are refused before any network traffic; null
                        // data passes this check.
                        if (query.ACReq.Data != null && query.ACReq.Data.Length > 128 * 1024)
                        {
                            ts.TraceEvent(TraceEventType.Warning, 0, "Uncompressed ACReq data is larger than 128 * 1024 bytes");
                            throw new ACReqException("ACReq data is larger than 128 * 1024 bytes", ACReqExceptionStatus.TooMuchData);
                        }

                        // Only sends the identity packet; the rest of the exchange continues in
                        // ProcessReply when the server answers.
                        CreateSession(query);
                    }
                    catch (ACReqException e)
                    {
                        // A failure here still goes through OnCommitResult, which frees the
                        // semaphore slot and removes the id.
                        OnCommitResult(query, e);
                    }
                    catch (Exception e)
                    {
                        OnCommitResult(query, new ACReqException("Unhandled Exception", e, ACReqExceptionStatus.Unhandled));
                    }
                }
            }
        }

        private void CreateSession(ACReqQuery query)
        {
            try
            {
                ts.TraceInformation("Creating Program Hash");
                // Hash failures, such as a listed file missing, become a HashCreation error.
                if (appHash == null) appHash = AppHash();
                if (milHash == null) milHash = MilHash();
            }
            catch (Exception e)
            {
                ts.TraceData(TraceEventType.Error, 0, "Failed to create Hash", e);
                throw new ACReqException("Failed to create Hash", e, ACReqExceptionStatus.HashCreation);
            }


            // Example: id 26 gives "001A!<milHash>!user|client|version|<appHash>".
            var identText = query.Id.ToString("X4");
            identText += "!" + milHash + "!" + UserName + "|" + ClientName + "|" + ClientVersion.ToString() + "|" + appHash;

            var identPlain = Encoding.UTF8.GetBytes(identText);

            byte[] ident;
            try
            {
                // Encrypted with the fixed IV and key from the parameterless GenIVKey, with PKCS7
                // padding.
                ident = AESEncrypt(identPlain, GenIVKey(), PaddingMode.PKCS7);
            }
            catch (Exception e)
            {
                ts.TraceData(TraceEventType.Error, 0, "Failed to create encrypted Ident", e);
                throw new ACReqException("Failed to create encrypted Ident", e, ACReqExceptionStatus.Encryption);
            }

            // Packet layout: lead byte 11, then the query's random byte, then the ciphertext.
            byte[] taggedIdent = new byte[] { 11, query.RandomByte }.Concat(ident).ToArray();

            try
            {
                // Re-creates the socket first if the receive loop flagged a failure.
                CreateClient();
                udpClient.Send(taggedIdent, taggedIdent.Length, RemoteHost);
                ts.TraceInformation("Session request sent");
            }
            catch (Exception e)
            {
                ts.TraceData(TraceEventType.Error, 0, "Failed to send session request", e);
                throw new ACReqException("Failed to send auth packet", e, ACReqExceptionStatus.PacketSend);
            }
        }

        /// <summary>
        /// Does nothing unless a failure was flagged. It uses the same lock that ProcessReply holds
        /// when it closes the socket, so closing and re-creating cannot interleave.
        /// </summary>
        private void CreateClient()
        {
            lock (pendingACReqs)
            {
                if (!createClient)
                    return;
                udpClient = new UdpClient(LocalPort, RemoteHost.AddressFamily);
                udpClient.BeginReceive(new AsyncCallback(ProcessReply), null);
                createClient = false;
            }
        }

        /// <summary>
        /// SHA-1 over the listed files concatenated in exactly this order; renaming, adding or
        /// reordering an entry changes the hash sent in every identity.
        /// </summary>
        public static string AppHash()
        {
            return AppHash(
                "AVD3BradaTorModule.dll",
                "AVDump3CL.dll",
                "AVDump3CL.exe",
                "AVDump3CL.runtimeconfig.json",
                "AVDump3CL",
                "AVDump3Lib.dll",
                "AVDump3NativeLib-aarch64.so",
                "AVDump3NativeLib-x64.so",
                "AVDump3NativeLib.dll",
                "AVDump3UI.dll",
                "BXmlLib.dll",
                "ExtKnot.StringInvariants.dll",
                "Microsoft.CodeAnalysis.CSharp.dll",
                "Microsoft.CodeAnalysis.CSharp.Scripting.dll",
                "Microsoft.CodeAnalysis.dll",
                "Microsoft.CodeAnalysis.Scripting.dll",
                "Microsoft.Extensions.DependencyInjection.Abstractions.dll",
                "Microsoft.Extensions.DependencyInjection.dll",
                "Microsoft.Extensions.Logging.Abstractions.dll",
                "Microsoft.Extensions.Logging.dll",
                "Microsoft.Extensions.Options.dll",
                "Microsoft.Extensions.Primitives.dll",
                "Serilog.dll",
                "Serilog.Extensions.Logging.dll"
            );
        }
        /// <summary>
        /// Same hashing applied to the media library files; the result goes into the identity text
        /// as the middle field.
        /// </summary>
        public static string MilHash()
        {
            return AppHash(
                "MediaInfo-aarch64.so",
                "MediaInfo-x64.so",
                "MediaInfo.dll"
            );
        }

        /// <summary>
        /// Re-arms the receive before parsing, so a malformed reply does not stop the listening
        /// loop.
        /// </summary>
        private void ProcessReply(IAsyncResult ar)
        {
            using (ts.CreateActivity("ProcessReply"))
            {
                // Placeholder that EndReceive overwrites with the sender's endpoint.
                IPEndPoint remoteHost = new IPEndPoint(0, 0);

                byte[] response = null;
                try
                {
                    ts.TraceInformation("Retrieving Data");
                    response = udpClient.EndReceive(ar, ref remoteHost);

                    ts.TraceInformation("Listen for next Message");
                    udpClient.BeginReceive(new AsyncCallback(ProcessReply), null);
                }
                catch (ObjectDisposedException)
                {
                    ts.TraceInformation("UDPClient Disposed");
                    // The loop is not re-armed here; the next send re-creates the socket through
                    // CreateClient.
                    createClient = true;
                    return;
                }
                catch (SocketException)
                {
                    // Closes and flags under the lock CreateClient uses.
                    lock (pendingACReqs)
                    {
                        udpClient.Close();
                        createClient = true;
                    }

                    ts.TraceInformation("UDPClient Disposed");
                    return;
                }
                catch (Exception e)
                {
                    ts.TraceEvent(TraceEventType.Error, 0, "Failed to receive reply due to unexpected reason", e);
                    return;
                }

                var queryId = 0;
                try
                {
                    ts.TraceInformation("Parsing tag");
                    // The last four bytes are the query id as ASCII hex, for example "001A" gives
                    // 26. A reply shorter than four bytes throws and is reported as PacketFormat.
                    queryId = int.Parse(Encoding.ASCII.GetString(response, response.Length - 4, 4), System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception e)
                {
                    ts.TraceEvent(TraceEventType.Error, 0, "Failed to parse tag", e);
                    // With a null query, listeners get a null Tag; no slot is freed and no retry
                    // is possible.
                    OnCommitResult(null, new ACReqException("Could not parse Id", e, ACReqExceptionStatus.PacketFormat));
                    return;
                }

                ts.TraceInformation("Retrieving Query Id({0})", queryId);
                ACReqQuery query = null;
                lock (ongoingACReqs)
                {
                    // A miss means the query already finished or timed out; late replies end up
                    // here.
                    if (!ongoingACReqs.TryGetValue(queryId, out query))
                    {
                        ts.TraceEvent(TraceEventType.Warning, 0, "Id not found");
                        OnCommitResult(null, new ACReqException("Id not found", ACReqExceptionStatus.UnknownId));
                        return;
                    }
                }

                ts.TraceInformation("Executing Action Id({0})", queryId);
                using (ts.CreateActivity(nameof(ACReqQuery), query))
                {
                    // Refreshing this makes the timeout measure idle time since the last reply
                    // rather than total time.
                    query.LastActivityOn = DateTime.Now;
                    bool notifyListeners = false;
                    try
                    {
                        // A query's first reply is the auth reply; once data is sent, the next
                        // reply is the ACK.
                        if (!query.IsAuthenticated)
                        {
                            var rndKey = ProcessAuth(query, response);
                            // With no payload, success is reported right after authentication and
                            // nothing is sent.
                            if (query.ACReq.Data != null)
                            {
                                // Set before SendACReq, so the next reply for this id is handled
                                // as an ACK.
                                query.IsAuthenticated = true;
                                SendACReq(query, rndKey);
                            }
                            else
                            {
                                ts.TraceInformation("No ACReq Data. Notify Listeners of successful Authentication");
                                notifyListeners = true;
                            }
                        }
                        else
                        {
                            ProcessACK(query, response);
                            notifyListeners = true;
                        }
                    }
                    catch (ACReqException e)
                    {
                        OnCommitResult(query, e);
                        notifyListeners = false;
                    }
                    catch (Exception e)
                    {
                        OnCommitResult(query, new ACReqException("Unhandled Exception", e, ACReqExceptionStatus.Unhandled));
                        notifyListeners = false;
                    }

                    // Success is reported only when no exception occurred; failures were already
                    // reported in the catch blocks.
                    if (notifyListeners)
                        OnCommitResult(query);
                }
            }
        }

        /// <summary>
        /// Reply layout: bytes 0-15 are the encrypted check value and bytes 16-31 the random key. A
        /// trailer then holds, counted from the end, an int16 client id at -11, an int16 build at
        /// -9, an enabled flag at -7 and an int16 minimum version at -6, and the last four bytes
        /// hold the hex id.
        /// </summary>
        private byte[] ProcessAuth(ACReqQuery query, byte[] reply)
        {
            // At least 36 bytes are needed for the two 16-byte blocks plus the four-byte id.
            if (reply.Length < 4 + 32)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Auth reply too short");
                throw new ACReqException("Auth reply too short", ACReqExceptionStatus.PacketFormat);
            }

            byte[] decResponse;

            byte[] hash = new byte[16];
            byte[] hashResponse = new byte[16];
            byte[] rndKey = new byte[16];

            ts.TraceInformation("Copying DataBlocks");
            System.Buffer.BlockCopy(reply, 0, hashResponse, 0, 16);
            System.Buffer.BlockCopy(reply, 16, rndKey, 0, 16);

            ts.TraceInformation("Decrypting remote hash");
            try
            {
                // The expected value is the key half of the derived key, which is the MD5 output.
                // The server's block is decrypted with that same key and no padding; they match
                // only if both sides used the same random key, user name and password.
                System.Buffer.BlockCopy(GenIVKey(rndKey, UserName, UserPassword), 16, hash, 0, 16);
                decResponse = AESDecrypt(hashResponse, GenIVKey(rndKey, UserName, UserPassword), PaddingMode.None);
            }
            catch (CryptographicException e)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Failed to decrypt server response", e);
                throw new ACReqException("Failed to decrypt server response", e, ACReqExceptionStatus.PacketFormat);
            }

            short clientId = BitConverter.ToInt16(reply, reply.Length - 11);
            // Only these two client ids are accepted.
            if (clientId != 3291 && clientId != 3271)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Received wrong client id");
                throw new ACReqException("Received wrong client id", ACReqExceptionStatus.PacketFormat);
            }

            // The build must equal ClientVersion exactly, not merely be newer.
            if (BitConverter.ToInt16(reply, reply.Length - 11 + 2) != ClientVersion)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Received wrong client build");
                throw new ACReqException("Received wrong client build", ACReqExceptionStatus.PacketFormat);
            }

            // Read before the flag check, so the disabled message can name the version to use.
            var minClientVersion = BitConverter.ToInt16(reply, reply.Length - 11 + 5);
            // Any flag value other than 1 means the client is disabled.
            if (reply[reply.Length - 11 + 4] != 1)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Client has been disabled: Use {0} instead", minClientVersion);
                throw new ACReqException($"Client has been disabled: Use {minClientVersion} instead", ACReqExceptionStatus.DisabledClientVersion);
            }

            // Raised only for auth-only queries; a query carrying data still goes ahead with an
            // older version.
            if (minClientVersion > ClientVersion && query.ACReq.Data == null)
            {
                ts.TraceEvent(TraceEventType.Warning, 0, "Client is outdated: Please switch to {0}", minClientVersion);
                throw new ACReqException($"Client is outdated: Please switch to {minClientVersion}", ACReqExceptionStatus.OutdatedClient);
            }

            ts.TraceInformation("Comparing hashes");
            // Checked last, so client and version errors are reported before credential errors.
            if (!hash.SequenceEqual(decResponse))
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Wrong Username or API Key");
                throw new ACReqException("Wrong Username or API Key", ACReqExceptionStatus.WrongUsernameOrApiKey);
            }

            ts.TraceInformation("Authentication successful");
            // SendACReq uses this key to derive the payload's encryption key.
            return rndKey;
        }

        private void SendACReq(ACReqQuery query, byte[] rndKey)
        {
            byte[] comData = query.ACReq.Data;
            try
            {
                ts.TraceInformation("Compressing Data");
                comData = Compress(comData);
            }
            catch (Exception e)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Failed to compress Data", e);
                throw new ACReqException("Failed to compress Data", e, ACReqExceptionStatus.Compression);
            }

            // A second limit, applied after compression: 96 KiB of compressed data.
            if (comData.Length > 96 * 1024)
            {
                ts.TraceEvent(TraceEventType.Warning, 0, "Compressed ACReq data is larger than 96 * 1024 bytes");
                throw new ACReqException("Compressed ACReq data is larger than 96 * 1024 bytes", ACReqExceptionStatus.TooMuchData);
            }

            try
            {
                ts.TraceInformation("Encrypting Data");
                // Zeros padding rounds the ciphertext up to a multiple of 16, and the length
                // header carries that padded length.
                comData = AESEncrypt(comData, GenIVKey(rndKey, UserName, UserPassword), PaddingMode.Zeros);
            }
            catch (Exception e)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Failed to encrypt compressed Data", e);
                throw new ACReqException("Failed to encrypt compressed Data", e, ACReqExceptionStatus.Encryption);
            }

            try
            {
                var sessionHex = Encoding.ASCII.GetBytes(query.Id.ToString("X4"));

                // A 10-byte header plus up to 1390 payload bytes per datagram; the buffer is
                // reused for every chunk.
                var creqData = new byte[1400];

                // packet type
                creqData[0] = 31;

                // rand
                creqData[1] = query.RandomByte;

                // session
                creqData[2] = sessionHex[0];
                creqData[3] = sessionHex[1];
                creqData[4] = sessionHex[2];
                creqData[5] = sessionHex[3];

                // data length
                creqData[6] = (byte)comData.Length;
                // Length as two bytes, low byte first.
                creqData[7] = (byte)((uint)comData.Length >> 8);

                int sendPos = 0;
                // Ceiling division: 3000 bytes gives (2999 + 1390) / 1390 = 3 datagrams of 1390,
                // 1390 and 220 bytes.
                ts.TraceInformation("Sending {0} Datagram(s) with total size of {1} bytes", (comData.Length - 1 + (creqData.Length - 10)) / (creqData.Length - 10), comData.Length);

                while (sendPos != comData.Length)
                {
                    // This chunk's offset into the ciphertext, low byte first, so the receiver can
                    // place each chunk.
                    creqData[8] = (byte)((uint)sendPos << 0);
                    creqData[9] = (byte)((uint)sendPos >> 8);
                    int sendSize = Math.Min(creqData.Length - 10, comData.Length - sendPos);
                    System.Buffer.BlockCopy(comData, sendPos, creqData, 10, sendSize);
                    // Only the header and this chunk are sent, so leftover bytes from the previous
                    // chunk in the buffer are not transmitted.
                    udpClient.Send(creqData, 10 + sendSize, RemoteHost);
                    ts.TraceInformation("Datagram of 10 + {0} bytes with offset {1} sent", sendSize, sendPos);
                    sendPos += sendSize;
                }
                ts.TraceInformation("All datagrams sent");
            }
            catch (Exception e)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "Failed to send creq", e);
                throw new ACReqException("Failed to send creq", e, ACReqExceptionStatus.PacketSend);
            }
        }

        /// <summary>
        /// The reply text, minus its trailing four-byte id, is expected as "code|session|...". The
        /// session field is checked before the code, and only "202" counts as accepted.
        /// </summary>
        private void ProcessACK(ACReqQuery query, byte[] reply)
        {
            string response = Encoding.UTF8.GetString(reply, 0, reply.Length - 4);

            ts.TraceInformation("Checking ACK");
            if (response.Contains('|'))
            {
                string[] parts = response.Split('|');
                bool isAccepted = parts[0].Equals("202");
                // Splitting on a present '|' always yields at least two parts. The session parses
                // as a signed byte and negatives gain 256, so "-56" becomes 200 and must equal
                // RandomByte.
                if (!sbyte.TryParse(parts[1], out sbyte session) || (session < 0 ? session + 256 : session) != query.RandomByte)
                {
                    ts.TraceEvent(TraceEventType.Error, 0, "Invalid reply message");
                    throw new ACReqException("Session does not match query session", ACReqExceptionStatus.SessionMismatch);
                }
                if (!isAccepted)
                {
                    ts.TraceEvent(TraceEventType.Error, 0, "Error response code {0}", parts[0]);
                    throw new ACReqException("Error response code " + parts[0], ACReqExceptionStatus.ErrorResponse);
                }
            }
            else
            {
                ts.TraceEvent(TraceEventType.Error, 0, "No seperators found");
                throw new ACReqException("Invalid reply message", ACReqExceptionStatus.PacketFormat);
            }

            ts.TraceInformation("ACK successful");
        }

        /// <summary>
        /// The timer stops for the run and restarts afterwards, so runs never overlap even if
        /// notifying listeners is slow.
        /// </summary>
        private void ProcessTimeouts()
        {
            timeoutTimer.Stop();
            try
            {
                using (ts.CreateActivity("ProcessTimeouts", true, timeoutTimer))
                {
                    ACReqQuery[] queries = null;
                    lock (ongoingACReqs)
                    {
                        // The snapshot is taken under the lock; listeners are notified outside it,
                        // because OnCommitResult takes the lock itself.
                        queries = ongoingACReqs.Values.ToArray();
                    }

                    ts.TraceInformation("Iterating ongoing queries");

                    // Example: with Timeout 30, any query whose last activity is older than 30
                    // seconds before now is failed.
                    var timeoutTime = DateTime.Now.Subtract(TimeSpan.FromSeconds(Timeout));
                    foreach (var query in queries)
                    {
                        if (query.LastActivityOn < timeoutTime)
                        {
                            ts.TraceInformation("Timed out query found. Notifying listeners");
                            using (ts.CreateActivity(nameof(ACReqQuery), query))
                            {
                                ts.TraceEvent(TraceEventType.Warning, 0, "Timed out query found. Notifying listeners");
                                // Goes through OnCommitResult, which removes the id; a reply
                                // arriving later is then reported as UnknownId.
                                OnCommitResult(query, new ACReqException(ACReqExceptionStatus.Timeout));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ts.TraceEvent(TraceEventType.Error, 0, "ProcessTimeouts threw an error", e);
            }
            timeoutTimer.Start();
        }

        /// <summary>
        /// Removing the id is the gate: when the timer and a reply report the same query, only the
        /// first caller gets past the Remove. The slot is therefore released, and the count
        /// decremented, once per query.
        /// </summary>
        private void OnCommitResult(ACReqQuery query, ACReqException exception = null)
        {
            if (query != null)
            {
                ts.TraceInformation("Removing Query from list");
                lock (query)
                {
                    lock (ongoingACReqs)
                    {
                        if (!ongoingACReqs.Remove(query.Id))
                        {
                            ts.TraceEvent(TraceEventType.Warning, 0, "Already removed from list. (Racecondition between ProcessTimeouts and ProcessReply)");
                            return;
                        }
                    }
                }

                overlappingACReqs.Release();
                Interlocked.Decrement(ref pendingQueryCount);

                try
                {
                    ts.TraceInformation("Notify listeners about finished query");
                    var e = new CommitResultEventArgs(query.ACReq.Tag, exception);
                    // Listeners run synchronously on the reporting thread: the commit chain, the
                    // receive callback or the timer.
                    CommitResult(this, e);

                    // Only failures can be retried. The same ACReq is queued again and gets a
                    // fresh id and random byte when it commits.
                    if (exception != null && e.Retry)
                    {
                        ts.TraceInformation("Retrying failed query");
                        // QueryACReq takes this lock again on the same thread, which Monitor
                        // allows.
                        lock (pendingACReqs)
                        {
                            using (ts.CreateActivity("QueryACReq", true, query.ACReq))
                            {
                                ts.TraceInformation("Retry of a failed query");
                                QueryACReq(query.ACReq);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A listener's exception is logged and swallowed, so the thread that reported
                    // the result keeps running.
                    ts.TraceEvent(TraceEventType.Error, 0, $"{nameof(CommitResult)} listener threw an error", e);
                }
            }
            else
            {
                ts.TraceInformation("Query is null, reporting error");
                // Errors not tied to a query reach listeners with a null Tag and cannot be
                // retried.
                CommitResult(this, new CommitResultEventArgs(null, exception));
            }
        }

        /// <summary>
        /// Sets hasCompleted so Wait returns, then closes the socket, which ends the pending
        /// receive.
        /// </summary>
        private void Terminate()
        {
            ts.TraceInformation("Disposing Timer");
            timeoutTimer.Dispose();
            ts.TraceInformation("Signal WaitHandle");
            hasCompleted.Set();
            ts.TraceInformation("Dispose UDPClient");
            udpClient.Close();
            IsDone = true;
        }

        /// <summary>
        /// Blocks until Terminate runs.
        /// </summary>
        public void Wait() => hasCompleted.WaitOne();

        /// <summary>
        /// Sent outside the queue and without the auth exchange. The packet is bytes 7 and 0, then
        /// the zlib output of "client|version|user|MD5hex|code|" followed by the data. A send
        /// failure is rethrown to the caller.
        /// </summary>
        public void CommitError(byte[] data, string errorCode)
        {
            using (ts.CreateActivity("CommitError"))
            {
                // Uppercase hex of MD5 over the user name plus password, with the dashes removed:
                // 32 characters.
                var hashedCredentials = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(UserName + UserPassword))).Replace("-", "");

                var errorHeader = ClientName + "|" + ClientVersion.ToString() + "|" + UserName + "|" + hashedCredentials + "|" + errorCode + "|";
                ts.TraceInformation("Committing Exception to {0}", RemoteHost);
                byte[] packet = new byte[] { 7, 0 }.Concat(Compress(Encoding.UTF8.GetBytes(errorHeader).Concat(data).ToArray())).ToArray();
                try
                {
                    CreateClient();
                    udpClient.Send(packet, packet.Length, RemoteHost);
                    ts.TraceInformation("Error committed");
                }
                catch (Exception e)
                {
                    ts.TraceData(TraceEventType.Error, 0, "Committing exception failed", e);
                    throw new Exception("Failed to send error packet", e);
                }
            }
        }

        /// <summary>
        /// Per-attempt state; a retry builds a new one around the same ACReq.
        /// </summary>
        class ACReqQuery
        {
            public int Id;
            public byte RandomByte;
            public bool IsAuthenticated;
            public ACReq ACReq;
            /// <summary>
            /// Starts at creation, so a query that never gets a reply times out Timeout seconds
            /// after its commit.
            /// </summary>
            public DateTime LastActivityOn = DateTime.Now;
        }

        /// <summary>
        /// The caller's payload and tag, unchanged across retries.
        /// </summary>
        class ACReq
        {
            public byte[] Data;
            public object Tag;
        }

        internal static string AppPath =>
            Path.GetDirectoryName(ExecPath);
        internal static string ExecPath =>
            Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Relative paths resolve against the executing assembly's directory; File.ReadAllBytes
        /// throws if a file is missing. The files are concatenated, hashed with SHA-1 and written
        /// as 40 uppercase hex digits; byte 0x0A becomes "0a", is padded and then uppercased to
        /// "0A".
        /// </summary>
        internal static string AppHash(params string[] filePaths)
        {
            var hash = Combine(filePaths.Select(ldPath =>
            {
                var absPath = Path.IsPathRooted(ldPath) ? ldPath : Path.Combine(AppPath, ldPath);
                return File.ReadAllBytes(absPath);
            }));

            SHA1 sha1 = new SHA1Managed();
            hash = sha1.ComputeHash(hash);

            return string.Concat(hash.Select(ldByte => Convert.ToString(ldByte, 16).PadLeft(2, '0'))).ToUpper();
        }

        internal static byte[] Combine(params byte[][] arrays)
        {
            return Combine((IEnumerable<byte[]>)arrays);
        }

        /// <summary>
        /// Sizes the result from the total length, then copies each array in sequence order.
        /// </summary>
        internal static byte[] Combine(IEnumerable<byte[]> arrays)
        {
            int offset = 0;
            byte[] ret = new byte[arrays.Sum(x => x.Length)];
            foreach (byte[] data in arrays)
            {
                System.Buffer.BlockCopy(data, 0, ret, offset, data.Length);
                offset += data.Length;
            }
            return ret;
        }

        /// <summary>
        /// Returns 32 bytes: the IV is a fixed run of 16 '6' characters, and the key is MD5(rndKey,
        /// password, rndKey, user name, rndKey). Any change to that order breaks agreement with the
        /// server.
        /// </summary>
        internal static byte[] GenIVKey(byte[] rndKey, string uName, string uPassword)
        {
            byte[] ik = new byte[32];
            System.Buffer.BlockCopy(Encoding.UTF8.GetBytes("".PadLeft(16, '6')), 0, ik, 0, 16);
            byte[] uNameBytes = Encoding.UTF8.GetBytes(uName);
            byte[] uPasswordBytes = Encoding.UTF8.GetBytes(uPassword);
            MD5 hash = MD5.Create();
            hash.Initialize();
            hash.TransformBlock(rndKey, 0, rndKey.Length, null, 0);
            hash.TransformBlock(uPasswordBytes, 0, uPasswordBytes.Length, null, 0);
            hash.TransformBlock(rndKey, 0, rndKey.Length, null, 0);
            hash.TransformBlock(uNameBytes, 0, uNameBytes.Length, null, 0);
            hash.TransformFinalBlock(rndKey, 0, rndKey.Length);
            System.Buffer.BlockCopy(hash.Hash, 0, ik, 16, 16);
            return ik;
        }

        /// <summary>
        /// Returns the same bytes on every call. The loop fills the key half, bytes 16-31, from the
        /// recurrence and copies into the IV half only values already written, so bytes 0-7 stay
        /// zero and bytes 8-15 mirror bytes 23 down to 16.
        /// </summary>
        internal static byte[] GenIVKey()
        {
            byte[] ik = new byte[32];
            int num = 134;
            for (int index = 0; index < 16; ++index)
            {
                num = (num * 255 + 1) % 99;
                ik[index + 16] = (byte)num;
                ik[index] = ik[31 - index];
            }
            return ik;
        }

        /// <summary>
        /// Takes the IV from the first 16 bytes of ik and the key from the last 16, giving AES-128
        /// in the default CBC mode.
        /// </summary>
        internal static byte[] AESEncrypt(byte[] b, byte[] ik, PaddingMode pm)
        {
            byte[] IV = new byte[16];
            byte[] Key = new byte[16];
            System.Buffer.BlockCopy(ik, 0, IV, 0, 16);
            System.Buffer.BlockCopy(ik, 16, Key, 0, 16);

            if (b == null) throw new ArgumentNullException("plainText");
            if ((Key == null) || (Key.Length == 0)) throw new ArgumentNullException("Key");
            if ((IV == null) || (IV.Length == 0)) throw new ArgumentNullException("IV");

            MemoryStream msEncrypt = null;
            CryptoStream csEncrypt = null;
            RijndaelManaged aesAlg = null;
            try
            {
                aesAlg = new RijndaelManaged
                {
                    Key = Key,
                    IV = IV,
                    Padding = pm
                };

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                msEncrypt = new MemoryStream();
                csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
                csEncrypt.Write(b, 0, b.Length);
            }
            finally
            {
                csEncrypt?.Close();
                msEncrypt?.Close();
                aesAlg?.Clear();
            }

            // Read after the finally block, because closing the CryptoStream writes the final
            // padded block; MemoryStream.ToArray still works after Close.
            return msEncrypt.ToArray();
        }

        /// <summary>
        /// Uses the same IV and key split as AESEncrypt. It reads once and trims the buffer to the
        /// bytes returned; with no padding, a 16-byte input yields 16 bytes.
        /// </summary>
        internal static byte[] AESDecrypt(byte[] b, byte[] ik, PaddingMode pm)
        {
            byte[] IV = new byte[16];
            byte[] Key = new byte[16];
            System.Buffer.BlockCopy(ik, 0, IV, 0, 16);
            System.Buffer.BlockCopy(ik, 16, Key, 0, 16);

            if ((b == null) || (b.Length == 0)) throw new ArgumentNullException("b");
            if ((Key == null) || (Key.Length == 0)) throw new ArgumentNullException("Key");
            if ((IV == null) || (IV.Length == 0)) throw new ArgumentNullException("Key");

            MemoryStream msDecrypt = null;
            CryptoStream csDecrypt = null;
            RijndaelManaged aesAlg = null;
            var srDecrypt = new byte[b.Length];
            try
            {
                aesAlg = new RijndaelManaged
                {
                    Key = Key,
                    IV = IV,
                    Padding = pm
                };

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                msDecrypt = new MemoryStream(b);
                csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);

                srDecrypt = new byte[b.Length];
                int readLen = csDecrypt.Read(srDecrypt, 0, srDecrypt.Length);
                Array.Resize(ref srDecrypt, readLen);
            }
            catch (CryptographicException)
            {
                csDecrypt = null;
                msDecrypt = null;
                aesAlg = null;
                throw;
            }
            finally
            {
                csDecrypt?.Close();
                msDecrypt?.Close();
                aesAlg?.Clear();
            }

            return srDecrypt;
        }

        internal static byte[] Compress(byte[] b)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms readable after the zlib stream is disposed; disposing it
                // writes the final block, so ToArray runs after the using ends.
                using (var compress = new ZlibStream(ms, CompressionMode.Compress, CompressionLevel.BestCompression, true))
                {
                    compress.Write(b, 0, b.Length);
                    compress.Flush();
                }
                b = ms.ToArray();
            }
            return b;
        }

        internal static byte[] Decompress(byte[] b)
        {
            // Output is limited to what a single Read returns into a 200 KiB buffer.
            var buffer = new byte[204800];
            using (var compressedMS = new MemoryStream(b))
            {
                // Skip Zlib Header?
                compressedMS.Position = 2;
                using (var compress = new ZlibStream(compressedMS, CompressionMode.Decompress, true))
                {
                    var len = compress.Read(buffer, 0, buffer.Length);
                    Array.Resize(ref buffer, len);
                }
            }
            return buffer;
        }

        ~ACreqQueue()
        {
            ts.Close();
        }
    }
}
