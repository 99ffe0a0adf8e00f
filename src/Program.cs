/*
 * Reads a DPAPI-protected credential naming a pipe and a token, connects to that pipe as a client,
 * and relays its binary frames to stdout as length-prefixed JSON messages. Main loops over
 * sessions with exponential backoff, and RunSession reads the credential afresh, connects and
 * sends the token. RunSession then runs ReadLoop on the calling thread while a background
 * Heartbeat thread writes control frames through the same Session, whose lock serialises the two
 * writers. A separate thread watches stdin and ends the process when it reaches end of stream. The
 * volatile shuttingDown flag is the shared stop signal every loop checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// zenvevik-relay.exe: joins a named pipe and relays its frames to stdout.
//
// The credential file (credential.bin, next to this exe) is JSON {"v":1,"blob":"<base64>"},
// where blob is DPAPI-protected (CurrentUser scope, fixed entropy) UTF-8 JSON holding
// {"v":1,"token":...,"pipe":...}. Each session reads it again, connects to the pipe, sends
// the token, and then turns PCM and start/stop frames into length-prefixed JSON on stdout.
// The process exits when stdin closes.
static class Relay
{
    // Any failure to read or validate the credential file means no credential: back off and retry.
    const string CredentialBasename = "credential.bin";
    const int CredentialFileVersion = 1;
    /// <summary>
    /// Passed as the entropy to Unprotect, so it must equal the bytes used when the blob was
    /// protected; otherwise Unprotect throws CryptographicException and ReadCredential returns
    /// null.
    /// </summary>
    const string DpapiEntropy = "zenvevik-relay-credential-v1";

    const int TokenHexChars = 64;
    const string PipePathPrefix = @"\\.\pipe\";
    const int HeartbeatIntervalMs = 5000;
    const uint FrameMagic = 0x44505631;   // ASCII "DPV1"
    const byte FrameVersion = 1;
    /// <summary>
    /// Header layout: bytes 0-3 magic (big-endian), 4 version, 5 type, 6-7 reserved and required to
    /// be zero, 8-11 payload length (big-endian).
    /// </summary>
    const int HeaderBytes = 12;
    const byte TypePcm = 0;
    const byte TypeControl = 1;
    const byte ControlHeartbeat = 0;
    const byte ControlStart = 1;
    const byte ControlStop = 2;
    /// <summary>
    /// Caps a single frame's payload; ReadLoop also uses it as the accumulator's starting size.
    /// </summary>
    const int MaxPayloadBytes = 65536;

    const int BackoffMinMs = 250;
    const int BackoffMaxMs = 5000;
    const int ConnectTimeoutMs = 250;

    /// <summary>
    /// Volatile because the stdin watcher sets it while the session, read and heartbeat loops poll
    /// it on other threads.
    /// </summary>
    static volatile bool shuttingDown = false;
    /// <summary>
    /// Only the main session thread calls Note, so this needs no locking.
    /// </summary>
    static string lastNote;

    static int Main()
    {
        var stdout = Console.OpenStandardOutput();

        // Watch stdin: when it closes, the process exits.
        var stdin = Console.OpenStandardInput();
        new Thread(() => WatchStdin(stdin)) { IsBackground = true }.Start();

        // On repeated failures the sleeps run 250, 500, 1000, 2000, 4000, then stay at 5000 ms.
        int backoff = BackoffMinMs;
        while (!shuttingDown)
        {
            // A completed session resets the backoff, but the loop still sleeps 250 ms before
            // reconnecting.
            if (RunSession(stdout))
            {
                backoff = BackoffMinMs;
            }
            if (shuttingDown)
            {
                break;
            }
            Thread.Sleep(backoff);
            backoff = Math.Min(backoff * 2, BackoffMaxMs);
        }
        return 0;
    }

    static void WatchStdin(Stream stdin)
    {
        var scratch = new byte[4096];
        try
        {
            // Input is discarded; only end of stream or a read error matters.
            while (stdin.Read(scratch, 0, scratch.Length) > 0) { }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        shuttingDown = true;

        // Exits outright, since the main thread may be blocked in a pipe read and would not see
        // the flag otherwise.
        Environment.Exit(0);
    }

    // Returns true if a session ran to completion (resets the backoff).
    static bool RunSession(Stream stdout)
    {
        // The credential file is read again before each pipe session so changes to it are picked up.
        Credential credential = ReadCredential();
        if (credential == null)
        {
            Note("credential unavailable");
            return false;
        }
        string pipeName = PipeNameFromPath(credential.Pipe);
        if (pipeName == null)
        {
            Note("credential is not in a shape this relay understands");
            return false;
        }

        using (var pipe = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            try
            {
                // A short timeout keeps each attempt quick; when the server is absent this returns
                // false and Main's backoff spaces out the retries.
                pipe.Connect(ConnectTimeoutMs);
            }
            catch (TimeoutException) { Note("waiting for Zenvevik"); return false; }
            catch (IOException) { Note("waiting for Zenvevik"); return false; }

            var token = Encoding.ASCII.GetBytes(credential.Token);
            // Encoding.ASCII maps each character to one byte, substituting '?' for non-ASCII ones,
            // so this checks for exactly 64 characters.
            if (token.Length != TokenHexChars)
            {
                Note("credential is not in a shape this relay understands");
                return false;
            }

            var session = new Session(pipe);
            try
            {
                session.Write(token, 0, token.Length);
            }
            catch (IOException) { return false; }
            Note("connected");

            // Started only after the token is written, so a heartbeat frame never reaches the
            // server before the token.
            new Thread(() => Heartbeat(session)) { IsBackground = true }.Start();

            try
            {
                ReadLoop(session, stdout);
            }
            finally
            {
                // Marks the session dead so the heartbeat thread stops; the using block then
                // disposes the pipe, and a write in flight fails with an exception the heartbeat
                // catches.
                session.Close();
            }
            // Any session that connected and sent its token counts as completed, however ReadLoop
            // ended.
            return true;
        }
    }

    static void Heartbeat(Session session)
    {
        byte[] beat = EncodeControl(ControlHeartbeat);
        while (session.Alive && !shuttingDown)
        {
            // Sleeps first, so the first heartbeat goes out five seconds after connecting.
            Thread.Sleep(HeartbeatIntervalMs);
            // Checked again because the session may have closed during the sleep.
            if (!session.Alive || shuttingDown)
            {
                break;
            }
            try
            {
                session.Write(beat, 0, beat.Length);
            }
            catch (IOException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }
        }
    }

    static void ReadLoop(Session session, Stream stdout)
    {
        // Holds bytes across reads so frames split over several reads can be reassembled.
        var acc = new byte[MaxPayloadBytes];
        int accLen = 0;
        var scratch = new byte[16384];

        while (!shuttingDown)
        {
            int n;
            try
            {
                n = session.Read(scratch, 0, scratch.Length);
            }
            catch (IOException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
            if (n <= 0)
            {
                return;                 // peer closed the pipe
            }
            if (accLen + n > acc.Length)
            {
                // Needed when leftover bytes of a partial frame plus a new read exceed the buffer,
                // since one frame can be up to 65548 bytes including its header.
                Array.Resize(ref acc, Math.Max(acc.Length * 2, accLen + n));
            }
            Buffer.BlockCopy(scratch, 0, acc, accLen, n);
            accLen += n;

            int off = 0;
            // Parses every complete frame in the buffer; off marks the start of the next unparsed
            // frame.
            while (accLen - off >= HeaderBytes)
            {
                if (ReadUInt32BE(acc, off) != FrameMagic)
                {
                    Note("frame desync");
                    return;
                }
                if (acc[off + 4] != FrameVersion)
                {
                    Note("frame desync");
                    return;
                }
                if (ReadUInt16BE(acc, off + 6) != 0)
                {
                    Note("frame desync");
                    return;
                }
                byte type = acc[off + 5];
                uint length = ReadUInt32BE(acc, off + 8);
                if (length > MaxPayloadBytes)
                {
                    Note("frame desync");
                    return;
                }
                // For example, with 40 bytes left and a PCM header announcing 100 payload bytes,
                // 28 < 100, so the loop waits for the next read.
                if (accLen - off - HeaderBytes < length)
                {
                    break;              // partial frame: wait for more bytes
                }

                int payload = off + HeaderBytes;
                if (type == TypePcm)
                {
                    EmitPcm(stdout, acc, payload, (int)length);
                }
                else if (type == TypeControl && length == 1)
                {
                    byte code = acc[payload];
                    if (code == ControlStart)
                    {
                        EmitMessage(stdout, "{\"t\":\"start\"}");
                    }
                    else if (code == ControlStop)
                    {
                        EmitMessage(stdout, "{\"t\":\"stop\"}");
                    }
                }
                else
                {
                    Note("frame desync");
                    return;
                }

                off += HeaderBytes + (int)length;
            }

            if (off > 0)
            {
                // Moves the unparsed tail to the front so the next read appends directly after it.
                Buffer.BlockCopy(acc, off, acc, 0, accLen - off);
                accLen -= off;
            }
        }
    }

    // PCM bytes go out base64-encoded inside a JSON message.
    static void EmitPcm(Stream stdout, byte[] buf, int offset, int count)
    {
        // Base64 turns every 3 payload bytes into 4 characters, so a 960-byte PCM payload becomes
        // a 1280-character string.
        var json = "{\"t\":\"pcm\",\"d\":\"" + Convert.ToBase64String(buf, offset, count) + "\"}";
        EmitMessage(stdout, json);
    }

    // A 4-byte native-endian length, then exactly that many UTF-8 bytes, then flush.
    static void EmitMessage(Stream stdout, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        stdout.Write(BitConverter.GetBytes(body.Length), 0, 4);       // little-endian on x86
        stdout.Write(body, 0, body.Length);
        stdout.Flush();
    }

    // ---- credential file --------------------------------------------------------

    sealed class Credential
    {
        public string Token;
        public string Pipe;
    }

    // Missing, unreadable, malformed or unusable files all yield null.
    static Credential ReadCredential()
    {
        byte[] plaintext = null;
        try
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(directory))
            {
                directory = AppDomain.CurrentDomain.BaseDirectory;
            }
            string path = Path.Combine(directory, CredentialBasename);
            var serializer = new JavaScriptSerializer();
            var outer = serializer.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(path, Encoding.UTF8));
            // The outer envelope carries NO secret: {"v":1,"blob":"<base64 of the DPAPI bytes>"}.
            if (outer == null || !VersionIs(outer, CredentialFileVersion)) { return null; }
            object blobObject;
            if (!outer.TryGetValue("blob", out blobObject)) { return null; }
            var blobString = blobObject as string;
            if (blobString == null) { return null; }

            // Throws FormatException on invalid base64, which the catch below turns into null.
            var blob = Convert.FromBase64String(blobString);
            var entropy = Encoding.UTF8.GetBytes(DpapiEntropy);

            // Succeeds only for the same Windows user that protected the blob, and only with the
            // same entropy.
            plaintext = ProtectedData.Unprotect(blob, entropy, DataProtectionScope.CurrentUser);
            var innerString = Encoding.UTF8.GetString(plaintext);
            // Clears the decrypted bytes as soon as they are decoded; the finally block covers the
            // case where decoding throws first.
            Array.Clear(plaintext, 0, plaintext.Length);
            plaintext = null;

            var inner = serializer.Deserialize<Dictionary<string, object>>(innerString);
            if (inner == null) { return null; }
            if (!VersionIs(inner, CredentialFileVersion)) { return null; }
            object tokenObject;
            if (!inner.TryGetValue("token", out tokenObject)) { return null; }
            object pipeObject;
            if (!inner.TryGetValue("pipe", out pipeObject)) { return null; }

            // A non-string token or pipe becomes null through the as casts and is rejected on the
            // next line.
            var credential = new Credential { Token = tokenObject as string, Pipe = pipeObject as string };
            if (credential.Token == null || credential.Pipe == null) { return null; }
            return credential;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (InvalidCastException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (FormatException) { return null; }
        catch (CryptographicException) { return null; }
        finally
        {
            if (plaintext != null)
            {
                Array.Clear(plaintext, 0, plaintext.Length);
            }
        }
    }

    static bool VersionIs(Dictionary<string, object> obj, int expected)
    {
        object raw;
        if (!obj.TryGetValue("v", out raw) || raw == null) { return false; }
        // Convert.ToInt32 accepts a number or a numeric string, so both 1 and "1" pass; values
        // that cannot convert return false.
        try { return Convert.ToInt32(raw) == expected; }
        catch (InvalidCastException) { return false; }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
    }

    // The pipe path must be `\\.\pipe\` (compared case-insensitively) followed by a non-empty name.
    static string PipeNameFromPath(string path)
    {
        if (path == null) { return null; }
        if (!path.StartsWith(PipePathPrefix, StringComparison.OrdinalIgnoreCase)) { return null; }
        var name = path.Substring(PipePathPrefix.Length);
        // For example "\\.\PIPE\abc" yields "abc", while "\\.\pipe\" alone yields null.
        return name.Length == 0 ? null : name;
    }

    // ---- framing ----------------------------------------------------------------

    static byte[] EncodeControl(byte code)
    {
        // Builds the fixed 13-byte frame: 12-byte header with type control and length 1, then the
        // code byte.
        var frame = new byte[HeaderBytes + 1];
        WriteUInt32BE(frame, 0, FrameMagic);
        frame[4] = FrameVersion;
        frame[5] = TypeControl;
        frame[6] = 0;
        frame[7] = 0;
        WriteUInt32BE(frame, 8, 1);
        frame[HeaderBytes] = code;
        return frame;
    }

    static uint ReadUInt32BE(byte[] b, int off)
    {
        // Reads big-endian: bytes 01 00 00 00 give 16777216.
        return ((uint)b[off] << 24) | ((uint)b[off + 1] << 16)
            | ((uint)b[off + 2] << 8) | b[off + 3];
    }

    static ushort ReadUInt16BE(byte[] b, int off)
    {
        return (ushort)((b[off] << 8) | b[off + 1]);
    }

    static void WriteUInt32BE(byte[] b, int off, uint value)
    {
        b[off] = (byte)(value >> 24);
        b[off + 1] = (byte)(value >> 16);
        b[off + 2] = (byte)(value >> 8);
        b[off + 3] = (byte)value;
    }

    // Writes a diagnostic line to stderr; stdout carries only relayed messages.
    // A line identical to the previous one is not repeated.
    static void Note(string message)
    {
        // Suppresses only consecutive duplicates, so the retry loop logs "waiting for Zenvevik"
        // once rather than every 250 ms.
        if (lastNote == message) { return; }
        lastNote = message;
        try
        {
            Console.Error.WriteLine("zenvevik-relay: " + message);
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ---- one connected session --------------------------------------------------

    sealed class Session
    {
        readonly NamedPipeClientStream pipe;
        readonly object writeLock = new object();
        volatile bool alive = true;

        public Session(NamedPipeClientStream pipe)
        {
            this.pipe = pipe;
        }

        /// <summary>
        /// Goes false when Close is called or when the pipe drops, whichever happens first.
        /// </summary>
        public bool Alive { get { return alive && pipe.IsConnected; } }

        public void Write(byte[] buf, int offset, int count)
        {
            // ReadLoop's thread and the heartbeat thread can both write, so the lock keeps their
            // frames from interleaving on the pipe.
            lock (writeLock)
            {
                pipe.Write(buf, offset, count);
                pipe.Flush();
            }
        }

        public int Read(byte[] buf, int offset, int count)
        {
            return pipe.Read(buf, offset, count);
        }

        public void Close()
        {
            // Only sets the flag; the pipe itself is disposed by RunSession's using block.
            alive = false;
        }
    }
}
