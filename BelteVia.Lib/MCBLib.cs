using System;
using System.IO.Ports;
using System.Linq;
using PritaRel.Board;

namespace BelteVia.Lib {
    public partial class LibBoardLink : BoardLink {

        public enum MCBDAQmodes : int {
            NONE = 0x0,
            BEAM_DAQ = 0x1,
            COSMIC_DAQ = 0x2,
            BEAM_COSMIC_DAQ = 0x3,
            FULL_DAQ_2S = 0x4,
            WAGASCI_60US_AND_6X5MS = 0x5,
            EXT_IN_NIM1 = 0x6
        }

        /// <summary>
        /// Open a serial port to communicate with the MCB
        /// </summary>
        static public SerialPort MCBOpenPort(string x_serialPort) {

            // The line uses 9600 baud, 8 data bits, even parity and one stop bit, and must match
            // the board's serial settings.
            SerialPort port = new SerialPort(x_serialPort, 9600, Parity.Even, 8);

            port.StopBits = StopBits.One;
            port.ReadTimeout = 1000;
            port.Open();

            return port;
        }

        /// <summary>
        /// Read an exact number of Characters from a serial port
        /// Used to read character at the expected position in a packet including start bytes and end bytes
        /// </summary>
        static private string MCBReadPort(SerialPort x_port, int x_nb = 3) {

            string line = "";

            try {
                char[] rcv_buffer = new char[x_nb];
                // A reply may arrive in pieces: read until x_nb characters are in.
                for (int l_count = 0; l_count < x_nb; )
                    l_count += x_port.Read(rcv_buffer, l_count, x_nb - l_count);
                line = new string(rcv_buffer);
            } catch (TimeoutException) {
                // Turning the timeout into InvalidOperationException lets callers catch one
                // exception type for a missing reply.
                throw new InvalidOperationException("Timeout while reading serial Port\n"); //never return false when timout
            }
            return line;
        }

        /// <summary>
        /// Send configuration command to MCB
        /// Return FALSE if the echoed reply matches the command sent
        /// Return TRUE if the echoed reply differs from the command sent
        /// Throw InvalidOperationException if timeout
        /// </summary>
        static public bool MCBConfigure(SerialPort x_port, MCBDAQmodes x_mode, bool x_internalSpillNb = false) {

            byte Mode_flag;

            // The flag is built as base 0x7, plus 0x10 for the internal spill number, plus 0x28
            // and a per-mode offset. For example, COSMIC_DAQ with the internal spill number gives
            // 0x7+0x10+0x28+0x20 = 0x5F, sent as "e5F". The largest value is 0xDF, which still
            // fits in a byte.
            Mode_flag = 0x7;
            if (x_internalSpillNb)
                Mode_flag += 0x10;

            switch (x_mode) {
                case MCBDAQmodes.BEAM_DAQ: Mode_flag += 0x28; break;
                case MCBDAQmodes.COSMIC_DAQ: Mode_flag += 0x28 + 0x20; break;
                case MCBDAQmodes.BEAM_COSMIC_DAQ: Mode_flag += 0x28 + 0x40; break;
                case MCBDAQmodes.FULL_DAQ_2S: Mode_flag += 0x28 + 0x60; break;
                case MCBDAQmodes.WAGASCI_60US_AND_6X5MS: Mode_flag += 0x28 + 0x80; break;
                case MCBDAQmodes.EXT_IN_NIM1: Mode_flag += 0x28 + 0xA0; break;
            }

            // "X2" zero-pads to two digits, so NONE is sent as "e07" and the command is always
            // three characters, matching the three-character echo read back.
            string snd_command = "e" + Mode_flag.ToString("X2");

            try {
                x_port.Write(snd_command);
                // This pause gives the board time to echo the command before the read, which then
                // waits at most the 1000 ms ReadTimeout.
                System.Threading.Thread.Sleep(500);

                string received = MCBReadPort(x_port, 3);

                return received != snd_command;
            }
            catch (Exception e) {
                throw new InvalidOperationException(e.Message);
            }
        }

        /// <summary>
        /// To start readout: x_readoutEn = TRUE, x_greset = FALSE
        /// To stop readout: x_readoutEn = FALSE
        /// The commad can send a g-reset (Active LO) to all cell controllers.
        /// To restart DAQ after use of g-reset, command shall be sent with x_greset = FALSE
        /// Return FALSE if the echoed reply matches the command sent, TRUE otherwise
        /// Throw InvalidOperationException if timeout
        /// </summary>
        static public bool MCBReadout(SerialPort x_port, bool x_readoutEn, bool x_greset, bool x_resetInternalSpillCnt = false) {
            int readout_flags = 0;

            if (x_readoutEn)
                readout_flags += 1;
            if (x_greset)
                readout_flags += 2;

            int spillcnt_reset = x_resetInternalSpillCnt ? 1 : 0;

            // readout_flags is 0 to 3 and spillcnt_reset is 0 or 1, so each takes one hex digit.
            // For example, starting readout and resetting the internal spill counter sends "r11".
            string snd_command = "r" + spillcnt_reset.ToString("X") + readout_flags.ToString("X");

            x_port.Write(snd_command);
            System.Threading.Thread.Sleep(500);
            string received = MCBReadPort(x_port, 3);

            return received != snd_command;
        }

        static public bool MCBSetInternalDAQPulseWidth(SerialPort x_port, byte x_internalDAQpulseWidth) {

            if (x_internalDAQpulseWidth < 1)
                throw new ArgumentOutOfRangeException("Internal DAQ Pulse Width must be within the [1..255] range");

            // "X2" zero-pads to two digits, so width 5 is sent as "w05" and the command is always
            // three characters.
            string snd_command = "w" + x_internalDAQpulseWidth.ToString("X2");

            x_port.Write(snd_command);
            System.Threading.Thread.Sleep(500);
            string received = MCBReadPort(x_port, 3);

            return received != snd_command;
        }

        static public bool MCBSetBeamDAQPulseWidth(SerialPort x_port, byte x_beamDAQpulseWidth) {

            string snd_command = "b" + x_beamDAQpulseWidth.ToString("X2");

            x_port.Write(snd_command);
            System.Threading.Thread.Sleep(500);
            string received = MCBReadPort(x_port, 3);

            return received != snd_command;
        }


        /// <summary>
        /// Ask for the Current Internal Spill Number.
        /// When External-In NIM1 mode, Internal Spill Number is not reset by EXT-IN-NIM1 pulse. It is a free-wheeling counter.
        /// Return (-1) if failed
        /// Throw InvalidOperationException if timeout
        /// </summary>
        static public int MCBGetSpillNb(SerialPort x_port) {

            int spillnb = -1;

            x_port.Write("s00");
            System.Threading.Thread.Sleep(500);
            string received = MCBReadPort(x_port, 5);

            if (received.Length == 5) {
                // The first received character is skipped, and the remaining four characters are
                // parsed as hex, so the result is 0 to 65535; a garbled reply gives -1.
                string conv = received.Substring(1);
                if (!int.TryParse(conv, System.Globalization.NumberStyles.AllowHexSpecifier, null, out spillnb))
                    spillnb = -1;
            }

            return spillnb;
        }
    }
}
