/*
 * The master clock board (MCB) stand-in (a device, so not rebuilt): it answers MCBLib's serial
 * protocol on one end of a socat pty pair, e.g.
 *   socat -d -d pty,raw,echo=0,link=/tmp/mcbA pty,raw,echo=0,link=/tmp/mcbB
 * with the stand-in on /tmp/mcbA and MCBOpenPort("/tmp/mcbB"). The line is 9600 baud, 8 data bits,
 * even parity, one stop bit. Every command is three characters and is echoed:
 *   "e<XX>"  keeps XX as the mode flag
 *   "r<b><a>" b = 1 resets the spill counter to 0; a bit 0 is readout enable, bit 1 g-reset;
 *            each start of readout (enable going from off to on) adds one to the spill counter
 *   "w<XX>"  keeps XX as the internal DAQ pulse width
 *   "b<XX>"  keeps XX as the beam DAQ pulse width
 *   "s00"    is answered (not echoed) with "s" and the spill counter as four hex digits
 * Characters that start no command are dropped, and a partial command followed by 200 ms of
 * silence is dropped unanswered.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace PritaRel.Tools
{
    /// <summary>
    /// Master clock board stand-in serving MCBLib's protocol on a serial port from a background thread
    /// </summary>
    public class McbStandIn
    {
        /// <summary>
        /// Environment variable naming the port the console opens the stand-in on
        /// </summary>
        public const string PortVariable = "BELTEVIA_MCB_PORT";

        readonly SerialPort m_port;

        /// <summary>Last mode flag received with "e"</summary>
        public byte ModeFlag { get; private set; }
        /// <summary>Readout enable from the last "r" command</summary>
        public bool ReadoutEn { get; private set; }
        /// <summary>G-reset from the last "r" command</summary>
        public bool GReset { get; private set; }
        /// <summary>Internal DAQ pulse width from the last "w" command</summary>
        public byte InternalDAQPulseWidth { get; private set; }
        /// <summary>Beam DAQ pulse width from the last "b" command</summary>
        public byte BeamDAQPulseWidth { get; private set; }
        /// <summary>Spill counter answered to "s00"</summary>
        public ushort SpillNb { get; private set; }

        McbStandIn(SerialPort x_port)
        {
            m_port = x_port;
        }

        /// <summary>
        /// Opens x_portName and serves the MCB protocol on it until Stop
        /// </summary>
        public static McbStandIn Start(string x_portName)
        {
            SerialPort l_port = new SerialPort(x_portName, 9600, Parity.Even, 8);
            l_port.StopBits = StopBits.One;
            l_port.ReadTimeout = 200;
            l_port.Open();
            McbStandIn l_standIn = new McbStandIn(l_port);
            new Thread(l_standIn.Serve) { IsBackground = true, Name = "MCB stand-in" }.Start();
            return l_standIn;
        }

        /// <summary>
        /// Closes the port, which ends the serving thread
        /// </summary>
        public void Stop()
        {
            m_port.Close();
        }

        void Serve()
        {
            string l_command = "";
            while (m_port.IsOpen)
            {
                try
                {
                    char l_char = (char)m_port.ReadChar();
                    if (l_command.Length == 0 && "erwbs".IndexOf(l_char) < 0)
                        continue;
                    l_command += l_char;
                    if (l_command.Length == 3)
                    {
                        m_port.Write(Answer(l_command));
                        l_command = "";
                    }
                }
                catch (TimeoutException)
                {
                    l_command = "";
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Applies one command to the board state and returns the reply
        /// </summary>
        string Answer(string x_command)
        {
            byte l_value;
            if (!byte.TryParse(x_command.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out l_value))
                return x_command;
            switch (x_command[0])
            {
                case 'e': ModeFlag = l_value; break;
                case 'w': InternalDAQPulseWidth = l_value; break;
                case 'b': BeamDAQPulseWidth = l_value; break;
                case 'r':
                    if ((l_value >> 4) == 1)
                        SpillNb = 0;
                    bool l_readoutEn = (l_value & 1) != 0;
                    if (l_readoutEn && !ReadoutEn)
                        SpillNb++;
                    ReadoutEn = l_readoutEn;
                    GReset = (l_value & 2) != 0;
                    break;
                case 's': return "s" + SpillNb.ToString("X4");
            }
            return x_command;
        }
    }
}
