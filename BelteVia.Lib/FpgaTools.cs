/*
 * Runs an interactive hold-delay scan on the FPGA: a copy of its device tree gets both L1 hold
 * delays set to a test value and is loaded onto the board, and the value rises by one after each
 * Yes.
 */
using BelteVia.Lib;
using System.Linq;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;

namespace BelteVia.Lib
{
    public class FpgaTools
    {
        public static void TestDelay(BoardLink x_link)
        {
            DataTreeArray l_originalFpga = x_link.DataTree.Devices.
                First(d => d.Name == "FPGA");

            // A separate tree built from the same descriptor and filled with the current values;
            // the loop writes only into this copy.
            DataTreeArray l_newFpga = new DataTreeRoot(l_originalFpga.Root.Desc).Devices.
                First(l_dev => (l_dev.TreeName == l_originalFpga.TreeName));
            l_newFpga.CopyFrom(l_originalFpga);

            DataTreeArray l_globalCtrl = (DataTreeArray)l_newFpga.Where(a => (a.Name == "GlobalControl")).First();

            DataTreeVar l_holdHG_Delay = (DataTreeVar)l_globalCtrl.Where(v => v.Name == "L1HoldHG_Delay").First();
            DataTreeVar l_holdLG_Delay = (DataTreeVar)l_globalCtrl.Where(v => v.Name == "L1HoldLG_Delay").First();
            ushort l_maxLGdelay = (ushort)l_holdHG_Delay.Value;
            ushort l_testDelay = (ushort)l_holdLG_Delay.Value;
            // The scan starts at the LG delay, capped by the HG delay: HG 20 and LG 30 start at
            // 20.
            if (l_testDelay > l_maxLGdelay)
                l_testDelay = l_maxLGdelay;

            // Same device list as the link's tree, with the FPGA entry swapped for the copy.
            DataTreeArray[] l_allDevices = x_link.DataTree.Devices.Select(d => d == l_originalFpga ? l_newFpga : d).ToArray();

            while (
                UserInput.Show(string.Format("Continue the test with LG & HG hold delay = {0}", l_testDelay), "Hold delay scan test", UserInputChoices.YesNo, UserInputResponse.Yes) ==
                UserInputResponse.Yes)
            {
                l_holdHG_Delay.Value = l_holdLG_Delay.Value = l_testDelay;
                // A failed configuration ends the scan.
                if (!x_link.BoardConfigure(ConfigureMode.DetectorAndLoad, l_allDevices))
                {
                    return;
                }
                l_testDelay++;
            }
        }
    }
}
