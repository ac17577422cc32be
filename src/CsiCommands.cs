/*
 * Holds a catalogue of commands and turns user input into command lines to send. Groups lists
 * named CommandGroups, each holding CommandDefs whose ParamSpecs say how one input value becomes
 * tokens. TryBuildTokens converts one input under one ParamSpec: it validates by Kind and returns
 * zero or more tokens, or false with a readable error. BuildCommand takes a command name and any
 * token sequence, such as the tokens gathered for each of a CommandDef's Params in turn, and joins
 * them with commas into one line. The small factory methods give the catalogue consistent defaults
 * for zones, sources, on/off switches and bands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TestCsi
{
    /// <summary>
    /// How a command's parameter is entered and turned into the comma separated
    /// tokens that follow the command name.
    /// </summary>
    public class ParamSpec
    {
        /// <summary>
        /// Display text only; TryBuildTokens never reads it.
        /// </summary>
        public string Label;
        /// <summary>
        /// Selects the branch taken in TryBuildTokens; a kind with no case there fails with
        /// "Unsupported parameter type."
        /// </summary>
        public ParamKind Kind;
        /// <summary>Token prefix, for example 'VOL' in VOL50 or 'MUT' for on/off.</summary>
        public string Prefix;
        /// <summary>Default input value.</summary>
        public string Default;
        /// <summary>True when the parameter may be left blank.</summary>
        public bool Optional;
        /// <summary>
        /// Read only by the Choice kind, where input matches an entry ignoring case or picks it by
        /// 1-based position.
        /// </summary>
        public string[] Choices;
        public ParamSpec(string label, ParamKind kind, string prefix = null, string defaultValue = null,
                         bool optional = false, string[] choices = null)
        {
            Label = label; Kind = kind; Prefix = prefix; Default = defaultValue;
            Optional = optional; Choices = choices;
        }
    }

    /// <summary>
    /// An empty Params array, as for VERSION, leaves the command as its bare name once passed to
    /// BuildCommand.
    /// </summary>
    public class CommandDef
    {
        public string Name;
        public string Description;
        public ParamSpec[] Params;
        public CommandDef(string name, string description, params ParamSpec[] parameters)
        {
            Name = name; Description = description; Params = parameters;
        }
    }

    /// <summary>
    /// Groups commands under a name only; it has no behaviour of its own.
    /// </summary>
    public class CommandGroup
    {
        public string Name;
        public CommandDef[] Commands;
        public CommandGroup(string name, params CommandDef[] commands)
        {
            Name = name; Commands = commands;
        }
    }

    /// <summary>
    /// The CSI 2.00 command set, grouped for easier use.
    /// </summary>
    public static class CsiCommands
    {
        /// <summary>
        /// A required zone defaults to "1", while an optional one defaults to null, so a blank
        /// optional zone adds no token.
        /// </summary>
        private static ParamSpec Zone(bool optional = false,
            string label = "Zone(s) (1, 1,2 or g1 for a group)")
        {
            return new ParamSpec(label, ParamKind.Zone, null, optional ? null : "1", optional);
        }

        private static ParamSpec Source(bool optional = false, string label = "Source (1-based)")
        {
            return new ParamSpec(label, ParamKind.Source, null, optional ? null : "1", optional);
        }

        /// <summary>
        /// Uses the OnOff kind, so "toggle" is rejected with "Enter on or off." instead of becoming
        /// TOG.
        /// </summary>
        private static ParamSpec OnOff(string label, string prefix, string defaultValue = "on")
        {
            // on/off only, no toggle
            return new ParamSpec(label, ParamKind.OnOff, prefix, defaultValue);
        }

        /// <summary>
        /// The band is Text, so it is sent quoted, for example FM becomes BND"FM"; the name is not
        /// checked against the listed bands.
        /// </summary>
        private static ParamSpec Band(bool optional)
        {
            return new ParamSpec("Band (AM, FM, DAB, SIRIUS, XM)", ParamKind.Text, "BND", "FM", optional);
        }

        /// <summary>Turns one parameter's raw input into zero or more tokens. Returns false with an error on bad input.</summary>
        public static bool TryBuildTokens(ParamSpec p, string input, out List<string> tokens, out string error)
        {
            tokens = new List<string>();
            error = null;
            // Null counts as empty, and trimming makes whitespace-only input blank too.
            input = (input ?? string.Empty).Trim();

            if (input.Length == 0)
            {
                // A blank optional value succeeds with an empty token list, so the parameter
                // contributes nothing to the command.
                if (p.Optional) return true;
                error = "A value is required.";
                return false;
            }

            switch (p.Kind)
            {
                case ParamKind.Zone:
                    // Accepts "1", "2", "1,2" or "g1" for a group. Always emitted as
                    // explicit ZONn or ZGPn tokens, never the bare addressed form.
                    foreach (string part in input.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The "g" prefix is matched ignoring case, so "G2" is group 2 just as "g2"
                        // is.
                        bool group = part.StartsWith("g", StringComparison.OrdinalIgnoreCase);
                        string digits = group ? part.Substring(1) : part;
                        int n;
                        // Rejects zero, negatives and a bare "g", whose empty digits fail to
                        // parse.
                        if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1)
                        {
                            error = "'" + part + "' is not a zone number (use 1, 2 or g1).";
                            return false;
                        }
                        tokens.Add((group ? "ZGP" : "ZON") + n);
                    }
                    // Input of separators alone, such as ",", names no zone.
                    if (tokens.Count == 0)
                        error = "Enter a zone number (use 1, 2 or g1).";
                    // For example, "1, g2" splits on commas and spaces into "1" and "g2", giving
                    // ZON1 and ZGP2.
                    return tokens.Count > 0;

                case ParamKind.Source:
                    int src;
                    // Only whole numbers from 1 up pass; "3" becomes SRC3, with no upper limit
                    // checked.
                    if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out src) || src < 1)
                    {
                        error = "Enter a source number of 1 or more.";
                        return false;
                    }
                    tokens.Add("SRC" + src);
                    return true;

                case ParamKind.OnOff:
                case ParamKind.OnOffToggle:
                    string v = input.ToLowerInvariant();
                    // Toggle words count only for OnOffToggle, and TOG is emitted without the
                    // prefix, so MUTE's toggle gives TOG, not MUTTOG.
                    if (p.Kind == ParamKind.OnOffToggle && (v == "t" || v == "toggle" || v == "tog"))
                    {
                        tokens.Add("TOG");
                        return true;
                    }
                    // Input was lower-cased above, so "Yes" or "ON" also match; with prefix PWR,
                    // "yes" gives PWRON.
                    if (v == "on" || v == "1" || v == "y" || v == "yes" || v == "true")
                    {
                        tokens.Add(p.Prefix + "ON");
                        return true;
                    }
                    if (v == "off" || v == "0" || v == "n" || v == "no" || v == "false")
                    {
                        tokens.Add(p.Prefix + "OFF");
                        return true;
                    }
                    error = p.Kind == ParamKind.OnOffToggle ? "Enter on, off or toggle." : "Enter on or off.";
                    return false;

                case ParamKind.Int:
                    int num;
                    // No range is checked here, so a volume of 150 is still sent; a leading sign
                    // is allowed, so "+7" with prefix DEL gives DEL7.
                    if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                    {
                        error = "Enter a whole number.";
                        return false;
                    }
                    tokens.Add(p.Prefix + num.ToString(CultureInfo.InvariantCulture));
                    return true;

                case ParamKind.SignedInt:
                    int delta;
                    if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out delta))
                    {
                        error = "Enter a whole number such as 5 or -5.";
                        return false;
                    }
                    // The sign is always written out, so with prefix VO, 5 gives VO+5 and -5 gives
                    // VO-5.
                    tokens.Add(p.Prefix + (delta < 0 ? "-" : "+") + Math.Abs(delta).ToString(CultureInfo.InvariantCulture));
                    return true;

                // For example, prefix NAM with input My "Mix" gives NAM"My Mix"; an empty result
                // is impossible since blank input returned earlier.
                case ParamKind.Text:
                    // Text values are sent quoted, with any quotes removed.
                    tokens.Add(p.Prefix + "\"" + input.Replace("\"", string.Empty) + "\"");
                    return true;

                case ParamKind.Choice:
                    // The token keeps the stored casing, so "sekdn" against SEKUP, SEKDN yields
                    // SEKDN.
                    string match = p.Choices.FirstOrDefault(c => c.Equals(input, StringComparison.OrdinalIgnoreCase));
                    int asIndex;
                    // A position is tried only when no name matched: with SEKUP, SEKDN, input 2
                    // gives SEKDN and 3 fails.
                    if (match == null && int.TryParse(input, out asIndex) && asIndex >= 1 && asIndex <= p.Choices.Length)
                        match = p.Choices[asIndex - 1];
                    if (match == null)
                    {
                        error = "Choose one of: " + string.Join(", ", p.Choices);
                        return false;
                    }
                    tokens.Add(match);
                    return true;
            }

            // Reached for any Kind without a case in the switch above.
            error = "Unsupported parameter type.";
            return false;
        }

        /// <summary>Joins a command name and tokens into the line to send.</summary>
        public static string BuildCommand(string name, IEnumerable<string> tokens)
        {
            // For example, VOLUME with ZON1 and VOL50 gives VOLUME,ZON1,VOL50, and no tokens
            // leaves just VOLUME.
            return string.Join(",", new[] { name }.Concat(tokens));
        }

        /// <summary>
        /// Groups and commands appear in array order; commands whose Zone and Source are both
        /// optional, such as SRCPLAY, accept either, both or neither, since no rule between them is
        /// checked here.
        /// </summary>
        public static readonly CommandGroup[] Groups = new[]
        {
            new CommandGroup("Power",
                new CommandDef("POWER", "Turn zone(s) on/off or toggle",
                    Zone(),
                    new ParamSpec("Power (on/off/toggle)", ParamKind.OnOffToggle, "PWR", "on")),
                new CommandDef("ALLZONES", "Turn all zones on/off, optional delay",
                    OnOff("All zones (on/off)", "ALL", "on"),
                    new ParamSpec("Delay in seconds (blank = none)", ParamKind.Int, "DEL", null, true))
            ),
            new CommandGroup("Source",
                new CommandDef("SRCCHG", "Select a source for zone(s)", Zone(), Source()),
                new CommandDef("SRCUP", "Next source", Zone()),
                new CommandDef("SRCDOWN", "Previous source", Zone())
            ),
            new CommandGroup("Volume and mute",
                new CommandDef("VOLUME", "Set volume (0-100, normalized in CSI 2.00)",
                    Zone(), new ParamSpec("Volume 0-100", ParamKind.Int, "VOL", "50")),
                new CommandDef("VOLCHG", "Change volume by a percent delta",
                    Zone(), new ParamSpec("Delta, for example 5 or -5", ParamKind.SignedInt, "VO", "5")),
                new CommandDef("MUTE", "Mute / unmute / toggle",
                    Zone(), new ParamSpec("Mute (on/off/toggle)", ParamKind.OnOffToggle, "MUT", "toggle"))
            ),
            new CommandGroup("Tone and modes",
                new CommandDef("BALANCE", "Set balance", Zone(), new ParamSpec("Balance", ParamKind.Int, "BAL", "0")),
                new CommandDef("BASS", "Set bass", Zone(), new ParamSpec("Bass", ParamKind.Int, "BAS", "0")),
                new CommandDef("TREBLE", "Set treble", Zone(), new ParamSpec("Treble", ParamKind.Int, "TRE", "0")),
                new CommandDef("LOUDNESS", "Loudness on/off", Zone(), OnOff("Loudness (on/off)", "LDS", "on")),
                new CommandDef("DND", "Do not disturb", Zone(), new ParamSpec("DND (on/off/toggle)", ParamKind.OnOffToggle, "DND", "toggle")),
                new CommandDef("PARTY", "Party mode", Zone(), new ParamSpec("Party mode (on/off/toggle)", ParamKind.OnOffToggle, "PTY", "toggle")),
                new CommandDef("MASTER", "Master mode", Zone(), new ParamSpec("Master mode (on/off/toggle)", ParamKind.OnOffToggle, "MST", "toggle")),
                new CommandDef("LOCK", "Keypad lock", Zone(), new ParamSpec("Keypad lock (on/off/toggle)", ParamKind.OnOffToggle, "LCK", "toggle"))
            ),
            new CommandGroup("Information queries",
                new CommandDef("VERSION", "Serial interface version"),
                new CommandDef("SYSINFO", "Zone / group / source counts and mode flags"),
                new CommandDef("ZINFO", "Power, source, volume and mute of a zone", Zone()),
                new CommandDef("ZEXINFO", "Hidden, DND, party, lock and master flags", Zone()),
                new CommandDef("ZEXINFO2", "ZEXINFO plus balance, bass, treble and loudness", Zone()),
                new CommandDef("ZNAME", "Zone name", Zone()),
                new CommandDef("SNAME", "Source name", Source()),
                new CommandDef("NPINFO", "Now playing information", Zone())
            ),
            new CommandGroup("Playback and music",
                new CommandDef("PLAYMUSIC", "Play a playlist by name on the first zone",
                    Zone(), new ParamSpec("Playlist name", ParamKind.Text, "NAM", "Favorites"),
                    new ParamSpec("Add to queue (blank = no, ADD = yes)", ParamKind.Choice, null, null, true, new[] { "ADD" })),
                new CommandDef("SRCPLAY", "Play (zone(s) or a source)", Zone(true, "Zone(s) (blank to use a source)"), Source(true, "Source (blank to use zones)")),
                new CommandDef("SRCSTOP", "Stop (zone(s) or a source)", Zone(true, "Zone(s) (blank to use a source)"), Source(true, "Source (blank to use zones)")),
                new CommandDef("SRCPAUSE", "Pause (first zone or a source)", Zone(true, "Zone(s) (blank to use a source)"), Source(true, "Source (blank to use zones)")),
                new CommandDef("SRCNEXTTRK", "Next track", Zone(true, "Zone(s) (blank to use a source)"), Source(true, "Source (blank to use zones)")),
                new CommandDef("SRCPREVTRK", "Previous track", Zone(true, "Zone(s) (blank to use a source)"), Source(true, "Source (blank to use zones)")),
                new CommandDef("METADATA", "Enable/disable now playing and page notifications",
                    OnOff("Metadata (on/off)", "MDT", "on"))
            ),
            new CommandGroup("Tuner",
                new CommandDef("TUNERTUNE", "Tune to a frequency", Zone(), Band(false), new ParamSpec("Frequency", ParamKind.Text, "FRQ", "101.1")),
                new CommandDef("TUNERBAND", "Change band", Zone(), Band(false)),
                new CommandDef("TUNERSEEK", "Seek up/down", Zone(), Band(true), new ParamSpec("Direction", ParamKind.Choice, null, null, false, new[] { "SEKUP", "SEKDN" })),
                new CommandDef("TUNERSTEP", "Step up/down", Zone(), Band(true), new ParamSpec("Direction", ParamKind.Choice, null, null, false, new[] { "STPUP", "STPDN" })),
                new CommandDef("TUNERSCAN", "Scan on/off", Zone(), Band(true), OnOff("Scan (on/off)", "SCN", "on"))
            ),
            new CommandGroup("Presets and REST",
                new CommandDef("SAVE", "Save zone state as a named preset", Zone(), new ParamSpec("Preset name", ParamKind.Text, "NAM", "Preset1")),
                new CommandDef("RESTORE", "Restore a named preset", new ParamSpec("Preset name", ParamKind.Text, "NAM", "Preset1")),
                new CommandDef("RESTAPI", "Call the REST API through CSI",
                    new ParamSpec("Method (GET, PUT, POST)", ParamKind.Text, "MTD", "GET"),
                    new ParamSpec("Request path, for example zones", ParamKind.Text, "REQ", "zones"),
                    new ParamSpec("Body (blank = none)", ParamKind.Text, "BDY", null, true))
            ),
            new CommandGroup("Session",
                new CommandDef("HEARTBEAT", "Server heartbeat (*OK after about 1 s idle)",
                    OnOff("Heartbeat (on/off)", "HBT", "off")),
                new CommandDef("ECHO", "Command acknowledgements (turning off hides every ack)",
                    OnOff("Echo (on/off)", "ECO", "on")),
                new CommandDef("CLOSESESSION", "Ask the server to close this session")
            )
        };
    }
}
