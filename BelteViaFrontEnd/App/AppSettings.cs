/*
 * Holds default application settings as plain classes with public fields. Application groups one
 * instance each of the board, readout, debug and data-processing sections, and DataProcessing in
 * turn owns the plot colour set. Every value comes from a field initializer or a constructor, so a
 * new Application carries the defaults shown here.
 */
using static PritaRel.Tools.AmplHistoPlot;

namespace BelteViaFrontEnd.App
{
    static class AppSettings
    {
		public class Application
		{
			public Board Board = new Board();
			public Readout Readout = new Readout();
			public Debug Debug = new Debug();
            public DataProcessing DataProcessing = new DataProcessing();
        }
    
		public class Board
		{
            public bool AbsoluteChannelIndex = true;
            public string CsvSeparator = ";";
            public ushort TimeOverflowPeriod = 4000;
            public bool HoldDelayAssociation = false;

            public int HoldDelay0 = 5;
            public int HoldDelay1 = 10;
            public int HoldDelay2 = 15;
            public int HoldDelay3 = 20;
            public int HoldDelay4 = 25;
            public int HoldDelay5 = 30;
            public int HoldDelay6 = 35;
        }

        public class Readout
        {
            public bool ResetFifo = true;
            public bool ResetCounters = true;
            public bool ResetSigStartReadout = true;
        }

        public class Debug
        {
            public bool TabVisible = true;
            public bool SerialPortTest = false;
        }

        public class PlotColors
        {
            public Color[] Colors;

            public PlotColors ()
            {
                // Four default plot colours, one for each index from 0 to 3.
                Colors = new Color[4];
                Colors[0] = new Color(200, 20, 20);
                Colors[1] = new Color(80, 80, 200);
                Colors[2] = new Color(0, 200, 0);
                Colors[3] = new Color(200, 0, 200);
            }
        }

        public class DataProcessing
		{
            /// <summary>
            /// 0 is the value for which the DaqTools conversions skip their word-limit
            /// confirmation.
            /// </summary>
            public ulong NbMaxWordConv = 0;
            public PlotColors PlotColors = new PlotColors();
        }
    }
}
