using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace TestCsi
{
    /// <summary>
    /// Interactive console user-interface test of the LanraLor Serial Interface.
    /// Pick a command, answer the prompts, and see the exact request sent and every
    /// reply the music server returns. The menu is generated from CsiCommands.
    ///
    /// The server must have CSI enabled for the Telnet device type
    /// (CSIEnable=true, CSISerialDeviceType=Telnet).
    /// </summary>
    internal static class Program
    {
        private const int DefaultPort = 8737;
        private const string DefaultHost = "127.0.0.1";

        private static string _host = DefaultHost;
        private static int _port = DefaultPort;
        private static CsiClient _client;
        private static readonly object Sync = new object();
        private static readonly List<string> Received = new List<string>();

        // When off, incoming messages are counted instead of printed. Useful while the
        // server streams volume change notifications during the volume tests.
        private static bool _showMessages = true;

        // When on, consecutive identical messages (for example the repeated '*OK' after
        // every VOLUME command) are shown once, followed by a count.
        private static bool _collapseRepeats = true;

        // When off, the session starts with '!HEARTBEAT,HBTOFF'; pass --heartbeat to
        // leave it on.
        private static bool _keepHeartbeat;

        // Major version from the server's reply to !VERSION, or -1 when unknown.
        private static int _serverMajorVersion = -1;

        // Timestamp of the last received message, so a command can wait for the stream to
        // go quiet after sending.
        private static int _lastMessageTick = Environment.TickCount;

        // Set when the server closes the TCP connection, so the user knows to reconnect.
        private static volatile bool _connectionLost;

        // Repeat collapse state, shared with Out so it can be flushed before any other
        // console output (a report, a table, or the menu).
        private static string _lastShown;
        /// <summary>
        /// Counts the extra occurrences of _lastShown after the first printed one. FlushRepeats
        /// resets it to 0.
        /// </summary>
        private static int _repeatCount;

        // When on, every byte received is shown in hex and as text.
        private static bool _traceRaw;

        private static int Main(string[] args)
        {
            Console.Title = "LanraLor Serial Interface Tester";

            var positionals = new List<string>();
            foreach (string arg in args)
            {
                // The flag is matched without regard to case, may appear anywhere, and is not
                // counted as a positional argument.
                if (arg.Equals("--heartbeat", StringComparison.OrdinalIgnoreCase))
                    _keepHeartbeat = true;
                else
                    positionals.Add(arg);
            }

            Console.WriteLine("LanraLor Serial Interface (CSI) tester");
            Console.WriteLine("The server must have CSI enabled over Telnet (CSIEnable=true, CSISerialDeviceType=Telnet).");
            Console.WriteLine();

            // Positional arguments are host and then port. A missing one is prompted for, with a
            // default.
            string host = positionals.Count > 0 ? positionals[0] : Prompt("Music server address (Enter = this machine)", DefaultHost);
            string portText = positionals.Count > 1 ? positionals[1] : Prompt("Port", DefaultPort.ToString(CultureInfo.InvariantCulture));
            int port;
            // A port that is not a number or lies outside 1-65535 silently falls back to
            // DefaultPort.
            if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
                port = DefaultPort;

            _host = host;
            _port = port;

            if (!ConnectLoop())
                return 1;

            MainMenu();

            if (_client != null)
                _client.Dispose();
            return 0;
        }

        // Connect, then offer to retry or change the server until a connection succeeds.
        // Returns false only when the user quits.
        private static bool ConnectLoop()
        {
            while (!ConnectOnce())
            {
                // Enter retries the same host, Q quits, and any other text replaces the host. The
                // port stays the same.
                string answer = Prompt("Press Enter to retry, type a new address, or Q to quit", string.Empty);
                if (answer.Equals("q", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (answer.Length > 0)
                    _host = answer;
            }
            return true;
        }

        // Connects, subscribes to the client's events and asks for the server version.
        // Returns false when the connection cannot be made.
        private static bool ConnectOnce()
        {
            if (_client != null)
                _client.Dispose();

            _client = new CsiClient();
            _client.MessageReceived += OnMessage;
            _client.Disconnected += OnDisconnected;
            _client.DataReceived += OnRawData;
            // Clears the state of the previous connection, so stale messages or a stale version
            // cannot satisfy the waits below.
            _connectionLost = false;
            _serverMajorVersion = -1;
            lock (Sync) Received.Clear();

            Out("Connecting to " + _host + ":" + _port + " ...", ConsoleColor.Gray);
            try
            {
                _client.Connect(_host, _port, 5000);
            }
            catch (Exception ex)
            {
                Out(ex.Message, ConsoleColor.Red);
                return false;
            }
            Out("Connected.", ConsoleColor.Green);

            // SendCommand returns its mark before the bytes go out, so a fast *VERSION reply
            // cannot be missed by WaitFor.
            string version = WaitFor(SendCommand("VERSION"), m => m.StartsWith("*VERSION", StringComparison.Ordinal), 2500);
            if (version == null)
            {
                Out("No reply to !VERSION (" + _client.TotalBytesReceived + " bytes received from the server). " +
                    "If 0, another client may already be connected (the server accepts one at a time), " +
                    "or the server is not serving this connection. Use X in the main menu to see the raw bytes.", ConsoleColor.Yellow);
            }
            else
            {
                _serverMajorVersion = ParseMajorVersion(version);
                // A result of -1 (unknown) is excluded, so the warning appears only for a parsed
                // major version of 0 or 1.
                if (_serverMajorVersion >= 0 && _serverMajorVersion < 2)
                    Out("Server is running serial API 1.x: zone volume is the matrix's NATIVE range, not 0-100.", ConsoleColor.Yellow);
            }

            if (!_keepHeartbeat)
            {
                // The result is ignored. The wait only keeps the reply from mixing into the first
                // menu.
                WaitFor(SendCommand("HEARTBEAT,HBTOFF"), m => m.StartsWith("*HEARTBEAT", StringComparison.Ordinal), 1500);
                Out("Heartbeat is OFF (restart with --heartbeat to leave it on).", ConsoleColor.Gray);
            }

            return true;
        }

        private static int ParseMajorVersion(string versionMessage)
        {
            // Takes the first comma-separated field starting with MAJ; for example "MAJ2" gives 2.
            // Returns -1 when there is no such field or its remainder is not an integer.
            string field = versionMessage.Split(',').FirstOrDefault(p => p.StartsWith("MAJ", StringComparison.Ordinal));
            int value;
            return field != null && int.TryParse(field.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : -1;
        }

        private static void OnMessage(string message)
        {
            lock (Sync)
            {
                Received.Add(message);
                // The time and the message are recorded even while display is off. WaitQuiet and
                // WaitFor depend on them, not on what was printed.
                _lastMessageTick = Environment.TickCount;
            }

            // Returns only after recording the message, so hiding output never hides replies from
            // the tests.
            if (!_showMessages)
                return;

            if (_collapseRepeats)
            {
                bool repeat;
                lock (Sync)
                {
                    repeat = message == _lastShown;
                    if (repeat) _repeatCount++;
                }
                if (repeat)
                    return;
                // Prints the count for the previous run before this new message, so the count
                // appears under the message it refers to.
                FlushRepeats();  // report the run that just ended
                lock (Sync) _lastShown = message;
            }

            ConsoleColor color = message.Equals("*OK", StringComparison.Ordinal)
                ? ConsoleColor.DarkGray
                : (message.StartsWith("*ZINFO", StringComparison.Ordinal) || message.StartsWith("*VOLCHG", StringComparison.Ordinal))
                    ? ConsoleColor.Yellow
                    : ConsoleColor.White;
            Out(Stamp() + " <- " + message, color);
        }

        // Reports how many times the last message repeated, if anything was collapsed.
        private static void FlushRepeats()
        {
            int repeats;
            lock (Sync)
            {
                repeats = _repeatCount;
                _repeatCount = 0;
            }
            if (repeats > 0)
                Out(Stamp() + "    (same message repeated " + repeats + " more time" + (repeats == 1 ? "" : "s") + ")", ConsoleColor.DarkGray);
        }

        // Hex and text of every byte received, when the raw byte trace is on.
        private static void OnRawData(byte[] data)
        {
            if (!_traceRaw)
                return;

            string hex = string.Join(" ", data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            // Only printable ASCII, 0x20 to 0x7E, is shown as text. Every other byte appears as
            // '.'.
            string text = new string(data.Select(b => b >= 0x20 && b < 0x7F ? (char)b : '.').ToArray());
            Out(Stamp() + " RX " + data.Length + " bytes: " + hex, ConsoleColor.DarkMagenta);
            Out(Stamp() + " RX text: " + text, ConsoleColor.DarkMagenta);
        }

        private static void OnDisconnected(string reason)
        {
            // The flag keeps IsReady false after a drop, whatever the client's own state says.
            _connectionLost = true;
            Out("Disconnected: " + reason + ". Use C to reconnect.", ConsoleColor.Red);
        }

        private static void MainMenu()
        {
            while (true)
            {
                FlushRepeats();  // before any console output, or the state gets mixed into it
                Console.WriteLine();
                Console.WriteLine("=== CSI tester -" + _host + ":" + _port + " " + (IsReady() ? "(connected)" : "(NOT connected)") + " ===");
                for (int i = 0; i < CsiCommands.Groups.Length; i++)
                    Console.WriteLine("  " + (i + 1) + ") " + CsiCommands.Groups[i].Name);
                Console.WriteLine("  R) Raw command");
                Console.WriteLine("  T) Smoke test (query every zone, group and source)");
                Console.WriteLine("  V) Volume test (checks normalized 0-100 volume)");
                Console.WriteLine("  M) Message display: " + (_showMessages ? "ON" : "OFF") + " (toggle)");
                Console.WriteLine("  D) Collapse repeated messages: " + (_collapseRepeats ? "ON" : "OFF") + " (toggle; hides identical consecutive replies)");
                Console.WriteLine("  X) Raw byte trace: " + (_traceRaw ? "ON" : "OFF") + " (toggle; shows hex of everything received)");
                Console.WriteLine("  C) Connect / change server");
                Console.WriteLine("  Q) Quit");

                // Upper-cased so lower-case letters choose the same items.
                string choice = Prompt("Choice", string.Empty).ToUpperInvariant();
                if (choice == "Q")
                    return;

                int number;
                // A number outside the group range matches no branch, and the menu is simply shown
                // again.
                if (int.TryParse(choice, out number) && number >= 1 && number <= CsiCommands.Groups.Length)
                    GroupMenu(CsiCommands.Groups[number - 1]);
                else if (choice == "R")
                    RawCommand();
                else if (choice == "T")
                    SmokeTest();
                else if (choice == "V")
                    VolumeTest();
                else if (choice == "M")
                    _showMessages = !_showMessages;
                else if (choice == "D")
                {
                    FlushRepeats();
                    _collapseRepeats = !_collapseRepeats;
                    // Reset so the first message after the toggle is not compared with one shown
                    // under the previous mode.
                    _lastShown = null;
                }
                else if (choice == "X")
                    _traceRaw = !_traceRaw;
                else if (choice == "C")
                {
                    _host = Prompt("Music server address", _host);
                    int port;
                    if (int.TryParse(Prompt("Port", _port.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port >= 1 && port <= 65535)
                        _port = port;
                    if (!ConnectLoop())
                        return;
                }
            }
        }

        private static void GroupMenu(CommandGroup group)
        {
            while (true)
            {
                Console.WriteLine();
                Console.WriteLine("--- " + group.Name + " ---");
                for (int i = 0; i < group.Commands.Length; i++)
                    Console.WriteLine(string.Format("  {0,2}) {1,-12} {2}", i + 1, group.Commands[i].Name, group.Commands[i].Description));
                Console.WriteLine("   0) Back");

                int number;
                // A non-numeric answer or 0 goes back. An out-of-range number redraws this menu.
                if (!int.TryParse(Prompt("Command", "0"), out number) || number == 0)
                    return;
                if (number >= 1 && number <= group.Commands.Length)
                    RunCommand(group.Commands[number - 1]);
            }
        }

        // Prompts for each parameter of the command, builds the exact request, sends it,
        // and prints every reply until the server stops talking for a moment.
        private static void RunCommand(CommandDef def)
        {
            if (!EnsureConnected())
                return;

            List<string> tokens = new List<string>();
            foreach (ParamSpec param in def.Params)
            {
                while (true)
                {
                    string display = param.Label;
                    if (param.Kind == ParamKind.Choice)
                        display += " [" + string.Join(" / ", param.Choices.Select((c, i) => (i + 1) + "=" + c)) + "]";

                    // A blank answer takes the parameter's default. Only "/" cancels, and it
                    // discards every parameter entered so far.
                    string entered = Prompt(display + " (/ = cancel)", param.Default ?? string.Empty);
                    if (entered == "/")
                        return;

                    List<string> parsed;
                    string error;
                    if (CsiCommands.TryBuildTokens(param, entered, out parsed, out error))
                    {
                        tokens.AddRange(parsed);
                        break;
                    }
                    Out(error, ConsoleColor.Red);
                }
            }

            // A command with an optional zone still needs a zone or a source.
            if (def.Params.Any(p => p.Optional && p.Kind == ParamKind.Zone))
            {
                // A zone, group or source counts if any built token starts with ZON, ZGP or SRC.
                if (!tokens.Any(t => t.StartsWith("ZON", StringComparison.Ordinal)
                        || t.StartsWith("ZGP", StringComparison.Ordinal)
                        || t.StartsWith("SRC", StringComparison.Ordinal)))
                {
                    Out("Enter at least one zone or a source.", ConsoleColor.Red);
                    return;
                }
            }

            WaitQuiet(SendCommand(CsiCommands.BuildCommand(def.Name, tokens)));
        }

        // Sends any command line the user types, printing the replies.
        private static void RawCommand()
        {
            if (!EnsureConnected())
                return;

            Console.WriteLine("Type a command without the leading '!' and trailing CR, for example VOLUME,ZON1,VOL50. Blank returns.");
            while (true)
            {
                string line = Prompt("Raw", string.Empty);
                if (line.Length == 0)
                    return;
                WaitQuiet(SendCommand(line));
            }
        }

        // Queries everything the server exposes so a human can confirm each answer,
        // with a pass/fail tally for the queries that must always answer.
        private static void SmokeTest()
        {
            if (!EnsureConnected())
                return;

            int passed = 0;
            List<string> failures = new List<string>();
            Action<string, string> expect = (command, replyPrefix) =>
            {
                int mark = SendCommand(command);
                string reply = WaitFor(mark, m => m.StartsWith(replyPrefix, StringComparison.Ordinal), 2000);
                // passed and failures are captured by the lambda, so its tally is shared with the
                // SYSINFO check below.
                if (reply != null) { passed++; return; }
                failures.Add("!" + command + "  (expected " + replyPrefix + "...)");
            };

            expect("VERSION", "*VERSION,");
            int sysinfoMark = SendCommand("SYSINFO");
            string sysinfo = WaitFor(sysinfoMark, m => m.StartsWith("*SYSINFO,", StringComparison.Ordinal), 2000);
            int zones = 0, groups = 0, sources = 0;
            if (sysinfo != null)
            {
                passed++;
                foreach (string field in sysinfo.Split(','))
                {
                    int n;
                    // Any count field missing from the reply stays 0, so its query loop below runs
                    // zero times.
                    if (field.StartsWith("ZON", StringComparison.Ordinal) && int.TryParse(field.Substring(3), out n)) zones = n;
                    else if (field.StartsWith("ZGP", StringComparison.Ordinal) && int.TryParse(field.Substring(3), out n)) groups = n;
                    else if (field.StartsWith("SRC", StringComparison.Ordinal) && int.TryParse(field.Substring(3), out n)) sources = n;
                }
                Out("Server reports " + zones + " zones, " + groups + " groups, " + sources + " sources.", ConsoleColor.Gray);
            }
            else
                failures.Add("!SYSINFO  (expected *SYSINFO,...)");

            // Each query waits up to 2000 ms, so a silent server costs about 8 seconds per zone.
            for (int i = 1; i <= zones; i++)
            {
                expect("ZNAME,ZON" + i, "*ZNAME,ZON" + i + ",");
                expect("ZINFO,ZON" + i, "*ZINFO,ZON" + i + ",");
                expect("ZEXINFO,ZON" + i, "*ZEXINFO,ZON" + i + ",");
                expect("ZEXINFO2,ZON" + i, "*ZEXINFO2,ZON" + i + ",");
            }
            for (int i = 1; i <= groups; i++)
                expect("ZINFO,ZGP" + i, "*ZINFO,ZGP" + i + ",");
            for (int i = 1; i <= sources; i++)
                expect("SNAME,SRC" + i, "*SNAME,SRC" + i + ",");

            Console.WriteLine();
            Out("Smoke test: " + passed + " answered, " + failures.Count + " unanswered.", failures.Count == 0 ? ConsoleColor.Green : ConsoleColor.Red);
            foreach (string failure in failures)
                Out("  NO REPLY: " + failure, ConsoleColor.Red);
        }

        // One zone's state from the most recent *ZINFO for it.
        private class ZoneState
        {
            public bool Power;
            public int Volume;
            public bool Mute;
        }

        // Issues !ZINFO for one zone and extracts power, volume and mute. Waits for a
        // reply to arrive rather than reading whatever was already last.
        private static ZoneState QueryZone(string zoneToken)
        {
            string reply = WaitFor(SendCommand("ZINFO," + zoneToken),
                m => m.StartsWith("*ZINFO," + zoneToken + ",", StringComparison.Ordinal), 2000);
            if (reply == null)
                return null;

            ZoneState state = new ZoneState();
            // Power and mute are true only when the exact PWRON or MUTON field is present. A reply
            // without a VOL field leaves Volume at 0.
            foreach (string field in reply.Split(','))
            {
                if (field == "PWRON") state.Power = true;
                else if (field == "MUTON") state.Mute = true;
                else
                {
                    int value;
                    if (field.StartsWith("VOL", StringComparison.Ordinal) &&
                        int.TryParse(field.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        state.Volume = value;
                    }
                }
            }
            return state;
        }

        // Checks that volume is set and reported on the normalized 0-100 scale through
        // !VOLUME, !VOLCHG and !ZINFO.
        private static void VolumeTest()
        {
            if (!EnsureConnected())
                return;

            List<string> zoneTokens;
            string parseError;
            string zone = Prompt("Zone to test (number, or g<n> for a group)", "1");
            // Exactly one zone token is required. When parsing succeeds but yields several tokens,
            // parseError is null and the fallback message is shown.
            if (!CsiCommands.TryBuildTokens(new ParamSpec("Zone", ParamKind.Zone), zone, out zoneTokens, out parseError)
                || zoneTokens.Count != 1)
            {
                Out(parseError ?? "Enter exactly one zone.", ConsoleColor.Red);
                return;
            }
            string token = zoneTokens[0];

            ZoneState initial = QueryZone(token);
            if (initial == null)
            {
                Out("No *ZINFO reply for " + token + "; cannot run the test.", ConsoleColor.Red);
                return;
            }

            if (_serverMajorVersion >= 0 && _serverMajorVersion < 2)
                Out("Server is serial API 1.x: expect failures on zones whose native range is not 0-100.", ConsoleColor.Yellow);

            Out("Original state: power " + (initial.Power ? "on" : "off") + ", volume " + initial.Volume + ", mute " + (initial.Mute ? "on" : "off") + ".", ConsoleColor.Gray);

            // Power the zone on for the duration of the test and restore it afterwards.
            bool restorePower = false;
            if (!initial.Power)
            {
                Out("Zone is off; turning it on for the test (it will be turned off again).", ConsoleColor.Gray);
                // Uses a longer limit than the 2000 ms default, giving the power-on replies more
                // time.
                WaitQuiet(SendCommand("POWER," + token + ",PWRON"), 4000);
                restorePower = true;
            }

            int passed = 0, failed = 0;
            Action<string, int, ZoneState> check = (description, expected, actual) =>
            {
                // Allows 3 units either way. For example, a target of 25 passes for any reading
                // from 22 to 28, and a missing reply always fails.
                bool ok = actual != null && Math.Abs(actual.Volume - expected) <= 3;
                if (ok) passed++; else failed++;
                string got = actual == null ? "no reply" : actual.Volume.ToString(CultureInfo.InvariantCulture);
                Out("  " + (ok ? "PASS" : "FAIL") + "  " + description +
                    ": expected " + expected + " (+/-3), got " + got, ok ? ConsoleColor.Green : ConsoleColor.Red);
            };

            // 1. Set a few explicit values on the normalized scale and read each back.
            int[] targets = { 0, 25, 50, 75, 100 };
            foreach (int target in targets)
            {
                WaitQuiet(SendCommand("VOLUME," + token + ",VOL" + target));
                check("VOLUME VOL" + target, target, QueryZone(token));
            }

            // 2. Step the volume up by ten from 50, then back down by ten.
            WaitQuiet(SendCommand("VOLUME," + token + ",VOL50"));
            ZoneState baselineState = QueryZone(token);
            if (baselineState != null)
            {
                WaitQuiet(SendCommand("VOLCHG," + token + ",VO+10"));
                // Expected values are relative to the read-back baseline, not to 50. A zone that
                // reports 49 after VOL50 is expected to reach 59.
                check("VOLCHG VO+10", baselineState.Volume + 10, QueryZone(token));
                WaitQuiet(SendCommand("VOLCHG," + token + ",VO-10"));
                check("VOLCHG VO-10", baselineState.Volume, QueryZone(token));
            }
            else
            {
                failed++;
                Out("  FAIL  no baseline *ZINFO after VOL50; skipped VOLCHG checks", ConsoleColor.Red);
            }

            // 3. Step up one unit at a time, then back down, and confirm it returns to
            //    where it started.
            WaitQuiet(SendCommand("VOLUME," + token + ",VOL20"));
            ZoneState startUp = QueryZone(token);
            if (startUp != null)
            {
                // Starting near 20, twenty steps of +1 should reach about 40 and stay inside
                // 0-100, so no step should be refused.
                RunStepWalk(token, startUp.Volume, +1, 20, ref passed, ref failed);
                // Step back down to where we started.
                ZoneState current = QueryZone(token);
                // The walk down starts from the reading after the walk up, falling back to the
                // starting value if that query gets no reply.
                RunStepWalk(token, current != null ? current.Volume : startUp.Volume, -1, 20, ref passed, ref failed);
                check("VOLCHG +1 x20 then -1 x20 returns to start", startUp.Volume, QueryZone(token));
            }
            else
            {
                failed++;
                Out("  FAIL  no baseline *ZINFO after VOL20; skipped the VOLCHG step walk", ConsoleColor.Red);
            }

            // Restore the original volume (and power) so the session leaves the zone as found.
            WaitQuiet(SendCommand("VOLUME," + token + ",VOL" + initial.Volume));
            if (restorePower)
                WaitQuiet(SendCommand("POWER," + token + ",PWROFF"));

            Console.WriteLine();
            Out("Volume test: " + passed + " passed, " + failed + " failed. " +
                "(A failure at 100 can also mean the zone's Max Volume is below 100.)",
                failed == 0 ? ConsoleColor.Green : ConsoleColor.Red);
        }

        // Steps the volume one unit at a time, checking that it moves. A step that does
        // not move because the volume was already at the end of the range is counted as
        // refused, not as a failure. Reports each failing step, but the whole walk counts
        // as one check.
        private static void RunStepWalk(string zone, int startVolume, int direction, int count, ref int passed, ref int failed)
        {
            string description = direction > 0 ? "VOLCHG VO+1" : "VOLCHG VO-1";
            int current = startVolume;
            // The list starts with the starting volume, so the printed sequence shows each move.
            List<int> observed = new List<int> { startVolume };
            int unexpected = 0, refused = 0;

            for (int i = 1; i <= count; i++)
            {
                WaitQuiet(SendCommand("VOLCHG," + zone + ",VO" + (direction > 0 ? "+" : "-") + "1"));
                ZoneState after = QueryZone(zone);
                if (after == null)
                {
                    unexpected++;
                    Out("  FAIL  " + description + " step " + i + ": no reply", ConsoleColor.Red);
                    // On no reply, neither current nor observed changes, so the next step is
                    // judged against the last known value.
                    continue;
                }

                observed.Add(after.Volume);
                bool moved = direction > 0 ? after.Volume > current : after.Volume < current;
                // The end test uses the value before the step. A step up from 100 that does not
                // move is counted as refused, not as a failure.
                bool atEnd = direction > 0 ? current >= 100 : current <= 0;
                if (!moved && atEnd)
                {
                    refused++;
                }
                else if (!moved)
                {
                    unexpected++;
                    Out("  FAIL  " + description + " step " + i + ": volume stayed at " + after.Volume + " (was " + current + ")", ConsoleColor.Red);
                }
                // Updated even when the step did not move, so the next step is judged from the
                // actual reading.
                current = after.Volume;
            }

            // The whole walk counts as one check.
            if (unexpected == 0)
                passed++;
            else
                failed++;
            string summary = refused > 0 ? " (" + refused + " step(s) at the limit, ignored)" : "";
            Out("  " + (unexpected == 0 ? "PASS" : "FAIL") + "  " + description + " x" + count + ": " + string.Join(" ", observed) + summary,
                unexpected == 0 ? ConsoleColor.Green : ConsoleColor.Red);
        }

        private static bool IsReady()
        {
            return _client != null && _client.IsConnected && !_connectionLost;
        }

        private static bool EnsureConnected()
        {
            if (!IsReady())
            {
                Out("Not connected. Use C from the main menu to connect.", ConsoleColor.Red);
                return false;
            }
            return true;
        }

        // Sends one command line (without '!' or CR) and returns the index from which to
        // treat received messages as its replies.
        private static int SendCommand(string command)
        {
            // Flushes first, so the repeat count of the previous run prints before the "->" line
            // and not after it.
            FlushRepeats();
            int mark;
            lock (Sync)
            {
                // The mark is taken before sending, so a reply that arrives before Send returns is
                // still at or after the mark. Clearing _lastShown makes sure the first reply to
                // this command is always printed, even if it matches the last one shown.
                mark = Received.Count;
                _lastShown = null;
            }

            // Strips a leading '!' the user may type, so the echo shows exactly one.
            command = command.TrimStart('!');
            Out(Stamp() + " -> !" + command, ConsoleColor.Cyan);
            try
            {
                _client.Send(command);
            }
            catch (Exception ex)
            {
                // A failed send still returns the mark, so the caller's wait simply times out.
                Out("Send failed: " + ex.Message, ConsoleColor.Red);
            }
            return mark;
        }

        // Waits for the first received message (at or after 'mark') matching the
        // predicate, or returns null on timeout.
        private static string WaitFor(int mark, Func<string, bool> predicate, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            int index = mark;
            while (true)
            {
                lock (Sync)
                {
                    // The search resumes where the last pass stopped, so each message is tested
                    // once. The predicate runs under Sync, so it must not call Out or anything
                    // else that takes the lock.
                    while (index < Received.Count)
                    {
                        string message = Received[index++];
                        if (predicate(message))
                            return message;
                    }
                }
                if (sw.ElapsedMilliseconds >= timeoutMs)
                    return null;
                Thread.Sleep(20);
            }
        }

        // Waits until no new message has arrived for a beat (or the limit is reached), so
        // that every reply to the last command is printed before the next action.
        private static void WaitQuiet(int mark, int maxMs = 2000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < maxMs)
            {
                Thread.Sleep(25);
                int count;
                int last;
                lock (Sync)
                {
                    count = Received.Count;
                    last = _lastMessageTick;
                }
                // Ends once a reply has arrived and 300 ms have passed since the last message. The
                // unchecked subtraction stays correct when Environment.TickCount wraps past
                // int.MaxValue to negative.
                if (count > mark && unchecked(Environment.TickCount - last) >= 300)
                    return;
                // With no reply at all, this gives up after one second instead of waiting the full
                // limit. A command the server ignores therefore costs only one second.
                if (count == mark && sw.ElapsedMilliseconds >= 1000)
                    return;  // Nothing came back at all
            }
        }

        private static string Prompt(string label, string defaultValue)
        {
            string suffix = string.IsNullOrEmpty(defaultValue) ? string.Empty : " [" + defaultValue + "]";
            // Locks so the prompt is not interleaved with a message printed by the receive
            // handler.
            lock (Sync)
            {
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.Write(label + suffix + ": ");
            }
            string entered = Console.ReadLine();
            // ReadLine returns null at end of input, for example redirected stdin or Ctrl+Z, and
            // the tool then exits with code 0.
            if (entered == null)
                Environment.Exit(0);
            entered = entered.Trim();
            return entered.Length == 0 ? (defaultValue ?? string.Empty) : entered;
        }

        private static string Stamp()
        {
            return DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        private static void Out(string text, ConsoleColor color)
        {
            lock (Sync)
            {
                // Restores the previous colour so later plain Console.WriteLine calls are not
                // tinted.
                ConsoleColor previous = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine(text);
                Console.ForegroundColor = previous;
            }
        }
    }
}
