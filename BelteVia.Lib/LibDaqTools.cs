/*
 * Runs DAQ file conversions and checks through DaqProcess, one at a time, and reports results
 * through UserInput and the ConversionFinished event. Each public entry point hands its body to
 * CheckAndRun, which refuses to start while m_daqToCsv holds a run and turns any exception into an
 * error message plus a ConversionFinished call. The bodies share one pattern: add .daq when the
 * name has no extension, confirm a word limit or a large file with the user, then create the
 * DaqProcess and start it with handleEndMenuDaqTo as the end callback. That callback reports the
 * outcome, clears m_daqToCsv and raises ConversionFinished.
 */
using BelteVia.Lib;
using System;
using System.IO;
using PritaRel.Tools;

namespace BelteVia.Lib
{
    public static class LibDaqTools
    {
        /// <summary>
        /// The run in progress, or null when idle; a non-null value is what makes CheckAndRun
        /// refuse a second run, and ProgressValue and Abort read it.
        /// </summary>
        static DaqProcess m_daqToCsv = null;
        static IUserInput m_userInput = null;

        /// <summary>
        /// Where the messages and prompts go: the one set here, else the framework's current one.
        /// </summary>
        public static IUserInput UserInput { get { return m_userInput ?? PritaRel.Tools.UserInput.Current; } set { m_userInput = value; } }

        /// <summary>
        /// Channel count handed to each new DaqProcess; a change applies from the next run on.
        /// </summary>
        public static ushort NB_CHANNELS = 96;
        /// <summary>
        /// Separator passed to every DaqProcess these methods create.
        /// </summary>
        static string m_csvSeparator = ";";
        /// <summary>
        /// Passed only by DaqToTimeHistogram, as the third DaqProcess argument.
        /// </summary>
        static ushort m_timeOverflowPeriod = 4000;
        public static string CsvSeparator { get { return m_csvSeparator; } set { m_csvSeparator = value; } }
        public static ushort TimeOverflowPeriod { get { return m_timeOverflowPeriod; } set { m_timeOverflowPeriod = value; } }
        /// <summary>
        /// Does nothing when no run is in progress.
        /// </summary>
        public static void Abort()
        {
            m_daqToCsv?.Abort();
        }

        /// <param name="x_nbWordToRead">sets the number of words to read. leave 0 for maximum</param>
        /// <param name="x_startingWordToRead">sets the starting word to read when x_nbWordToRead is set. Ignored if x_nbWordToRead is 0. Leave 0 to start from the beginning</param>
        public static void DaqToCsv(string x_filename, bool x_asynchronous = false, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0, ulong x_startingWordToRead = 0)
        {
            // Runs inside CheckAndRun, so a missing file, which makes FileInfo.Length throw, ends
            // as an error message and a ConversionFinished call instead of escaping.
            CheckAndRun(() =>
            {
                // Only a name with no extension at all gets .daq: run1 becomes run1.daq, while
                // run1.bin is kept.
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                {
                    x_filename += ".daq";
                }

                // 10 MiB, that is 10485760.
                long large_size = 10 * (1024 * 1024);
                if (x_nbWordToRead != 0)
                {
                    // Declining here, as in the size prompt below, raises ConversionFinished with
                    // an empty string, the same value an error-free run reports, and no DaqProcess
                    // is created.
                    if (UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to CSV conversion") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                // The prompt appears for a file over 10 MiB unless a word limit at or below
                // 10485760 is set: a 15 MiB file with limit 0 prompts, with limit 1000 it does
                // not. The word count is compared against the byte threshold as it stands.
                if ((new FileInfo(x_filename).Length > large_size) && ((x_nbWordToRead > (ulong)large_size) || x_nbWordToRead == 0))
                {
                    if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?", "DAQ to CSV conversion") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                // Stored before starting so a second request is refused until handleEndMenuDaqTo
                // or the exception path in CheckAndRun clears it.
                m_daqToCsv = new DaqProcess(NB_CHANNELS, CsvSeparator);
                // Output sits next to the input with a .csv extension: run1.daq gives run1.csv.
                m_daqToCsv.startDaqToCsv(x_filename, Path.ChangeExtension(x_filename, ".csv"), handleEndMenuDaqTo, x_nbWordToRead, x_startingWordToRead, x_asynchronous);
            }
            );
        }

        /// <summary>
        /// Same prompts as DaqToCsv under its own title; no starting word is passed here.
        /// </summary>
        public static void TDMToIndividualDaq(string x_filename, bool x_keepTDMbeacons = true, bool x_asynchronous = false, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                {
                    x_filename += ".daq";
                }

                long large_size = 10 * (1024 * 1024);
                if (x_nbWordToRead != 0)
                {
                    if (UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to TDM chopping conversion") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                if ((new FileInfo(x_filename).Length > large_size) && ((x_nbWordToRead > (ulong)large_size) || x_nbWordToRead == 0))
                {
                    if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?", "DAQ to TDM chopping conversion") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                m_daqToCsv = new DaqProcess(NB_CHANNELS, CsvSeparator);
                // The input name is passed in both the input and the output position.
                m_daqToCsv.startTDMtoIndividualDaq(x_filename, x_filename, handleEndMenuDaqTo, x_nbWordToRead, x_asynchronous, x_keepTDMbeacons);
            } );
        }

        /// <summary>
        /// Same prompts as DaqToCsv under the GTRIG/SPILL check title; the four check flags go
        /// straight to DaqProcess.
        /// </summary>
        public static void GtrigAndSpillCheck(string x_filename, bool x_gtrigCheck = true, bool x_spillCheck = true, bool x_continuousGtrig = false, bool x_checkGtrigTime = false, bool x_asynchronous = false, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_filename)))
                {
                    x_filename += ".daq";
                }

                long large_size = 10 * (1024 * 1024);
                if (x_nbWordToRead != 0)
                {
                    if (UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "GTRIG/SPILL check") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                if ((new FileInfo(x_filename).Length > large_size) && ((x_nbWordToRead > (ulong)large_size) || x_nbWordToRead == 0))
                {
                    if (UserInput.Show("The DAQ file size is greater than 10MB, do you want to continue?", "GTRIG/SPILL check") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                m_daqToCsv = new DaqProcess(NB_CHANNELS, CsvSeparator);
                m_daqToCsv.startGtrigAndSpillCheck(x_filename, x_filename, handleEndMenuDaqTo, x_nbWordToRead, x_asynchronous, x_gtrigCheck, x_spillCheck, x_continuousGtrig, x_checkGtrigTime);
            } );
        }

        /// <summary>
        /// Unlike the CSV, TDM and GTRIG/SPILL paths, there is no file-size prompt here, only the
        /// word-limit one.
        /// </summary>
        public static void DaqToAmplitudeHistogram(string x_file, AmplHistoPlot.ChannelsSelection x_channels, DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = false, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                if (x_nbWordToRead != 0)
                {
                    if (UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to Amplitude Histogram conversion") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                m_daqToCsv = new DaqProcess(NB_CHANNELS, CsvSeparator);

                string l_outputFilename;
                // Single-channel output names the first selected channel: for channel 5, run1.daq
                // gives run1.AmplHisto, then the amplitude id name, then .CH5.csv; with
                // MultiChannel set the channel part is ALL.
                if (!x_channels.MultiChannel)
                    l_outputFilename = string.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId, x_channels.Channels[0]);
                else
                    l_outputFilename = string.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".AmplHisto"), x_amplitudeId);
                m_daqToCsv.startDaqToAmplitudeHisto(x_file, l_outputFilename, handleEndMenuDaqTo, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            } );
        }

        public static void DaqToTimeHistogram(string x_file, AmplHistoPlot.ChannelsSelection x_channels, DaqProcess.EdgeType x_edgeType, bool x_asynchronous = false, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            // Checked before CheckAndRun, so the message and the switch to single channel happen
            // even when another run blocks this one; the run then uses Channels[0].
            if (x_edgeType == DaqProcess.EdgeType.TimeDiff && x_channels.MultiChannel)
            {
                UserInput.Show(string.Format("Impossible to perform TIME DIFF histogram with all channels at a time, channel '{0}' will be selected", x_channels.Channels[0]), "DAQ to Time Histogram conversion", MessageSeverity.Error);
                x_channels.MultiChannel = false;
            }

            CheckAndRun(() =>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
                {
                    x_file += ".daq";
                }

                if (x_nbWordToRead != 0)
                {
                    if (UserInput.Show(string.Format("The default number of words to read in the DAQ file is limited to {0}, do you want to continue ?", x_nbWordToRead), "DAQ to Time Histogram conversion") != UserInputResponse.Ok)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                // Only time histograms pass TimeOverflowPeriod to DaqProcess.
                m_daqToCsv = new DaqProcess(NB_CHANNELS, CsvSeparator, TimeOverflowPeriod);

                string l_outputFilename;
                // Example: run1.daq with TimeDiff on channel 5 gives
                // run1.TimeHisto.TimeDiff.CH5.csv.
                if (!x_channels.MultiChannel)
                    l_outputFilename = string.Format("{0}.{1}.CH{2}.csv", Path.ChangeExtension(x_file, ".TimeHisto"), x_edgeType, x_channels.Channels[0]);
                else
                    l_outputFilename = string.Format("{0}.{1}.ALL.csv", Path.ChangeExtension(x_file, ".TimeHisto"), x_edgeType);
                m_daqToCsv.startDaqToTimeHisto(x_file, l_outputFilename, handleEndMenuDaqTo, x_edgeType, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>
        /// End callback given to every DaqProcess start: an empty message means processing ended
        /// normally, so the error files are written and their result shown, while a non-empty
        /// message is shown with a wording and severity chosen from x_severity.
        /// </summary>
        static void handleEndMenuDaqTo(string x_message, DaqProcess.Severity x_severity, string x_title)
        {
            if (x_message == "")
            {
                bool l_bining_error;
                // A null return means the error files were written without failure; l_bining_error
                // then tells whether binning errors were found.
                string l_error = m_daqToCsv.writeErrors(out l_bining_error);
                if (l_error == null)
                {
                    if (l_bining_error == true)
                    {
                        // This warning text, not an empty string, is what ConversionFinished
                        // listeners receive.
                        x_message = "Processing completed but some bining error(s) have been detected and reported into error files";

                        UserInput.Show(x_message, x_title, MessageSeverity.Warning);
                    }
                    else
                        UserInput.Show("Processing completed without errors", x_title, MessageSeverity.Good);
                }
                else
                {
                    // The write error becomes the message that ConversionFinished listeners
                    // receive.
                    x_message = l_error;
                    UserInput.Show("Error :" + l_error, x_title, MessageSeverity.Error);
                }
            }
            else
            {
                // A severity outside these four cases shows nothing but still clears the run and
                // raises the event.
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
                        break;
                    case DaqProcess.Severity.Error:
                        UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;
                    case DaqProcess.Severity.Warning:
                        UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;
                    case DaqProcess.Severity.Info:
                        UserInput.Show("Processing info(s): " + x_message, x_title, MessageSeverity.Good);
                        break;
                }
            }
            // Clearing here lets the next CheckAndRun start a run; from now on ProgressValue reads
            // 0.
            m_daqToCsv = null;

            // Inform that the conversion has finished
            ConversionFinished?.Invoke(x_message);
        }
        /// <summary>
        /// Public gate used by every conversion entry point: it shows an error and does nothing
        /// when a run exists, otherwise it runs x_action.
        /// </summary>
        public static void CheckAndRun(Action x_action)
        {
            if (m_daqToCsv != null)
            {
                UserInput.Show("There can be only one CSV conversion at a time", "DAQ processing error", MessageSeverity.Error);
            }
            else
            {
                try
                {
                    x_action.Invoke();
                }
                catch (Exception exc)
                {
                    // Releases the slot so a failed start does not block later runs.
                    m_daqToCsv = null;
                    UserInput.Show(exc.Message, "DAQ processing error", MessageSeverity.Error);
                    ConversionFinished?.Invoke(exc.Message);
                }
            }
        }

        /// <summary>
        /// Receives the final message: empty after an error-free run or a declined prompt,
        /// otherwise the binning warning, the processing message, the write error or the exception
        /// message.
        /// </summary>
        public static event Action<string> ConversionFinished;

        /// <summary>
        /// 0 when no run is in progress.
        /// </summary>
        public static double ProgressValue { get { return m_daqToCsv?.ProgressValue ?? 0; } }
    }
}
