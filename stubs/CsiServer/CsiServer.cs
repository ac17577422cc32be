// Stand-in for the music server's CSI Telnet interface, for running and testing TestCsi on this
// machine. It keeps the zone, group and source state that the tester sets and reads back; it
// plays nothing and keeps no playback, tuner, preset or REST state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TestCsi.Stubs
{
    /// <summary>
    /// Listens on a loopback TCP port and serves one client at a time on a background thread.
    /// Incoming bytes are split into commands at each CR, with LF ignored, and each command is
    /// upper-cased and handed to Answer. Answer drops a leading '!' and splits on commas. It
    /// rejects any ZON or ZGP token other than ZON1 to ZON4 and ZGP1 to ZGP2, and any SRC token
    /// outside SRC1 to SRC3. It then reads or changes the Zone state dictionaries under the lock it
    /// shares with the delayed ALLZONES task; groups are kept there like zones, but ALLZONES powers
    /// only the ZON entries. Replies are gathered in a list and written back one by one, each
    /// ending in CR. An error empties that list and leaves a single *ERROR line, while a change or
    /// acknowledged command gets a trailing *OK whenever the session's ECO flag is on. While HBT is
    /// on, each one-second read timeout with no traffic sends an unasked *OK. Version, system and
    /// source-name replies are built from fixed text and the counts above, not from stored state.
    /// </summary>
    public class CsiServer
    {
        private const int ZoneCount = 4;
        private const int GroupCount = 2;
        private const int SourceCount = 3;

        // Commands that set an on/off flag of each zone given, by the flag's token prefix.
        private static readonly Dictionary<string, string> ZoneFlags = new Dictionary<string, string>
        {
            { "POWER", "PWR" }, { "MUTE", "MUT" }, { "LOUDNESS", "LDS" }, { "DND", "DND" },
            { "PARTY", "PTY" }, { "MASTER", "MST" }, { "LOCK", "LCK" }
        };

        // Commands that set a number of each zone given, by the number's token prefix.
        private static readonly Dictionary<string, string> ZoneNumbers = new Dictionary<string, string>
        {
            { "VOLUME", "VOL" }, { "BALANCE", "BAL" }, { "BASS", "BAS" }, { "TREBLE", "TRE" }
        };

        // Commands that set an on/off flag of the session.
        private static readonly Dictionary<string, string> SessionFlags = new Dictionary<string, string>
        {
            { "HEARTBEAT", "HBT" }, { "ECHO", "ECO" }, { "METADATA", "MDT" }
        };

        // Commands that are only acknowledged, once their zone and source tokens check out.
        private static readonly HashSet<string> AcknowledgedOnly = new HashSet<string>
        {
            "PLAYMUSIC", "SRCPLAY", "SRCSTOP", "SRCPAUSE", "SRCNEXTTRK", "SRCPREVTRK", "TUNERTUNE",
            "TUNERBAND", "TUNERSEEK", "TUNERSTEP", "TUNERSCAN", "SAVE", "RESTORE", "RESTAPI", "CLOSESESSION"
        };

        // The other commands that change each zone given.
        private static readonly HashSet<string> ZoneChanges = new HashSet<string> { "VOLCHG", "SRCCHG", "SRCUP", "SRCDOWN" };

        private static readonly HashSet<string> ZoneQueries = new HashSet<string>
        {
            "ZINFO", "ZEXINFO", "ZEXINFO2", "ZNAME", "NPINFO"
        };

        // A zone or a group: flags are kept as 1 or 0 beside the numbers, by token prefix.
        private class Zone
        {
            public string Token;
            public string Name;
            public Dictionary<string, int> State = new Dictionary<string, int>
            {
                { "PWR", 0 }, { "MUT", 0 }, { "LDS", 0 }, { "DND", 0 }, { "PTY", 0 }, { "MST", 0 }, { "LCK", 0 },
                { "SRC", 1 }, { "VOL", 20 }, { "BAL", 0 }, { "BAS", 0 }, { "TRE", 0 }
            };
        }

        private readonly TcpListener _listener;
        private readonly Dictionary<string, Zone> _zones = new Dictionary<string, Zone>();
        // The session and a delayed ALLZONES both change the zones.
        private readonly object _sync = new object();

        public CsiServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            for (int i = 1; i <= ZoneCount; i++)
                _zones.Add("ZON" + i, new Zone { Token = "ZON" + i, Name = "Zone " + i });
            for (int i = 1; i <= GroupCount; i++)
                _zones.Add("ZGP" + i, new Zone { Token = "ZGP" + i, Name = "Group " + i });
        }

        /// <summary>The port listened on, which the system picks when 0 was given.</summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                port = 8737;
            var server = new CsiServer(port);
            server.Start();
            Console.WriteLine("CSI stand-in listening on 127.0.0.1:" + server.Port + " (Ctrl+C stops it).");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "CsiServer" }.Start();
        }

        // Serves one client at a time: the next connection waits in the backlog until this one closes.
        private void AcceptLoop()
        {
            while (true)
            {
                using (TcpClient client = _listener.AcceptTcpClient())
                {
                    client.NoDelay = true;
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                        // The client went away; serve the next one.
                    }
                }
            }
        }

        private void Serve(NetworkStream stream)
        {
            var session = new Dictionary<string, int> { { "HBT", 1 }, { "ECO", 1 }, { "MDT", 0 } };
            var line = new StringBuilder();
            var buffer = new byte[1024];
            // A read that times out is a second without traffic.
            stream.ReadTimeout = 1000;
            while (true)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException ioEx)
                {
                    var se = ioEx.InnerException as SocketException;
                    if (se == null || se.SocketErrorCode != SocketError.TimedOut)
                        throw;
                    if (session["HBT"] != 0)
                        Write(stream, "*OK");
                    continue;
                }
                if (n <= 0)
                    return;

                for (int i = 0; i < n; i++)
                {
                    // CR ends a command and LF is ignored.
                    char c = (char)buffer[i];
                    if (c == '\r' && line.Length > 0)
                    {
                        var replies = new List<string>();
                        bool close = Answer(line.ToString().ToUpperInvariant(), session, replies);
                        line.Clear();
                        foreach (string reply in replies)
                            Write(stream, reply);
                        if (close)
                            return;
                    }
                    else if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                    }
                }
            }
        }

        private static void Write(NetworkStream stream, string reply)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r");
            stream.Write(bytes, 0, bytes.Length);
        }

        // Applies one command and adds its replies. Returns true when the session is to close.
        private bool Answer(string line, Dictionary<string, int> session, List<string> replies)
        {
            string[] tokens = line.TrimStart('!').Split(',');
            string name = tokens[0].Trim();
            var zones = new List<Zone>();
            int source = 0;
            for (int i = 1; i < tokens.Length; i++)
            {
                tokens[i] = tokens[i].Trim();
                Zone zone;
                if (tokens[i].StartsWith("ZON", StringComparison.Ordinal) || tokens[i].StartsWith("ZGP", StringComparison.Ordinal))
                {
                    if (!_zones.TryGetValue(tokens[i], out zone))
                        return Error(replies, "no zone or group " + tokens[i]);
                    zones.Add(zone);
                }
                else if (tokens[i].StartsWith("SRC", StringComparison.Ordinal) &&
                    (!int.TryParse(tokens[i].Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out source)
                        || source < 1 || source > SourceCount))
                {
                    return Error(replies, "no source " + tokens[i]);
                }
            }

            string prefix;
            lock (_sync)
            {
                if (name == "VERSION")
                {
                    replies.Add("*VERSION,MAJ2,MIN0");
                    return false;
                }
                if (name == "SYSINFO")
                {
                    replies.Add("*SYSINFO,ZON" + ZoneCount + ",ZGP" + GroupCount + ",SRC" + SourceCount + "," +
                        Flag(session, "HBT") + "," + Flag(session, "ECO") + "," + Flag(session, "MDT"));
                    return false;
                }
                if (name == "SNAME")
                {
                    if (source == 0)
                        return Error(replies, "no source given");
                    replies.Add("*SNAME,SRC" + source + ",NAM\"Source " + source + "\"");
                    return false;
                }
                if (SessionFlags.TryGetValue(name, out prefix))
                {
                    bool? on = Switch(tokens, prefix, session[prefix] != 0);
                    if (on == null)
                        return Error(replies, "expected " + prefix + "ON or " + prefix + "OFF");
                    session[prefix] = on.Value ? 1 : 0;
                    // HEARTBEAT is answered with its new state in place of *OK.
                    if (name == "HEARTBEAT")
                    {
                        replies.Add("*HEARTBEAT," + Flag(session, prefix));
                        return false;
                    }
                }
                else if (name == "ALLZONES")
                {
                    bool? on = Switch(tokens, "ALL", null);
                    if (on == null)
                        return Error(replies, "expected ALLON or ALLOFF");
                    int delay = Number(tokens, "DEL") ?? 0;
                    if (delay > 0)
                        Task.Delay(delay * 1000).ContinueWith(t => PowerAll(on.Value));
                    else
                        PowerAll(on.Value);
                }
                else if (ZoneQueries.Contains(name))
                {
                    if (zones.Count == 0)
                        return Error(replies, "no zone given");
                    foreach (Zone zone in zones)
                        replies.Add(Describe(name, zone));
                    return false;
                }
                else if (ZoneChanges.Contains(name) || ZoneFlags.ContainsKey(name) || ZoneNumbers.ContainsKey(name))
                {
                    if (zones.Count == 0)
                        return Error(replies, "no zone given");
                    foreach (Zone zone in zones)
                    {
                        string error = Change(name, tokens, source, zone, replies);
                        if (error != null)
                            return Error(replies, error);
                    }
                }
                else if (!AcknowledgedOnly.Contains(name))
                {
                    return Error(replies, "unknown command " + name);
                }
            }

            if (session["ECO"] != 0)
                replies.Add("*OK");
            return name == "CLOSESESSION";
        }

        // Applies a zone command to one zone, returning what is wrong with it, if anything.
        private static string Change(string name, string[] tokens, int source, Zone zone, List<string> replies)
        {
            string prefix;
            if (ZoneFlags.TryGetValue(name, out prefix))
            {
                bool? on = Switch(tokens, prefix, zone.State[prefix] != 0);
                if (on == null)
                    return "expected " + prefix + "ON, " + prefix + "OFF or TOG";
                zone.State[prefix] = on.Value ? 1 : 0;
            }
            else if (ZoneNumbers.TryGetValue(name, out prefix))
            {
                int? value = Number(tokens, prefix);
                if (value == null)
                    return "expected " + prefix + "n";
                if (prefix == "VOL")
                    SetVolume(zone, value.Value, replies);
                else
                    zone.State[prefix] = value.Value;
            }
            else if (name == "VOLCHG")
            {
                int? delta = Number(tokens, "VO");
                if (delta == null)
                    return "expected VO+n or VO-n";
                SetVolume(zone, zone.State["VOL"] + delta.Value, replies);
            }
            else if (name == "SRCCHG")
            {
                if (source == 0)
                    return "no source given";
                zone.State["SRC"] = source;
            }
            else
            {
                // SRCUP and SRCDOWN wrap round the sources.
                zone.State["SRC"] = name == "SRCUP" ? zone.State["SRC"] % SourceCount + 1
                    : (zone.State["SRC"] + SourceCount - 2) % SourceCount + 1;
            }
            return null;
        }

        private static void SetVolume(Zone zone, int volume, List<string> replies)
        {
            volume = Math.Max(0, Math.Min(100, volume));
            if (volume == zone.State["VOL"])
                return;
            zone.State["VOL"] = volume;
            replies.Add("*VOLCHG," + zone.Token + ",VOL" + volume);
        }

        private void PowerAll(bool on)
        {
            lock (_sync)
            {
                for (int i = 1; i <= ZoneCount; i++)
                    _zones["ZON" + i].State["PWR"] = on ? 1 : 0;
            }
        }

        private static string Describe(string query, Zone zone)
        {
            string head = "*" + query + "," + zone.Token + ",";
            string modes = "HIDOFF," + Flag(zone.State, "DND") + "," + Flag(zone.State, "PTY") + "," +
                Flag(zone.State, "LCK") + "," + Flag(zone.State, "MST");
            switch (query)
            {
                case "ZINFO":
                    return head + Flag(zone.State, "PWR") + ",SRC" + zone.State["SRC"] + ",VOL" + zone.State["VOL"] + "," + Flag(zone.State, "MUT");
                case "ZEXINFO":
                    return head + modes;
                case "ZEXINFO2":
                    return head + modes + ",BAL" + zone.State["BAL"] + ",BAS" + zone.State["BAS"] + ",TRE" + zone.State["TRE"] + "," + Flag(zone.State, "LDS");
                case "ZNAME":
                    return head + "NAM\"" + zone.Name + "\"";
                default:
                    return head + "SRC" + zone.State["SRC"] + ",NAM\"Source " + zone.State["SRC"] + "\"";
            }
        }

        private static string Flag(Dictionary<string, int> state, string prefix)
        {
            return prefix + (state[prefix] != 0 ? "ON" : "OFF");
        }

        // The state asked for by a PREFIXON, PREFIXOFF or TOG token, or null when there is none.
        private static bool? Switch(string[] tokens, string prefix, bool? current)
        {
            foreach (string token in tokens)
            {
                if (token == prefix + "ON") return true;
                if (token == prefix + "OFF") return false;
                if (token == "TOG") return !current;
            }
            return null;
        }

        // The whole number after the first token with the prefix, or null when there is none.
        private static int? Number(string[] tokens, string prefix)
        {
            for (int i = 1; i < tokens.Length; i++)
            {
                int value;
                if (tokens[i].StartsWith(prefix, StringComparison.Ordinal) &&
                    int.TryParse(tokens[i].Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
            }
            return null;
        }

        private static bool Error(List<string> replies, string reason)
        {
            replies.Clear();
            replies.Add("*ERROR,\"" + reason + "\"");
            return false;
        }
    }
}
