/*
 * Stand-in for the outside framework's plot data (PritaRel.Tools): the channel selection, the
 * histogram and plot data that a DAQ conversion fills, and the plot models (scales, labels) that the
 * plot windows in PlotWindows.cs draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PritaRel.Tools
{
    /// <summary>Counts per channel and bin; Add may be called from any thread.</summary>
    public class HistogramData
    {
        public readonly ulong[][] Counts;
        public readonly int NbSeries;

        public HistogramData(int x_nbChannels, int x_nbBins, int x_nbSeries)
        {
            Counts = Enumerable.Range(0, x_nbChannels).Select(i => new ulong[x_nbBins]).ToArray();
            NbSeries = x_nbSeries;
        }

        public int NbChannels { get { return Counts.Length; } }
        public int NbBins { get { return Counts[0].Length; } }

        public void Add(int x_channel, int x_bin)
        {
            lock (Counts) Counts[x_channel][x_bin]++;
        }
    }

    /// <summary>One value per event for each channel.</summary>
    public class PlotData
    {
        public readonly List<double>[] Values;

        public PlotData(int x_nbChannels)
        {
            Values = Enumerable.Range(0, x_nbChannels).Select(i => new List<double>()).ToArray();
        }
    }

    /// <summary>What a plot window shows: the selected channels, the scales and the labels.</summary>
    public abstract class Plot
    {
        public AmplHistoPlot.ChannelsSelection Channels;
        public double Xmin, Xmax, Ymin, Ymax;
        public bool Ylog;
        public bool Errors;
        public string FileName;
        public string PlotType;
        public bool Live;

        /// <summary>The channels drawn: all of them with MultiChannel, else the active entries.</summary>
        public IEnumerable<int> DrawnChannels(int x_nbChannels)
        {
            if (Channels.MultiChannel)
                return Enumerable.Range(0, x_nbChannels);
            return Channels.Channels.Where((c, i) => Channels.Active[i]).Select(c => (int)c);
        }

        /// <summary>The (x, y) points of one channel.</summary>
        public abstract IEnumerable<KeyValuePair<double, double>> Points(int x_channel);
        public abstract int NbChannels { get; }

        public void autoscaleX()
        {
            IEnumerable<double> l_x = DrawnChannels(NbChannels).SelectMany(c => Points(c)).Where(p => p.Value > 0).Select(p => p.Key).ToList();
            Xmin = l_x.Any() ? l_x.Min() : 0;
            Xmax = l_x.Any() ? Math.Max(l_x.Max(), Xmin + 1) : 1;
        }

        public void autoscaleY()
        {
            IEnumerable<double> l_y = DrawnChannels(NbChannels).SelectMany(c => Points(c)).Select(p => p.Value).ToList();
            Ymin = Ylog ? 1 : 0;
            Ymax = l_y.Any() ? Math.Max(l_y.Max(), Ymin + 1) : 1;
        }
    }

    public class AmplHistoPlot : Plot
    {
        public class Color
        {
            public byte R, G, B;

            public Color(byte x_r, byte x_g, byte x_b)
            {
                R = x_r;
                G = x_g;
                B = x_b;
            }
        }

        public class ChannelsSelection
        {
            public UInt32[] Channels;
            public Boolean[] Active;
            public Boolean MultiChannel;
            public UInt32 NbChannels;

            public ChannelsSelection(UInt32[] x_channels, Boolean[] x_active, Boolean x_multiChannel, UInt32 x_nbChannels)
            {
                Channels = x_channels;
                Active = x_active;
                MultiChannel = x_multiChannel;
                NbChannels = x_nbChannels;
            }
        }

        public readonly HistogramData Histogram;

        public AmplHistoPlot(ChannelsSelection x_channels, HistogramData x_histogram, bool x_live)
        {
            Channels = x_channels;
            Histogram = x_histogram;
            Live = x_live;
        }

        public override int NbChannels { get { return Histogram.NbChannels; } }

        public override IEnumerable<KeyValuePair<double, double>> Points(int x_channel)
        {
            ulong[] l_counts = Histogram.Counts[x_channel];
            lock (Histogram.Counts) l_counts = (ulong[])l_counts.Clone();
            return l_counts.Select((n, i) => new KeyValuePair<double, double>(i, n));
        }

        /// <summary>The full bin range.</summary>
        public void setDefaultXscale()
        {
            Xmin = 0;
            Xmax = Histogram.NbBins;
        }
    }

    public class AmplPlot : Plot
    {
        public readonly PlotData Data;

        public AmplPlot(AmplHistoPlot.ChannelsSelection x_channels, PlotData x_data, bool x_live)
        {
            Channels = x_channels;
            Data = x_data;
            Live = x_live;
        }

        public override int NbChannels { get { return Data.Values.Length; } }

        public override IEnumerable<KeyValuePair<double, double>> Points(int x_channel)
        {
            return Data.Values[x_channel].Select((v, i) => new KeyValuePair<double, double>(i, v));
        }
    }
}
