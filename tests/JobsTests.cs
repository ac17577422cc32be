using System.Threading;
using Xunit;

namespace TestCsi.Tests
{
    /// <summary>The jobs of shared/jobs.md, each run through the program against the stand-in server.</summary>
    public class JobsTests
    {
        [Fact]
        public void PromptedAddressThenGroupMenuCommandsThenEndOfInput()
        {
            // Each test starts its own server; the port comes back as text ready to be typed.
            string port = TesterRun.StartServer();
            using (var run = new TesterRun())
            {
                run.Expect("Music server address (Enter = this machine) [127.0.0.1]: ");
                run.Type("");
                run.Expect("Port [8737]: ");
                run.Type(port);
                run.Expect("Connecting to 127.0.0.1:" + port + " ...");
                run.Expect("<- *VERSION,MAJ2,MIN0");
                run.Expect("Heartbeat is OFF");

                // Volume and mute > VOLUME on zone 2: a refused value is asked again.
                run.Type("3", "1", "2", "abc");
                run.Expect("Enter a whole number.");
                run.Type("35", "0");
                run.Expect("-> !VOLUME,ZON2,VOL35");
                run.Type("5", "3", "2", "0");
                run.Expect("<- *ZINFO,ZON2,PWROFF,SRC1,VOL35,MUTOFF");

                // Playback: nothing is sent with neither zone nor source, nor when / cancels.
                run.Type("6", "2", "", "", "1", "/", "0");
                run.Expect("Enter at least one zone or a source.");
                // Nothing that looks like a sent command appears before the main menu comes back.
                Assert.DoesNotContain("-> !", run.Expect("=== CSI tester"));

                run.EndInput();
                Assert.Equal(0, run.ExitCode());
            }
        }

        [Fact]
        public void FailedConnectOffersRetryAndQQuitsWithOne()
        {
            int port = TesterRun.FreePort();
            using (var run = new TesterRun("127.0.0.1", port.ToString()))
            {
                run.Expect("Could not connect to 127.0.0.1:" + port + " (");
                run.Expect("Press Enter to retry, type a new address, or Q to quit");
                run.Type("");
                run.Expect("Could not connect to 127.0.0.1:" + port + " (");
                // A lowercase "q" quits from the retry prompt with exit code 1, unlike Q from the
                // menu, which gives 0.
                run.Type("q");
                Assert.Equal(1, run.ExitCode());
            }
        }

        [Fact]
        public void RawCommandThenSmokeTestWithMessagesHidden()
        {
            using (var run = new TesterRun("127.0.0.1", TesterRun.StartServer()))
            {
                run.Type("R", "SNAME,SRC2", "");
                run.Expect("-> !SNAME,SRC2");
                run.Expect("<- *SNAME,SRC2,NAM\"Source 2\"");

                run.Type("M", "T");
                // The smoke test still counts 23 answers while M keeps the received lines hidden.
                string shown = run.Expect("Smoke test: 23 answered, 0 unanswered.");
                Assert.Contains("-> !ZEXINFO2,ZON4", shown);
                Assert.DoesNotContain("<- ", shown);
            }
        }

        [Fact]
        public void VolumeTestPassesAndRestoresAZoneThatWasOff()
        {
            using (var run = new TesterRun("127.0.0.1", TesterRun.StartServer()))
            {
                run.Type("V", "3");
                run.Expect("Zone is off; turning it on for the test");
                // The volume test gets up to 60 s rather than the default wait.
                run.Expect("Volume test: 10 passed, 0 failed.", 60000);
                run.Type("5", "3", "3", "0");
                // Zones start off at VOL20, so this shows the test put both power and volume back.
                run.Expect("<- *ZINFO,ZON3,PWROFF,SRC1,VOL20,MUTOFF");

                run.Type("V", "g");
                run.Expect("'g' is not a zone number");
                run.Type("V", "1,2");
                run.Expect("Enter exactly one zone.");
            }
        }

        [Fact]
        public void HeartbeatRepeatsCollapseAndRawTraceShowsHex()
        {
            using (var run = new TesterRun("127.0.0.1", TesterRun.StartServer(), "--heartbeat"))
            {
                run.Expect("<- *OK");
                // Two more heartbeats are counted, not shown, until the menu is used.
                Thread.Sleep(2500);
                run.Type("D");
                Assert.DoesNotContain("<- *OK", run.Expect("(same message repeated "));
                // D switches collapsing off, and each later *OK is then shown.
                run.Expect("Collapse repeated messages: OFF");
                run.Expect("<- *OK");
                run.Expect("<- *OK");

                run.Type("X", "R", "VERSION", "");
                // 19 bytes are the 18 characters of the reply plus its closing CR, shown as 0D.
                run.Expect("RX 19 bytes: 2A 56 45 52 53 49 4F 4E 2C 4D 41 4A 32 2C 4D 49 4E 30 0D");
                run.Expect("RX text: *VERSION,MAJ2,MIN0.");
            }
        }

        [Fact]
        public void CloseSessionDisconnectsThenCReconnectsAndQQuits()
        {
            string port = TesterRun.StartServer();
            using (var run = new TesterRun("127.0.0.1", port))
            {
                run.Type("9", "3");
                run.Expect("Disconnected: connection closed by the server. Use C to reconnect.");
                run.Type("0");
                run.Expect("(NOT connected)");
                run.Type("R");
                run.Expect("Not connected.");

                // C asks for a new address and port, and the status line then shows the name that
                // was typed.
                run.Type("C", "localhost", port);
                run.Expect("Connecting to localhost:" + port + " ...");
                run.Expect("Connected.");
                run.Expect("localhost:" + port + " (connected)");
                run.Type("Q");
                Assert.Equal(0, run.ExitCode());
            }
        }
    }
}
