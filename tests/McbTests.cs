using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using BelteVia.Lib;
using PritaRel.Config;
using PritaRel.Tools;
using Xunit;

namespace BelteVia.Tests
{
    /// <summary>The MCB calls over a socat pty pair, with the MCB stand-in on one end.</summary>
    public class McbTests : IDisposable
    {
        readonly string m_dir = Directory.CreateTempSubdirectory("beltevia-mcb").FullName;
        readonly Process m_socat;
        /// <summary>
        /// Only the serial calls are used, so the link is not opened on a device here.
        /// </summary>
        readonly LibScripting m_lib = new LibScripting(new LibBoardLink(new DataTreeRoot(BoardDescription.Default), new BoardLibSettings(), u => new Protocol(u)));
        McbStandIn m_standIn;
        SerialPort m_port;

        public McbTests()
        {
            // raw and echo=0 keep the ptys from altering or echoing bytes. link= names the two
            // ends a and b in the test folder.
            m_socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0}/a pty,raw,echo=0,link={0}/b", m_dir));
            // Waits up to 50 × 100 ms, five seconds, for socat to create both links.
            for (int l_i = 0; l_i < 50 && !(File.Exists(m_dir + "/a") && File.Exists(m_dir + "/b")); l_i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            // m_port and m_standIn are null when a test never opened them.
            m_port?.Close();
            m_standIn?.Stop();
            m_socat.Kill();
            m_socat.WaitForExit();
            Directory.Delete(m_dir, true);
        }

        SerialPort OpenWithStandIn()
        {
            m_standIn = McbStandIn.Start(m_dir + "/a");
            // Kept in m_port so Dispose closes it.
            return m_port = m_lib.MCBOpenPort(m_dir + "/b");
        }

        [Fact]
        public void ConfigureReadoutAndSpillNumber()
        {
            SerialPort l_port = OpenWithStandIn();
            Assert.False(m_lib.MCBConfigure(l_port, 2, true));
            Assert.Equal(0x5F, m_standIn.ModeFlag);
            Assert.False(m_lib.MCBConfigure(l_port, 1));
            Assert.Equal(0x2F, m_standIn.ModeFlag);
            Assert.False(m_lib.MCBConfigure(l_port, 0));
            Assert.Equal(0x07, m_standIn.ModeFlag);
            // Readout with both flags set turns on ReadoutEn and GReset. The spill count reads 1
            // after the next readout and stays 1 after the call with the fourth argument set.
            Assert.False(m_lib.MCBReadout(l_port, true, true));
            Assert.True(m_standIn.ReadoutEn && m_standIn.GReset);
            Assert.False(m_lib.MCBReadout(l_port, false, false));
            Assert.Equal(1, m_lib.MCBGetSpillNb(l_port));
            Assert.False(m_lib.MCBReadout(l_port, true, false, true));
            Assert.Equal(1, m_lib.MCBGetSpillNb(l_port));
        }

        [Fact]
        public void PulseWidthsAndWidthZero()
        {
            SerialPort l_port = OpenWithStandIn();
            Assert.False(LibBoardLink.MCBSetInternalDAQPulseWidth(l_port, 5));
            Assert.False(LibBoardLink.MCBSetBeamDAQPulseWidth(l_port, 200));
            Assert.Equal(5, m_standIn.InternalDAQPulseWidth);
            Assert.Equal(200, m_standIn.BeamDAQPulseWidth);
            // Width 0 is rejected, with the accepted range 1 to 255 in the message.
            ArgumentOutOfRangeException l_error = Assert.Throws<ArgumentOutOfRangeException>(() => LibBoardLink.MCBSetInternalDAQPulseWidth(l_port, 0));
            Assert.Contains("[1..255] range", l_error.Message);
        }

        [Fact]
        public void ReplyInPiecesIsReadWhole()
        {
            // Here the test is the board: it echoes "w05" in two pieces, the second after the
            // library's 500 ms pause.
            SerialPort l_port = m_port = m_lib.MCBOpenPort(m_dir + "/b");
            SerialPort l_board = m_lib.MCBOpenPort(m_dir + "/a");
            // The reply's second piece arrives about 800 ms after the start. The call still
            // returns false, so both pieces are read as one reply.
            System.Threading.Tasks.Task.Run(() =>
            {
                Thread.Sleep(100);
                l_board.Write("w");
                Thread.Sleep(700);
                l_board.Write("05");
            });
            Assert.False(LibBoardLink.MCBSetInternalDAQPulseWidth(l_port, 5));
            // The board end is not kept in m_port, so it is closed here.
            l_board.Close();
        }

        [Fact]
        public void NoBoardTimesOut()
        {
            // Nothing listens on end a, so the spill request gets no reply and the read times out.
            m_port = m_lib.MCBOpenPort(m_dir + "/b");
            InvalidOperationException l_error = Assert.Throws<InvalidOperationException>(() => m_lib.MCBGetSpillNb(m_port));
            Assert.StartsWith("Timeout while reading serial Port", l_error.Message);
        }

        [Fact]
        public void MissingPort()
        {
            // Opening a path that does not exist fails with a message naming it.
            Exception l_error = Assert.ThrowsAny<Exception>(() => m_lib.MCBOpenPort(m_dir + "/none"));
            Assert.Contains("none", l_error.Message);
        }
    }
}
