using System;
using System.IO.Ports;
using PritaRel.Scripting;
using PritaRel.Tools;

namespace BelteVia.Lib
{
    /// <summary>
    /// Class for scripting library, so that all commands can be accessed from the command line
    /// </summary>
    public class LibScripting : UFE_PritaRel.Scripting.UFE_BaseSynchronization
    {
        /// <summary>
        /// Largest number of boards one chain command may address. Every range or array command
        /// checks its size against this value.
        /// </summary>
        private const byte _NB_BOARD_MCR = 6;
        /// <summary>
        /// Link to the LibBoardLink object
        /// </summary>
        public LibBoardLink LibBoardLink;
        /// <summary>
        /// Initializer of the LibScripting class
        /// </summary>
        /// <param name="x_link">board libray object link reference (LibBoardLink)</param>
        public LibScripting(LibBoardLink x_link = null)
        {
            LibBoardLink = x_link;
        }

        /// <summary>
        /// Command to open an MCB COM port
        /// </summary>
        /// <param name="x_serialPort">COM serial port number in the format "COMX" where X is the port number</param>
        /// <returns>SerialPort object reference in case of success or null in case of failure</returns>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public SerialPort MCBOpenPort(string x_serialPort)
        {
            // Every MCB command checks LibBoardLink first and throws a NullReferenceException with
            // a message rather than failing inside the call.
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            return LibBoardLink.MCBOpenPort(x_serialPort);
        }
        /// <summary>
        /// Command to configure the MCB
        /// </summary>
        /// <param name="x_port">COM port to send configuration to</param>
        /// <param name="x_mode">mode (1 : BEAM_DAQ, 2 : COSMIC_DAQ, 3 : BEAM_COSMIC_DAQ, 4 : FULL_DAQ_2S, 5 : WAGASCI_60US_AND_6X5MS, 6 : EXT_IN_NIM1)</param>
        /// <param name="x_internalSpillNb">(optional) true to clear spill number counter</param>
        /// <param name="x_verbose">(optional) true to print content to Scripting conole</param>
        /// <returns>0 for success, !=0 if error</returns>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public bool MCBConfigure(SerialPort x_port, int x_mode, bool x_internalSpillNb = false, bool x_verbose = true)
        {
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            // Any mode outside 1..6 falls through with NONE and is still sent to
            // LibBoardLink.MCBConfigure.
            LibBoardLink.MCBDAQmodes l_mode = LibBoardLink.MCBDAQmodes.NONE;
            switch (x_mode)
            {
                case 1: l_mode = LibBoardLink.MCBDAQmodes.BEAM_DAQ; break;
                case 2: l_mode = LibBoardLink.MCBDAQmodes.COSMIC_DAQ; break;
                case 3: l_mode = LibBoardLink.MCBDAQmodes.BEAM_COSMIC_DAQ; break;
                case 4: l_mode = LibBoardLink.MCBDAQmodes.FULL_DAQ_2S; break;
                case 5: l_mode = LibBoardLink.MCBDAQmodes.WAGASCI_60US_AND_6X5MS; break;
                case 6: l_mode = LibBoardLink.MCBDAQmodes.EXT_IN_NIM1; break;
            }
            // A true return value means failure. The verbose output below reports an error on true
            // and success on false.
            bool l_return = LibBoardLink.MCBConfigure(x_port, l_mode, x_internalSpillNb);
            if (x_verbose)
            {
                if (l_return)
                    Console.WriteLine("Error during MCB configuration");
                else
                {
                    Console.WriteLine("MCB configuration done with mode = " + l_mode);
                    if (x_internalSpillNb)
                        Console.WriteLine("MCB Internal spill counter selected");
                }
            }
            return l_return;
        }
        /// <summary>
        /// Command to enable MCB readout
        /// </summary>
        /// <param name="x_port">COM port to send configuration to</param>
        /// <param name="x_readoutEn">true to enable readout (start data taking), false to stop readout</param>
        /// <param name="x_greset">true to add additionnal global reset for baby chambers</param>
        /// <param name="x_resetInternalSpillCnt">(optionnal) spill counter reset flag (use only before a new daq, not during)</param>
        /// <param name="x_verbose">(optional) true to print content to Scripting conole</param>
        /// <returns>0 for success, !=0 if error</returns>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public bool MCBReadout(SerialPort x_port, bool x_readoutEn, bool x_greset, bool x_resetInternalSpillCnt = false, bool x_verbose = true)
        {
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            bool l_return = LibBoardLink.MCBReadout(x_port, x_readoutEn, x_greset, x_resetInternalSpillCnt);
            if (x_verbose)
            {
                if (l_return)
                    Console.WriteLine("Error during MCB readout request");
                else
                {
                    Console.WriteLine("MCB readout request done with ReadoutEn = " + x_readoutEn + " and GReset = " + x_greset);
                    if (x_resetInternalSpillCnt)
                        Console.WriteLine("MCB Internal spill counter reset");
                }
            }
            return l_return;
        }
        /// <summary>
        /// Command to get the spill number
        /// </summary>
        /// <param name="x_port">COM port</param>
        /// <returns>spill number</returns>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public Int32 MCBGetSpillNb(SerialPort x_port)
        {
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            return LibBoardLink.MCBGetSpillNb(x_port);
        }
        /// <summary>
        /// Method for acquiring the housekeeping variable
        /// </summary>
        /// <param name="x_channel">housekeeping channel index</param>
        /// <returns>value read of voltage or the temperature depending on the channel asked</returns>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public double GetHouseKeepingValue(byte x_channel)
        {
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            // There are 7 housekeeping channels, 0..6. The byte index is cast straight to the
            // HouseKeepingChannel enum, so it relies on that enum's order.
            byte l_channels = 7;
            if (x_channel >= l_channels) throw new ArgumentException(String.Format("HouseKeeping Channel is wrong, channel must be within [0-{0}]", l_channels-1));
            return LibBoardLink.GetHouseKeepingValue((LibBoardLink.HouseKeepingChannel)x_channel);
        }
        /// <summary>
        /// Method for acquiring all the housekeeping variables
        /// </summary>
        /// <returns>a string representation of all voltages or the temperature</returns>
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromInterpreter]
        [VisibleFromScriptRunOnSocket]
        public String GetHouseKeepingValues()
        {
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            return LibBoardLink.GetHouseKeepingStrValues();
        }
        /// <summary>
        /// Method for acquiring the error counter variables
        /// </summary>
        /// <param name="x_counter">error counter index</param>
        /// <returns>value count of error byte count in MCB</returns>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public byte GetErrorCounterValue(byte x_counter)
        {
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            // There are 4 error counters, 0..3, cast straight to the ErrorCounters enum.
            byte l_counters = 4;
            if (x_counter >= l_counters) throw new ArgumentException(String.Format("Error counter number is wrong, it must be within [0-{0}]", l_counters-1));
            return LibBoardLink.GetErrorCounterValue((LibBoardLink.ErrorCounters)x_counter);
        }
        /// <summary>
        /// Method for acquiring all the error counters' variables
        /// </summary>
        /// <returns>a string representation of all counts of error bytes in MCB</returns>
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromInterpreter]
        [VisibleFromScriptRunOnSocket]
        public String GetErrorCounterValues()
        {
            if (LibBoardLink == null) throw new NullReferenceException("Null reference Exception passed on LibBoardLink");
            return LibBoardLink.GetErrorCounterStrValues();
        }
        /// <summary>
        /// Converts a DAQ file to a readable csv file format using DAQ processing methods
        /// </summary>
        /// <param name="x_filename">name of the DAQ file to convert</param>
        /// <param name="x_nbWordToRead">nb of word to read in the DAQ file</param>
        /// <param name="x_startingWordToRead">nb of word to start reading from (needed for large DAQ file processing)</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void DaqToCsv(String x_filename, UInt64 x_nbWordToRead = 0, UInt64 x_startingWordToRead = 0)
        {
            // The conversion runs on the GUI thread and is followed by a 100 ms pause. A word
            // count of 0 is passed through unchanged to LibDaqTools.
            Sync.GuiCall(() => LibDaqTools.DaqToCsv(x_filename, false, false, x_nbWordToRead, x_startingWordToRead));
            Sync.Sleep(100, false);
        }
        /// <summary>
        /// Converts a DAQ file to a ROOT histogram of amplitude for each channel, using DAQ processing methods
        /// </summary>
        /// <param name="x_filename">name of the DAQ file to convert</param>
        /// <param name="x_channels">selection of channels to plot data (255 : all channels, channel number from 0 <-> 31)</param>
        /// <param name="x_hg">selection of High gain (true) or Low gain (false) amplitudes</param>
        /// <param name="x_nbWordToRead">nb of word to read in the DAQ file</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void DaqToAmplitudeHistogram(String x_filename, byte x_channels, Boolean x_hg, UInt64 x_nbWordToRead = 0)
        {
            UInt32[] l_ch = new UInt32[1];
            Boolean[] l_act = new Boolean[1];
            // Any value of NB_CHANNELS or above selects all channels. For example, 255 selects all
            // channels, while 5 selects channel 5 alone.
            Boolean l_allCh = x_channels >= LibDaqTools.NB_CHANNELS;
            l_act[0] = true;
            // When all channels are selected, the single entry holds 0 and the all-channels flag
            // takes over.
            l_ch[0] = (UInt32)(l_allCh ? 0 : x_channels);
            AmplHistoPlot.ChannelsSelection l_chsel = new AmplHistoPlot.ChannelsSelection(l_ch, l_act, l_allCh, LibDaqTools.NB_CHANNELS);
            DaqProcess.AmplitudeId l_aid = x_hg ? DaqProcess.AmplitudeId.HGAMPL : DaqProcess.AmplitudeId.LGAMPL;
            Sync.GuiCall(() => LibDaqTools.DaqToAmplitudeHistogram(x_filename, l_chsel, l_aid, false, false, x_nbWordToRead));
            Sync.Sleep(100, false);
        }
        /// <summary>
        /// Converts a DAQ file (with TDM header words) to multiple files per board
        /// </summary>
        /// <param name="x_filename">name of the DAQ file to convert</param>
        /// <param name="x_keepTDMbeacons">do we keep the TDM beacon words ? (true = yes, false = no)</param>
        /// <param name="x_nbWordToRead">nb of word to read in the DAQ file</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void TDMtoIndividualDaq(String x_filename, Boolean x_keepTDMbeacons = true, UInt64 x_nbWordToRead = 0)
        {
            Sync.GuiCall(() => LibDaqTools.TDMToIndividualDaq(x_filename, x_keepTDMbeacons, false, false, x_nbWordToRead));
            Sync.Sleep(100, false);
        }
        /// <summary>
        /// Checks a DAQ file (with TDM header words), for GTRIG, spill continuity, and GTRIG duration continuity (TBI)
        /// </summary>
        /// <param name="x_filename">name of the DAQ file to convert</param>
        /// <param name="x_gtrigCheck">flag to allow checking GTRIG word count</param>
        /// <param name="x_spillCheck">flag to allow checking spill counter word count</param>
        /// <param name="x_continuousGtrig">flag to check GTRIG continuity</param>
        /// <param name="x_checkGtrigTime">flag to check GTRIG duration (TBI)</param>
        /// <param name="x_nbWordToRead">nb of word to read in the DAQ file</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void GtrigAndSpillCheck(String x_filename, Boolean x_gtrigCheck = true, Boolean x_spillCheck = true, Boolean x_continuousGtrig = false, Boolean x_checkGtrigTime = false, UInt64 x_nbWordToRead = 0)
        {
            Sync.GuiCall(() => LibDaqTools.GtrigAndSpillCheck(x_filename, x_gtrigCheck, x_spillCheck, x_continuousGtrig, x_checkGtrigTime, false, false, x_nbWordToRead));
            Sync.Sleep(100, false);
        }
        /// <summary>
        /// Command to power on/off the HVs in a specified range of BoardIDs
        /// </summary>
        /// <param name="x_boardIdStart">start index for the board loop</param>
        /// <param name="x_boardIdStop">stop index for the board loop</param>
        /// <param name="x_on">on/off HV flag (true for on, false for off)</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void ChainSetHV(byte x_boardIdStart, byte x_boardIdStop, Boolean x_on)
        {
            // The check is on the span stop - start, so a range of 6 IDs passes and a range of 7
            // throws. For example, 2..7 is allowed and 2..8 is not. If stop is below start, the
            // difference is negative, the check passes, and the loop below runs zero times.
            if (x_boardIdStop - x_boardIdStart >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : ChainSetHV board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // stop + 1 is computed as int, so the range is inclusive of x_boardIdStop.
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                Sync.GuiCall(() =>
                {
                    // HvOn is set before the board ID is selected, then pushed with
                    // SetDirectParameters to the board selected at that moment.
                    BoardLib.SetVariable("Board.DirectParam.HvOn", x_on);
                    BoardLib.SetBoardId(i);
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(100, false);
            }
        }
        /// <summary>
        /// Command to power on/off the HVs in a specified range of BoardIDs
        /// </summary>
        /// <param name="x_boardIdArray">array reference to the board id numbers for the loop</param>
        /// <param name="x_on">on/off HV flag (true for on, false for off)</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void ChainSetHV(byte[] x_boardIdArray, Boolean x_on)
        {
            // An array check counts entries, not an ID span. Six IDs are allowed whatever their
            // values.
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : ChainSetHV board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = 0; i < x_boardIdArray.Length; i++)
            {
                Sync.GuiCall(() =>
                {
                    BoardLib.SetVariable("Board.DirectParam.HvOn", x_on);
                    BoardLib.SetBoardId(x_boardIdArray[i]);
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(100, false);
            }
        }
        /// <summary>
        /// Command to power on/off the HVs in a list of BoardIDs
        /// </summary>
        /// <param name="x_boardIdByteArray">array as a string reference to the board id numbers for the loop, separator is |</param>
        /// <param name="x_on">on/off HV flag (true for on, false for off)</param>
        [VisibleFromSocketNoInvoke]
        public void ChainSetHVs(String x_boardIdByteArray, Boolean x_on)
        {
            ChainSetHV(ParseBoardIDArray(x_boardIdByteArray), x_on);
        }
        /// <summary>
        /// Command to check Gtrig and GTX/RX of all boards in a specified range of BoardIDs
        /// </summary>
        /// <param name="x_boardIdStart">start index for the board loop</param>
        /// <param name="x_boardIdStop">stop index for the board loop</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void ChainSetCheckSyncAndGtx(byte x_boardIdStart, byte x_boardIdStop)
        {
            // The same inclusive-span rule applies as in ChainSetHV: at most _NB_BOARD_MCR boards,
            // and stop below start means nothing is checked.
            if (x_boardIdStop - x_boardIdStart >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : ChainSetCheckSyncAndGtx board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                // x_boardIdStop is passed as the last board so that the GTX/RX check is skipped
                // for it.
                _ChainSetCheckSyncAndGtx(i, x_boardIdStop);
            }
        }
        /// <summary>
        /// Command to check Gtrig and GTX/RX of all boards in a specified range of BoardIDs
        /// </summary>
        /// <param name="x_boardIdArray">array reference to the board id numbers for the loop</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void ChainSetCheckSyncAndGtx(byte[] x_boardIdArray)
        {
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : ChainSetCheckSyncAndGtx board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = 0; i < x_boardIdArray.Length; i++)
            {
                // The last array element is treated as the end of the chain, so it is the one
                // exempted from the GTX/RX check. Order in the array therefore matters.
                _ChainSetCheckSyncAndGtx(x_boardIdArray[i], x_boardIdArray[x_boardIdArray.Length-1]);
            }
        }
        /// <summary>
        /// Command to check Gtrig and GTX/RX of all boards in a list of BoardIDs
        /// </summary>
        /// <param name="x_boardIdByteArray">array as a string reference to the board id numbers for the loop, separator is |</param>
        [VisibleFromSocketNoInvoke]
        public void ChainSetCheckSyncAndGtxs(String x_boardIdByteArray)
        {
            ChainSetCheckSyncAndGtx(ParseBoardIDArray(x_boardIdByteArray));
        }
        /// <summary>
        /// Forces the external clock on one board, waits 10 ms, then reads its status flags. Any
        /// failed flag throws ArgumentException with the slot ID, which aborts the rest of the
        /// chain check.
        /// </summary>
        private void _ChainSetCheckSyncAndGtx(byte x_id, byte x_lastId)
        {
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_id);
                BoardLib.SetVariable("Board.DirectParam.ExtClkSel", true);
                BoardLib.SetDirectParameters();
            });
            // There is a 10 ms pause between selecting the external clock and reading the lock
            // flags, so that the status is read after the clock change has been pushed.
            Sync.Sleep(10, false);
            Sync.GuiCall(() =>
            {
                Boolean l_bool = BoardLib.GetBoolVariable("Board.StatusParam.ExtClkSelLocked");
                if (!l_bool) throw new ArgumentException(String.Format("CHECK FAILED : SYNC, ERROR with ExtClkSelLocked on SLOT{0} !", x_id));
                l_bool = BoardLib.GetBoolVariable("Board.StatusParam.GtrigSynchronized");
                if (!l_bool) throw new ArgumentException(String.Format("CHECK FAILED : SYNC, ERROR with GtrigSynchronized on SLOT{0} !", x_id));
                // The last board in the chain has no downstream link, so only boards other than
                // x_lastId must report GtxRxSynchronized.
                if (x_id != x_lastId)
                {
                    l_bool = BoardLib.GetBoolVariable("Board.StatusParam.GtxRxSynchronized");
                    if (!l_bool) throw new ArgumentException(String.Format("CHECK FAILED : ERROR with GtxRxSynchronized on SLOT{0} !", x_id));
            }
            });
            Sync.Sleep(100, false);
        }
        /// <summary>
        /// Prepares a series of baby cards for TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdStart">start index for the board loop</param>
        /// <param name="x_boardIdStop">stop index for the board loop</param>
        /// <param name="x_cfgFileNames">config file path name array, or 1 directory name if same name+id.cfg file for all boards</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_enableGtrig">(optional) true to enable the GTRIG from Sync</param>
        /// <param name="x_enableGtrigOnlyOnSpill">(optional) true to enable the GTRIG only on the spill</param>
        /// <param name="x_enableReadoutOnSpillGate">(optional) true to enable the readout only on the spill</param>
        /// <param name="x_syncResetEn">(optional) true to enable the readout control reset from sync overall signal (in addition to the pause and stop)</param>
        /// <param name="x_useConfigForReadoutEnableOnStartSignal">(optional) true : use the cfg file to configure the readout start, false : use sync SyncRdEn</param>
        /// <param name="x_beforeConfigure">(optional) action to do just before configuring (to alter specific registers for FBW for example)</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void TDMPrepareDaq(byte x_boardIdStart, byte x_boardIdStop, String[] x_cfgFileNames, byte x_mcbBoardId,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true,
            Action<byte, byte> x_beforeConfigure = null,
            Boolean x_useConfigForReadoutEnableOnStartSignal = false)
        {
            int l_diff = x_boardIdStop - x_boardIdStart;
            if (l_diff >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : TDMPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // There must be either one file per board in the inclusive range, or exactly one file
            // shared by all boards. For example, 3..5 needs 3 names or 1.
            if (x_cfgFileNames.Length != l_diff + 1 && x_cfgFileNames.Length != 1) throw new IndexOutOfRangeException("ERROR : the number of strings in the cfgFileName array differs from the nb of board to be configured");
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                // With a single file name, index 0 is used for every board. Otherwise the file
                // index is the board's offset from the start, e.g. board 5 in range 3..5 uses
                // index 2.
                byte l_fileIndex = (byte)(x_cfgFileNames.Length == 1 ? 0 : i - x_boardIdStart);
                // The file index is also passed on so that x_beforeConfigure can tell which
                // configuration entry the board uses.
                _TDMprepareDaq(i, x_mcbBoardId, x_cfgFileNames[l_fileIndex], l_fileIndex, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, x_beforeConfigure, x_useConfigForReadoutEnableOnStartSignal);
            }
        }
        /// <summary>
        /// Prepares a series of baby cards for TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdArray">board Id list in array format</param>
        /// <param name="x_cfgFileNames">config file path name array, or 1 directory name if same name+id.cfg file for all boards</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_enableGtrig">(optional) true to enable the GTRIG from Sync</param>
        /// <param name="x_enableGtrigOnlyOnSpill">(optional) true to enable the GTRIG only on the spill</param>
        /// <param name="x_enableReadoutOnSpillGate">(optional) true to enable the readout only on the spill</param>
        /// <param name="x_syncResetEn">(optional) true to enable the readout control reset from sync overall signal (in addition to the pause and stop)</param>
        /// <param name="x_useConfigForReadoutEnableOnStartSignal">(optional) true : use the cfg file to configure the readout start, false : use sync SyncRdEn</param>
        /// <param name="x_beforeConfigure">(optional) action to do just before configuring (to alter specific registers for FBW for example)</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void TDMPrepareDaq(byte[] x_boardIdArray, String[] x_cfgFileNames, byte x_mcbBoardId,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true,
            Action<byte, byte> x_beforeConfigure = null,
            Boolean x_useConfigForReadoutEnableOnStartSignal = false)
        {
            int l_count = x_boardIdArray.Length;
            if (l_count > _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : TDMPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The array overload needs either one file per listed board or a single shared file.
            if (x_cfgFileNames.Length != l_count && x_cfgFileNames.Length != 1) throw new IndexOutOfRangeException("ERROR : the number of strings in the cfgFileName array differs from the nb of board to be configured");
            for (byte i = 0; i < l_count; i++)
            {
                byte l_fileIndex = (byte)(x_cfgFileNames.Length == 1 ? 0 : i );
                _TDMprepareDaq(x_boardIdArray[i], x_mcbBoardId, x_cfgFileNames[l_fileIndex], l_fileIndex, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, x_beforeConfigure, x_useConfigForReadoutEnableOnStartSignal);
            }
        }
        /// <summary>
        /// Prepares a series of baby cards for TDM DAQ readout
        /// </summary>
        /// <param name="x_boardId">start index for the board loop</param>
        /// <param name="x_cfgFileName">config file path name, example : "../configFiles/TDC_BBALL.cfg"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_enableGtrig">(optional) true to enable the GTRIG from Sync</param>
        /// <param name="x_enableGtrigOnlyOnSpill">(optional) true to enable the GTRIG only on the spill</param>
        /// <param name="x_enableReadoutOnSpillGate">(optional) true to enable the readout only on the spill</param>
        /// <param name="x_syncResetEn">(optional) true to enable the readout control reset from sync overall signal (in addition to the pause and stop)</param>
        /// <param name="x_useConfigForReadoutEnableOnStartSignal">(optional) true : use the cfg file to configure the readout start, false : use sync SyncRdEn</param>
        [VisibleFromSocketNoInvoke]
        public void TDMPrepareDaq(byte x_boardId, String x_cfgFileName, byte x_mcbBoardId,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true,
            Boolean x_useConfigForReadoutEnableOnStartSignal = false)
        {
            _TDMprepareDaq(x_boardId, x_mcbBoardId, x_cfgFileName, 0, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, null, x_useConfigForReadoutEnableOnStartSignal);
        }
        /// <summary>
        /// Configures one board in two GUI calls: first the direct parameters (clock, trigger,
        /// readout reset), then the FPGA global control for TDM, followed by a full USER_DIRECT
        /// configure. The 10 ms and 200 ms sleeps separate the steps.
        /// </summary>
        private void _TDMprepareDaq(byte x_boardID, byte x_mcbBoardId, String x_cfgFileName, byte x_cfgFileIndex,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true,
            Action<byte, byte> x_beforeConfigure = null, 
            Boolean x_useConfigForReadoutEnableOnStartSignal = false)
        {
            Sync.GuiCall(() =>
            {
                // The config file is loaded before the board ID is set and before the hook runs,
                // so the hook and the settings below override values from the file.
                BoardLib.OpenConfigFile(x_cfgFileName);
                BoardLib.SetBoardId(x_boardID);
                // The hook receives the board ID and the file index, and it runs after the file is
                // loaded but before any register below is forced.
                x_beforeConfigure?.Invoke(x_boardID, x_cfgFileIndex);
                // Only the board wired to the MCB gets the MCB clock and sync enables. The other
                // boards take clock and sync through the chain.
                if (x_boardID == x_mcbBoardId) // MCB special case
                {
                    BoardLib.SetVariable("FPGA.GlobalControl.MCBClkEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.MCBSyncEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.MCBFSyncEn", true);
                }
                BoardLib.SetVariable("Board.DirectParam.ExtClkSel", true);
                BoardLib.SetVariable("Board.DirectParam.GlobalTrigEn", x_enableGtrig);
                BoardLib.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                BoardLib.SetDirectParameters();
            });
            Sync.Sleep(10, false);
            Sync.GuiCall(() =>
            {
                BoardLib.SetVariable("FPGA.GlobalControl.GbTDMEn", true);
                BoardLib.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                BoardLib.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                // When x_useConfigForReadoutEnableOnStartSignal is true, this register keeps
                // whatever the config file set. When it is false, it is always forced to SyncRdEn.
                if(!x_useConfigForReadoutEnableOnStartSignal) BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                BoardLib.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", x_enableGtrigOnlyOnSpill);
                BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", x_enableReadoutOnSpillGate);
                // One flag, x_syncResetEn, drives all three sync reset enables together.
                BoardLib.SetVariable("FPGA.GlobalControl.SyncInGresetEn", x_syncResetEn);
                BoardLib.SetVariable("FPGA.GlobalControl.SyncTrigResetEn", x_syncResetEn);
                BoardLib.SetVariable("FPGA.GlobalControl.SyncSpillResetEn", x_syncResetEn);
                // USER_DIRECT configure sends everything set above in one go, which is why a 200
                // ms settle follows.
                BoardLib.BoardConfigure(PritaRel.Board.ConfigureMode.USER_DIRECT);
            });
            Sync.Sleep(200, false);
        }
        /// <summary>
        /// Starts the DAQ of a series of baby cards for TDM DAQ readout
        /// </summary>
        /// <param name="x_usbBoardId">usb active card slot index</param>
        /// <param name="x_boardIdStop">stop index for the board loop</param>
        /// <param name="x_daqFileName">data file path name, example : "../Data/Data.daq"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_mcbGreset">(optional) GRESET/REQ_RDOUT signal enable (true) or disable (false)</param>
        /// <param name="x_UDPreadout">(optional) UDP MODE ENABLE</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void TDMStartDaq(byte x_usbBoardId, byte x_boardIdStop, String x_daqFileName, byte x_mcbBoardId, Boolean x_mcbGreset = true, Boolean x_UDPreadout = false)
        {
            // The start range is USB board ID to stop ID, inclusive, so the USB board must be the
            // lowest ID in the range.
            if (x_boardIdStop - x_usbBoardId >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : TDMStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The stop action is handed only to the USB board's acquisition. When it fires, the
            // whole chain is stopped on a separate thread through Sync.ThreadCall rather than on
            // the caller's thread.
            Action l_StopDaqEvent = () => Sync.ThreadCall(()=>_TDMStopDaq(x_usbBoardId, x_boardIdStop), true);
            // Boards are started from the highest ID down to the USB board, so every downstream
            // board is waiting in start-request-only mode before the USB board, which starts last,
            // begins the real acquisition.
            for (int i = x_boardIdStop + 1; i > x_usbBoardId; i--) // high to low for start
            {
                byte l_boardId = (byte)(i - 1);
                _TDMstartDaq(l_boardId, x_usbBoardId, x_mcbBoardId, x_daqFileName, x_mcbGreset, x_UDPreadout, l_StopDaqEvent);
            }
        }
        /// <summary>
        /// Starts the DAQ of a series of baby cards for TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdArray">array reference to the board id numbers for the loop</param>
        /// <param name="x_daqFileName">data file path name, example : "../Data/Data.daq"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_mcbGreset">(optional) GRESET/REQ_RDOUT signal enable (true) or disable (false)</param>
        /// <param name="x_UDPreadout">(optional) UDP MODE ENABLE</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void TDMStartDaq(byte[] x_boardIdArray, String x_daqFileName, byte x_mcbBoardId, Boolean x_mcbGreset = true, Boolean x_UDPreadout = false)
        {
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : TDMStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            Action l_StopDaqEvent = () => Sync.ThreadCall(() => _TDMStopDaq(x_boardIdArray), true);
            // The array is started from its last entry to its first. Element 0 is the USB board
            // and is started last, which mirrors the range overload.
            for (int i = x_boardIdArray.Length; i > 0; i--) // high to low for start
            {
                byte l_boardId = x_boardIdArray[i - 1];
                // The first array element is always passed as the USB board, so callers must put
                // the USB board ID first in the array.
                _TDMstartDaq(l_boardId, x_boardIdArray[0], x_mcbBoardId, x_daqFileName, x_mcbGreset, x_UDPreadout, l_StopDaqEvent);
            }
        }
        private byte[] ParseBoardIDArray(string x_boardIdByteArray)
        {
            // Parses IDs like "1|2|3". An empty entry, a non-number or a value above 255 throws,
            // with the position of the bad entry in the message.
            string[] l_sBoards = x_boardIdByteArray.Split('|');
            byte[] l_bBoards = new byte[l_sBoards.Length];
            for (int i = 0; i < l_sBoards.Length; i++)
            {
                // TryParse writes straight into the result array, so on success no extra copy is
                // needed.
                if (!byte.TryParse(l_sBoards[i], out l_bBoards[i])) throw new IndexOutOfRangeException(string.Format("ERROR : Impossible to parse the string '{0}' into byte at separation location {1}", x_boardIdByteArray, i));
            }
            return l_bBoards;
        }
        /// <summary>
        /// Starts the DAQ of a series of baby cards for TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdByteArray">array as a string reference to the board id numbers for the loop, separator is |</param>
        /// <param name="x_daqFileName">data file path name, example : "../Data/Data.daq"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_mcbGreset">(optional) GRESET/REQ_RDOUT signal enable (true) or disable (false)</param>
        /// <param name="x_UDPreadout">(optional) UDP MODE ENABLE</param>
        [VisibleFromSocketNoInvoke]
        public void TDMStartDaqs(String x_boardIdByteArray, String x_daqFileName, byte x_mcbBoardId, Boolean x_mcbGreset = true, Boolean x_UDPreadout = false)
        {
            TDMStartDaq(ParseBoardIDArray(x_boardIdByteArray), x_daqFileName, x_mcbBoardId, x_mcbGreset, x_UDPreadout);
        }
        private void _TDMstartDaq(byte x_boardId, byte x_usbBoardId, byte x_mcbBoardId, String x_daqFileName, Boolean x_mcbGreset, Boolean x_UDPreadout, Action x_onStopDaq)
        {
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_boardId);
                // Both MCB flags are cleared on every board first. They end up true only when the
                // USB board is also the MCB-synced board.
                BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                // Only the USB board writes the real data file and carries the stop action. All
                // other boards get StartRequestOnly and a throwaway file name, so the chain is
                // armed but only one board streams data.
                if (x_boardId == x_usbBoardId)
                {
                    // The MCB readout and GRESET bits are set only when the USB board and the
                    // MCB-synced board are the same board. Otherwise MCB readout stays off on
                    // every board started here.
                    if (x_boardId == x_mcbBoardId)
                    {
                        BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", true);
                        BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", x_mcbGreset);
                    }
                    BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", false);
                    BoardLib.StartAcquisitionWithStopAction(x_daqFileName, true, false, x_UDPreadout, x_onStopDaq);
                }
                else
                {
                    BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    // Non-USB boards never get UDP or a stop action. Their file name is a fixed
                    // path that only satisfies the start call.
                    BoardLib.StartAcquisitionWithStopAction("c:/dummy.daq", true, false, false, null);
                }
            });
            Sync.Sleep(100, false);

        }
        private void _TDMStopDaq(byte x_usbBoardId, byte x_boardIdStop)
        {
            if (x_boardIdStop - x_usbBoardId >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : _TDMStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The stop order matches the start order, highest ID first, so the USB board is
            // stopped last.
            for (int i = x_boardIdStop + 1; i > x_usbBoardId; i--) // high to low for stop
            {
                byte l_boardId = (byte)(i - 1);
                _TDMStopDaqOneBoard(l_boardId, x_usbBoardId);
            }
            // FIFOs are reset only after every board in the range has been stopped, in a second
            // pass, so no board is cleared while another is still sending.
            for (int i = x_boardIdStop + 1; i > x_usbBoardId; i--) // high to low for fifo reset
            {
                byte l_boardId = (byte)(i - 1);
                _TDMResetFifoOneBoard(l_boardId);
            }
        }
        private void _TDMStopDaq(byte[] x_boardIdArray)
        {
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : _TDMStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The array is walked from its last entry to its first. Element 0 is treated as the
            // USB board, so it is stopped last.
            for (int i = x_boardIdArray.Length; i > 0; i--) // high to low for stop
            {
                byte l_boardId = x_boardIdArray[i - 1];
                _TDMStopDaqOneBoard(l_boardId, x_boardIdArray[0]);
            }
            // Second pass: FIFO and readout-start resets run only after every listed board has
            // been stopped.
            for (int i = x_boardIdArray.Length; i > 0; i--) // high to low for fifo reset
            {
                byte l_boardId = x_boardIdArray[i - 1];
                _TDMResetFifoOneBoard(l_boardId);
            }
        }
        private void _TDMStopDaqOneBoard(byte x_boardId, byte x_usbBoardId)
        {
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_boardId);
                BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                // The USB board is stopped with StartRequestOnly false and every other board with
                // true, which mirrors how each was started in _TDMstartDaq.
                BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", x_boardId != x_usbBoardId);
                BoardLib.StopAcquisition();
            });
            Sync.Sleep(10, false);

        }
        private void _TDMResetFifoOneBoard(byte x_boardId)
        {
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_boardId);
                BoardLib.SetVariable("Board.DirectParam.L0FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.L1FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.L2FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.FifoDataClear", true);
                BoardLib.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                BoardLib.SetDirectParameters();
            });
            Sync.Sleep(20, false);
        }
        /// <summary>
        /// Stops the current DAQ (in standard readout mode)
        /// </summary>
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void TDMStopDaq()
        {
            // Stops only if a transfer is running. Chain flags and FIFOs are left untouched,
            // unlike the TDM stop action.
            if (BoardLib.IsTransferingData)
                BoardLib.StopAcquisition();
        }

        /// <summary>
        /// Prepares a series of baby cards for FBW TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdStart">start index for the board loop</param>
        /// <param name="x_boardIdStop">stop index for the board loop</param>
        /// <param name="x_fbwBoardId">BoardID of active card to talk to</param>
        /// <param name="x_cfgFileName">config file path name, example : "../configFiles/TDC_BBALL.cfg"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_enableGtrig">(optional) true to enable the GTRIG from Sync</param>
        /// <param name="x_enableGtrigOnlyOnSpill">(optional) true to enable the GTRIG only on the spill</param>
        /// <param name="x_enableReadoutOnSpillGate">(optional) true to enable the readout only on the spill</param>
        /// <param name="x_syncResetEn">(optional) true to enable the readout control reset from sync overall signal (in addition to the pause and stop)</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void FBWPrepareDaq(byte x_boardIdStart, byte x_boardIdStop, byte x_fbwBoardId, String x_cfgFileName, byte x_mcbBoardId,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true,
            Action<byte> x_beforeConfigure = null)
        {
            int l_diff = x_boardIdStop - x_boardIdStart;
            if (l_diff >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : FBWPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                _FBWPrepareDaq(i, x_fbwBoardId, x_cfgFileName, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, x_beforeConfigure);
            }
        }
        /// <summary>
        /// Prepares a series of baby cards for FBW TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdArray">board Id list in array format</param>
        /// <param name="x_fbwBoardId">BoardID of active card to talk to</param>
        /// <param name="x_cfgFileName">config file path name, example : "../configFiles/TDC_BBALL.cfg"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_enableGtrig">(optional) true to enable the GTRIG from Sync</param>
        /// <param name="x_enableGtrigOnlyOnSpill">(optional) true to enable the GTRIG only on the spill</param>
        /// <param name="x_enableReadoutOnSpillGate">(optional) true to enable the readout only on the spill</param>
        /// <param name="x_syncResetEn">(optional) true to enable the readout control reset from sync overall signal (in addition to the pause and stop)</param>
        /// <param name="x_beforeConfigure">(optional) action to do just before configuring (to alter specific registers for FBW for example)</param>
        [VisibleFromScriptNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void FBWPrepareDaq(byte[] x_boardIdArray, byte x_fbwBoardId, String x_cfgFileName, byte x_mcbBoardId,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true,
            Action<byte> x_beforeConfigure = null)
        {
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : FBWPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = 0; i < x_boardIdArray.Length; i++)
            {
                _FBWPrepareDaq(x_boardIdArray[i], x_fbwBoardId, x_cfgFileName, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, x_beforeConfigure);
            }
        }
        /// <summary>
        /// FBW setup: only the FBW board loads the config file. Every other board starts from a new
        /// default configuration and differs only by the registers forced here.
        /// </summary>
        private void _FBWPrepareDaq(byte x_boardId, byte x_fbwBoardId, String x_cfgFileName, byte x_mcbBoardId,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true,
            Action<byte> x_beforeConfigure = null)
        {
            Sync.GuiCall(() =>
            {
                // Boards other than x_fbwBoardId never read x_cfgFileName.
                if (x_boardId == x_fbwBoardId) BoardLib.OpenConfigFile(x_cfgFileName);
                else BoardLib.NewConfig();
                BoardLib.SetBoardId(x_boardId);
                x_beforeConfigure?.Invoke(x_boardId);
                if (x_boardId == x_mcbBoardId) // MCB special case
                {
                    BoardLib.SetVariable("FPGA.GlobalControl.MCBClkEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.MCBSyncEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.MCBFSyncEn", true);
                }
                BoardLib.SetVariable("Board.DirectParam.ExtClkSel", true);
                BoardLib.SetVariable("Board.DirectParam.GlobalTrigEn", x_enableGtrig);
                BoardLib.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                BoardLib.SetDirectParameters();
            });
            Sync.Sleep(10, false);
            Sync.GuiCall(() =>
            {
                // TDM is always turned off in FBW mode, on every board.
                BoardLib.SetVariable("FPGA.GlobalControl.GbTDMEn", false);
                if (x_boardId == x_fbwBoardId)
                {
                    // The FBW board does not mux receive data, and it alone follows the spill and
                    // sync reset options.
                    BoardLib.SetVariable("FPGA.GlobalControl.GbMuxRxEn", false);
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", x_enableGtrigOnlyOnSpill);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", x_enableReadoutOnSpillGate);
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInGresetEn", x_syncResetEn);
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncTrigResetEn", x_syncResetEn);
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncSpillResetEn", x_syncResetEn);
                }
                else
                {
                    // Non-FBW boards forward data through GbMuxRxEn and always run with the spill
                    // gating off, whatever the caller passed.
                    BoardLib.SetVariable("FPGA.GlobalControl.GbMuxRxEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                    BoardLib.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", false);
                    BoardLib.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", false);
                }
                BoardLib.BoardConfigure(PritaRel.Board.ConfigureMode.USER_DIRECT);
            });
            Sync.Sleep(200, false);
        }
        /// <summary>
        /// Prepares a series of baby cards for FBW TDM DAQ readout
        /// </summary>
        /// <param name="x_boardId">start index for the board loop</param>
        /// <param name="x_fbwBoardId">BoardID of active card to talk to</param>
        /// <param name="x_cfgFileName">config file path name, example : "../configFiles/TDC_BBALL.cfg"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_enableGtrig">(optional) true to enable the GTRIG from Sync</param>
        /// <param name="x_enableGtrigOnlyOnSpill">(optional) true to enable the GTRIG only on the spill</param>
        /// <param name="x_enableReadoutOnSpillGate">(optional) true to enable the readout only on the spill</param>
        /// <param name="x_syncResetEn">(optional) true to enable the readout control reset from sync overall signal (in addition to the pause and stop)</param>
        [VisibleFromSocketNoInvoke]
        public void FBWPrepareDaq(byte x_boardId, byte x_fbwBoardId, String x_cfgFileName, byte x_mcbBoardId,
            Boolean x_enableGtrig = true,
            Boolean x_enableGtrigOnlyOnSpill = true,
            Boolean x_enableReadoutOnSpillGate = true,
            Boolean x_syncResetEn = true)
        {
            _FBWPrepareDaq(x_boardId, x_fbwBoardId, x_cfgFileName, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, null);
        }
        /// <summary>
        /// Starts the DAQ of a series of baby cards for FBW TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdUsb">usb active card slot index</param>
        /// <param name="x_fbwBoardId">stop index for the board loop</param>
        /// <param name="x_daqFileName">data file path name, example : "../Data/Data.daq"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_mcbGreset">(optional) GRESET/REQ_RDOUT signal enable (true) or disable (false)</param>
        /// <param name="x_monitoring">(optional) enable monitoring or not (no effect in FBW, only in standard readout mode)</param>
        /// <param name="x_UDPreadout">(optional) UDP MODE ENABLE</param>
        [VisibleFromScriptNoInvoke]
        public void FBWStartDaq(byte x_boardIdUsb, byte x_fbwBoardId, String x_daqFileName, byte x_mcbBoardId, Boolean x_mcbGreset = true, Boolean x_monitoring = false, Boolean x_UDPreadout = false)
        {
            // The span check treats x_fbwBoardId as the upper bound relative to the USB board.
            if (x_fbwBoardId - x_boardIdUsb >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : FBWStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // When the FBW board is the USB board, no separate start-request board is armed and
            // only the single acquisition below runs.
            if (x_fbwBoardId == x_boardIdUsb)
            {
                Console.WriteLine("INFO : FBW board Id = board Id start, will use standard mode");
            }
            else // DUMMY START BOARD
            {
                // The FBW board is armed first in start-request-only mode, so it is waiting before
                // the USB board starts the real acquisition.
                Sync.GuiCall(() =>
                {
                    BoardLib.SetBoardId(x_fbwBoardId);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    BoardLib.StartAcquisitionWithStopAction("c:/dummy.daq", true, false, false, null);
                });
                Sync.Sleep(100, false);
            }
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_boardIdUsb);
                if (x_boardIdUsb == x_mcbBoardId)
                {
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", true);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", x_mcbGreset);
                }
                BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", false);
                // The stop action stops the FBW pair on a separate thread. x_monitoring is passed
                // only here, for the USB board.
                BoardLib.StartAcquisitionWithStopAction(x_daqFileName, true, x_monitoring, x_UDPreadout, () => Sync.ThreadCall(()=>_FBWStopDaq(x_boardIdUsb, x_fbwBoardId), true));
            });
            Sync.Sleep(100, false);

        }
        /// <summary>
        /// Starts the DAQ of a series of baby cards for FBW TDM DAQ readout
        /// </summary>
        /// <param name="x_boardIdUsb">usb active card slot index</param>
        /// <param name="x_fbwBoardId">stop index for the board loop</param>
        /// <param name="x_daqFileName">data file path name, example : "../Data/Data.daq"</param>
        /// <param name="x_mcbBoardId">BoardID receiving the Sync from MCB</param>
        /// <param name="x_mcbGreset">(optional) GRESET/REQ_RDOUT signal enable (true) or disable (false)</param>
        /// <param name="x_UDPreadout">(optional) UDP MODE ENABLE</param>
        [VisibleFromSocketNoInvoke]
        [VisibleFromScriptRunOnSocketNoInvoke]
        public void FBWStartDaq(byte x_boardIdUsb, byte x_fbwBoardId, String x_daqFileName, byte x_mcbBoardId, Boolean x_mcbGreset = true, Boolean x_UDPreadout = false)
        {
            FBWStartDaq(x_boardIdUsb, x_fbwBoardId, x_daqFileName, x_mcbBoardId, x_mcbGreset, false, x_UDPreadout);
        }
        /// <summary>
        /// Stops the FBW board first, then the USB board, then resets the FIFOs on the USB board
        /// and finally on the FBW board. This is the reverse of the start order, with FIFO resets
        /// only after both boards have stopped.
        /// </summary>
        private void _FBWStopDaq(byte x_boardIdUsb, byte x_fbwBoardId)
        {
            if (x_fbwBoardId - x_boardIdUsb >= _NB_BOARD_MCR) throw new IndexOutOfRangeException(string.Format("ERROR : _FBWStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            if (x_fbwBoardId != x_boardIdUsb) // DUMMY START BOARD
            {
                Sync.GuiCall(() =>
                {
                    // The MCB flags are set here before the board ID is changed. In the USB-board
                    // block below they are set after selecting the board.
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    BoardLib.SetBoardId(x_fbwBoardId);
                    BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    BoardLib.StopAcquisition();
                });
                Sync.Sleep(10, false);
            }
            Sync.GuiCall(() =>
            {
                BoardLib.SetBoardId(x_boardIdUsb);
                BoardLib.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                BoardLib.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                BoardLib.SetVariable("Board.UsbParam.StartRequestOnly", false);
                BoardLib.StopAcquisition();
            });
            Sync.Sleep(10, false);
            Sync.GuiCall(() =>
            {
                BoardLib.SetVariable("Board.DirectParam.L0FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.L1FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.L2FifoReset", true);
                BoardLib.SetVariable("Board.DirectParam.FifoDataClear", true);
                BoardLib.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                // In these reset blocks the board is selected after the flags are set, and
                // SetDirectParameters then applies them to the board chosen here.
                BoardLib.SetBoardId(x_boardIdUsb);
                BoardLib.SetDirectParameters();
            });
            Sync.Sleep(30, false);
            if (x_fbwBoardId != x_boardIdUsb) // DUMMY START BOARD
            {
                Sync.GuiCall(() =>
                {
                    BoardLib.SetVariable("Board.DirectParam.L0FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.L1FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.L2FifoReset", true);
                    BoardLib.SetVariable("Board.DirectParam.FifoDataClear", true);
                    BoardLib.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                    BoardLib.SetBoardId(x_fbwBoardId);
                    BoardLib.SetDirectParameters();
                });
                Sync.Sleep(30, false);
            }
        }
        /// <summary>
        /// Stops the current DAQ (in FBW readout mode)
        /// </summary>
        [VisibleFromScript]
        [VisibleFromSocket]
        [VisibleFromScriptRunOnSocket]
        public void FBWStopDaq()
        {
            // Same guarded single stop as TDMStopDaq. The FBW board and FIFO resets done by the
            // FBW stop action are not run here.
            if (BoardLib.IsTransferingData)
                BoardLib.StopAcquisition();
        }
    }
}
