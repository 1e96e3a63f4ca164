using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// The console's output, the prompts and the board stand-in's setting are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteVia.Tests
{
    /// <summary>The console program's board jobs, run from its Main on the board stand-in.</summary>
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// Boards 0 to 3 all answer, because each has at least one line, and board 0 comes first,
        /// so it is the board on the cable. Only board 0 has housekeeping, error counter and data
        /// lines. Board 2 has no GtxRxSynchronized line and board 3 has only ExtClkSelLocked, so
        /// reads of the missing ones give 0 unless written first.
        /// </summary>
        public const string State =
            "0 Board.StatusParam.ExtClkSelLocked 1\n0 Board.StatusParam.GtrigSynchronized 1\n0 Board.StatusParam.GtxRxSynchronized 1\n" +
            "0 Board.HouseKeeping.HighVoltage 2800\n0 Board.HouseKeeping.Temperature 400\n0 Board.HouseKeeping.BoardCurrent 250\n" +
            "0 Board.ErrorCounters.Gtrig 2\n0 data 20000005 10000001 30100123 40100045\n" +
            "1 Board.StatusParam.ExtClkSelLocked 1\n1 Board.StatusParam.GtrigSynchronized 1\n1 Board.StatusParam.GtxRxSynchronized 1\n" +
            "2 Board.StatusParam.ExtClkSelLocked 1\n2 Board.StatusParam.GtrigSynchronized 1\n3 Board.StatusParam.ExtClkSelLocked 1\n";

        readonly string m_dir = Directory.CreateTempSubdirectory("beltevia").FullName;

        public ConsoleTests()
        {
            WriteState(State);
            Environment.SetEnvironmentVariable("BELTEVIA_BOARD_STATE", StateFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BELTEVIA_BOARD_STATE", null);
        }

        string StateFile { get { return Path.Combine(m_dir, "state.txt"); } }
        string Log { get { return File.Exists(StateFile + ".log") ? File.ReadAllText(StateFile + ".log") : ""; } }

        void WriteState(string x_state)
        {
            File.WriteAllText(StateFile, x_state);
        }

        /// <summary>Runs the console program's Main and returns what it printed.</summary>
        public static string Run(params string[] x_args)
        {
            StringWriter l_out = new StringWriter();
            TextWriter l_console = System.Console.Out;
            // Main's output is caught by swapping Console.Out, and the finally puts the real
            // writer back even when Main throws. Console.Out is process-wide, which is why test
            // parallelisation is off for the assembly.
            System.Console.SetOut(l_out);
            try
            {
                // Main is private and static, so it is found with NonPublic and Static flags. Any
                // exception from Main reaches the caller wrapped in TargetInvocationException.
                Assembly.Load("BelteViaConsole").GetType("BelteVia.Console.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { x_args });
            }
            finally
            {
                System.Console.SetOut(l_console);
            }
            return l_out.ToString();
        }

        /// <summary>
        /// Every call overwrites the same script.csx, and Run treats the path as a script because
        /// no interpreter command has that name.
        /// </summary>
        string Script(string x_code)
        {
            string l_file = Path.Combine(m_dir, "script.csx");
            File.WriteAllText(l_file, x_code);
            return Run(l_file);
        }

        [Fact]
        public void Help_and_missing_arguments()
        {
            // With no argument Main prints the usage line. '/?' lists only the interpreter
            // commands, while '/?s' lists the script members with parameter types and names, so
            // ChainSetHV appears only there.
            Assert.Contains("[Tow few arguments, run with /? or /?s (scripting) for help]", Run());
            Assert.Contains("GetHouseKeepingValues()", Run("/?"));
            Assert.DoesNotContain("ChainSetHV", Run("/?"));
            Assert.Contains("ChainSetHV(Byte x_boardIdStart, Byte x_boardIdStop, Boolean x_on)", Run("/?s"));
        }

        [Fact]
        public void Housekeeping_and_error_counters_come_from_the_selected_board()
        {
            // The printed values derive from board 0's lines in State, the board on the cable.
            string l_values = Run("GetHouseKeepingValues");
            Assert.Contains("High voltage = 56 V", l_values);
            Assert.Contains("Temperature = 25 degC", l_values);
            Assert.Contains("Board current = 0.25 A", l_values);
            Assert.Contains("Gtrig = 2", Run("GetErrorCounterValues"));
            // Out-of-range channel and counter numbers print a message and nothing else, rather
            // than throwing, which is why the whole trimmed output is compared.
            Assert.Equal("HouseKeeping Channel is wrong, channel must be within [0-6]", Script("GetHouseKeepingValue(7);").Trim());
            Assert.Equal("Error counter number is wrong, it must be within [0-3]", Script("GetErrorCounterValue(4);").Trim());
            Assert.Equal("56", Script("Console.WriteLine(GetHouseKeepingValue(0));").Trim());
        }

        [Fact]
        public void ChainSetHV_reaches_each_board()
        {
            // The three calls cover a board range (1 to 3), an array (0 and 2) and a '|'-separated
            // string (1 and 3). The expected list shows that each call writes its boards in the
            // order given.
            Script("ChainSetHV(1, 3, true); ChainSetHV(new byte[] { 0, 2 }, false); ChainSetHVs(\"1|3\", false);");
            string[] l_hv = Log.Split('\n').Where(l => l.Contains("HvOn")).ToArray();
            Assert.Equal(new[] { "board 1 Board.DirectParam.HvOn=1", "board 2 Board.DirectParam.HvOn=1", "board 3 Board.DirectParam.HvOn=1",
                "board 0 Board.DirectParam.HvOn=0", "board 2 Board.DirectParam.HvOn=0", "board 1 Board.DirectParam.HvOn=0", "board 3 Board.DirectParam.HvOn=0" }, l_hv);
            // The range 0 to 6 is refused with the capacity in the message, and the string '1|x'
            // is rejected whole.
            Assert.Contains("ChainSetHV board Id loop is greater than MCR capacity (6)", Script("ChainSetHV(0, 6, true);"));
            Assert.Contains("Impossible to parse the string '1|x'", Script("ChainSetHVs(\"1|x\", true);"));
        }

        [Fact]
        public void ChainSetCheckSyncAndGtx_names_the_failing_slot()
        {
            // Boards 0 to 2 pass and print nothing, and the log shows that board 2 got ExtClkSel=1
            // on the way.
            Assert.Equal("", Script("ChainSetCheckSyncAndGtx(0, 2);"));
            Assert.Contains("board 2 Board.DirectParam.ExtClkSel=1", Log);
            // The last board of the chain is not checked for GtxRx, the others are.
            Assert.Equal("CHECK FAILED : ERROR with GtxRxSynchronized on SLOT2 !", Script("ChainSetCheckSyncAndGtx(0, 3);").Trim());
            WriteState(State + "1 Board.StatusParam.GtrigSynchronized 0\n");
            Assert.Equal("CHECK FAILED : SYNC, ERROR with GtrigSynchronized on SLOT1 !", Script("ChainSetCheckSyncAndGtxs(\"0|1\");").Trim());
        }

        [Theory]
        [InlineData("TDMPrepareDaq(0, 1, new[] { CFG }, 0); TDMStartDaq(0, 1, DAQ, 0);", "TDMStopDaq();", "FPGA.GlobalControl.GbTDMEn=1")]
        [InlineData("FBWPrepareDaq(0, 1, 1, CFG, 0); FBWStartDaq(0, 1, DAQ, 0, true, false);", "FBWStopDaq();", "FPGA.GlobalControl.GbTDMEn=0")]
        public void Acquisition_configures_each_board_writes_the_words_and_runs_the_stop(string x_start, string x_stop, string x_mode)
        {
            string l_cfg = Path.Combine(m_dir, "run.cfg");
            string l_daq = Path.Combine(m_dir, "run.daq");
            File.WriteAllText(l_cfg, "FPGA.GlobalControl.L1HoldHG_Delay 12\n");
            // The sleeps give the acquisition time to stream before the stop, and give the stop
            // time to finish before Script returns and the files are read.
            string l_code = (x_start + "Thread.Sleep(300);" + x_stop + "Thread.Sleep(500);").Replace("CFG", "@\"" + l_cfg + "\"").Replace("DAQ", "@\"" + l_daq + "\"");
            Assert.Equal("", Script(l_code));
            foreach (string l_board in new[] { "board 0 ", "board 1 " })
            {
                Assert.Contains(l_board + x_mode, Log);
                Assert.Contains(l_board + "Board.DirectParam.L0FifoReset=1", Log);
            }
            // The configuration file's setting and the start request are checked on board 1, while
            // MCBReadoutEn is checked on board 0, the board on the cable.
            Assert.Contains("board 1 FPGA.GlobalControl.L1HoldHG_Delay=12", Log);
            Assert.Contains("board 1 Acquisition=StartRequest", Log);
            Assert.Contains("board 0 Board.DataReadoutParam.MCBReadoutEn=1", Log);
            // The DAQ file must hold board 0's data words from State, as 32-bit little-endian
            // values in the same order.
            Assert.Equal(new uint[] { 0x20000005, 0x10000001, 0x30100123, 0x40100045 },
                Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(File.ReadAllBytes(l_daq), i * 4)));
        }
    }
}
