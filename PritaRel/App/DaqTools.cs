using System;
using System.IO;
using System.Threading;
using PritaRel.Tools;
using BelteVia.Lib;
using BelteVia.Lib.Pipes;
using static PritaRel.Tools.AmplHistoPlot;
using UFE_PritaRel.ConfigEntity;
using PritaRel.Tools.Serialize;
using BelteVia.Channels;

namespace PritaRel.App
{
	/// <summary>
	/// Class containing all static methods relative to the Daq processing functions used by the Gui
	/// </summary>
	static class DaqTools
	{
		static DaqProcess m_daqToCsv;
		static bool m_monitoringOn = false;

		/// <summary>
		/// Event triggered when a conversion (DaqTools.daqToPlotAmplitudeHistogram or DaqTools.daqToPlotTimeHistogram) is finished (with errors or not)
		/// </summary>
		public static event Action<string> ConversionFinished;
		/// <summary>
		/// Provides the <see cref="UFE_PritaRel.Monitoring.DaqMonitoring"/> when monitoring window is on and null outside
		/// </summary>
		public static DaqMonitoring Monitor { get; private set; }
		/// <summary>
		/// Returns true when monitoring window is on
		/// </summary>
		public static bool MonitoringOn
		{
			get { return m_monitoringOn; }
		}
		///<summary>Provides the current <see cref="PritaRel.Tools.AmplHistoPlot"/> when there is one</summary>
		public static HistogramPlotWindow PlotWindow { get; private set; } = null;
		public static AmplHistoPlot.Color[] Colors { get; set; }

		/// <summary>
		/// Aborts an ongoing conversion of data
		/// </summary>
		public static void Abort()
		{
			m_daqToCsv?.Abort();
		}

		/// <summary>
		/// Calls the the data converter process for converting a binary daq file to a Plot amplitude histogram. No GUI processing is done here since this function is reusable in another context (Daq file conversion tool for example)
		/// </summary>
		public static void DaqToPlotAmplitudeHistogram(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_amplitudeId, bool x_asynchronous = true, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
		{
			// The work is wrapped so that LibDaqTools can check its preconditions before the
			// conversion runs.
			LibDaqTools.CheckAndRun(() =>
			{
				//Add extension if not there
				if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
					x_file += ".daq";

				if (x_nbWordToRead != 0)
				{
					if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue ?", "DAQ to Plot Amplitude Histogram conversion", UserInputChoices.YesNo) != UserInputResponse.Yes)
					{
						// A refused word limit still raises ConversionFinished with an empty
						// message, so listeners are always released.
						ConversionFinished?.Invoke("");
						return;
					}
				}

				// Each run replaces m_daqToCsv. Only the latest conversion can be aborted.
				m_daqToCsv = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, 4000);

				string l_amplCsvFile;
				// Output name example: for "run.daq" with amplitude id A on channel 3, the file is
				// "run.AmplHisto.A.CH3.csv". Multi-channel runs use "ALL" in place of the channel.
				if (!x_channels.MultiChannel)
					l_amplCsvFile = $"{Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.CH{x_channels.Channels[0]}.csv";
				else
					l_amplCsvFile = $"{Path.ChangeExtension(x_file, ".AmplHisto")}.{x_amplitudeId}.ALL.csv";

				//Only histogram plotting UI
				m_daqToCsv.DataHistoOnly = true;
				m_daqToCsv.startDaqToAmplitudeHisto(x_file, l_amplCsvFile, handleEndMenuDaqToPlot, x_amplitudeId, x_channels, x_nbWordToRead, x_asynchronous);
			});
		}

		/// <summary>
		/// Calls the the data converter process for converting a binary daq file to a TIME histogram. No GUI processing is done here since this function is reusable in another context (Daq file conversion tool for example)
		/// </summary>
		public static void DaqToPlotTimeHistogram(string x_file, ChannelsSelection x_channels, DaqProcess.EdgeType x_edgeType, bool x_dontCheckExtension = false, ulong x_nbWordToRead = 0)
		{
			// This check runs before CheckAndRun, so the user sees the channel fallback even if
			// the run is then refused. It clears MultiChannel on the caller's selection, so the
			// caller sees that change too.
			if (x_edgeType == DaqProcess.EdgeType.TIME_DIFF && x_channels.MultiChannel)
			{
				UserInput.Show($"Impossible to perform TIME DIFF histogram with all channels at a time, channel '{x_channels.Channels[0]}' will be selected", "DAQ to Plot Time Histogram error", MessageSeverity.Error);
				x_channels.MultiChannel = false;
			}

			LibDaqTools.CheckAndRun(() =>
			{
				//Add extension if not there
				if (!x_dontCheckExtension && string.IsNullOrEmpty(Path.GetExtension(x_file)))
					x_file += ".daq";

				if (x_nbWordToRead != 0)
				{
					if (UserInput.Show($"The default number of words to read in the DAQ file is limited to {x_nbWordToRead}, do you want to continue", "DAQ to Plot Time Histogram conversion", UserInputChoices.YesNo) != UserInputResponse.Yes)
					{
						ConversionFinished?.Invoke("");
						return;
					}
				}

				// Time conversions take their overflow period from the settings, while amplitude
				// conversions use a fixed 4000.
				m_daqToCsv = new DaqProcess(LibDaqTools.NB_CHANNELS, LibDaqTools.CsvSeparator, LibDaqTools.TimeOverflowPeriod);

				string l_timeCsvFile;
				if (!x_channels.MultiChannel)
					l_timeCsvFile = $"{Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.CH{x_channels.Channels[0]}.csv";
				else
					l_timeCsvFile = $"{Path.ChangeExtension(x_file, ".TimeHisto")}.{x_edgeType}.ALL.csv";

				//Only histogram plotting UI
				m_daqToCsv.DataHistoOnly = true;

				// Unlike the amplitude path, the time conversion is always started asynchronously.
				m_daqToCsv.startDaqToTimeHisto(x_file, l_timeCsvFile, handleEndMenuDaqToPlot, x_edgeType, x_channels, x_nbWordToRead, true);
			});
		}

		/// <summary>
		/// Function called at conversion end ny the daq data converter process
		/// </summary>
		static void handleEndMenuDaqToPlot(string x_message, DaqProcess.Severity x_severity, string x_title)
		{
			// An empty message means success and a plot is built. Any other message is reported by
			// severity, and no plot window opens.
			if (x_message != "")
			{
				switch (x_severity)
				{
					case DaqProcess.Severity.CRITICAL:
						UserInput.Show($"Processing encountered critical error(s): {x_message}", x_title, MessageSeverity.Error);
						break;
					case DaqProcess.Severity.ERROR:
						UserInput.Show($"Processing encountered non blocking error(s): {x_message}", x_title, MessageSeverity.Warning);
						break;
					case DaqProcess.Severity.WARNING:
						UserInput.Show($"Processing encountered warnings(s): {x_message}", x_title, MessageSeverity.Warning);
						break;
					case DaqProcess.Severity.INFO:
						UserInput.Show($"Processing info(s): {x_message}", x_title, MessageSeverity.Info);
						break;
				}
			}
			else
			{
				// This reads m_daqToCsv before it is set to null below. The plot must take
				// everything it needs from the process at this point.
				AmplHistoPlot l_plot = new AmplHistoPlot(m_daqToCsv.SelectedChannels, m_daqToCsv.Histogram);
				l_plot.autoscaleX();
				l_plot.autoscaleY();
				l_plot.FileName = m_daqToCsv.FilenameIn;

				// An amplitude id of TIME marks a time conversion, so the edge type names the plot
				// instead.
				l_plot.PlotType = m_daqToCsv.AmplitudeIdSelected != DaqProcess.AmplitudeId.TIME ? m_daqToCsv.AmplitudeIdSelected.ToString() : m_daqToCsv.EdgeTypeSelected.ToString();

				bool l_errors;
				string l_writeErrorsMessage = m_daqToCsv.writeErrors(out l_errors);

				// A non-null result means writing the error files failed. That message replaces
				// x_message and no plot window is opened.
				if (l_writeErrorsMessage != null)
				{
					x_message = l_writeErrorsMessage;
					UserInput.Show($"Error:{l_writeErrorsMessage}", x_title, MessageSeverity.Warning);
				}
				else
				{
					l_plot.Errors = l_errors;
					if (l_errors)
						x_message = $"Data conversion completed but errors have been detected and reported into error files";
					// The window is created on the main thread because this handler may run on the
					// converter's thread.
					Utils.RunOnMainThread(() =>
					{
						PlotWindow = new HistogramPlotWindow(l_plot, null, x_message, Colors);
					});
				}
			}
			// This clears the process before ConversionFinished fires, so Abort during or after
			// the event does nothing.
			m_daqToCsv = null;
			// This fires on every path, including errors. The message is empty only for a clean
			// success.
			ConversionFinished?.Invoke(x_message);
		}

		/// <summary>
		/// Starts a continuous daq plotting.
		/// </summary>
		public static void startMonitoring(string x_file, ChannelsSelection x_channels, DaqProcess.AmplitudeId x_id, UFE_PritaRel.ThreadSync.IUFE_ThreadSyncWriter x_writer, bool x_modal = false)
		{
			// Only one monitoring window may exist at a time. The flag is set here and cleared
			// only by the window's close action.
			if (! m_monitoringOn)
			{
				m_monitoringOn = true;

				// The histogram is built for every board channel. The plot chooses which channels
				// to show.
				HistogramData l_histogram = new HistogramData(LibDaqTools.NB_CHANNELS, 4096, 6);
				AmplHistoPlot l_plot = new AmplHistoPlot(x_channels, l_histogram, true);
				l_histogram = null;
				l_plot.setDefaultXscale();
				l_plot.Ylog = true;
				l_plot.Ymin = 1;
				l_plot.Ymax = 10000;
				l_plot.FileName = x_file;
				l_plot.PlotType = x_id.ToString();

				// Closing the window disposes the monitor and resets the flag, so monitoring can
				// be started again.
				Action l_onClose = () =>
				{
					m_monitoringOn = false;
					Monitor?.Dispose();
					Monitor = null;
					l_plot = null;
				};

				Utils.RunOnMainThread(() =>
				{
					HistogramPlotWindow l_plotWindow = new HistogramPlotWindow(l_plot, null, "", Colors, l_onClose, x_modal);
					// The monitor is created inside the main-thread call. Until that call runs,
					// Monitor may still be null even though MonitoringOn is already true.
					Monitor = new DaqMonitoring(l_plot.Histogram, x_id, () => l_plotWindow.OnPlot(false), 250);
					Monitor.Writer = x_writer;
				});
			}
			else
				UserInput.Show("Monitoring window is already connected", "Monitoring", MessageSeverity.Error);
		}
	}
}
