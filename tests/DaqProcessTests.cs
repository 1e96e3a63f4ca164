/*
 * Drives the DAQ conversions through LibScripting and LibDaqTools on small DAQ files built from
 * 32-bit words. It checks the CSV, histogram and split files they write beside the input, along
 * with the messages they show. The constructor swaps UserInput.Current for a RecordingInput and
 * Dispose puts the previous one back. Every prompt is therefore recorded and answered with Answer
 * instead of reading the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelteVia.Lib;
using PritaRel.Tools;
using Xunit;

namespace BelteVia.Tests
{
    /// <summary>Records the messages and answers every prompt with Answer.</summary>
    class RecordingInput : IUserInput
    {
        public List<string> Messages = new List<string>();
        public UserInputResponse Answer = UserInputResponse.Ok;
        /// <summary>Run once, inside the next Show.</summary>
        public Action OnShow;

        public UserInputResponse Show(string x_message, string x_title, UserInputChoices x_choices = UserInputChoices.OkCancel, UserInputResponse x_default = UserInputResponse.Ok, MessageSeverity x_severity = MessageSeverity.Info)
        {
            Messages.Add(x_message);
            // OnShow is cleared before it runs. A Show reached from inside the action, such as a
            // nested conversion's prompt, then records its message without running the action
            // again.
            Action l_once = OnShow;
            OnShow = null;
            l_once?.Invoke();
            // Every prompt gets the same Answer, whatever choices it offers.
            return Answer;
        }

        public UserInputResponse Show(string x_message, string x_title, MessageSeverity x_severity)
        {
            return Show(x_message, x_title, UserInputChoices.Ok, UserInputResponse.Ok, x_severity);
        }
    }

    /// <summary>The DAQ jobs as the console's LibScripting and LibDaqTools run them.</summary>
    [Collection("UserInput")]
    public class DaqProcessTests : IDisposable
    {
        readonly string m_dir = Directory.CreateTempSubdirectory("beltevia-daq").FullName;
        readonly RecordingInput m_input = new RecordingInput();
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the prompt that was
        /// current before this test, and Dispose restores it.
        /// </summary>
        readonly IUserInput m_previous = UserInput.Current;

        public DaqProcessTests()
        {
            UserInput.Current = m_input;
        }

        public void Dispose()
        {
            UserInput.Current = m_previous;
        }

        string Daq(string x_name, params uint[] x_words)
        {
            string l_path = Path.Combine(m_dir, x_name);
            // BitConverter gives each word four bytes in the machine's byte order, which is
            // little-endian on the usual platforms.
            File.WriteAllBytes(l_path, x_words.SelectMany(BitConverter.GetBytes).ToArray());
            return l_path;
        }

        string Last { get { return m_input.Messages.Last(); } }

        [Fact]
        public void DaqToCsv_AddsExtensionAndWritesOneRowPerEvent()
        {
            string l_daq = Daq("run1.daq", 0x20000005, 0x10000001, 0x30100123, 0x40100045, 0x10000002);
            // The path is passed without its extension and the output still appears as run1.csv
            // beside the input.
            new LibScripting(null).DaqToCsv(Path.ChangeExtension(l_daq, null));
            string[] l_rows = File.ReadAllLines(Path.Combine(m_dir, "run1.csv"));
            Assert.Equal("Processing completed without errors", Last);
            Assert.Equal(3, l_rows.Length);
            // The file holds a header plus one row per event. 291 and 69 equal 0x123 and 0x45, the
            // low bits of the third and fourth words. The second event has no further words, so
            // its fields are empty.
            Assert.StartsWith("1;5;;;291;69;", l_rows[1]);
            Assert.StartsWith("2;5;;;;;", l_rows[2]);
        }

        [Fact]
        public void DaqToCsv_SpillWordStandsBeforeItsGtrigsAndStartingWordNeedsALimit()
        {
            string l_daq = Daq("spills.daq", 0x20000007, 0x10000001, 0x30000064, 0x10000002, 0x300000C8, 0x20000008, 0x10000001, 0x3000012C);
            // GTRIG;SPILL;HG0 of each row after the header.
            IEnumerable<string> Rows() => File.ReadAllLines(Path.Combine(m_dir, "spills.csv")).Skip(1).Select(r => r.Substring(0, 7));
            new LibScripting(null).DaqToCsv(l_daq, 0, 2);
            // Each event carries the number of the last spill word before it: 7 for the first two
            // events and 8 for the third. The first amplitude appears in decimal, so 0x64 shows as
            // 100.
            Assert.Equal(new[] { "1;7;100", "2;7;200", "1;8;300" }, Rows());
            new LibScripting(null).DaqToCsv(l_daq, 3, 5);
            // With the range 3 to 5, only the event after the second spill word is left.
            Assert.Equal(new[] { "1;8;300" }, Rows());
        }

        [Fact]
        public void AmplitudeHistogram_OneChannelHgAndAllChannelsLg()
        {
            string l_daq = Daq("run2.daq", 0x10000001, 0x30300007, 0x30300007, 0x40200009, 0x40500009);
            new LibScripting(null).DaqToAmplitudeHistogram(l_daq, 3, true);
            // Index 8 is bin 7 after the header, and its count of 2 comes from the two identical
            // words.
            Assert.Equal("7;2", File.ReadAllLines(Path.Combine(m_dir, "run2.AmplHisto.HGAMPL.CH3.csv"))[8]);
            new LibScripting(null).DaqToAmplitudeHistogram(l_daq, 255, false);
            string[] l_all = File.ReadAllLines(Path.Combine(m_dir, "run2.AmplHisto.LGAMPL.ALL.csv"));
            // 255 gives the ALL file: 97 fields, a bin column plus 96 channels. Row 10 (bin 9)
            // counts one hit each on channels 2 and 5.
            Assert.Equal(97, l_all[0].Split(';').Length);
            Assert.StartsWith("9;0;0;1;0;0;1;0", l_all[10]);
        }

        [Fact]
        public void TdmToIndividualDaq_SplitsByBeaconOrReportsNone()
        {
            string l_daq = Daq("run3.daq", 0xE0000001, 0x10000001, 0xE0000002, 0x10000007, 0xE0000001, 0x10000002);
            new LibScripting(null).TDMtoIndividualDaq(l_daq, false);
            // Each beacon word routes the following words to the board it names. Board 1 gets the
            // two words after its two beacons (8 bytes), and board 2 gets 0x10000007 as
            // little-endian bytes.
            Assert.Equal(8, new FileInfo(Path.Combine(m_dir, "run3.Board1.daq")).Length);
            Assert.Equal(new byte[] { 7, 0, 0, 0x10 }, File.ReadAllBytes(Path.Combine(m_dir, "run3.Board2.daq")));
            new LibScripting(null).TDMtoIndividualDaq(Daq("plain.daq", 0x10000001));
            // A file without a beacon word ends in a message instead of an exception.
            Assert.Contains("No TDM beacon found", Last);
        }

        [Fact]
        public void GtrigAndSpillCheck_ReportsGapsAndPassesCleanFile()
        {
            new LibScripting(null).GtrigAndSpillCheck(Daq("gap.daq", 0x20000001, 0x10000001, 0x10000004, 0x20000003, 0x10000001));
            // GTRIG 1 followed by 4 leaves 2 to 3 missing, and spill 1 followed by spill 3 leaves
            // spill 2 missing. Both gaps are joined into one non-blocking report.
            Assert.Equal("Processing encountered non blocking error(s): board 0: GTRIG 2 to 3 missing; board 0: spill 2 missing", Last);
            new LibScripting(null).GtrigAndSpillCheck(Daq("clean.daq", 0x20000001, 0x10000001, 0x10000002, 0x20000002, 0x10000001));
            // GTRIG numbers that step by one and restart at 1 after the next spill pass the check.
            Assert.Equal("Processing completed without errors", Last);
        }

        [Fact]
        public void TimeHistogram_EdgesAndTimeDiffWrap()
        {
            AmplHistoPlot.ChannelsSelection l_ch = new AmplHistoPlot.ChannelsSelection(new uint[] { 2 }, new bool[] { true }, false, 96);
            string l_daq = Daq("run4.daq", 0x50200010, 0x60200005, 0x50200003, 0x60200004);
            LibDaqTools.DaqToTimeHistogram(l_daq, l_ch, DaqProcess.EdgeType.Leading);
            string[] l_rows = File.ReadAllLines(Path.Combine(m_dir, "run4.TimeHisto.Leading.CH2.csv"));
            // Leading values 0x3 and 0x10 fall in bins 3 and 16, at rows 4 and 17 after the
            // header.
            Assert.Equal(new[] { "3;1", "16;1" }, new[] { l_rows[4], l_rows[17] });
            LibDaqTools.DaqToTimeHistogram(l_daq, new AmplHistoPlot.ChannelsSelection(new uint[] { 0 }, new bool[] { true }, true, 96), DaqProcess.EdgeType.Trailing);
            // Row 6 is bin 5, counted once on channel 2 by the word 0x60200005.
            Assert.StartsWith("5;0;0;1;", File.ReadAllLines(Path.Combine(m_dir, "run4.TimeHisto.Trailing.ALL.csv"))[6]);
            l_ch.MultiChannel = true;
            LibDaqTools.DaqToTimeHistogram(l_daq, l_ch, DaqProcess.EdgeType.TimeDiff);
            // TimeDiff with MultiChannel set shows this warning, which is the second-last message,
            // yet it still writes the CH2 file.
            Assert.StartsWith("Impossible to perform TIME DIFF", m_input.Messages[^2]);
            l_rows = File.ReadAllLines(Path.Combine(m_dir, "run4.TimeHisto.TimeDiff.CH2.csv"));
            // The differences are 5 - 16 = -11, which wraps to 3989 (a range of 4000), and 4 - 3 =
            // 1.
            Assert.Equal(new[] { "1;1", "3989;1" }, new[] { l_rows[2], l_rows[3990] });
        }

        [Fact]
        public void ErrorPaths_MissingFileBusyDeclinedAndBinning()
        {
            new LibScripting(null).DaqToCsv(Path.Combine(m_dir, "none"));
            // A missing input is reported through a prompt that names the path with .daq added,
            // not thrown.
            Assert.Contains("none.daq", Last);
            new LibScripting(null).DaqToAmplitudeHistogram(Path.Combine(m_dir, "none"), 1, true);
            Assert.StartsWith("Processing encountered critical error(s): DAQ file not found", Last);

            string l_daq = Daq("run5.daq", 0x10000001, 0x30700001, 0x36000001, 0x70000000);
            // The conversion started inside the first one's prompt finds the first one still
            // running and is refused.
            m_input.OnShow = () => LibDaqTools.DaqToCsv(l_daq);
            LibDaqTools.DaqToCsv(l_daq);
            Assert.Contains("There can be only one CSV conversion at a time", m_input.Messages);

            m_input.Answer = UserInputResponse.Cancel;
            new LibScripting(null).DaqToCsv(l_daq, 2);
            // Cancel at the word-limit prompt stops the conversion, so that prompt stays the last
            // message.
            Assert.StartsWith("The default number of words to read in the DAQ file is limited to 2", Last);
            m_input.Answer = UserInputResponse.Ok;

            LibDaqTools.DaqToTimeHistogram(l_daq, new AmplHistoPlot.ChannelsSelection(new uint[] { 7 }, new bool[] { true }, false, 96), DaqProcess.EdgeType.Leading);
            new LibScripting(null).DaqToAmplitudeHistogram(l_daq, 255, true);
            Assert.StartsWith("Processing completed but some bining error", Last);
            // Out-of-range and unknown words do not stop the histogram. Each one is written to the
            // errors file beside the output, numbered by its position from 0.
            Assert.Equal(new[] { "word 2: channel 96 out of range", "word 3: unknown word 0x70000000" }, File.ReadAllLines(Path.Combine(m_dir, "run5.AmplHisto.HGAMPL.ALL.errors.txt")));
        }
    }
}
