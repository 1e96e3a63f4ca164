/*
 * The readout board stand-in (a device, so not rebuilt): it lets the project's code run without
 * boards. The environment variable BELTEVIA_BOARD_STATE names a plain text state file with lines
 *   <board id> <variable path> <value>        e.g. 0 Board.StatusParam.ExtClkSelLocked 1
 *   <board id> data <hex word> <hex word> ... the 32-bit words streamed into a DAQ file
 * The first board id in the file is the one on the USB cable. Reads of status variables answer
 * from the file (read again at each read); every write to a board is kept and appended to
 * "<state file>.log" as "board <id> <path>=<value>". A board that the file does not list does not
 * answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PritaRel.Config;

namespace UFE_PritaRel.USB
{
    public class UFE_USB
    {
        public const string StateFileVariable = "BELTEVIA_BOARD_STATE";

        readonly string m_stateFile;
        readonly Dictionary<string, ushort> m_written = new Dictionary<string, ushort>();

        public UFE_USB(string x_stateFile)
        {
            if (!File.Exists(x_stateFile))
                throw new FileNotFoundException(string.Format("Board stand-in state file not found ({0})", x_stateFile));
            m_stateFile = x_stateFile;
            BoardId = byte.Parse(BoardDescription.ReadLines(x_stateFile).First()[0]);
        }

        /// <summary>The board on the USB cable.</summary>
        public byte BoardId { get; }
        public string LogFile { get { return m_stateFile + ".log"; } }

        IEnumerable<string[]> Lines(byte x_board)
        {
            return BoardDescription.ReadLines(m_stateFile).Where(f => f[0] == x_board.ToString());
        }

        public bool HasBoard(byte x_board)
        {
            return Lines(x_board).Any();
        }

        /// <summary>The value the file gives, else the last one written, else 0.</summary>
        public ushort Read(byte x_board, string x_path)
        {
            string[] l_line = Lines(x_board).LastOrDefault(f => f[1] == x_path);
            if (l_line != null)
                return DataTreeVar.ParseNumber(l_line[2]);
            ushort l_value;
            return m_written.TryGetValue(x_board + " " + x_path, out l_value) ? l_value : (ushort)0;
        }

        public bool Write(byte x_board, string x_path, ushort x_value)
        {
            if (!HasBoard(x_board))
                return false;
            lock (m_written)
            {
                m_written[x_board + " " + x_path] = x_value;
                Log(x_board, x_path, x_value.ToString());
            }
            return true;
        }

        public void Log(byte x_board, string x_path, string x_value)
        {
            File.AppendAllText(LogFile, string.Format("board {0} {1}={2}\n", x_board, x_path, x_value));
        }

        /// <summary>The data words the board streams, as little-endian bytes.</summary>
        public byte[] DataWords(byte x_board)
        {
            return Lines(x_board).Where(f => f[1] == "data").SelectMany(f => f.Skip(2))
                .SelectMany(w => BitConverter.GetBytes(Convert.ToUInt32(w, 16))).ToArray();
        }
    }
}
