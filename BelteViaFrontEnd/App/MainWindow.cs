/*
 * The main window: creates the board link on the board stand-in named by BELTEVIA_BOARD_STATE, shows
 * the housekeeping tab and offers the DAQ jobs of DaqTools in a menu. Closing it quits the
 * application.
 */
using System;
using BelteVia.Lib;
using Gtk;
using Action = System.Action;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Graphics;
using PritaRel.Tools;
using UFE_PritaRel.USB;
using static PritaRel.Tools.AmplHistoPlot;

namespace BelteViaFrontEnd.App
{
    /// <summary>
    /// Builds the main window: it copies settings into LibDaqTools and DaqTools, creates the board
    /// link, and packs a DAQ menu above the housekeeping tab. Every menu action goes through
    /// addItem, so any exception it throws is shown in an error dialog. The plot items ask for a
    /// DAQ file, then a channel and a kind, and hand them to DaqTools. Monitoring may first restart
    /// the acquisition with DaqOptions.MONITORED, then lets DaqTools read from the link's
    /// DaqWriter.
    /// </summary>
    class MainWindow : Window
    {
        private AppSettings.Application m_settings = new AppSettings.Application();
        private LibBoardLink m_link;

        public MainWindow() : base("BelteVia")
        {
            // These are set before the menu is built, so no job can start before they are in
            // place.
            LibDaqTools.CsvSeparator = m_settings.Board.CsvSeparator;
            LibDaqTools.TimeOverflowPeriod = m_settings.Board.TimeOverflowPeriod;
            DaqTools.Colors = m_settings.DataProcessing.PlotColors.Colors;
            PritaRel.Tools.UserInput.Current = new GtkUserInput();

            m_link = new LibBoardLink(new DataTreeRoot(BoardDescription.Default), new BoardLibSettings(),
                x_usb => new Protocol(x_usb, x_msg => PritaRel.Tools.UserInput.Show(x_msg, "Error during Protocol communication", MessageSeverity.Error)));
            // Needs m_link, so it must come after the link is created.
            DaqTools.MainThreadHandle = m_link.MainThread;

            Menu l_menu = new Menu();
            addItem(l_menu, "DAQ to amplitude histogram", () => daqToPlot(0));
            addItem(l_menu, "DAQ to amplitude", () => daqToPlot(1));
            addItem(l_menu, "DAQ to time histogram", () => daqToPlot(2));
            addItem(l_menu, "Start monitoring", startMonitoring);
            addItem(l_menu, "Abort", DaqTools.Abort);
            MenuItem l_daq = new MenuItem("_DAQ");
            l_daq.Submenu = l_menu;
            MenuBar l_bar = new MenuBar();
            l_bar.Append(l_daq);

            Box l_box = new Box(Orientation.Vertical, 0);
            l_box.PackStart(l_bar, false, false, 0);
            l_box.PackStart(new HouseKeepingTab(m_link).HKTab, true, true, 0);
            Add(l_box);
            DeleteEvent += (o, args) => Gtk.Application.Quit();
            ShowAll();

            // After the tab exists, so that selecting the device fills its board IDs.
            string l_stateFile = Environment.GetEnvironmentVariable(UFE_USB.StateFileVariable);
            // When the variable is unset or empty, no device is opened, but the file-based plot
            // items still work because they never use m_link.
            if (!string.IsNullOrEmpty(l_stateFile))
                m_link.OpenDevice(new UFE_USB(l_stateFile));
        }

        /// <summary>Adds a menu item whose errors are shown in a dialog.</summary>
        private void addItem(Menu x_menu, string x_label, Action x_action)
        {
            MenuItem l_item = new MenuItem(x_label);
            l_item.Activated += (o, args) =>
            {
                // This catches, for example, the OverflowException from Convert.ToByte on a bad
                // channel, or the failed-start exception of startMonitoring, and titles the dialog
                // with the item's label.
                try
                {
                    x_action();
                }
                catch (Exception e)
                {
                    PritaRel.Tools.UserInput.Show(e.Message, x_label, MessageSeverity.Error);
                }
            };
            x_menu.Append(l_item);
        }

        /// <summary>Returns the chosen file, null when cancelled.</summary>
        private string chooseFile(string x_title, FileChooserAction x_action)
        {
            FileChooserDialog l_dialog = new FileChooserDialog(x_title, this, x_action, "Cancel", ResponseType.Cancel, "OK", ResponseType.Accept);
            // Filename is read before Destroy, because the dialog is unusable afterwards.
            string l_file = l_dialog.Run() == (int)ResponseType.Accept ? l_dialog.Filename : null;
            l_dialog.Destroy();
            return l_file;
        }

        /// <summary>x_job: 0 amplitude histogram, 1 amplitude, 2 time histogram.</summary>
        private void daqToPlot(int x_job)
        {
            string l_file = chooseFile("DAQ file", FileChooserAction.Open);
            if (l_file == null)
                return;
            Dialog l_dialog = new Dialog("DAQ to plot", this, DialogFlags.Modal, "Cancel", ResponseType.Cancel, "OK", ResponseType.Ok);
            Entry l_channel = HistogramPlotWindow.AddInputField(l_dialog.ContentArea, "Channel (255 = all):", 6);
            l_channel.Text = "255";
            ComboBoxText l_kind = new ComboBoxText();
            // The combo order matches the enums, so the Active index is cast straight to the enum
            // below. For the time histogram, index 2 is TimeDiff. For the other jobs, 0 is HGAMPL
            // and 1 is LGAMPL.
            foreach (string l_name in x_job == 2 ? Enum.GetNames(typeof(DaqProcess.EdgeType)) : new[] { "HGAMPL", "LGAMPL" })
                l_kind.AppendText(l_name);
            l_kind.Active = 0;
            l_dialog.ContentArea.PackStart(l_kind, false, false, 2);
            l_dialog.ShowAll();
            bool l_ok = l_dialog.Run() == (int)ResponseType.Ok;
            // Both values are read before Destroy, for the same reason as in chooseFile.
            string l_text = l_channel.Text;
            int l_index = l_kind.Active;
            l_dialog.Destroy();
            if (!l_ok)
                return;

            // Throws on any text that is not an integer from 0 to 255. For example, "300" throws,
            // and addItem reports it.
            byte l_ch = Convert.ToByte(l_text);
            // Any value of NB_CHANNELS or more, such as the default 255, selects all channels. The
            // single entry is then 0, but the MultiChannel flag is set.
            bool l_all = l_ch >= LibDaqTools.NB_CHANNELS;
            ChannelsSelection l_channels = new ChannelsSelection(new UInt32[] { l_all ? 0 : (UInt32)l_ch }, new[] { true }, l_all, LibDaqTools.NB_CHANNELS);
            ulong l_limit = m_settings.DataProcessing.NbMaxWordConv;
            if (x_job == 0)
                DaqTools.DaqToPlotAmplitudeHistogram(l_file, l_channels, (DaqProcess.AmplitudeId)l_index, true, false, l_limit);
            else if (x_job == 1)
                DaqTools.DaqToPlotAmplitude(l_file, l_channels, (DaqProcess.AmplitudeId)l_index, true, false, l_limit);
            else
                DaqTools.DaqToPlotTimeHistogram(l_file, l_channels, (DaqProcess.EdgeType)l_index, false, l_limit);
        }

        /// <summary>
        /// Restarts the monitored acquisition into a chosen or temporary DAQ file when no monitoring
        /// window is open; DaqTools refuses a second window.
        /// </summary>
        private void startMonitoring()
        {
            string l_file = null;
            // When monitoring is already on, the running acquisition is left alone and
            // startMonitoring receives a null file.
            if (!DaqTools.MonitoringOn)
            {
                l_file = chooseFile("DAQ file for monitoring", FileChooserAction.Save);
                if (l_file == null)
                    return;
                // The old acquisition is stopped, and ReadAll empties the writer. This way, the
                // monitor's first read holds only words from the new acquisition.
                m_link.StopAcquisition();
                m_link.DaqWriter.ReadAll();
                if (!m_link.StartAsyncAcquisition(l_file, DaqOptions.MONITORED))
                    throw new Exception("The acquisition could not be started");
            }
            // Monitoring always covers every channel with the HG amplitude.
            ChannelsSelection l_channels = new ChannelsSelection(new UInt32[] { 0 }, new[] { true }, true, LibDaqTools.NB_CHANNELS);
            DaqTools.startMonitoring(l_file, l_channels, DaqProcess.AmplitudeId.HGAMPL, m_link.DaqWriter);
        }
    }
}
