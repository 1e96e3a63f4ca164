/*
 * Builds a GTK tab that reads housekeeping values from readout boards through a LibBoardLink and
 * shows them in a grid, with one column per board slot and one row per housekeeping channel. The
 * user enters a start board ID and, in multi-board mode, a stop ID. Refresh validates these in
 * checkEntries and passes them to refresh, which switches the link's selected board for each
 * queried column and restores it afterwards. Selecting a USB device fills both IDs with that
 * device's board ID on the main thread.
 */
using System;
using BelteVia.Lib;
using Gtk;
using PritaRel.Graphics;
using static BelteVia.Lib.LibBoardLink;

namespace BelteViaFrontEnd.App
{
    public class HouseKeepingTab
    {
        /// <summary>
        /// Both the number of board columns in the grid and the largest start-to-stop span that
        /// checkEntries accepts.
        /// </summary>
        private const byte NB_MAX_BOARDS = 6;

        public VBox HKTab { get; }
        private BelteVia.Lib.LibBoardLink m_link;

        /// <summary>
        /// Indexed [board column][housekeeping channel]; columns that are not refreshed show '?'
        /// and are greyed out.
        /// </summary>
        private Label[][] m_lblValues;
        private Entry m_entryBidStart;
        private Entry m_entryBidStop;
        private Button m_refreshButton;
        private CheckButton m_multiBoard;

        /// <summary>
        /// Called at start-up with 0,0 and on USB device selection with the same ID twice; it only
        /// writes the entries, and validation happens in checkEntries on Refresh.
        /// </summary>
        public void setBoardIds(byte x_start, byte x_stop)
        {
            m_entryBidStart.Text = x_start.ToString();

            if (x_start<=x_stop && x_stop - x_start< NB_MAX_BOARDS)
            {
                m_entryBidStop.Text = x_stop.ToString();
            }
            else
            {
                m_entryBidStop.Text = x_stop.ToString();
            }
        }

        /// <summary>
        /// Returns {start, stop}. In single-board mode only the start entry is parsed and stop
        /// stays 0. Parse failures are rethrown with the field's name, and the Refresh handler
        /// shows that message in a dialog.
        /// </summary>
        private byte[] checkEntries (bool x_multi)
        {
            byte[] res = new byte[2];// start stop

            string name = "Board ID start";
            try
            {
                res[0] = Convert.ToByte(m_entryBidStart.Text);
                if (x_multi)
                {
                    name = "Board ID stop";
                    res[1] = Convert.ToByte(m_entryBidStop.Text);
                }
            }
            catch(Exception e)
            {
                if (e is FormatException)
                    throw new FormatException($"Error : Format of '{name}' is not an integer");
                if (e is OverflowException)
                    throw new OverflowException($"Error : Format of '{name}' is out of range");
            }

            if(x_multi)
            {
                if (res[0] > res[1])
                    throw new OverflowException($"Error : Board ID start > Board ID stop");

                // The span is inclusive. Start 3 and stop 8 cover 6 boards and pass, since 8-3=5;
                // stop 9 would make 7 boards and is refused.
                if (res[1] - res[0] >= NB_MAX_BOARDS)
                    throw new OverflowException($"Error : Number of boards to be refreshed are greater than MCR capability ({NB_MAX_BOARDS} max.)");
            }

            return res;
        }

        private void setMultiboardGUI(bool x_multi)
        {
            m_entryBidStop.Sensitive = x_multi;
        }

        private void refresh(byte[] x_startStop, bool x_multi)
        {
            // The last ID to query: the stop ID in multi-board mode, otherwise the start ID alone.
            byte l_boardMax = x_multi ?  x_startStop[1]:x_startStop[0];
            if (!m_link.HasDevice)
                return;

            // Querying changes the link's selected board, so the selection is saved here and
            // restored after the loop.
            byte l_boardSave = m_link.Protocol.Board;
            for (byte l_index=0;l_index<NB_MAX_BOARDS;l_index++)
            {
                bool l_sel = false;

                // Columns whose index lies between start%8 and the last ID %8 are queried; for
                // example, a single board 2 refreshes only column 2.
                if(l_index>=x_startStop[0] % 8 && l_index<= l_boardMax % 8)
                {
                    m_link.Protocol.Board = (byte)(x_startStop[0] - x_startStop[0] % 8 + l_index);
                    l_sel = true;
                }

                // Rows are the channel values 0 through BoardCurrent, matching the grid built in
                // the constructor.
                for (int p=0;p< (int)HouseKeepingChannel.BoardCurrent+1;p++)
                {
                    m_lblValues[l_index][p].Text = l_sel ? m_link.GetHouseKeepingStrValue((HouseKeepingChannel)p) : "?";
                    m_lblValues[l_index][p].Sensitive = l_sel;
                }
            }

            m_link.Protocol.Board = l_boardSave;
        }

        public HouseKeepingTab(LibBoardLink x_link) : base()
        {
            if (x_link == null)
                throw new NullReferenceException("LibBoardLink is null in HouseKeepingTab");
            m_link = x_link;

            // Runs on the main thread because it writes GTK entries; negative board IDs are
            // ignored and the entries are left unchanged.
            m_link.OnUsbDeviceSelect += (x_dev,x_new) =>
            {
                m_link.MainThread.RunOnMainThread(()=>
                {
                    int l_boardId = m_link.GetBoardId(x_dev);
                    if (l_boardId >= 0)
                        setBoardIds((byte)l_boardId, (byte)l_boardId);
                },false);
            };

            HKTab = new VBox();
            HBox l_dataBox = new HBox();
            HKTab.PackStart(l_dataBox, false, false, 0);

            var l_dummyBox = new VBox();
            l_dataBox.PackStart(l_dummyBox, false, false, 5);
            m_entryBidStart = HistogramPlotWindow.AddInputField(l_dummyBox, "Board ID Start:", 6);

            l_dummyBox = new VBox();
            l_dataBox.PackStart(l_dummyBox, false, false, 5);
            m_entryBidStop = HistogramPlotWindow.AddInputField(l_dummyBox, "Board ID Stop:", 6);
            m_entryBidStop.Sensitive = false;

            l_dummyBox = new VBox();
            l_dataBox.PackStart(l_dummyBox, false, false, 5);
            m_multiBoard = HistogramPlotWindow.AddCheckBox(l_dummyBox, "Multi-board");
            m_multiBoard.Clicked += (sender, e) =>
            {
                setMultiboardGUI(m_multiBoard.Active);
            };

            l_dummyBox = new VBox();
            l_dataBox.PackStart(l_dummyBox, false, false, 5);
            m_refreshButton = HistogramPlotWindow.AddButton(l_dummyBox, "Refresh");
            m_refreshButton.Clicked += (sender, e) =>
            {
                try
                {
                    refresh(checkEntries(m_multiBoard.Active), m_multiBoard.Active);
                }
                catch(Exception e2)
                {
                    m_link.UserInput.Show(e2.Message, "User Input error", PritaRel.Tools.MessageSeverity.Error);
                }
            };

            HBox l_dataHk = new HBox();
            HKTab.PackStart(l_dataHk, false, false, 5);
            l_dummyBox = new VBox();
            l_dataHk.PackStart(l_dummyBox, false, false, 5);

            var l_label = new Label();
            l_label.Markup = "<b>Channel</b>";
            l_label.Xalign = 0;
            l_dummyBox.PackStart(l_label, false, false, 5);

            // Takes one name per channel row from HkbChannelName, so that array must cover every
            // index up to BoardCurrent.
            for (int p = 0; p < (int)HouseKeepingChannel.BoardCurrent+1; p++)
            {
                l_label = new Label(LibBoardLink.HkbChannelName[p]);
                l_label.Xalign = 0;
                l_dummyBox.PackStart(l_label, false, false, 5);
            }

            m_lblValues = new Label[NB_MAX_BOARDS][];

            for (byte l_index=0; l_index<NB_MAX_BOARDS;l_index++)
            {
                l_dummyBox = new VBox();
                l_dataHk.PackStart(l_dummyBox, false, false, 5);

                l_label = new Label();
                l_label.Markup = $"<b>Board {l_index}</b>";
                l_dummyBox.PackStart(l_label, false, false, 5);

                m_lblValues[l_index] = new Label[(int)HouseKeepingChannel.BoardCurrent + 1];
                for (int p=0;p< (int)HouseKeepingChannel.BoardCurrent + 1;p++)
                {
                    m_lblValues[l_index][p] = new Label("?");
                    l_dummyBox.PackStart(m_lblValues[l_index][p], false, false, 5);
                    // Only column 0 starts enabled, matching the default single board 0.
                    if(l_index>0)
                        m_lblValues[l_index][p].Sensitive = false;
                }
            }

            // Fills both entries with 0, so a single-board Refresh works without typing.
            setBoardIds(0, 0);
        }


    }
}
