/*
 * Stand-in for the outside framework's board link (PritaRel.Board): the host-side data tree, the
 * board selection, the sending of parameter arrays and configurations, and the acquisition that
 * copies the board stand-in's data words into a DAQ file (and, when monitored, into DaqWriter).
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.ThreadSync;
using UFE_PritaRel.USB;

namespace PritaRel.Board
{
    [Flags]
    public enum ConfigureMode
    {
        USER_DIRECT = 0x1,
        LATCH_CFG = 0x2,
        ASIC_CONFIG = 0x4,
        FPGA_CONFIG = 0x8,
        CPU_CONFIG = 0x10,
        DetectorAndLoad = 0x1E
    }

    [Flags]
    public enum DaqOptions
    {
        NO_OPT = 0x0,
        MONITORED = 0x1,
        UDP_READOUT = 0x2
    }

    public class BoardLink
    {
        readonly Func<UFE_USB, UFE_Protocol> m_protocolCreator;
        Thread m_transfer;
        volatile bool m_stopRequested;
        Action m_onStop;

        public BoardLink(DataTreeRoot x_dataTree, BoardLibSettings x_settings, Func<UFE_USB, UFE_Protocol> x_protocolCreator)
        {
            DataTree = x_dataTree;
            Settings = x_settings;
            m_protocolCreator = x_protocolCreator;
        }

        public DataTreeRoot DataTree { get; }
        public BoardLibSettings Settings { get; }
        public UFE_Protocol Protocol { get; private set; }
        public bool HasDevice { get { return Protocol != null; } }
        public MainThread MainThread { get; } = new MainThread();
        public IUserInput UserInput { get { return PritaRel.Tools.UserInput.Current; } }
        /// <summary>Receives the data of a monitored acquisition.</summary>
        public IUFE_ThreadSyncWriter DaqWriter { get; } = new UFE_ThreadSyncWriter();
        public bool IsTransferingData { get { return m_transfer != null; } }

        public event Action<UFE_USB, bool> OnUsbDeviceSelect;

        /// <summary>Connects the USB device and selects its board.</summary>
        public void OpenDevice(UFE_USB x_usb)
        {
            Protocol = m_protocolCreator(x_usb);
            Protocol.Board = x_usb.BoardId;
            OnUsbDeviceSelect?.Invoke(x_usb, true);
        }

        public int GetBoardId(UFE_USB x_device)
        {
            return x_device == null ? -1 : x_device.BoardId;
        }

        UFE_Protocol Device
        {
            get
            {
                if (Protocol == null)
                    throw new ProtocolException("No USB device connected");
                return Protocol;
            }
        }

        public void SetBoardId(byte x_boardId)
        {
            Device.Board = x_boardId;
        }

        public void SetVariable(string x_path, object x_value)
        {
            DataTree.Find(x_path).Set(x_value);
        }

        /// <summary>Status variables are read from the selected board, the others from the tree.</summary>
        public ushort GetVariable(string x_path)
        {
            DataTreeVar l_var = DataTree.Find(x_path);
            if (l_var.ReadOnly)
                l_var.Value = Device.read(x_path);
            return l_var.Value;
        }

        public bool GetBoolVariable(string x_path)
        {
            return GetVariable(x_path) != 0;
        }

        bool Send(DataTreeArray x_array)
        {
            return x_array.Variables.Where(v => !v.ReadOnly).All(v => Device.write(v.TreeName, v.Value));
        }

        public bool SetDirectParameters()
        {
            return Send(DataTree.Devices.First(d => d.Name == "Board").OfType<DataTreeArray>().First(a => a.Name == "DirectParam"));
        }

        /// <summary>Sends the given devices, or every device but "Board", to the selected board.</summary>
        public bool BoardConfigure(ConfigureMode x_mode, DataTreeArray[] x_devices = null)
        {
            return (x_devices ?? DataTree.Devices.ToArray()).Where(d => d.Name != "Board").All(Send);
        }

        public void OpenConfigFile(string x_fileName)
        {
            DataTree.Load(x_fileName);
        }

        public void NewConfig()
        {
            DataTree.Reset();
        }

        public bool StartAcquisitionWithStopAction(string x_fileName, bool x_asynchronous, bool x_monitoring, bool x_UDPreadout, Action x_onStop)
        {
            DaqOptions l_options = (x_monitoring ? DaqOptions.MONITORED : DaqOptions.NO_OPT) | (x_UDPreadout ? DaqOptions.UDP_READOUT : DaqOptions.NO_OPT);
            return StartAsyncAcquisition(x_fileName, l_options, x_onStop);
        }

        /// <summary>
        /// With Board.UsbParam.StartRequestOnly set, only the start request goes to the board.
        /// Otherwise the board's words are written to the file on a transfer thread until
        /// StopAcquisition, which then runs the stop action once.
        /// </summary>
        public bool StartAsyncAcquisition(string x_fileName, DaqOptions x_options, Action x_onStop = null)
        {
            UFE_Protocol l_device = Device;
            byte l_boardId = l_device.Board;
            DataTreeArray l_boardDevice = DataTree.Devices.First(d => d.Name == "Board");
            if (!Send(l_boardDevice.OfType<DataTreeArray>().First(a => a.Name == "DataReadoutParam")) || !Send(l_boardDevice.OfType<DataTreeArray>().First(a => a.Name == "UsbParam")))
                return false;
            if (GetBoolVariable("Board.UsbParam.StartRequestOnly"))
            {
                l_device.Usb.Log(l_boardId, "Acquisition", "StartRequest");
                return true;
            }
            if (IsTransferingData)
                return false;
            l_device.Usb.Log(l_boardId, "Acquisition", "Start " + x_fileName);
            byte[] l_words = l_device.Usb.DataWords(l_boardId);
            FileStream l_file = File.Create(x_fileName);
            m_onStop = x_onStop;
            m_stopRequested = false;
            m_transfer = new Thread(() =>
            {
                // 16 words every 10 ms, then idle until the stop.
                for (int i = 0; i < l_words.Length && !m_stopRequested; i += 64)
                {
                    byte[] l_block = l_words.Skip(i).Take(64).ToArray();
                    l_file.Write(l_block, 0, l_block.Length);
                    l_file.Flush();
                    if ((x_options & DaqOptions.MONITORED) != 0)
                        DaqWriter.Write(l_block);
                    Thread.Sleep(10);
                }
                while (!m_stopRequested)
                    Thread.Sleep(10);
                l_file.Close();
            });
            m_transfer.IsBackground = true;
            m_transfer.Start();
            return true;
        }

        public void StopAcquisition()
        {
            if (Protocol != null)
                Protocol.Usb.Log(Protocol.Board, "Acquisition", "Stop");
            Thread l_transfer = m_transfer;
            if (l_transfer == null)
                return;
            m_stopRequested = true;
            l_transfer.Join();
            m_transfer = null;
            Action l_onStop = m_onStop;
            m_onStop = null;
            l_onStop?.Invoke();
        }
    }
}
