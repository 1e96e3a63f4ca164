using System;
using System.Threading;
using PritaRel.Tools;
using UFE_PritaRel.ThreadSync;

namespace BelteVia.Lib
{
    /// <summary>
    /// Fills a histogram from the DAQ words of a running acquisition: every period it reads what the
    /// Writer got since the last read, adds the selected amplitude of each channel and calls the
    /// redraw action when something was added.
    /// </summary>
    public class DaqMonitoring : IDisposable
    {
        HistogramData m_histogram;
        DaqProcess.WordType m_wordType;
        Action m_redraw;
        Timer m_timer;
        /// <summary>Bytes of a word cut by the end of a read, completed by the next one.</summary>
        byte[] m_partial = new byte[0];

        /// <summary>Where the acquisition writes its data; nothing is read while it is null.</summary>
        public IUFE_ThreadSyncWriter Writer { get; set; }

        public DaqMonitoring(HistogramData x_histogram, DaqProcess.AmplitudeId x_amplitudeId, Action x_redraw, int x_periodMs)
        {
            m_histogram = x_histogram;
            m_wordType = DaqProcess.WordTypeOf(x_amplitudeId);
            m_redraw = x_redraw;
            m_timer = new Timer(_ => readWords(), null, x_periodMs, x_periodMs);
        }

        /// <summary>Decodes the new words and counts those of the selected type that fit the histogram.</summary>
        void readWords()
        {
            IUFE_ThreadSyncWriter l_writer = Writer;
            if (l_writer == null)
                return;
            lock (m_timer)
            {
                byte[] l_read = l_writer.ReadAll();
                byte[] l_data = new byte[m_partial.Length + l_read.Length];
                m_partial.CopyTo(l_data, 0);
                l_read.CopyTo(l_data, m_partial.Length);
                int l_end = l_data.Length - l_data.Length % 4;
                m_partial = l_data[l_end..];
                bool l_added = false;
                for (int i = 0; i < l_end; i += 4)
                {
                    int l_channel, l_value;
                    if (DaqProcess.Decode(BitConverter.ToUInt32(l_data, i), out l_channel, out l_value) == m_wordType && l_channel < m_histogram.NbChannels && l_value < m_histogram.NbBins)
                    {
                        m_histogram.Add(l_channel, l_value);
                        l_added = true;
                    }
                }
                if (l_added)
                    m_redraw();
            }
        }

        /// <summary>Stops the timer.</summary>
        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
