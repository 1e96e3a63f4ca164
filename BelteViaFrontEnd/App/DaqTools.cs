/*
 * Converts DAQ files into amplitude, amplitude-histogram or time-histogram data and opens the
 * resulting plot, and can also run one live monitoring histogram. Each DaqToPlot method may append
 * a '.daq' extension and asks for confirmation when a word limit is set. It then builds a
 * DaqProcess into the shared m_daqToCsv field and starts it with one of two completion handlers.
 * The handler reads the results back from that same field, then either shows the plot window on
 * the main thread or reports the message by severity. It then clears the field and raises
 * ConversionFinished.
 */
using System;
using BelteVia.Lib;
using PritaRel.Graphics;
using PritaRel.Tools;
using static PritaRel.Tools.AmplHistoPlot;
using static BelteVia.Lib.DaqProcess;

namespace BelteViaFrontEnd.App
{
    static class DaqTools
    {
        /// <summary>
        /// Holds one conversion at a time: starting another before the handler has run replaces the
        /// one the handler will read.
        /// </summary>
        private static DaqProcess m_daqToCsv = null;
        private static bool m_monitoringOn = false;

        /// <summary>
        /// Raised with an empty string when the user declines the word-limit prompt. When a handler
        /// ends, it is raised with the final message, which is empty only on a success with no data
        /// errors.
        /// </summary>
        public static event Action<string> ConversionFinished;

        public static DaqMonitoring Monitor { get; private set; }
        public static bool MonitoringOn { get { return m_monitoringOn; } }
        public static HistogramPlotWindow HistoPlotWindow { get; private set; }
        public static PlotWindow PlotWindow { get; private set; }

        /// <summary>
        /// Must be assigned before any conversion completes or monitoring starts, since both
        /// handlers and startMonitoring create their windows through it.
        /// </summary>
        public static MainThread MainThreadHandle;

        /// <summary>
        /// Passed to every plot window created here.
        /// </summary>
        public static Color[] Colors { get; set; }

        /// <summary>
        /// Stops the running conversion, if any; does nothing once a handler has cleared
        /// m_daqToCsv.
        /// </summary>
        public static void Abort ()
        {
            m_daqToCsv?.Abort();
        }

        /// <summary>Convert the data from x_file into a amplitude histogram csv file and then plot it in the histogram window.</summary>
        /// <param name="x_file">THe path of the daq binary file</param>
        /// <param name="x_channels">The selected channels to plot</param>
        /// <param name="x_amplitudeId">Which amplitude has to be plotted</param>
        /// <param name="x_asynchronous">Decide if the convertion will be run synchronously or not</param>
        /// <param name="x_dontCheckExtension">Decide if the extension should be checked and modified if needed</param>
        /// <param name="x_nbWordToRead">The number of words to read in the input file, a user warning will be displayed if the value is > 0 </param>
        public static void DaqToPlotAmplitudeHistogram(string x_file, ChannelsSelection x_channels, BelteVia.Lib.DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = true, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            LibDaqTools.CheckAndRun(() =>
            {
                // Only a path with no extension at all gets '.daq': 'run1' becomes 'run1.daq',
                // while 'run1.bin' is left as is.
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_file)))
                { // optionally add the '.daq' extension if none is set
                    x_file += ".daq";
                }

                if (x_nbWordToRead != 0)
                {
                    // Declining cancels before any DaqProcess is built, so m_daqToCsv keeps its
                    // previous value, but listeners still get ConversionFinished with an empty
                    // message.
                    if (LibDaqTools.UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?", "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.YesNo, UserInputResponse.Yes, MessageSeverity.Warning) != UserInputResponse.Yes)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                m_daqToCsv = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, 4000, false);

                string l_outputFile;
                // The output sits next to the input. With channel 3 alone, 'data/run1.daq' gives
                // 'data/run1.AmplHisto.<amplitude id>.CH3.csv'; with several channels the suffix
                // is '.ALL.csv'. Single-channel mode uses the first entry of Channels.
                if (!x_channels.MultiChannel)
                    l_outputFile = $"{System.IO.Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.CH{x_channels.Channels[0]}.csv";
                else
                    l_outputFile = $"{System.IO.Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.ALL.csv";
                m_daqToCsv.DataOnly = true;
                // handleEndMenuDaqToPlotHisto takes the histogram from m_daqToCsv when the run
                // ends, so the field must not be replaced in between.
                m_daqToCsv.startDaqToAmplitudeHisto(x_file, l_outputFile, handleEndMenuDaqToPlotHisto, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>To be used maily for monitoring amplitude data</summary>
        public static void DaqToPlotAmplitude(string x_file, ChannelsSelection x_channels, BelteVia.Lib.DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = true, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            // Same steps as DaqToPlotAmplitudeHistogram, except that the DaqProcess gets true as
            // its last constructor argument and the results go to handleEndMenuDaqToPlot as plot
            // data. The output name uses '.Ampl', so it does not overwrite the histogram's.
            LibDaqTools.CheckAndRun(()=>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_file)))
                { // optionally add the '.daq' extension if none is set
                    x_file += ".daq";
                }

                if (x_nbWordToRead != 0)
                {
                    if (LibDaqTools.UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?", "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.YesNo, UserInputResponse.Yes, MessageSeverity.Warning) != UserInputResponse.Yes)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }

                m_daqToCsv = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, 4000, true);

                string l_outputFile;
                if (!x_channels.MultiChannel)
                    l_outputFile = $"{System.IO.Path.ChangeExtension(x_file, ".Ampl")}.{x_amplitudeId}.CH{x_channels.Channels[0]}.csv";
                else
                    l_outputFile = $"{System.IO.Path.ChangeExtension(x_file, ".Ampl")}.{x_amplitudeId}.ALL.csv";
                m_daqToCsv.DataOnly = true;
                m_daqToCsv.startDaqToAmplitude(x_file, l_outputFile, handleEndMenuDaqToPlot, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
            });
        }

        /// <summary>Convert the data from x_file into a Time histogram csv file.</summary>
        /// <param name="x_file">THe path of the daq binary file</param>
        /// <param name="x_channels">The selected channels to plot</param>
        /// <param name="x_edgeType">The edge type and order that needs to be converted</param>
        /// <param name="x_dontCheckExtension">Decide if the extension should be checked and modified if needed</param>
        /// <param name="x_nbWordToRead">The number of words to read in the input file, a user warning will be displayed if the value is > 0 </param>
        public static void DaqToPlotTimeHistogram(string x_file, ChannelsSelection x_channels, EdgeType x_edgeType, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
        {
            // A time difference is built from one channel, so with several selected the user is
            // told and the selection drops to its first channel, which then also names the output
            // file.
            if (x_edgeType == EdgeType.TimeDiff && x_channels.MultiChannel)
            {
                LibDaqTools.UserInput.Show($"Impossible to perform TIME DIFF histogram with all channels at a time, channel '{x_channels.Channels[0]}' will be selected", "DAQ to Plot Time Histogram error", MessageSeverity.Error);
                x_channels.MultiChannel = false;
            }

            LibDaqTools.CheckAndRun(()=>
            {
                if (!x_dontCheckExtension && string.IsNullOrEmpty(System.IO.Path.GetExtension(x_file)))
                { // optionally add the '.daq' extension if none is set
                    x_file += ".daq";
                }
                if (x_nbWordToRead != 0)
                {
                    if (LibDaqTools.UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue", "DAQ to Plot Time Histogram conversion", UserInputChoices.YesNo, UserInputResponse.Yes, MessageSeverity.Warning) != UserInputResponse.Yes)
                    {
                        ConversionFinished?.Invoke("");
                        return;
                    }
                }
                // Takes the configured time overflow period instead of the fixed 4000 used by the
                // amplitude conversions.
                m_daqToCsv = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, LibDaqTools.TimeOverflowPeriod, false);

                string l_outputFile;
                if (!x_channels.MultiChannel)
                    l_outputFile = $"{System.IO.Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.CH{x_channels.Channels[0]}.csv";
                else
                    l_outputFile = $"{System.IO.Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.ALL.csv";

                m_daqToCsv.DataOnly = true;
                // Unlike the amplitude variants, the last argument is a literal true rather than a
                // parameter. Completion goes to the same handler as amplitude histograms.
                m_daqToCsv.startDaqToTimeHisto(x_file, l_outputFile, handleEndMenuDaqToPlotHisto, x_edgeType, x_channels, x_nbWordToRead, true);
            });
        }
        /// <summary>
        /// Completion callback for both histogram conversions. An empty message means success: the
        /// histogram is autoscaled and error files are written. A non-null return from writeErrors
        /// replaces the message and is shown as an error instead of opening a window.
        /// </summary>
        private static void handleEndMenuDaqToPlotHisto(string x_message, Severity x_severity, string x_title)
        {
            if (x_message == "")
            { // no message ==> all went well
                AmplHistoPlot l_plot = new AmplHistoPlot(m_daqToCsv.SelectedChannels, m_daqToCsv.HistogramData, false);
                l_plot.autoscaleX();
                l_plot.autoscaleY();
                l_plot.FileName = m_daqToCsv.FilenameIn;
                // A time histogram is labelled with its edge type.
                if (m_daqToCsv.AmplitudeIdSelected != DaqProcess.AmplitudeId.Edge)
                    l_plot.PlotType = m_daqToCsv.AmplitudeIdSelected.ToString();
                else
                    l_plot.PlotType = m_daqToCsv.EdgeTypeSelected.ToString();
                bool l_errors;
                // l_errors reports data errors found during conversion; the window still opens,
                // but the plot is flagged and the status message points to the error files.
                string outputError = m_daqToCsv.writeErrors(out l_errors);
                if (outputError == null)
                {
                    l_plot.Errors = l_errors;
                    if (l_errors)
                        x_message = "Data conversion completed but errors have been detected and reported into error files";
                    // The window is built through MainThreadHandle so that GTK widgets are created
                    // on the main thread, whichever thread calls this handler.
                    MainThreadHandle.RunOnMainThread(() =>
                    {
                        HistoPlotWindow = new HistogramPlotWindow(l_plot, LibDaqTools.UserInput, null, x_message, Colors, null, false);
                    }, false);
                }
                else
                {
                    x_message = outputError;
                    LibDaqTools.UserInput.Show("Error:" + outputError, x_title, MessageSeverity.Error);
                }
            }
            else
            {
                // A non-empty message from the process is shown at a dialog level mapped from its
                // severity: Critical as an error, Error and Warning as warnings, Info as info.
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        LibDaqTools.UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
                        break;

                    case DaqProcess.Severity.Error:
                        LibDaqTools.UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Warning:
                        LibDaqTools.UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Info:
                        LibDaqTools.UserInput.Show("Processing info(s): " + x_message, x_title, MessageSeverity.Info);
                        break;
                }
            }
            // Cleared on every path, so the next conversion starts from a fresh process and Abort
            // does nothing until then.
            m_daqToCsv = null;
            ConversionFinished?.Invoke(x_message);
        }
        /// <summary>
        /// Completion callback for DaqToPlotAmplitude, following the same flow as the histogram
        /// handler but plotting PlotData instead of HistogramData.
        /// </summary>
        private static void handleEndMenuDaqToPlot(string x_message, Severity x_severity, string x_title)
        {
            if (x_message == "")
            { // no message ==> all went well
                PritaRel.Tools.AmplPlot l_plot = new PritaRel.Tools.AmplPlot(m_daqToCsv.SelectedChannels, m_daqToCsv.PlotData, false);
                l_plot.autoscaleX();
                l_plot.autoscaleY();
                l_plot.FileName = m_daqToCsv.FilenameIn;
                // Edge conversions are labelled with the selected edge type; other amplitude ids
                // use their own name.
                if (m_daqToCsv.AmplitudeIdSelected != DaqProcess.AmplitudeId.Edge)
                    l_plot.PlotType = m_daqToCsv.AmplitudeIdSelected.ToString();
                else
                    l_plot.PlotType = m_daqToCsv.EdgeTypeSelected.ToString();
                bool l_errors;
                string outputError = m_daqToCsv.writeErrors(out l_errors);
                if (outputError == null)
                {
                    l_plot.Errors = l_errors;
                    if (l_errors)
                        x_message = "Data conversion completed but errors have been detected and reported into error files";
                    MainThreadHandle.RunOnMainThread(() =>
                    {
                        PlotWindow = new PlotWindow(l_plot, LibDaqTools.UserInput, null, x_message, Colors, null, false);
                    }, false);
                }
                else
                {
                    x_message = outputError;
                    LibDaqTools.UserInput.Show("Error:" + outputError, x_title, MessageSeverity.Error);
                }
            }
            else
            {
                switch (x_severity)
                {
                    case DaqProcess.Severity.CriticalError:
                        LibDaqTools.UserInput.Show("Processing encountered critical error(s): " + x_message, x_title, MessageSeverity.Error);
                        break;

                    case DaqProcess.Severity.Error:
                        LibDaqTools.UserInput.Show("Processing encountered non blocking error(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Warning:
                        LibDaqTools.UserInput.Show("Processing encountered warnings(s): " + x_message, x_title, MessageSeverity.Warning);
                        break;

                    case DaqProcess.Severity.Info:
                        LibDaqTools.UserInput.Show("Processing info(s): " + x_message, x_title, MessageSeverity.Info);
                        break;
                }
            }
            m_daqToCsv = null;
            ConversionFinished?.Invoke(x_message);
        }

        /// <summary>
        /// Opens one live histogram window fed by a DaqMonitoring instance; a call made while one
        /// is open only shows an error.
        /// </summary>
        public static void startMonitoring(string x_file, ChannelsSelection x_channels, BelteVia.Lib.DaqProcess.AmplitudeId x_id, UFE_PritaRel.ThreadSync.IUFE_ThreadSyncWriter x_writer, bool x_modal = false)
        {
            if (!m_monitoringOn)
            {
                // Set before the window exists, so a call arriving before the main-thread work has
                // run is also refused.
                m_monitoringOn = true;
                HistogramData l_hist = new HistogramData(LibDaqTools.NB_CHANNELS, 4096, 6);

                AmplHistoPlot l_plot = new AmplHistoPlot(x_channels, l_hist, true);
                l_hist = null;
                // Fixed scales instead of autoscale: default X range and a log Y axis from 1 to
                // 10000.
                l_plot.setDefaultXscale();
                l_plot.Ylog = true;
                l_plot.Ymin = 1;
                l_plot.Ymax = 10000;
                l_plot.FileName = x_file;
                l_plot.PlotType = x_id.ToString();

                // Run by the window when it closes: it clears the flag so monitoring can start
                // again and disposes of the monitor.
                Action l_onClose = () =>
                {
                    m_monitoringOn = false;
                    Monitor?.Dispose();
                    Monitor = null;
                    l_plot = null;
                };
                MainThreadHandle.RunOnMainThread(() =>
                {
                    var l_plotWindow = new HistogramPlotWindow(l_plot, LibDaqTools.UserInput, null, "", Colors, l_onClose, x_modal);
                    // The monitor fills the plot's own histogram and redraws through this window's
                    // OnPlot; it is created together with the window that will dispose of it on
                    // close.
                    Monitor = new DaqMonitoring(l_plot.Histogram, x_id, () => l_plotWindow.OnPlot(false), 250);
                    Monitor.Writer = x_writer;
                },false);
            }
            else
                LibDaqTools.UserInput.Show("Monitoring window is already connected", "Monitoring", MessageSeverity.Error);
        }
    }
}
