using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BraneVia.SDK;
using BraneVia.StandIn;
using UnityEngine;
using Xunit;
using PC = BraneVia.SDK.ProtocolConstants;

namespace BraneVia.Tests
{
    /// <summary>
    /// The program as a user runs it: the server stand-in on a free loopback port, the start's
    /// scene with its saved IP and config port pointed at it, and typed commands.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Built with port 0 and read back through Server.Port, which is the port the client is
        /// pointed at in the constructor.
        /// </summary>
        public readonly StandInServer Server;
        public readonly StringWriter ServerLog = new StringWriter();
        /// <summary>
        /// Every Unity log message seen while the Session lives, as "Type: text", so a test can
        /// check for errors with StartsWith("Error").
        /// </summary>
        public readonly List<string> Logs = new List<string>();
        /// <summary>
        /// One temporary directory shared by all Sessions; it becomes the current directory, so
        /// files the program writes by relative path, such as the profiler report, land here.
        /// </summary>
        public static readonly string WorkDir = Directory.CreateTempSubdirectory("branevia-tests").FullName;

        public Session(int maxPlayers = 8, string adminToken = "")
        {
            // Set before anything launches so files written by relative path go to the shared work
            // directory.
            Directory.SetCurrentDirectory(WorkDir);
            // The saved IP is written before Launch so the login screen's Target IP field starts
            // with the loopback address, as the login test asserts.
            PlayerPrefs.SetString("NORBELOR_SavedIP", "127.0.0.1");
            Server = new StandInServer(0, maxPlayers, adminToken, ServerLog);
            // The server must be listening before the client can try to connect.
            Server.Start();
            // Hooked before Launch so messages logged while the scene boots are captured too.
            Application.logMessageReceived += OnLog;
            DemoStart.Launch();
            // The port is set after Launch, once the scene that Manager reads from exists.
            Manager.EngineConfig.serverPort = Server.Port;
            // Two frames let the login screen draw before the first Screen() call.
            Do("wait 2");
        }

        /// <summary>
        /// Read fresh on every use, because the instance belongs to whatever scene is loaded now.
        /// </summary>
        public NORBELORNetworkManager Manager => NORBELORNetworkManager.Instance;

        private void OnLog(string text, string stack, LogType type) => Logs.Add($"{type}: {text}");

        public string Do(string command)
        {
            var output = new StringWriter();
            // Fails the test at once if the engine refuses the command, so a typo in a command
            // never passes silently.
            Assert.True(EngineLoop.Execute(command, output));
            return output.ToString();
        }

        public string Screen() => Do("screen");

        /// <summary>
        /// The screen rectangle of the first draw of that kind whose text starts with text.
        /// </summary>
        public Rect Find(string kind, string text)
        {
            // Scans the dump line by line and returns the first match. For example, the line Label
            // "Active Entities Total:" [38,837 270x30] gives Rect(38, 837, 270, 30).
            foreach (string line in Screen().Split('\n'))
            {
                // The text is escaped and followed by .*, so it matches as a prefix; x and y may
                // be negative, while width and height may not.
                Match m = Regex.Match(line, $"^{kind} \"{Regex.Escape(text)}.*\" \\[(-?\\d+),(-?\\d+) (\\d+)x(\\d+)\\]");
                if (m.Success)
                {
                    float F(int i) => float.Parse(m.Groups[i].Value);
                    return new Rect(F(1), F(2), F(3), F(4));
                }
            }
            // The failure message carries a fresh copy of the whole screen dump to show what was
            // drawn instead.
            throw new Xunit.Sdk.XunitException($"No {kind} \"{text}\" on screen:\n{Screen()}");
        }

        /// <summary>
        /// Clicks the centre, shifted sideways by dx. With the rectangle above and dx 300, the
        /// click lands at x = 38 + 135 + 300 = 473, y = 837 + 15 = 852, which is inside the field
        /// to the label's right.
        /// </summary>
        public void Click(Rect r, float dx = 0f) => Do($"click {r.x + r.width / 2 + dx} {r.y + r.height / 2}");
        public void Click(string kind, string text) => Click(Find(kind, text));

        /// <summary>
        /// Runs frames until the condition holds, failing after about the given seconds.
        /// </summary>
        public void Until(Func<bool> condition, float seconds = 10f, string what = "condition")
        {
            // The deadline uses real time, not game time, so it does not depend on frame pacing.
            float end = Time.realtimeSinceStartup + seconds;
            // The condition is checked before any frame runs, so one that already holds returns at
            // once.
            while (!condition())
            {
                Assert.True(Time.realtimeSinceStartup < end, $"Timed out waiting for {what}.\n{Screen()}");
                // One frame per failed check; the timeout assert runs first, so a frame never
                // starts after the deadline.
                EngineLoop.RunFrame();
            }
        }

        public void UntilScreen(string text, float seconds = 10f) => Until(() => Screen().Contains(text), seconds, text);
        public void UntilMatch(string pattern, float seconds = 10f) => Until(() => Regex.IsMatch(Screen(), pattern), seconds, pattern);
        public void AssertMatch(string pattern) => Assert.True(Regex.IsMatch(Screen(), pattern), $"No {pattern} on screen:\n{Screen()}");

        /// <summary>
        /// Types the handle into its field (to the right of its label) and presses CONNECT.
        /// </summary>
        public void Connect(string handle)
        {
            // Clicking 300 pixels right of the label focuses the handle field itself.
            Click(Find("Label", "Player Handle:"), 300f);
            // Fourteen backspaces empty the field; the login test shows its text capped at 14
            // characters.
            Do("key Backspace 14");
            if (handle.Length > 0)
            {
                Do("type " + handle);
            }
            // Clears the connect cooldown, so a failed attempt earlier in the test does not leave
            // the button on STANDBY.
            Manager.nextConnectTime = 0f;
            // One frame lets the button redraw as CONNECT TO WORLD before it is found and clicked.
            Do("wait 1");
            Click("Button", "CONNECT TO WORLD");
        }

        public void Login(string handle)
        {
            Connect(handle);
            // Waits for both the state change and the local nameplate, so callers can assert on
            // entities and labels at once.
            Until(() => Manager.currentState == EngineConnectionState.ActiveGameplay, what: "play");
            UntilScreen("Nameplate \"" + handle);
        }

        public NORBELORNetworkIdentity Entity(string eid)
        {
            // Returns null when the entity ID is unknown, so tests can wait for an entity to
            // appear or vanish.
            return Manager.eidToNetIdLookup.TryGetValue(eid, out ushort netId) ? Manager.GetIdentityByNetId(netId) : null;
        }

        /// <summary>
        /// Logs out first, as a user would before closing, so the engine's statics start clean.
        /// </summary>
        public void Dispose()
        {
            // Unhooked first so messages from teardown do not land in this Session's list.
            Application.logMessageReceived -= OnLog;
            // Disconnects before the scene unloads and the server stops, so the server sees an
            // orderly leave rather than a dropped socket.
            Manager.DisconnectAndCleanup(false);
            EngineLoop.UnloadScene();
            Server.Stop();
        }
    }

    /// <summary>
    /// A second player on the raw wire protocol, reading on its own thread what the server sends.
    /// </summary>
    public sealed class WirePeer : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        /// <summary>
        /// Filled by the reader thread and read by the test thread, hence the concurrent
        /// collections. This one holds each text line without its newline.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        /// <summary>
        /// Game events as "byte7:text", for example "0:[Bob -&gt; Eve] psst".
        /// </summary>
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        /// <summary>
        /// The latest position from broadcasts for each net ID, in server coordinates; each
        /// broadcast overwrites the last.
        /// </summary>
        public readonly ConcurrentDictionary<ushort, Vector3> Positions = new ConcurrentDictionary<ushort, Vector3>();
        /// <summary>
        /// Stays -1 until a SET_POS arrives; volatile because the reader thread writes it while
        /// Enter spins on it.
        /// </summary>
        public volatile int OwnNetId = -1;

        public WirePeer(int port, string name)
        {
            tcp = new TcpClient("127.0.0.1", port);
            stream = tcp.GetStream();
            // The reader starts before anything is sent, so no reply can be missed.
            new Thread(Read) { IsBackground = true }.Start();
            // Authenticates with the name and the protocol CRC as eight upper-case hex digits,
            // ending in a newline like all text commands.
            Send(Encoding.ASCII.GetBytes($"ATH|{name}|{PC.ComputeProtocolCRC32():X8}\n"));
        }

        /// <summary>
        /// Waits for admission, sends CHR and waits for its own SET_POS.
        /// </summary>
        public WirePeer Enter()
        {
            // Waits up to 5 s for a CFG line, then sends CHR either way.
            SpinWait.SpinUntil(() => Lines.Any(l => l.StartsWith("CFG")), 5000);
            Send(Encoding.ASCII.GetBytes("CHR\n"));
            // The SET_POS for this peer sets OwnNetId, which marks entry into the world.
            Assert.True(SpinWait.SpinUntil(() => OwnNetId >= 0, 5000), "peer never entered");
            return this;
        }

        public void Send(byte[] data) => stream.Write(data);

        public void SendTelemetry(float serverX, float serverY, float serverZ)
        {
            // Each coordinate is scaled by 10 and truncated to a short. For example, 262.0 becomes
            // 2620, so the range is about ±3276.7 in steps of 0.1.
            var packet = new PC.WireTelemetryPacket16 { opcode = PC.OP_TELEMETRY, qX = (short)(serverX * 10), qY = (short)(serverY * 10), qZ = (short)(serverZ * 10) };
            byte[] data = new byte[PC.TELEMETRY_PACKET_SIZE];
            // Copies the struct's bytes into the buffer as they lie in memory.
            MemoryMarshal.Write(data, in packet);
            Send(data);
        }

        public void SendChat(byte sub, string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            // The length counts the client sidecar header plus the UTF-8 bytes; sub picks the
            // channel, and the chat test sends 0x01 for a global line.
            var header = new PC.WireGameEventHeader { opcode = PC.OP_GAME_EVENT, payloadLen = (ushort)(PC.SIDECAR_CLIENT_HEADER_SIZE + payload.Length), serviceId = 0x01, subOpcode = sub };
            byte[] data = new byte[PC.GAME_EVENT_WIRE_HEADER_SIZE + payload.Length];
            MemoryMarshal.Write(data, in header);
            // The text follows the wire header directly.
            payload.CopyTo(data, PC.GAME_EVENT_WIRE_HEADER_SIZE);
            Send(data);
        }

        private void Read()
        {
            var buffer = new List<byte>();
            byte[] chunk = new byte[PC.STREAM_READ_ARRAY_SIZE];
            try
            {
                int n;
                // Ends when the server closes the stream (Read returns 0) or when Dispose closes
                // the socket.
                while ((n = stream.Read(chunk)) > 0)
                {
                    buffer.AddRange(chunk.Take(n));
                    int size;
                    // Handles every complete frame in the buffer; Length returns 0 for a partial
                    // frame, which stays buffered until more bytes arrive.
                    while (buffer.Count > 0 && (size = Length(buffer.ToArray())) > 0)
                    {
                        Handle(buffer.Take(size).ToArray());
                        // Removes the frame only after it is handled, so a frame split across
                        // reads is put back together.
                        buffer.RemoveRange(0, size);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private static int Length(byte[] d)
        {
            // A frame starting with a letter or '{' is text and runs to its newline. With no
            // newline yet, IndexOf gives -1, and -1 + 1 = 0 reports an incomplete frame.
            if (char.IsLetter((char)d[0]) || d[0] == '{')
            {
                return Array.IndexOf(d, (byte)'\n') + 1;
            }
            // A counted frame is a fixed header followed by count × stride bytes, with the count
            // read little-endian at bytes 1–2. It reports 0 until the whole header is in.
            int Counted(int header, int stride) => d.Length < header ? 0 : header + BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(1)) * stride;
            int size = d[0] switch
            {
                PC.OP_BROADCAST => Counted(PC.BROADCAST_HEADER_SIZE, PC.BROADCAST_STRIDE_SIZE),
                PC.OP_BUNDLE => Counted(PC.BUNDLE_HEADER_SIZE, PC.BUNDLE_STRIDE_SIZE),
                PC.OP_VITALS => Counted(PC.VITALS_HEADER_SIZE, PC.VITALS_STRIDE_SIZE),
                PC.OP_GAME_EVENT => Counted(PC.GAME_EVENT_HEADER_SIZE, 1),
                PC.OP_SET_POS => PC.SET_POS_PACKET_SIZE,
                PC.OP_REMOVE => PC.REMOVE_PACKET_SIZE,
                PC.OP_ZONE_EVENT => PC.EVENT_PACKET_SIZE,
                _ => PC.PING_PACKET_SIZE
            };
            // Returns a size only when the whole frame is already buffered; 0 means wait for more
            // bytes.
            return size > 0 && size <= d.Length ? size : 0;
        }

        private void Handle(byte[] d)
        {
            switch (d[0])
            {
                case PC.OP_BROADCAST:
                    // Each stride is read at header + i × stride, and its packed 64-bit word is
                    // unpacked to a position; yaw, flags and epoch are discarded.
                    for (int i = 0; i < BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(1)); i++)
                    {
                        var s = MemoryMarshal.Read<PC.WireBroadcastStride10>(d.AsSpan(PC.BROADCAST_HEADER_SIZE + i * PC.BROADCAST_STRIDE_SIZE));
                        NORBELORBitPacker.Unpack64Bit(s.packed64, out float x, out float y, out float z, out _, out _, out _);
                        Positions[s.netId] = new Vector3(x, y, z);
                    }
                    break;
                case PC.OP_SET_POS:
                    // The net ID sits little-endian at bytes 1–2.
                    OwnNetId = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(1));
                    break;
                case PC.OP_GAME_EVENT:
                    // Byte 7 is recorded as a number, and the text runs from byte 8 to the end of
                    // the frame.
                    Events.Enqueue($"{d[7]}:{Encoding.UTF8.GetString(d, 8, d.Length - 8)}");
                    break;
                default:
                    // Only lines starting with a letter are kept; '{' frames and unknown binary
                    // frames are dropped.
                    if (char.IsLetter((char)d[0]))
                    {
                        Lines.Enqueue(Encoding.UTF8.GetString(d).TrimEnd('\n'));
                    }
                    break;
            }
        }

        /// <summary>
        /// Closing the socket makes the reader's blocked Read end, and the reader thread then
        /// exits.
        /// </summary>
        public void Dispose() => tcp.Close();
    }
}
