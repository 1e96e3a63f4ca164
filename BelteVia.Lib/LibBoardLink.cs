using System;
using System.Linq;
using PritaRel.Board;
using PritaRel.Config;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.USB;

namespace BelteVia.Lib
{
    /// <summary>
    /// The board link of BelteVia: the framework's BoardLink with the housekeeping and error
    /// counter reads of the selected board, and the MCB serial commands (MCBLib.cs).
    /// </summary>
    public partial class LibBoardLink
    {
        public enum HouseKeepingChannel { HighVoltage, Temperature, Vcc3V3, Vcc2V5, Vcc1V8, Vcc1V2, BoardCurrent }
        public enum ErrorCounters { GtxRx, Gtrig, Spill, Fifo }

        public static readonly string[] HkbChannelName = { "High voltage", "Temperature", "3.3V", "2.5V", "1.8V", "1.2V", "Board current" };
        /// <summary>
        /// Each housekeeping value is a 12-bit ADC count; one count is this much of the unit below.
        /// </summary>
        static readonly double[] m_hkbScale = { 0.02, 0.0625, 0.001, 0.001, 0.001, 0.001, 0.001 };
        static readonly string[] m_hkbUnit = { "V", "degC", "V", "V", "V", "V", "A" };

        public LibBoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, Func<UFE_USB, UFE_Protocol> x_protocolCreator)
            : base(x_dataTree, x_settings, x_protocolCreator)
        {
        }

        public double GetHouseKeepingValue(HouseKeepingChannel x_channel)
        {
            return GetVariable("Board.HouseKeeping." + x_channel) * m_hkbScale[(int)x_channel];
        }

        public string GetHouseKeepingStrValue(HouseKeepingChannel x_channel)
        {
            return string.Format("{0:0.###} {1}", GetHouseKeepingValue(x_channel), m_hkbUnit[(int)x_channel]);
        }

        /// <summary>One "name = value unit" line per channel.</summary>
        public string GetHouseKeepingStrValues()
        {
            return string.Join(Environment.NewLine, Enum.GetValues(typeof(HouseKeepingChannel)).Cast<HouseKeepingChannel>()
                .Select(c => HkbChannelName[(int)c] + " = " + GetHouseKeepingStrValue(c)));
        }

        public byte GetErrorCounterValue(ErrorCounters x_counter)
        {
            return (byte)GetVariable("Board.ErrorCounters." + x_counter);
        }

        public string GetErrorCounterStrValues()
        {
            return string.Join(Environment.NewLine, Enum.GetValues(typeof(ErrorCounters)).Cast<ErrorCounters>()
                .Select(c => c + " = " + GetErrorCounterValue(c)));
        }
    }
}
