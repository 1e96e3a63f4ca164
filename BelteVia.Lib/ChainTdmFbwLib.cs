/*
 * Drives a chain of up to six boards over one shared BoardLink: it switches high voltage, checks
 * clock, trigger and GTX sync, and prepares, starts and stops acquisition in two modes. In TDM
 * mode every board in the set is configured and started; in FBW mode one board carries the data.
 * Each hardware step is a delegate passed to m_link.MainThread.RunOnMainThread, followed by a
 * fixed Thread.Sleep. A step selects a board id on the link, then sets named variables and pushes
 * them with SetDirectParameters or BoardConfigure. The start methods start the other boards first
 * as request-only and the USB board last. They hand the link a stop callback that stops the boards
 * in that same order and then resets their FIFOs. Boards can be given as an inclusive start/stop
 * range, a byte array, or a '|'-separated string.
 */
using System;
using System.IO;
using System.Threading;
using PritaRel.Board;

namespace BelteVia.Lib
{
	public class ChainTdmFbwLib
	{
		/// <summary>
		/// Largest number of board ids one call may span. The range methods reject stop - start
		/// &gt;= 6, so at most start..start+5 is allowed: 0..5 passes and 0..6 throws. The array
		/// methods reject more than six entries. In the range loops, a stop below start gives a
		/// negative difference, passes the check and runs zero iterations.
		/// </summary>
		const byte _NB_BOARD_MCR=6;
        /// <summary>
        /// The link used by every method. The selected board id is held on the link between calls,
        /// so each step selects its board before it writes. A step that does not call SetBoardId
        /// acts on whichever board an earlier step selected.
        /// </summary>
        BoardLink m_link;
        /// <summary>
        /// Used only when a stop callback sends _TDMStopDaq or _FBWStopDaq through
        /// MainThread.ThreadCall.
        /// </summary>
        ThreadPriority m_priority;
        /// <summary>
        /// Only stores the link and the callback priority; nothing is sent to any board here.
        /// </summary>
        public ChainTdmFbwLib(BoardLink x_link, ThreadPriority x_priority = ThreadPriority.Normal)
        {
            this.m_link = x_link;
            this.m_priority = x_priority;
        }

        /*-------------------------------------------------------------------------------------------
            ChainSetHV
        -------------------------------------------------------------------------------------------*/
        public void ChainSetHV(byte x_boardIdStart, byte x_boardIdStop, Boolean x_on)
        {
            // stop - start is computed as an int, so start=3 and stop=8 gives 5 and passes, while
            // stop=9 gives 6 and throws before any board is touched.
            if (x_boardIdStop - x_boardIdStart >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : ChainSetHV board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The range is inclusive. With start=2 and stop=4, boards 2, 3 and 4 are switched one
            // after another with a 100 ms pause after each, so a full chain of six takes about 0.6
            // s.
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                m_link.MainThread.RunOnMainThread(delegate ()
                {
                    // Each iteration sets HvOn, then selects the board, then sends the direct
                    // parameters to that selected board with SetDirectParameters.
                    m_link.SetVariable("Board.DirectParam.HvOn", x_on);
                    m_link.SetBoardId(i);
                    m_link.SetDirectParameters();
                }, false);
                Thread.Sleep(100);
            }
        }
        /*-------------------------------------------------------------------------------------------
            ChainSetHV accepting a byte array
        -------------------------------------------------------------------------------------------*/
        public void ChainSetHV(byte[] x_boardIdArray, Boolean x_on)
        {
            // This form counts entries, not an id span, so any six ids are accepted in any order,
            // duplicates included. An empty array switches nothing.
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : ChainSetHV board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = 0; i < x_boardIdArray.Length; i++)
            {
                m_link.MainThread.RunOnMainThread(delegate ()
                {
                    m_link.SetVariable("Board.DirectParam.HvOn", x_on);
                    // Boards are switched in array order, not in numeric order.
                    m_link.SetBoardId(x_boardIdArray[i]);
                    m_link.SetDirectParameters();
                }, false);
                Thread.Sleep(100);
            }
        }
        /*-------------------------------------------------------------------------------------------
            ChainSetHV accepting a byte array in string format : 0|1|12|15 
        -------------------------------------------------------------------------------------------*/
        public void ChainSetHVs(String x_boardIdByteArray, Boolean x_on)
        {
            // ParseBoardIDArray turns "0|1|12|15" into {0,1,12,15}. A piece that fails to parse
            // throws before any board is switched, and the six-entry limit of the array form still
            // applies.
            ChainSetHV(ParseBoardIDArray(x_boardIdByteArray), x_on);
        }
        /*-------------------------------------------------------------------------------------------
            ChainCheckSyncAndGtx
        -------------------------------------------------------------------------------------------*/
        public void ChainCheckSyncAndGtx(byte x_boardIdStart, byte x_boardIdStop)
        {
            // This check only selects boards and reads their status; it writes no parameters.
            if (x_boardIdStop - x_boardIdStart >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : ChainCheckSyncAndGtx board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                // stop is passed as the last id, so every board except the highest is checked for
                // GTX receive sync. For start=0 and stop=2, boards 0 and 1 are checked for GTX and
                // board 2 is not.
                _ChainCheckSyncAndGtx(i, x_boardIdStop);
            }
        }
        /*-------------------------------------------------------------------------------------------
            ChainSetCheckSyncAndGtx
        -------------------------------------------------------------------------------------------*/
        public void ChainSetCheckSyncAndGtx(byte x_boardIdStart, byte x_boardIdStop)
        {
            // Same span rule as the read-only check. Each board is written with ExtClkSel and an
            // error-counter reset before its status is read.
            if (x_boardIdStop - x_boardIdStart >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : ChainSetCheckSyncAndGtx board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                // The highest id in the range is again exempt from the GTX receive check.
                _ChainSetCheckSyncAndGtx(i, x_boardIdStop);
            }
        }
        /*-------------------------------------------------------------------------------------------
            ChainSetCheckSyncAndGtx with a byte array
        -------------------------------------------------------------------------------------------*/
        public void ChainSetCheckSyncAndGtx(byte[] x_boardIdArray)
        {
            // An empty array runs no iterations, so the indexing of the last element below is
            // never reached.
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : ChainSetCheckSyncAndGtx board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = 0; i < x_boardIdArray.Length; i++)
            {
                // The exempt board is the last array entry, whatever its value. For {3,1,2},
                // boards 3 and 1 are checked for GTX and board 2 is not.
                _ChainSetCheckSyncAndGtx(x_boardIdArray[i], x_boardIdArray[x_boardIdArray.Length - 1]);
            }
        }
        /*-------------------------------------------------------------------------------------------
            ChainSetCheckSyncAndGtx with a byte array
        -------------------------------------------------------------------------------------------*/
        public void ChainSetCheckSyncAndGtxs(String x_boardIdByteArray)
        {
            // The string is parsed as in ChainSetHVs, then handed to the array form.
            ChainSetCheckSyncAndGtx(ParseBoardIDArray(x_boardIdByteArray));
        }

        /*-------------------------------------------------------------------------------------------
            _ChainSetCheckSyncAndGtx
            x_lastId : highest Board Id for which the GTX status is checked
        -------------------------------------------------------------------------------------------*/
        void _ChainSetCheckSyncAndGtx(byte x_id, byte x_lastId)
        {
            // First step: selects the board, requests the external clock and an error-counter
            // reset, and pushes both with SetDirectParameters.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetBoardId(x_id);
                m_link.SetVariable("Board.DirectParam.ExtClkSel", true);
                m_link.SetVariable("Board.DirectParam.ErrorCntReset", true);
                m_link.SetDirectParameters();
            }, false);
            // 10 ms pass between the write and the status read.
            Thread.Sleep(10);

            // No SetBoardId in this step, so the read uses the board selected just before. Checks
            // run in order: clock lock, Gtrig sync, then GTX receive. The first false flag throws
            // an ArgumentException naming the slot, and the remaining checks are skipped.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                Boolean lockStatus = m_link.GetBoolVariable("Board.StatusParam.ExtClkSelLocked");
                if (!lockStatus) throw new System.ArgumentException(string.Format("CHECK FAILED : SYNC, ERROR with ExtClkSelLocked on SLOT{0} !", x_id));
                lockStatus = m_link.GetBoolVariable("Board.StatusParam.GtrigSynchronized");
                if (!lockStatus) throw new System.ArgumentException(string.Format("CHECK FAILED : SYNC, ERROR with GtrigSynchronized on SLOT{0} !", x_id));
                // The board named as last is not checked for GTX receive sync.
                if (x_id != x_lastId)
                {
                    lockStatus = m_link.GetBoolVariable("Board.StatusParam.GtxRxSynchronized");
                    if (!lockStatus) throw new System.ArgumentException(string.Format("CHECK FAILED : ERROR with GtxRxSynchronized on SLOT{0} !", x_id));
                }
            }, false);
            // Each board costs at least 110 ms of sleeps in this method.
            Thread.Sleep(100);
        }

        /*-------------------------------------------------------------------------------------------
            _ChainCheckSyncAndGtx
            x_lastId : highest Board Id for which the GTX status is checked
        -------------------------------------------------------------------------------------------*/
        void _ChainCheckSyncAndGtx(byte x_id, byte x_lastId)
        {
            // Same three checks in one step, with no ExtClkSel write or error-counter reset
            // beforehand. Board selection and reads happen inside the same delegate.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetBoardId(x_id);
                Boolean lockStatus = m_link.GetBoolVariable("Board.StatusParam.ExtClkSelLocked");
                if (!lockStatus) throw new System.ArgumentException(string.Format("CHECK FAILED : SYNC, ERROR with ExtClkSelLocked on SLOT{0} !", x_id));
                lockStatus = m_link.GetBoolVariable("Board.StatusParam.GtrigSynchronized");
                if (!lockStatus) throw new System.ArgumentException(string.Format("CHECK FAILED : SYNC, ERROR with GtrigSynchronized on SLOT{0} !", x_id));
                if (x_id != x_lastId)
                {
                    lockStatus = m_link.GetBoolVariable("Board.StatusParam.GtxRxSynchronized");
                    if (!lockStatus) throw new System.ArgumentException(string.Format("CHECK FAILED : ERROR with GtxRxSynchronized on SLOT{0} !", x_id));
                }
            }, false);
            // 50 ms pause per board, shorter than the writing variant.
            Thread.Sleep(50);
        }

        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMPrepareDaq(byte x_boardIdStart, byte x_boardIdStop, string[] x_cfgFileNames, byte x_mcbBoardId, bool x_enableGtrig = true, bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true, bool x_syncResetEn = true, Action<byte, byte> x_beforeConfigure = null, bool x_useConfigForReadoutEnableOnStartSignal = false)
        {
            // nbBoards is stop minus start, one less than the board count: start=1 and stop=3
            // gives 2 for three boards. That is why the capacity test uses >= and the file-count
            // test adds 1.
            int nbBoards = x_boardIdStop - x_boardIdStart;
            if (nbBoards >= _NB_BOARD_MCR)
                throw new System.IndexOutOfRangeException(string.Format("ERROR : TDMPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // The cfg array must hold either one file per board or exactly one shared file. For
            // three boards, lengths 1 and 3 pass and length 2 throws.
            if ((nbBoards + 1 != x_cfgFileNames.Length) && (x_cfgFileNames.Length != 1))
                throw new System.IndexOutOfRangeException(string.Format("ERROR : the number of strings in the cfgFileName array differs from the nb of board to be configured"));
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                // Maps each board to its file. With start=1 and three files, board 1 uses index 0,
                // board 2 uses index 1 and board 3 uses index 2. With a single file, every board
                // uses index 0. The same index is passed to x_beforeConfigure as its second
                // argument.
                byte cfgFileIndex = (byte)(x_cfgFileNames.Length == 1 ? 0 : i - x_boardIdStart);
                _TDMprepareDaq(i, x_mcbBoardId, x_cfgFileNames[cfgFileIndex], cfgFileIndex,
                               x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate,
                               x_syncResetEn, x_beforeConfigure, x_useConfigForReadoutEnableOnStartSignal);
            }
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMPrepareDaq(byte[] x_boardIdArray, string[] x_cfgFileNames, byte x_mcbBoardId, bool x_enableGtrig = true, bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true, bool x_syncResetEn = true, Action<byte, byte> x_beforeConfigure = null, bool x_useConfigForReadoutEnableOnStartSignal = false)
        {
            // Here the board count is the array length itself, so six entries are allowed.
            int nbBoards = x_boardIdArray.Length;
            if (nbBoards > _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : TDMPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            if ((nbBoards != x_cfgFileNames.Length) && (x_cfgFileNames.Length != 1)) throw new System.IndexOutOfRangeException(string.Format("ERROR : the number of strings in the cfgFileName array differs from the nb of board to be configured"));
            for (byte i = 0; i < nbBoards; i++)
            {
                // The file index is the array position, so {4,2} with two files pairs board 4 with
                // file 0 and board 2 with file 1.
                byte cfgFileIndex = (byte)(x_cfgFileNames.Length == 1 ? 0 : i);
                _TDMprepareDaq(x_boardIdArray[i], x_mcbBoardId, x_cfgFileNames[cfgFileIndex], cfgFileIndex,
                               x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate,
                               x_syncResetEn, x_beforeConfigure, x_useConfigForReadoutEnableOnStartSignal);
            }
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMPrepareDaq(byte x_boardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig = true, bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true, bool x_syncResetEn = true, bool x_useConfigForReadoutEnableOnStartSignal = false)
        {
            // Single-board form: file index 0 and no per-board callback.
            _TDMprepareDaq(x_boardId, x_mcbBoardId, x_cfgFileName, 0,
                           x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate,
                           x_syncResetEn, null, x_useConfigForReadoutEnableOnStartSignal);
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        void _TDMprepareDaq(byte x_boardID, byte x_mcbBoardId, string x_cfgFileName, byte x_cfgFileIndex, bool x_enableGtrig, bool x_enableGtrigOnlyOnSpill, bool x_enableReadoutOnSpillGate, bool x_syncResetEn, Action<byte, byte> x_beforeConfigure, bool x_useConfigForReadoutEnableOnStartSignal)
        {
            // First of two main-thread steps per board. It loads the file, selects the board, runs
            // the optional callback, applies the MCB and direct settings, and pushes them.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.OpenConfigFile(x_cfgFileName);
                // Selection follows loading, so the callback below sees both the loaded
                // configuration and the selected board.
                m_link.SetBoardId(x_boardID);
                // some operations are specific to the CPU of each board and cannot be done in ApplyParameters
                // beforeConfigure can be used for those non-universal parameters (like adjusting the Gating Grid Delay)
                x_beforeConfigure?.Invoke(x_boardID, x_cfgFileIndex);
                // Only the board whose id equals x_mcbBoardId gets the three MCB enables; other
                // boards keep whatever their configuration holds.
                if (x_boardID == x_mcbBoardId)
                {
                    m_link.SetVariable("FPGA.GlobalControl.MCBClkEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.MCBSyncEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.MCBFSyncEn", true);
                }
                m_link.SetVariable("Board.DirectParam.GlobalTrigEn", x_enableGtrig);
                m_link.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                m_link.SetVariable("Board.DirectParam.ErrorCntReset", true);
                // A false return from SetDirectParameters throws, naming the board.
                if (!m_link.SetDirectParameters()) throw new Exception(string.Format("Error during SetDirectParameters in TDMpreareDAQ for BoardId={0}", x_boardID));
            }, false);
            // 10 ms pause between the direct-parameter push and the full configure.
            Thread.Sleep(10);

            // No SetBoardId here, so this step configures the board selected in the first step. It
            // enables TDM readout, then sends latch, ASIC, FPGA and CPU configuration together.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetVariable("FPGA.GlobalControl.GbTDMEn", true);
                m_link.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                m_link.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                // When the flag is set, ReadoutEnableOnStartSignal keeps the value already in
                // place from the file or the callback. Otherwise it is forced to "SyncRdEn".
                if (!x_useConfigForReadoutEnableOnStartSignal)
                    m_link.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                m_link.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", x_enableGtrigOnlyOnSpill);
                m_link.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", x_enableReadoutOnSpillGate);
                // One flag drives all three sync reset enables together.
                m_link.SetVariable("FPGA.GlobalControl.SyncInGresetEn", x_syncResetEn);
                m_link.SetVariable("FPGA.GlobalControl.SyncTrigResetEn", x_syncResetEn);
                m_link.SetVariable("FPGA.GlobalControl.SyncSpillResetEn", x_syncResetEn);
                // A false return from BoardConfigure throws, naming the board.
                if (!m_link.BoardConfigure(ConfigureMode.LATCH_CFG | ConfigureMode.ASIC_CONFIG | ConfigureMode.FPGA_CONFIG | ConfigureMode.CPU_CONFIG))
                    throw new Exception(string.Format("Error during BoardConfigure in TDMpreareDAQ for BoardId={0}", x_boardID));
            }, false);
            // Each board takes at least 210 ms of sleeps here, so six boards take about 1.26 s.
            Thread.Sleep(200);
        }

        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMStartDaq(byte x_usbBoardId, byte x_boardIdStop, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true, bool x_UDPreadout = false)
        {
            // The first id of the range is treated as the USB board, and the span up to
            // x_boardIdStop must stay under six.
            if (x_boardIdStop - x_usbBoardId >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : TDMStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));

            // ensure the path exists as this is not done in the else if readout starts and will stop
            if (!Directory.Exists(Path.GetDirectoryName(x_daqFileName))) throw new System.IO.FileNotFoundException(string.Format("ERROR : File Path doesn't exist ({0})", x_daqFileName));

            // Built once and passed to every board's StartAsyncAcquisition. When the link invokes
            // it, it runs _TDMStopDaq over the same range through ThreadCall at the priority given
            // to the constructor.
            Action onStopDaq = () => m_link.MainThread.ThreadCall(() => _TDMStopDaq(x_usbBoardId, x_boardIdStop), true, m_priority);
            // loop on each board starting by the last one
            for (int i = x_boardIdStop + 1; i > x_usbBoardId; i--)
            {
                // The int counter lets a range starting at 0 end cleanly. For start=1 and stop=3,
                // i takes the values 4, 3 and 2, giving ids 3, 2 and 1. For start 0 the last pass
                // is i=1, giving id 0.
                byte currentId = (byte)(i - 1);
                // Because the range start is passed as the USB board, that board is started last,
                // after all the request-only boards.
                _TDMstartDaq(currentId, x_usbBoardId, x_mcbBoardId, x_daqFileName, x_mcbGreset, x_UDPreadout, onStopDaq);
            }
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMStartDaq(byte[] x_boardIdArray, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true, bool x_UDPreadout = false)
        {
            // No output-folder check is made in this form.
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : TDMStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));

            // The stop callback covers exactly this array, in the same order rules as the start.
            Action onStopDaq = () => m_link.MainThread.ThreadCall(() => _TDMStopDaq(x_boardIdArray), true, m_priority);
            // loop on each board (last one first)
            for (int i = x_boardIdArray.Length; i > 0; i--)
            {
                // For {2,0,5}, board 5 starts first, then board 0, then board 2. The first entry
                // is the USB board and is started last.
                byte boardId = x_boardIdArray[i - 1];
                // x_boardIdArray[0] is passed as the USB board for every entry.
                _TDMstartDaq(boardId, x_boardIdArray[0], x_mcbBoardId, x_daqFileName, x_mcbGreset, x_UDPreadout, onStopDaq);
            }
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        byte[] ParseBoardIDArray(String x_boardIdByteArray)
        {
            // Each '|' separates one id. A string with no separator yields a one-element array.
            string[] splitBoardIds = x_boardIdByteArray.Split('|');
            byte[] returnArray = new byte[splitBoardIds.Length];
            for (int i = 0; i < splitBoardIds.Length; i++)
            {
                // Byte.TryParse rejects empty pieces, non-digits and values above 255. "0||3" and
                // "1|256" both fail at position 1 and throw an IndexOutOfRangeException carrying
                // the whole string and the position. Surrounding spaces such as "0| 1" still
                // parse.
                if (!Byte.TryParse(splitBoardIds[i], out returnArray[i])) throw new System.IndexOutOfRangeException(string.Format("ERROR : Impossible to parse the string '{0}' into byte at separation location {1}", x_boardIdByteArray, i));
            }
            return returnArray;
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMStartDaqs(String x_boardIdByteArray, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true, bool x_UDPreadout = false)
        {
            // Parsing failures throw before any board is started.
            TDMStartDaq(ParseBoardIDArray(x_boardIdByteArray), x_daqFileName, x_mcbBoardId, x_mcbGreset, x_UDPreadout);
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        void _TDMstartDaq(byte x_boardId, byte x_usbBoardId, byte x_mcbBoardId, string x_daqFileName, bool x_mcbGreset, bool x_UDPreadout, Action x_onStopDaq)
        {
            // Runs the whole start for one board in a single main-thread step.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetBoardId(x_boardId);
                // Both MCB flags are cleared on every board first. Only a USB board that is also
                // the MCB board gets them set again below.
                m_link.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                m_link.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                // start only not USB board then starts the one that have USB
                if (x_boardId != x_usbBoardId)
                {
                    // Every board other than the USB board is set request-only and started with
                    // the fixed placeholder path and no options. The return value of this call is
                    // not checked.
                    m_link.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    m_link.StartAsyncAcquisition("c:/dummy.daq", DaqOptions.NO_OPT, x_onStopDaq);
                }
                else
                {
                    // MCB readout and the optional global reset are enabled only when the USB
                    // board is also the MCB board. Otherwise no board has them set.
                    if (x_boardId == x_mcbBoardId)
                    {
                        m_link.SetVariable("Board.DataReadoutParam.MCBReadoutEn", true);
                        m_link.SetVariable("Board.DataReadoutParam.MCBGreset", x_mcbGreset);
                    }
                    m_link.SetVariable("Board.UsbParam.StartRequestOnly", false);
                    // UDP readout is the only option this path can add.
                    DaqOptions daqOpt = (x_UDPreadout ? DaqOptions.UDP_READOUT : DaqOptions.NO_OPT);
                    // Only the USB board's start result is checked; false throws, naming the
                    // board.
                    if (!m_link.StartAsyncAcquisition(x_daqFileName, daqOpt, x_onStopDaq))
                        throw new Exception(string.Format("Error during StartAsyncAcquisition for BoardId={0}", x_boardId));
                }
            }, false);
            // 100 ms after each board, so six boards take about 0.6 s to start.
            Thread.Sleep(100);
        }

        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        void _TDMStopDaq(byte x_usbBoardId, byte x_boardIdStop)
        {
            // Same span rule as TDMStartDaq, checked again because this runs later from the stop
            // callback.
            if (x_boardIdStop - x_usbBoardId >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : _TDMStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));

            // loop on each board starting by the last one so that USB board is selected at the end
            for (int i = x_boardIdStop + 1; i > x_usbBoardId; i--)
            {
                // when processing the second last board give some time for the division from the TDM to arrive
                byte currentId = (byte)(i - 1);
                // The 10 ms pause comes only once every other board has already been stopped, just
                // before the USB board is stopped.
                if (currentId == x_usbBoardId) Thread.Sleep(10);
                // Boards are stopped from the highest id down to the USB board, matching the start
                // order.
                _TDMStopDaqOneBoard(currentId, x_usbBoardId);
            }
            // FIFOs are reset only after every board has been stopped, in the same descending
            // order.
            for (int i = x_boardIdStop + 1; i > x_usbBoardId; i--)
            {
                byte currentId = (byte)(i - 1);
                TDMResetFifoOneBoard(currentId);
            }
        }

        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        void _TDMStopDaq(byte[] x_boardIdArray)
        {
            // Array counterpart; the first entry is taken as the USB board, as in TDMStartDaq.
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : _TDMStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));

            // loop on each board starting by the last one so that USB board is selected at the end
            for (int i = x_boardIdArray.Length; i > 0; i--)
            {
                // when processing the second last board give some time for the division from the TDM to arrive
                byte currentId = x_boardIdArray[i - 1];
                // The pause triggers on whichever entry equals the first one. A duplicate of that
                // id later in the array would therefore also get it.
                if (currentId == x_boardIdArray[0]) Thread.Sleep(10);
                // For {2,0,5}, boards 5, 0 and 2 are stopped in that order.
                _TDMStopDaqOneBoard(currentId, x_boardIdArray[0]);
            }
            // The FIFO reset pass follows the same reverse array order, after all stops.
            for (int i = x_boardIdArray.Length; i > 0; i--)
            {
                byte currentId = x_boardIdArray[i - 1];
                TDMResetFifoOneBoard(currentId);
            }
        }
        /// <summary>
        /// Per-board stop. It clears both MCB flags and sets StartRequestOnly true on every board
        /// except the USB board, mirroring the start. It then calls StopAcquisition and pauses 10
        /// ms.
        /// </summary>
        void _TDMStopDaqOneBoard(byte x_boardId, byte x_usbBoardId)
        {
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetBoardId(x_boardId);
                m_link.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                m_link.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                m_link.SetVariable("Board.UsbParam.StartRequestOnly", x_boardId != x_usbBoardId);
                m_link.StopAcquisition();
            }, false);
            Thread.Sleep(10);
        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMResetFifoOneBoard(byte x_boardId)
        {
            // Public, so it can be called on its own. It sets the three FIFO-level resets, the
            // data clear and the readout start reset, then pushes them in one SetDirectParameters
            // whose result is not checked. 20 ms follow.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetBoardId(x_boardId);
                m_link.SetVariable("Board.DirectParam.L0FifoReset", true);
                m_link.SetVariable("Board.DirectParam.L1FifoReset", true);
                m_link.SetVariable("Board.DirectParam.L2FifoReset", true);
                m_link.SetVariable("Board.DirectParam.FifoDataClear", true);
                m_link.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                m_link.SetDirectParameters();
            }, false);
            Thread.Sleep(20);
        }

        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void TDMStopDaq()
        {
            // Acts only while the link reports a transfer in progress; otherwise it does nothing.
            // It selects no board and resets no FIFOs.
            if (m_link.IsTransferingData) m_link.StopAcquisition();
        }
        /*-------------------------------------------------------------------------------------------
            FBW
            X_boardIdArray are the boards to be read-out and X_fbwBoardId is the one on which FBW data is insterted
        -------------------------------------------------------------------------------------------*/
        public void FBWPrepareDaq(byte x_boardIdStart, byte x_boardIdStop, byte x_fbwBoardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig = true, bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true, bool x_syncResetEn = true, Action<byte> x_beforeConfigure = null)
        {
            // Span rule as in the TDM forms. Every board receives the same file path, but only the
            // FBW board loads it.
            if (x_boardIdStop - x_boardIdStart >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : FBWPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = x_boardIdStart; i < x_boardIdStop + 1; i++)
            {
                // The callback here receives only the board id; there is no file index in FBW
                // mode.
                _FBWPrepareDaq(i, x_fbwBoardId, x_cfgFileName, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, x_beforeConfigure);
            }
        }
        /*-------------------------------------------------------------------------------------------
            FBW
            X_boardIdArray are the boards to be read-out and X_fbwBoardId is the one on which FBW data is insterted
        -------------------------------------------------------------------------------------------*/
        public void FBWPrepareDaq(byte[] x_boardIdArray, byte x_fbwBoardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig = true, bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true, bool x_syncResetEn = true, Action<byte> x_beforeConfigure = null)
        {
            // Up to six entries, in any order.
            if (x_boardIdArray.Length > _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : FBWPrepareDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            for (byte i = 0; i < x_boardIdArray.Length; i++)
            {
                // Boards are prepared in array order.
                _FBWPrepareDaq(x_boardIdArray[i], x_fbwBoardId, x_cfgFileName, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, x_beforeConfigure);
            }
        }
        /*-------------------------------------------------------------------------------------------
            FBW
            x_fbwBoardId is the board on which data is inserted
         -------------------------------------------------------------------------------------------*/
        void _FBWPrepareDaq(byte x_boardId, byte x_fbwBoardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig, bool x_enableGtrigOnlyOnSpill, bool x_enableReadoutOnSpillGate, bool x_syncResetEn, Action<byte> x_beforeConfigure)
        {
            // First of two main-thread steps. It chooses between the real configuration and a
            // fresh one, selects the board, runs the callback, and pushes the direct parameters.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                // on the board with FWB load the real configuration file
                if (x_boardId == x_fbwBoardId) m_link.OpenConfigFile(x_cfgFileName);
                // on the others create an empty configuration file and enable the muxing
                else m_link.NewConfig();
                // Selection comes after the configuration is loaded or created, so the callback
                // sees the selected board.
                m_link.SetBoardId(x_boardId);

                // some operations are specific to the CPU of each board and cannot be done in ApplyParameters
                // beforeConfigure can be used for those non-universal parameters (like adjusting the Gating Grid Delay)
                x_beforeConfigure?.Invoke(x_boardId);

                // As in TDM preparation, only the MCB board gets the three MCB enables.
                if (x_boardId == x_mcbBoardId)
                {
                    m_link.SetVariable("FPGA.GlobalControl.MCBClkEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.MCBSyncEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.MCBFSyncEn", true);
                }
                // Unlike TDM preparation, the external clock is selected on every board here.
                m_link.SetVariable("Board.DirectParam.ExtClkSel", true);
                m_link.SetVariable("Board.DirectParam.GlobalTrigEn", x_enableGtrig);
                m_link.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                // The result of SetDirectParameters is not checked in this path.
                m_link.SetDirectParameters();
            }, false);
            Thread.Sleep(10);
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                // TDM mode is switched off on every board. This step has no SetBoardId and relies
                // on the selection made in the first step.
                m_link.SetVariable("FPGA.GlobalControl.GbTDMEn", false);
                // on the FBW board select the gating signals
                if (x_boardId == x_fbwBoardId)
                {
                    // On the FBW board, mux receive is off. Its spill gating and the three sync
                    // reset enables follow the caller's flags.
                    m_link.SetVariable("FPGA.GlobalControl.GbMuxRxEn", false);
                    m_link.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                    m_link.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", x_enableGtrigOnlyOnSpill);
                    m_link.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", x_enableReadoutOnSpillGate);
                    m_link.SetVariable("FPGA.GlobalControl.SyncInGresetEn", x_syncResetEn);
                    m_link.SetVariable("FPGA.GlobalControl.SyncTrigResetEn", x_syncResetEn);
                    m_link.SetVariable("FPGA.GlobalControl.SyncSpillResetEn", x_syncResetEn);
                }
                else
                {
                    // On every other board, mux receive is on and spill gating is forced off
                    // regardless of the caller's flags. The sync reset enables are not set here
                    // and keep their values from the new configuration.
                    m_link.SetVariable("FPGA.GlobalControl.GbMuxRxEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.SyncInReadoutEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.ReadoutStopOnSyncRdEn", true);
                    m_link.SetVariable("FPGA.GlobalControl.ReadoutEnableOnStartSignal", "SyncRdEn");
                    m_link.SetVariable("FPGA.GlobalControl.SyncInGtrigOnlyOnSpill", false);
                    m_link.SetVariable("FPGA.GlobalControl.ReadoutEnableOnSpillGate", false);
                }
                // The BoardConfigure result is not checked, so a failed configure does not stop
                // the loop.
                m_link.BoardConfigure(ConfigureMode.LATCH_CFG | ConfigureMode.ASIC_CONFIG | ConfigureMode.FPGA_CONFIG | ConfigureMode.CPU_CONFIG);
            }, false);
            // At least 210 ms of sleeps per board, as in TDM preparation.
            Thread.Sleep(200);
        }
        /*-------------------------------------------------------------------------------------------
         FBW
         x_fbwBoardId is the board on which data is inserted
         -------------------------------------------------------------------------------------------*/
        public void FBWPrepareDaq(byte x_boardId, byte x_fbwBoardId, string x_cfgFileName, byte x_mcbBoardId, bool x_enableGtrig = true, bool x_enableGtrigOnlyOnSpill = true, bool x_enableReadoutOnSpillGate = true, bool x_syncResetEn = true)
        {
            // Single-board form with no callback.
            _FBWPrepareDaq(x_boardId, x_fbwBoardId, x_cfgFileName, x_mcbBoardId, x_enableGtrig, x_enableGtrigOnlyOnSpill, x_enableReadoutOnSpillGate, x_syncResetEn, null);
        }

        /*-------------------------------------------------------------------------------------------
            FBW
            x_fbwBoardId is the board on which data is inserted and x_boardIdUsb the one to which USB cable is connected
        -------------------------------------------------------------------------------------------*/
        public void FBWStartDaq(byte x_boardIdUsb, byte x_fbwBoardId, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true, bool x_monitoring = false, bool x_UDPreadout = false)
        {
            // The span is FBW id minus USB id, so an FBW id below the USB id gives a negative
            // value and passes.
            if ((x_fbwBoardId - x_boardIdUsb) >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : FBWStartDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // When both ids are the same, only the USB board is started, in the plain mode.
            if (x_fbwBoardId == x_boardIdUsb)
            {
                Console.WriteLine("INFO : FBW board Id = board Id start, will use standard mode");
            }
            else
            {
                // The FBW board is started request-only with the placeholder path. It gets no stop
                // callback, and its result is not checked. Only this board and the USB board are
                // started here; ids between them are not touched.
                m_link.MainThread.RunOnMainThread(delegate ()
                {
                    m_link.SetBoardId(x_fbwBoardId);
                    m_link.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    m_link.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    m_link.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    m_link.StartAsyncAcquisition("c:/dummy.daq", DaqOptions.NO_OPT);
                }, false);
                Thread.Sleep(100);
            }
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetBoardId(x_boardIdUsb);
                if (x_boardIdUsb == x_mcbBoardId)
                {
                    // MCB readout and reset are set only when the USB board is also the MCB board.
                    m_link.SetVariable("Board.DataReadoutParam.MCBReadoutEn", true);
                    m_link.SetVariable("Board.DataReadoutParam.MCBGreset", x_mcbGreset);
                }
                m_link.SetVariable("Board.UsbParam.StartRequestOnly", false);
                // The options combine: monitoring together with UDP gives MONITORED | UDP_READOUT.
                DaqOptions daqOpt = (x_monitoring ? DaqOptions.MONITORED : DaqOptions.NO_OPT);
                if (x_UDPreadout) daqOpt |= DaqOptions.UDP_READOUT;
                // The stop callback runs _FBWStopDaq for this pair through ThreadCall at the
                // constructor priority. The start result is not checked.
                m_link.StartAsyncAcquisition(x_daqFileName, daqOpt, () => m_link.MainThread.ThreadCall(() => _FBWStopDaq(x_boardIdUsb, x_fbwBoardId), true, m_priority));
            }, false);
            // 100 ms pause after the USB board start.
            Thread.Sleep(100);
        }
        /*-------------------------------------------------------------------------------------------
            FBW
            x_fbwBoardId is the board on which data is inserted and x_boardIdUsb the one to which USB cable is connected
        -------------------------------------------------------------------------------------------*/
        public void FBWStartDaq(byte x_boardIdUsb, byte x_fbwBoardId, string x_daqFileName, byte x_mcbBoardId, bool x_mcbGreset = true, bool x_UDPreadout = false)
        {
            // Forwards with monitoring off.
            FBWStartDaq(x_boardIdUsb, x_fbwBoardId, x_daqFileName, x_mcbBoardId, x_mcbGreset, false, x_UDPreadout);
        }
        /*-------------------------------------------------------------------------------------------
            FBW
            x_boardIdUsb is the Id of the board to which the USB cable is connected (last to stop)
            x_fbwBoardId is the one on which data was inserted so the second one to stop
        -------------------------------------------------------------------------------------------*/
        void _FBWStopDaq(byte x_boardIdUsb, byte x_fbwBoardId)
        {
            // Same span rule as FBWStartDaq, checked again because this runs from the stop
            // callback.
            if (x_fbwBoardId - x_boardIdUsb >= _NB_BOARD_MCR) throw new System.IndexOutOfRangeException(string.Format("ERROR : _FBWStopDaq board Id loop is greater than MCR capacity ({0})", _NB_BOARD_MCR));
            // When the FBW board is a separate board, it is stopped first, as a request-only
            // board.
            if (x_fbwBoardId != x_boardIdUsb)
            {
                m_link.MainThread.RunOnMainThread(delegate ()
                {
                    m_link.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                    m_link.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                    m_link.SetBoardId(x_fbwBoardId);
                    m_link.SetVariable("Board.UsbParam.StartRequestOnly", true);
                    m_link.StopAcquisition();
                }, false);
                Thread.Sleep(10);
            }
            // The USB board is stopped last, with StartRequestOnly false, mirroring its start.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetBoardId(x_boardIdUsb);
                m_link.SetVariable("Board.DataReadoutParam.MCBReadoutEn", false);
                m_link.SetVariable("Board.DataReadoutParam.MCBGreset", false);
                m_link.SetVariable("Board.UsbParam.StartRequestOnly", false);
                m_link.StopAcquisition();
            }, false);

            Thread.Sleep(10);
            // FIFOs are reset on the USB board first and the FBW board second. Each step writes
            // the flags, selects the board, then pushes, followed by a 30 ms pause.
            m_link.MainThread.RunOnMainThread(delegate ()
            {
                m_link.SetVariable("Board.DirectParam.L0FifoReset", true);
                m_link.SetVariable("Board.DirectParam.L1FifoReset", true);
                m_link.SetVariable("Board.DirectParam.L2FifoReset", true);
                m_link.SetVariable("Board.DirectParam.FifoDataClear", true);
                m_link.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                m_link.SetBoardId(x_boardIdUsb);
                m_link.SetDirectParameters();
            }, false);
            Thread.Sleep(30);
            // The second reset runs only when the FBW board differs from the USB board.
            if (x_fbwBoardId != x_boardIdUsb)
            {
                m_link.MainThread.RunOnMainThread(delegate ()
                {
                    m_link.SetVariable("Board.DirectParam.L0FifoReset", true);
                    m_link.SetVariable("Board.DirectParam.L1FifoReset", true);
                    m_link.SetVariable("Board.DirectParam.L2FifoReset", true);
                    m_link.SetVariable("Board.DirectParam.FifoDataClear", true);
                    m_link.SetVariable("Board.DirectParam.ReadoutSigStartReset", true);
                    m_link.SetBoardId(x_fbwBoardId);
                    m_link.SetDirectParameters();
                }, false);
                Thread.Sleep(30);
            }

        }
        /*-------------------------------------------------------------------------------------------
        -------------------------------------------------------------------------------------------*/
        public void FBWStopDaq()
        {
            // Same behaviour as TDMStopDaq: it stops only while a transfer is in progress and
            // touches no board selection or FIFOs.
            if (m_link.IsTransferingData) m_link.StopAcquisition();
        }
	}
}
