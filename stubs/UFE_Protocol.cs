/*
 * Stand-in for the outside framework's board protocol (UFE_PritaRel.Protocol): the commands that
 * BoardLink and BelteVia.Lib.Protocol send go to the board selected by Board, on the board
 * stand-in behind UFE_USB.
 */
using System;
using PritaRel.Config;
using UFE_PritaRel.USB;

namespace UFE_PritaRel.Protocol
{
    public class ProtocolException : Exception
    {
        public ProtocolException(string x_message) : base(x_message) { }
    }

    public class UFE_Protocol
    {
        protected readonly UFE_USB m_usb;
        readonly Action<string> m_exceptionHandle;

        public UFE_Protocol(UFE_USB x_usb, byte x_board, Action<string> x_exceptionHandle = null)
        {
            m_usb = x_usb;
            Board = x_board;
            m_exceptionHandle = x_exceptionHandle;
        }

        /// <summary>The board that the next commands address.</summary>
        public byte Board { get; set; }
        public UFE_USB Usb { get { return m_usb; } }

        public bool write(string x_path, ushort x_value)
        {
            return m_usb.Write(Board, x_path, x_value);
        }

        public ushort read(string x_path)
        {
            if (!m_usb.HasBoard(Board))
                throw new ProtocolException(string.Format("No answer from board {0}", Board));
            return m_usb.Read(Board, x_path);
        }

        public void userSet(DeviceIndexList.UserSetCommand x_command, ushort x_value)
        {
            if (!write("UserSet." + x_command.Name, x_value))
                throw new ProtocolException(string.Format("No answer from board {0}", Board));
        }

        /// <summary>Reports an error met outside a caller's command, e.g. on the transfer thread.</summary>
        public void reportAsynchronous(string x_message)
        {
            if (m_exceptionHandle != null)
                m_exceptionHandle(x_message);
            else
                throw new ProtocolException(x_message);
        }
    }
}
