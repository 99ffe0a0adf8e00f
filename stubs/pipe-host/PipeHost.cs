// Stand-in for the pipe host: the desktop program at the other end of the relay's named pipe,
// which is no part of this project. It writes credential.bin beside the relay, listens on the
// pipe, checks the relay's token, sends the frames that its stdin asks for and reports the
// relay's heartbeats. Usage: mono PipeHost.exe <relay folder> <pipe name>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class PipeHost
{
    const string DpapiEntropy = "zenvevik-relay-credential-v1";
    const int TokenHexChars = 64;
    const uint FrameMagic = 0x44505631;
    const byte FrameVersion = 1;
    const int HeaderBytes = 12;
    const byte TypePcm = 0;
    const byte TypeControl = 1;
    const byte ControlHeartbeat = 0;
    const byte ControlStart = 1;
    const byte ControlStop = 2;
    const int MaxPayloadBytes = 65536;

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: PipeHost.exe <relay folder> <pipe name>");
            return 2;
        }
        var random = new byte[TokenHexChars / 2];
        using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(random); }
        string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
        WriteCredential(Path.Combine(args[0], "credential.bin"), token, @"\\.\pipe\" + args[1]);

        using (var pipe = new NamedPipeServerStream(args[1], PipeDirection.InOut, 1))
        {
            pipe.WaitForConnection();
            var received = ReadExactly(pipe, TokenHexChars);
            if (received == null || Encoding.ASCII.GetString(received) != token)
            {
                Console.Error.WriteLine("token mismatch: closing the pipe");
                return 1;
            }
            Console.Error.WriteLine("relay connected");
            new Thread(() => ReadHeartbeats(pipe)) { IsBackground = true }.Start();

            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == "start") { Send(pipe, TypeControl, new[] { ControlStart }, 0, 1); }
                    else if (line == "stop") { Send(pipe, TypeControl, new[] { ControlStop }, 0, 1); }
                    else if (line.StartsWith("pcm "))
                    {
                        byte[] pcm;
                        try { pcm = File.ReadAllBytes(line.Substring(4).Trim()); }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        {
                            Console.Error.WriteLine("cannot read: " + e.Message);
                            continue;
                        }
                        for (int off = 0; off < pcm.Length; off += MaxPayloadBytes)
                        {
                            Send(pipe, TypePcm, pcm, off, Math.Min(MaxPayloadBytes, pcm.Length - off));
                        }
                    }
                    else if (line.Length > 0) { Console.Error.WriteLine("commands: start, stop, pcm FILE"); }
                }
            }
            catch (IOException e)
            {
                Console.Error.WriteLine("pipe closed: " + e.Message);
                return 1;
            }
        }
        return 0;
    }

    static void WriteCredential(string path, string token, string pipePath)
    {
        var serializer = new JavaScriptSerializer();
        var inner = serializer.Serialize(new Dictionary<string, object> { { "v", 1 }, { "token", token }, { "pipe", pipePath } });
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(inner), Encoding.UTF8.GetBytes(DpapiEntropy),
            DataProtectionScope.CurrentUser);
        var outer = serializer.Serialize(new Dictionary<string, object> { { "v", 1 }, { "blob", Convert.ToBase64String(blob) } });
        File.WriteAllText(path, outer, new UTF8Encoding(false));
    }

    static void Send(Stream pipe, byte type, byte[] payload, int offset, int count)
    {
        var frame = new byte[HeaderBytes + count];
        WriteUInt32BE(frame, 0, FrameMagic);
        frame[4] = FrameVersion;
        frame[5] = type;
        WriteUInt32BE(frame, 8, (uint)count);
        Buffer.BlockCopy(payload, offset, frame, HeaderBytes, count);
        pipe.Write(frame, 0, frame.Length);
        pipe.Flush();
    }

    static void ReadHeartbeats(Stream pipe)
    {
        try
        {
            byte[] header;
            while ((header = ReadExactly(pipe, HeaderBytes)) != null)
            {
                int length = (header[8] << 24) | (header[9] << 16) | (header[10] << 8) | header[11];
                var payload = ReadExactly(pipe, length);
                if (payload == null) { return; }
                if (header[5] == TypeControl && length == 1 && payload[0] == ControlHeartbeat)
                {
                    Console.Error.WriteLine("heartbeat");
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    // Null when the pipe ends first.
    static byte[] ReadExactly(Stream stream, int count)
    {
        var buf = new byte[count];
        for (int got = 0, n; got < count; got += n)
        {
            n = stream.Read(buf, got, count - got);
            if (n <= 0) { return null; }
        }
        return buf;
    }

    static void WriteUInt32BE(byte[] b, int off, uint value)
    {
        b[off] = (byte)(value >> 24);
        b[off + 1] = (byte)(value >> 16);
        b[off + 2] = (byte)(value >> 8);
        b[off + 3] = (byte)value;
    }
}
