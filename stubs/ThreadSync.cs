/*
 * Stand-in for the outside framework's thread-synchronised writer (UFE_PritaRel.ThreadSync): a
 * monitored acquisition writes its data blocks into it on the transfer thread, and a reader on
 * another thread takes out what has arrived since its last read.
 */
using System.Collections.Generic;

namespace UFE_PritaRel.ThreadSync
{
    public interface IUFE_ThreadSyncWriter
    {
        void Write(byte[] x_data);
        /// <summary>Everything written since the last read, empty when nothing came.</summary>
        byte[] ReadAll();
    }

    public class UFE_ThreadSyncWriter : IUFE_ThreadSyncWriter
    {
        readonly List<byte> m_data = new List<byte>();

        public void Write(byte[] x_data)
        {
            lock (m_data) m_data.AddRange(x_data);
        }

        public byte[] ReadAll()
        {
            lock (m_data)
            {
                byte[] l_data = m_data.ToArray();
                m_data.Clear();
                return l_data;
            }
        }
    }
}
