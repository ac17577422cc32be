/*
 * Tests CsiCommands.TryBuildTokens, which turns what a user typed for one ParamSpec into protocol
 * tokens or a readable error, and BuildCommand, which joins a command name with its tokens. Build
 * folds both outcomes into one string, so a single Assert.Equal checks either the tokens or the
 * exact error text. The last test walks every menu command in CsiCommands.Groups and proves that
 * each one builds from its defaults.
 */
using System.Collections.Generic;
using Xunit;

namespace TestCsi.Tests
{
    public class CsiCommandsTests
    {
        /// <summary>
        /// Only kind, prefix, optionality and choices vary in these tests; the label is always
        /// "Value" and the fourth argument is left null.
        /// </summary>
        private static ParamSpec Spec(ParamKind kind, string prefix = null, bool optional = false, string[] choices = null)
        {
            return new ParamSpec("Value", kind, prefix, null, optional, choices);
        }

        // The tokens built from one input, comma separated, or "!" and the error when it is refused.
        private static string Build(ParamSpec p, string input)
        {
            List<string> tokens;
            string error;
            return CsiCommands.TryBuildTokens(p, input, out tokens, out error) ? string.Join(",", tokens) : "!" + error;
        }

        [Fact]
        public void ZoneGivesZoneAndGroupTokensAndNamesTheBadPart()
        {
            ParamSpec zone = Spec(ParamKind.Zone);
            // Spaces around each part are trimmed, a bare number gives ZON and a "g" prefix gives
            // ZGP.
            Assert.Equal("ZON1,ZGP2", Build(zone, "1, g2"));
            Assert.Equal("!'g' is not a zone number (use 1, 2 or g1).", Build(zone, "g"));
            // One bad part refuses the whole input even when the part before it is valid, and the
            // error quotes that part.
            Assert.Equal("!'0' is not a zone number (use 1, 2 or g1).", Build(zone, "2,0"));
        }

        [Fact]
        public void SourceRefusesZero()
        {
            Assert.Equal("SRC3", Build(Spec(ParamKind.Source), "3"));
            Assert.Equal("!Enter a source number of 1 or more.", Build(Spec(ParamKind.Source), "0"));
        }

        [Fact]
        public void ToggleIsTakenOnlyByOnOffToggle()
        {
            // TOG carries no prefix and is accepted only by OnOffToggle. Yes and no are taken as
            // on and off by both kinds.
            Assert.Equal("TOG", Build(Spec(ParamKind.OnOffToggle, "MUT"), "toggle"));
            Assert.Equal("!Enter on or off.", Build(Spec(ParamKind.OnOff, "MUT"), "toggle"));
            Assert.Equal("!Enter on, off or toggle.", Build(Spec(ParamKind.OnOffToggle, "MUT"), "maybe"));
            Assert.Equal("MUTON", Build(Spec(ParamKind.OnOff, "MUT"), "yes"));
            Assert.Equal("MUTOFF", Build(Spec(ParamKind.OnOffToggle, "MUT"), "no"));
        }

        [Fact]
        public void IntKeepsItsSignAndSignedIntAlwaysShowsOne()
        {
            Assert.Equal("BAL-3", Build(Spec(ParamKind.Int, "BAL"), "-3"));
            Assert.Equal("!Enter a whole number.", Build(Spec(ParamKind.Int, "VOL"), "abc"));
            // SignedInt always writes a sign, so 5 becomes VO+5, and a lone "+" is refused.
            Assert.Equal("VO+5", Build(Spec(ParamKind.SignedInt, "VO"), "5"));
            Assert.Equal("VO-5", Build(Spec(ParamKind.SignedInt, "VO"), "-5"));
            Assert.Equal("!Enter a whole number such as 5 or -5.", Build(Spec(ParamKind.SignedInt, "VO"), "+"));
        }

        [Fact]
        public void TextIsQuotedWithItsQuotesRemoved()
        {
            // The outer spaces are trimmed, the inner quotes are dropped, and the rest is wrapped
            // in quotes after the prefix.
            Assert.Equal("NAM\"My list\"", Build(Spec(ParamKind.Text, "NAM"), " My \"list\" "));
        }

        [Fact]
        public void ChoiceMatchesNameInAnyCaseOrIndexFromOne()
        {
            ParamSpec direction = Spec(ParamKind.Choice, null, false, new[] { "SEKUP", "SEKDN" });
            Assert.Equal("SEKDN", Build(direction, "sekdn"));
            // An index counts from 1, so "1" picks SEKUP, and "3" is out of range for two choices.
            Assert.Equal("SEKUP", Build(direction, "1"));
            Assert.Equal("!Choose one of: SEKUP, SEKDN", Build(direction, "3"));
        }

        [Fact]
        public void BlankIsLeftOutWhenOptionalAndRefusedWhenRequired()
        {
            // A blank optional value gives no tokens, so the joined result is empty.
            Assert.Equal("", Build(Spec(ParamKind.Zone, null, true), " "));
            Assert.Equal("!A value is required.", Build(Spec(ParamKind.Int, "VOL"), null));
        }

        // What each menu command sends when Enter takes every default, and a Choice with no
        // default takes its first value.
        [Fact]
        public void EveryMenuCommandBuildsFromItsDefaults()
        {
            var built = new Dictionary<string, string>();
            foreach (CommandGroup group in CsiCommands.Groups)
            {
                foreach (CommandDef def in group.Commands)
                {
                    var tokens = new List<string>();
                    foreach (ParamSpec p in def.Params)
                    {
                        List<string> parsed;
                        string error;
                        // A parameter with a default uses it. An optional one without a default
                        // gets null and is left out, and a required one gets "1", which gives ZON1
                        // for a zone and the first value of a Choice.
                        string input = p.Default ?? (p.Optional ? null : "1");
                        Assert.True(CsiCommands.TryBuildTokens(p, input, out parsed, out error), def.Name + ", " + p.Label + ": " + error);
                        tokens.AddRange(parsed);
                    }
                    // Add throws on a name it already holds, so two menu commands with the same
                    // name fail this test.
                    built.Add(def.Name, CsiCommands.BuildCommand(def.Name, tokens));
                }
            }
            Assert.Equal("VERSION", built["VERSION"]);
            // ZON1 comes from the "1" typed in for the zone, and VOL50 from the volume parameter's
            // own default.
            Assert.Equal("VOLUME,ZON1,VOL50", built["VOLUME"]);
            Assert.Equal("MUTE,ZON1,TOG", built["MUTE"]);
            Assert.Equal("ALLZONES,ALLON", built["ALLZONES"]);
            Assert.Equal("TUNERSEEK,ZON1,BND\"FM\",SEKUP", built["TUNERSEEK"]);
            // SRCPLAY sends no tokens, so each of its parameters must be optional with no default.
            Assert.Equal("SRCPLAY", built["SRCPLAY"]);
        }
    }
}
