/*
 * Binds a UFE_USB link to board 0 and selects a probe by sending one reversed index, built from an
 * ASIC and channel, through the base userSet with the Probe command found at construction.
 */
using UFE_PritaRel.Protocol;
using UFE_PritaRel.USB;
using PritaRel.Config;
using System;
using System.Linq;

namespace BelteVia.Lib
{
    public class Protocol : UFE_Protocol
    {
        private const byte m_defaultBoard = 0x00; 
        private DeviceIndexList.UserSetCommand m_probeCmd;
        
        public Protocol(UFE_USB x_usb, Action<string> x_exceptionHandle = null) 
            : base(x_usb, m_defaultBoard, x_exceptionHandle: x_exceptionHandle)
        {
            // First throws if no device is named "Probe".
            m_probeCmd = (DeviceIndexList.UserSetCommand)DeviceIndexList.UserSetList.Devices.First(l_u => (l_u.Name == "Probe")); 
        } 

        public void setProbe(byte x_asic, byte x_ch)
        {
            if(x_asic > 0x02) throw new ProtocolException("Set probe error : ASIC number must be set within the range [0..2]");
            if(x_ch > 0xDF) throw new ProtocolException("Set probe error : Probe channel must be set within the range [0..223]");   
            
            int l_val = (224 * x_asic) + x_ch;
            // Reverses the 0..671 flat index, so ASIC 0 channel 0 sends 671 and ASIC 1 channel 10
            // sends 671 - 234 = 437.
            l_val = 671 - l_val; 

            userSet(m_probeCmd, (ushort)l_val); 
        }
    }
}
