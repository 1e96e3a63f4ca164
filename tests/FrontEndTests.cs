using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BelteVia.Lib;
using BelteViaFrontEnd.App;
using Gtk;
using PritaRel.Config;
using PritaRel.Graphics;
using PritaRel.Tools;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.USB;
using Xunit;

namespace BelteVia.Tests
{
    /// <summary>The front end's housekeeping tab and monitoring on the board stand-in; needs a display (xvfb-run).</summary>
    public class FrontEndTests
    {
        [Fact]
        public void Housekeeping_refresh_shows_each_board_in_its_column_and_refuses_bad_ids()
        {
            Gtk.Application.Init();
            // Boards 2, 3 and 4 get a high-voltage value and board 1 gets none, which the column
            // assertions below rely on.
            string l_state = Path.Combine(Directory.CreateTempSubdirectory("beltevia").FullName, "state.txt");
            File.WriteAllText(l_state, "2 Board.HouseKeeping.HighVoltage 2000\n3 Board.HouseKeeping.HighVoltage 3000\n4 Board.HouseKeeping.HighVoltage 3500\n");
            IUserInput l_saved = UserInput.Current;
            ScriptedUserInput l_input = new ScriptedUserInput();
            // The recorder keeps every message the tab shows, in order, for the final assertion.
            UserInput.Current = l_input;
            try
            {
                LibBoardLink l_link = new LibBoardLink(new DataTreeRoot(BoardDescription.Default), new BoardLibSettings(), x_usb => new Protocol(x_usb));
                l_link.OpenDevice(new UFE_USB(l_state));
                HouseKeepingTab l_tab = new HouseKeepingTab(l_link);

                // The tab's widgets, as its constructor packs them: the ID row, then one box per column.
                Box[] l_rows = l_tab.HKTab.Children.Cast<Box>().ToArray();
                // Each child of the ID row is itself a box. Flattening them gives the controls in
                // packing order: index 1 is the start entry, 3 the stop entry, 4 the multi-board
                // check box and 5 the Refresh button.
                Widget[] l_controls = l_rows[0].Children.SelectMany(x_box => ((Box)x_box).Children).ToArray();
                Entry l_start = (Entry)l_controls[1], l_stop = (Entry)l_controls[3];
                CheckButton l_multi = (CheckButton)l_controls[4];
                Button l_refresh = (Button)l_controls[5];
                // Column n sits at child n+1 of the second row, so that row's first child is
                // skipped. The value label is the column box's second child.
                string HighVoltage(int x_column) => ((Label)((Box)l_rows[1].Children[x_column + 1]).Children[1]).Text;

                // With the check box off, only the start ID is refreshed. Column 2 shows 2000 as
                // 40 V, and column 4 stays ? even though board 4 has a value.
                l_start.Text = "2";
                l_refresh.Click();
                Assert.Equal("40 V", HighVoltage(2));
                Assert.Equal("?", HighVoltage(4));

                // With the check box on, IDs 2 through 4 are refreshed. The expected labels are
                // each stored value over 50, so 3000 gives 60 V and 3500 gives 70 V. Column 1
                // keeps ? because it lies outside the range.
                l_multi.Active = true;
                l_stop.Text = "4";
                l_refresh.Click();
                Assert.Equal(new[] { "?", "40 V", "60 V", "70 V" }, new[] { 1, 2, 3, 4 }.Select(HighVoltage));
                // After the multi-board refresh, the link is expected to be back on the start
                // board.
                Assert.Equal((byte)2, l_link.Protocol.Board);

                // Three bad inputs, each expected to add one message: start 5 above stop 4, then 0
                // to 6, which spans seven boards against a limit of six, then a start that does
                // not parse.
                l_start.Text = "5";
                l_refresh.Click();
                l_start.Text = "0";
                l_stop.Text = "6";
                l_refresh.Click();
                l_start.Text = "x";
                l_refresh.Click();
                Assert.Equal(new[] { "Error : Board ID start > Board ID stop",
                    "Error : Number of boards to be refreshed are greater than MCR capability (6 max.)",
                    "Error : Format of 'Board ID start' is not an integer" }, l_input.Messages);
            }
            finally
            {
                UserInput.Current = l_saved;
            }
        }

        [Fact]
        public void Amplitude_conversion_reports_the_data_errors_it_finds()
        {
            Gtk.Application.Init();
            string l_daq = Path.Combine(Directory.CreateTempSubdirectory("beltevia").FullName, "run.daq");
            // The run file holds three 32-bit words in the machine's byte order, and the
            // conversion is expected to find data errors in them.
            File.WriteAllBytes(l_daq, new uint[] { 0x10000001, 0x30100123, 0x70000000 }.SelectMany(BitConverter.GetBytes).ToArray());
            IUserInput l_saved = UserInput.Current;
            // DaqTools is looked up by name in the front end's assembly. Its members are static,
            // so the event and Invoke calls pass null as target.
            Type l_daqTools = typeof(HouseKeepingTab).Assembly.GetType("BelteViaFrontEnd.App.DaqTools");
            string l_message = null;
            // Keeps the last message raised by the static ConversionFinished event.
            Action<string> l_finished = x_message => l_message = x_message;
            l_daqTools.GetEvent("ConversionFinished").AddEventHandler(null, l_finished);
            try
            {
                // A main window exists during the conversion and is destroyed after the plot
                // window.
                Window l_main = (Window)Activator.CreateInstance(typeof(HouseKeepingTab).Assembly.GetType("BelteViaFrontEnd.App.MainWindow"));
                AmplHistoPlot.ChannelsSelection l_channels = new AmplHistoPlot.ChannelsSelection(new uint[] { 1 }, new[] { true }, false, 96);
                // The assertion right after Invoke expects ConversionFinished to have fired before
                // the call returns.
                l_daqTools.GetMethod("DaqToPlotAmplitude").Invoke(null, new object[] { l_daq, l_channels, DaqProcess.AmplitudeId.HGAMPL, false, false, 0UL });
                Assert.Equal("Data conversion completed but errors have been detected and reported into error files", l_message);
                ((Window)l_daqTools.GetProperty("PlotWindow").GetValue(null)).Destroy();
                l_main.Destroy();
            }
            finally
            {
                // Unhooking the static event keeps this handler from catching later conversions in
                // the same process.
                l_daqTools.GetEvent("ConversionFinished").RemoveEventHandler(null, l_finished);
                UserInput.Current = l_saved;
            }
        }

        [Fact]
        public void Monitoring_starts_on_the_chosen_file_and_Cancel_starts_nothing()
        {
            Gtk.Application.Init();
            string l_dir = Directory.CreateTempSubdirectory("beltevia").FullName, l_state = Path.Combine(l_dir, "state.txt");
            File.WriteAllText(l_state, "0 data 20000001 10000001 30000005\n");
            Environment.SetEnvironmentVariable("BELTEVIA_BOARD_STATE", l_state);
            IUserInput l_saved = UserInput.Current;
            try
            {
                Window l_main = (Window)Activator.CreateInstance(typeof(HouseKeepingTab).Assembly.GetType("BelteViaFrontEnd.App.MainWindow"));
                // startMonitoring is a non-public instance method, so it is found with NonPublic |
                // Instance and invoked directly.
                MethodInfo l_startMonitoring = l_main.GetType().GetMethod("startMonitoring", BindingFlags.NonPublic | BindingFlags.Instance);
                // Answers the Save chooser once it shows: Cancel when x_name is null.
                void Choose(string x_name) => GLib.Timeout.Add(300, () =>
                {
                    FileChooserDialog l_dialog = Window.ListToplevels().OfType<FileChooserDialog>().First();
                    if (x_name != null)
                    {
                        l_dialog.SetCurrentFolder(l_dir);
                        l_dialog.CurrentName = x_name;
                    }
                    l_dialog.Respond(x_name == null ? ResponseType.Cancel : ResponseType.Accept);
                    return false;
                });

                // Cancel must leave no log file and no histogram window, so no command reached the
                // board.
                Choose(null);
                l_startMonitoring.Invoke(l_main, null);
                Assert.False(File.Exists(l_state + ".log"));
                Assert.Empty(Window.ListToplevels().OfType<HistogramPlotWindow>());

                // Accept with mon.daq in the state folder: the board 0 start command must carry
                // the full path, and exactly one histogram window opens, which Single returns for
                // destruction.
                Choose("mon.daq");
                l_startMonitoring.Invoke(l_main, null);
                Assert.Contains("board 0 Acquisition=Start " + Path.Combine(l_dir, "mon.daq"), File.ReadAllLines(l_state + ".log"));
                Assert.Single(Window.ListToplevels().OfType<HistogramPlotWindow>()).Destroy();
                l_main.Destroy();
            }
            finally
            {
                UserInput.Current = l_saved;
                // Clearing the variable keeps later main windows from opening this test's state
                // file.
                Environment.SetEnvironmentVariable("BELTEVIA_BOARD_STATE", null);
            }
        }
    }
}
