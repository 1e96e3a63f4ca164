/*
 * DAQ file processor driven by LibDaqTools and the front end's DaqTools.
 *
 * DAQ word format: a DAQ file is a sequence of 32-bit little-endian words; the top 4 bits give the
 * word type:
 *   0x1 GTRIG           bits 0-27 GTRIG number; starts a new event.
 *   0x2 SPILL           bits 0-15 spill number.
 *   0x3 HG amplitude    bits 20-27 channel (0..95), bits 0-11 amplitude.
 *   0x4 LG amplitude    bits 20-27 channel, bits 0-11 amplitude.
 *   0x5 leading edge    bits 20-27 channel, bits 0-15 time (0..TimeOverflowPeriod-1).
 *   0x6 trailing edge   bits 20-27 channel, bits 0-15 time (0..TimeOverflowPeriod-1).
 *   0xE TDM beacon      bits 0-7 board ID; the following words belong to that board until the next beacon.
 * Any other type is an error reported by writeErrors, as are channels outside 0..NbChannels-1 and
 * values outside the histogram bins (binning errors).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PritaRel.Tools;

namespace BelteVia.Lib
{
    /// <summary>
    /// Reads one DAQ file per start... call, writes its output file(s) and calls the end handler
    /// exactly once: an empty message when all went well, else a message with its severity.
    /// </summary>
    public class DaqProcess
    {
        public enum AmplitudeId { HGAMPL, LGAMPL, Edge }
        public enum EdgeType { Leading, Trailing, TimeDiff }
        public enum Severity { CriticalError, Error, Warning, Info }
        /// <summary>The top 4 bits of a DAQ word.</summary>
        public enum WordType { Gtrig = 0x1, Spill = 0x2, HgAmpl = 0x3, LgAmpl = 0x4, LeadingEdge = 0x5, TrailingEdge = 0x6, Beacon = 0xE }

        ushort m_nbChannels;
        string m_csvSeparator;
        ushort m_timeOverflowPeriod;
        volatile bool m_abort = false;
        ulong m_wordsRead = 0;
        ulong m_wordsTotal = 0;
        /// <summary>Severity given with a non-empty message from a job's end step.</summary>
        Severity m_endSeverity = Severity.Warning;
        /// <summary>Error lines written by writeErrors, each naming the word index.</summary>
        List<string> m_errors = new List<string>();
        string m_filenameOut;
        /// <summary>Open per-board outputs of the TDM chopping, closed when the run ends.</summary>
        Dictionary<int, BinaryWriter> m_boardFiles = new Dictionary<int, BinaryWriter>();

        /// <summary>When set, the histogram jobs only fill HistogramData and write no CSV file.</summary>
        public bool DataOnly { get; set; }
        public string FilenameIn { get; private set; }
        public AmplHistoPlot.ChannelsSelection SelectedChannels { get; private set; }
        public HistogramData HistogramData { get; private set; }
        /// <summary>Created by the constructor when asked for; filled by startDaqToAmplitude.</summary>
        public PlotData PlotData { get; private set; }
        public AmplitudeId AmplitudeIdSelected { get; private set; }
        public EdgeType EdgeTypeSelected { get; private set; }
        /// <summary>Part of the words read, 0 to 1.</summary>
        public double ProgressValue { get { return m_wordsTotal == 0 ? 0 : (double)m_wordsRead / m_wordsTotal; } }

        public DaqProcess(ushort x_nbChannels, string x_csvSeparator, ushort x_timeOverflowPeriod = 4000, bool x_plotData = false)
        {
            m_nbChannels = x_nbChannels;
            m_csvSeparator = x_csvSeparator;
            m_timeOverflowPeriod = x_timeOverflowPeriod;
            if (x_plotData)
                PlotData = new PlotData(x_nbChannels);
        }

        /// <summary>Stops the reading; the end handler then gets a warning.</summary>
        public void Abort()
        {
            m_abort = true;
        }

        /// <summary>
        /// Splits a DAQ word into its type, its channel (bits 20-27) and the value bits of its type.
        /// </summary>
        public static WordType Decode(uint x_word, out int x_channel, out int x_value)
        {
            WordType l_type = (WordType)(x_word >> 28);
            x_channel = (int)((x_word >> 20) & 0xFF);
            switch (l_type)
            {
                case WordType.Gtrig: x_value = (int)(x_word & 0x0FFFFFFF); break;
                case WordType.HgAmpl:
                case WordType.LgAmpl: x_value = (int)(x_word & 0xFFF); break;
                case WordType.Beacon: x_value = (int)(x_word & 0xFF); break;
                default: x_value = (int)(x_word & 0xFFFF); break;
            }
            return l_type;
        }

        /// <summary>The word type holding an amplitude id's values (Edge: the leading-edge times).</summary>
        public static WordType WordTypeOf(AmplitudeId x_id)
        {
            return x_id == AmplitudeId.HGAMPL ? WordType.HgAmpl : x_id == AmplitudeId.LGAMPL ? WordType.LgAmpl : WordType.LeadingEdge;
        }

        /// <summary>
        /// Writes one row per event: GTRIG number, spill, then HG and LG of each channel (empty when
        /// the event has none).
        /// </summary>
        public void startDaqToCsv(string x_filenameIn, string x_filenameOut, Action<string, Severity, string> x_endHandler, ulong x_nbWordToRead, ulong x_startingWord, bool x_asynchronous)
        {
            m_filenameOut = x_filenameOut;
            StreamWriter l_csv = null;
            int[] l_hg = new int[m_nbChannels], l_lg = new int[m_nbChannels];
            long l_gtrig = -1, l_spill = -1;
            bool l_event = false;
            Action l_writeRow = () =>
            {
                if (!l_event)
                    return;
                StringBuilder l_row = new StringBuilder(l_gtrig < 0 ? "" : l_gtrig.ToString()).Append(m_csvSeparator).Append(l_spill < 0 ? "" : l_spill.ToString());
                for (int i = 0; i < m_nbChannels; i++)
                    l_row.Append(m_csvSeparator).Append(l_hg[i] < 0 ? "" : l_hg[i].ToString()).Append(m_csvSeparator).Append(l_lg[i] < 0 ? "" : l_lg[i].ToString());
                l_csv.WriteLine(l_row);
                Array.Fill(l_hg, -1);
                Array.Fill(l_lg, -1);
                l_event = false;
            };
            Array.Fill(l_hg, -1);
            Array.Fill(l_lg, -1);
            start(x_filenameIn, x_endHandler, "DAQ to CSV conversion", x_nbWordToRead, x_startingWord, x_asynchronous, () =>
            {
                l_csv = new StreamWriter(x_filenameOut);
                l_csv.WriteLine("GTRIG" + m_csvSeparator + "SPILL" + string.Concat(Enumerable.Range(0, m_nbChannels).Select(i => string.Format("{0}HG{1}{0}LG{1}", m_csvSeparator, i))));
            }, (x_index, x_word) =>
            {
                int l_channel, l_value;
                WordType l_type = Decode(x_word, out l_channel, out l_value);
                if (l_type == WordType.Gtrig)
                {
                    l_writeRow();
                    l_gtrig = l_value;
                    l_event = true;
                }
                else if (l_type == WordType.Spill)
                {
                    l_writeRow();
                    l_spill = l_value;
                }
                else if ((l_type == WordType.HgAmpl || l_type == WordType.LgAmpl) && checkChannel(x_index, l_channel))
                {
                    (l_type == WordType.HgAmpl ? l_hg : l_lg)[l_channel] = l_value;
                    l_event = true;
                }
                else
                    checkType(x_index, x_word, l_type);
            }, () =>
            {
                l_writeRow();
                return "";
            }, () => l_csv?.Dispose());
        }

        /// <summary>
        /// Writes the words of each board (found in the TDM beacons) into "&lt;base&gt;.Board&lt;id&gt;.daq".
        /// </summary>
        public void startTDMtoIndividualDaq(string x_filenameIn, string x_filenameOutBase, Action<string, Severity, string> x_endHandler, ulong x_nbWordToRead, bool x_asynchronous, bool x_keepTDMbeacons)
        {
            m_filenameOut = x_filenameOutBase;
            int l_board = -1;
            ulong l_orphans = 0;
            start(x_filenameIn, x_endHandler, "DAQ to TDM chopping conversion", x_nbWordToRead, 0, x_asynchronous, null, (x_index, x_word) =>
            {
                int l_channel, l_value;
                bool l_beacon = Decode(x_word, out l_channel, out l_value) == WordType.Beacon;
                if (l_beacon)
                    l_board = l_value;
                if (l_board < 0)
                {
                    l_orphans++;
                    return;
                }
                if (l_beacon && !x_keepTDMbeacons)
                    return;
                if (!m_boardFiles.ContainsKey(l_board))
                    m_boardFiles[l_board] = new BinaryWriter(File.Create(string.Format("{0}.Board{1}.daq", Path.ChangeExtension(x_filenameOutBase, null), l_board)));
                m_boardFiles[l_board].Write(x_word);
            }, () =>
            {
                if (l_board < 0)
                    return "No TDM beacon found in " + x_filenameIn;
                if (l_orphans > 0)
                    m_errors.Add(string.Format("{0} word(s) before the first TDM beacon skipped", l_orphans));
                return "";
            }, null);
        }

        /// <summary>
        /// Reports the GTRIG and spill numbers missing in each board's sequence. GTRIG numbers restart
        /// at a new spill unless x_continuousGtrig. x_checkGtrigTime is not used (the GTRIG duration
        /// check is to be implemented).
        /// </summary>
        public void startGtrigAndSpillCheck(string x_filenameIn, string x_filenameOutBase, Action<string, Severity, string> x_endHandler, ulong x_nbWordToRead, bool x_asynchronous, bool x_gtrigCheck, bool x_spillCheck, bool x_continuousGtrig, bool x_checkGtrigTime)
        {
            m_filenameOut = x_filenameOutBase;
            int l_board = 0;
            long[] l_gtrig = Enumerable.Repeat(-1L, 256).ToArray(), l_spill = Enumerable.Repeat(-1L, 256).ToArray();
            List<string> l_gaps = new List<string>();
            Action<string, long, long> l_check = (x_what, x_last, x_now) =>
            {
                if (x_last >= 0 && x_now > x_last + 1)
                    l_gaps.Add(string.Format("board {0}: {1} {2} missing", l_board, x_what, x_now == x_last + 2 ? (x_last + 1).ToString() : string.Format("{0} to {1}", x_last + 1, x_now - 1)));
            };
            start(x_filenameIn, x_endHandler, "GTRIG/SPILL check", x_nbWordToRead, 0, x_asynchronous, null, (x_index, x_word) =>
            {
                int l_channel, l_value;
                WordType l_type = Decode(x_word, out l_channel, out l_value);
                if (l_type == WordType.Beacon)
                    l_board = l_value;
                else if (l_type == WordType.Gtrig)
                {
                    if (x_gtrigCheck)
                        l_check("GTRIG", l_gtrig[l_board], l_value);
                    l_gtrig[l_board] = l_value;
                }
                else if (l_type == WordType.Spill && l_value != l_spill[l_board])
                {
                    if (x_spillCheck)
                        l_check("spill", l_spill[l_board], l_value);
                    if (!x_continuousGtrig)
                        l_gtrig[l_board] = -1;
                    l_spill[l_board] = l_value;
                }
                else
                    checkType(x_index, x_word, l_type);
            }, () =>
            {
                if (l_gaps.Count == 0)
                    return "";
                m_endSeverity = Severity.Error;
                return string.Join("; ", l_gaps);
            }, null);
        }

        /// <summary>
        /// Histogram of the selected amplitude (4096 bins) of every channel, written as CSV with one
        /// row per bin and one column per selected channel.
        /// </summary>
        public void startDaqToAmplitudeHisto(string x_filenameIn, string x_filenameOut, Action<string, Severity, string> x_endHandler, AmplitudeId x_amplitudeId, AmplHistoPlot.ChannelsSelection x_channels, ulong x_nbWordToRead, bool x_asynchronous)
        {
            AmplitudeIdSelected = x_amplitudeId;
            WordType l_wanted = WordTypeOf(x_amplitudeId);
            startHisto(x_filenameIn, x_filenameOut, x_endHandler, "DAQ to Amplitude Histogram conversion", x_channels, 4096, x_nbWordToRead, x_asynchronous, (x_index, x_type, x_channel, x_value) =>
            {
                if (x_type == l_wanted)
                    addToHistogram(x_index, x_channel, x_value);
            });
        }

        /// <summary>
        /// Histogram of edge times (bins 0..TimeOverflowPeriod-1). TimeDiff is the trailing minus the
        /// last leading time of the same channel, plus TimeOverflowPeriod when negative.
        /// </summary>
        public void startDaqToTimeHisto(string x_filenameIn, string x_filenameOut, Action<string, Severity, string> x_endHandler, EdgeType x_edgeType, AmplHistoPlot.ChannelsSelection x_channels, ulong x_nbWordToRead, bool x_asynchronous)
        {
            AmplitudeIdSelected = AmplitudeId.Edge;
            EdgeTypeSelected = x_edgeType;
            int[] l_leading = Enumerable.Repeat(-1, m_nbChannels).ToArray();
            startHisto(x_filenameIn, x_filenameOut, x_endHandler, "DAQ to Time Histogram conversion", x_channels, m_timeOverflowPeriod, x_nbWordToRead, x_asynchronous, (x_index, x_type, x_channel, x_value) =>
            {
                if (x_type != WordType.LeadingEdge && x_type != WordType.TrailingEdge)
                    return;
                if (x_edgeType != EdgeType.TimeDiff)
                {
                    if (x_type == (x_edgeType == EdgeType.Leading ? WordType.LeadingEdge : WordType.TrailingEdge))
                        addToHistogram(x_index, x_channel, x_value);
                }
                else if (!checkChannel(x_index, x_channel))
                    return;
                else if (x_value >= m_timeOverflowPeriod)
                    addToHistogram(x_index, x_channel, x_value);
                else if (x_type == WordType.LeadingEdge)
                    l_leading[x_channel] = x_value;
                else if (x_type == WordType.TrailingEdge && l_leading[x_channel] >= 0)
                {
                    int l_diff = x_value - l_leading[x_channel];
                    addToHistogram(x_index, x_channel, l_diff < 0 ? l_diff + m_timeOverflowPeriod : l_diff);
                    l_leading[x_channel] = -1;
                }
            });
        }

        /// <summary>
        /// Fills PlotData with the selected amplitude of each channel, one value per word; writes no
        /// file (the front end plots it).
        /// </summary>
        public void startDaqToAmplitude(string x_filenameIn, string x_filenameOut, Action<string, Severity, string> x_endHandler, AmplitudeId x_amplitudeId, AmplHistoPlot.ChannelsSelection x_channels, ulong x_nbWordToRead, bool x_asynchronous)
        {
            m_filenameOut = x_filenameOut;
            AmplitudeIdSelected = x_amplitudeId;
            SelectedChannels = x_channels;
            WordType l_wanted = WordTypeOf(x_amplitudeId);
            start(x_filenameIn, x_endHandler, "DAQ to Amplitude conversion", x_nbWordToRead, 0, x_asynchronous, null, (x_index, x_word) =>
            {
                int l_channel, l_value;
                WordType l_type = Decode(x_word, out l_channel, out l_value);
                if (l_type == l_wanted && checkChannel(x_index, l_channel))
                    PlotData.Values[l_channel].Add(l_value);
                else
                    checkType(x_index, x_word, l_type);
            }, () => "", null);
        }

        /// <summary>
        /// Writes the errors met into "&lt;output without extension&gt;.errors.txt". Returns null when
        /// done (or nothing to write), else the reason it failed.
        /// </summary>
        /// <param name="x_binningError">true when errors were found and written</param>
        public string writeErrors(out bool x_binningError)
        {
            x_binningError = m_errors.Count > 0;
            if (!x_binningError)
                return null;
            try
            {
                File.WriteAllLines(Path.ChangeExtension(m_filenameOut, ".errors.txt"), m_errors);
                return null;
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
        }

        /// <summary>Common part of the histogram jobs: the histogram, the word loop and the CSV.</summary>
        void startHisto(string x_filenameIn, string x_filenameOut, Action<string, Severity, string> x_endHandler, string x_title, AmplHistoPlot.ChannelsSelection x_channels, int x_nbBins, ulong x_nbWordToRead, bool x_asynchronous, Action<ulong, WordType, int, int> x_onValue)
        {
            m_filenameOut = x_filenameOut;
            SelectedChannels = x_channels;
            HistogramData = new HistogramData(m_nbChannels, x_nbBins, 1);
            start(x_filenameIn, x_endHandler, x_title, x_nbWordToRead, 0, x_asynchronous, null, (x_index, x_word) =>
            {
                int l_channel, l_value;
                WordType l_type = Decode(x_word, out l_channel, out l_value);
                if (l_type >= WordType.HgAmpl && l_type <= WordType.TrailingEdge)
                    x_onValue(x_index, l_type, l_channel, l_value);
                else
                    checkType(x_index, x_word, l_type);
            }, () =>
            {
                if (DataOnly)
                    return "";
                IEnumerable<int> l_columns = x_channels.MultiChannel ? Enumerable.Range(0, m_nbChannels) : x_channels.Channels.Where((c, i) => x_channels.Active[i]).Select(c => (int)c);
                using (StreamWriter l_csv = new StreamWriter(x_filenameOut))
                {
                    l_csv.WriteLine("BIN" + string.Concat(l_columns.Select(c => m_csvSeparator + "CH" + c)));
                    for (int l_bin = 0; l_bin < x_nbBins; l_bin++)
                        l_csv.WriteLine(l_bin + string.Concat(l_columns.Select(c => m_csvSeparator + HistogramData.Counts[c][l_bin])));
                }
                return "";
            }, null);
        }

        /// <summary>Counts the value, or records a binning error when channel or value is outside the histogram.</summary>
        void addToHistogram(ulong x_index, int x_channel, int x_value)
        {
            if (!checkChannel(x_index, x_channel))
                return;
            if (x_value < HistogramData.NbBins)
                HistogramData.Add(x_channel, x_value);
            else
                m_errors.Add(string.Format("word {0}: channel {1} value {2} outside the {3} bins", x_index, x_channel, x_value, HistogramData.NbBins));
        }

        /// <summary>False, with an error recorded, when the channel is outside 0..NbChannels-1.</summary>
        bool checkChannel(ulong x_index, int x_channel)
        {
            if (x_channel < m_nbChannels)
                return true;
            m_errors.Add(string.Format("word {0}: channel {1} out of range", x_index, x_channel));
            return false;
        }

        /// <summary>Records an error for a word of unknown type; known words a job does not use pass.</summary>
        void checkType(ulong x_index, uint x_word, WordType x_type)
        {
            if (!Enum.IsDefined(x_type))
                m_errors.Add(string.Format("word {0}: unknown word 0x{1:X8}", x_index, x_word));
        }

        /// <summary>
        /// Runs a job, on a thread when asked: opens the output (x_open), hands each word read to
        /// x_onWord, then x_end gives the end message; x_close runs last whatever happened. Calls
        /// the end handler once.
        /// </summary>
        void start(string x_filenameIn, Action<string, Severity, string> x_endHandler, string x_title, ulong x_nbWordToRead, ulong x_startingWord, bool x_asynchronous, Action x_open, Action<ulong, uint> x_onWord, Func<string> x_end, Action x_close)
        {
            FilenameIn = x_filenameIn;
            ThreadStart l_run = () =>
            {
                string l_message;
                Severity l_severity = Severity.CriticalError;
                try
                {
                    if (!File.Exists(x_filenameIn))
                        throw new FileNotFoundException("DAQ file not found: " + x_filenameIn);
                    using (BinaryReader l_reader = new BinaryReader(new BufferedStream(File.OpenRead(x_filenameIn), 1 << 16)))
                    {
                        ulong l_available = (ulong)l_reader.BaseStream.Length / 4;
                        ulong l_start = x_nbWordToRead == 0 ? 0 : Math.Min(x_startingWord, l_available);
                        m_wordsTotal = l_available - l_start;
                        if (x_nbWordToRead != 0)
                            m_wordsTotal = Math.Min(m_wordsTotal, x_nbWordToRead);
                        l_reader.BaseStream.Seek((long)l_start * 4, SeekOrigin.Begin);
                        x_open?.Invoke();
                        for (m_wordsRead = 0; m_wordsRead < m_wordsTotal && !m_abort; m_wordsRead++)
                            x_onWord(l_start + m_wordsRead, l_reader.ReadUInt32());
                    }
                    if (m_abort)
                    {
                        l_message = "Processing aborted by user";
                        l_severity = Severity.Warning;
                    }
                    else
                    {
                        l_message = x_end();
                        l_severity = m_endSeverity;
                    }
                }
                catch (Exception exc)
                {
                    l_message = exc.Message;
                }
                finally
                {
                    x_close?.Invoke();
                    foreach (BinaryWriter l_file in m_boardFiles.Values)
                        l_file.Dispose();
                }
                x_endHandler(l_message, l_severity, x_title);
            };
            if (x_asynchronous)
                new Thread(l_run) { IsBackground = true }.Start();
            else
                l_run();
        }
    }
}
