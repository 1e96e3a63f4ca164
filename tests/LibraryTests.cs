using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelteVia.Lib;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.USB;
using Xunit;

namespace BelteVia.Tests
{
    /// <summary>Answers the prompts from a list and keeps what they said.</summary>
    public class ScriptedUserInput : IUserInput
    {
        /// <summary>
        /// Answers are consumed only by prompts that offer a choice. Once the queue is empty, every
        /// prompt gets Ok.
        /// </summary>
        public readonly Queue<UserInputResponse> Answers = new Queue<UserInputResponse>();
        public readonly List<string> Messages = new List<string>();

        public UserInputResponse Show(string x_message, string x_title, UserInputChoices x_choices = UserInputChoices.OkCancel, UserInputResponse x_default = UserInputResponse.Ok, MessageSeverity x_severity = MessageSeverity.Info)
        {
            Messages.Add(x_message);
            // Ok-only prompts never dequeue, so a queued answer waits for the next real question.
            // For example, with Yes queued, an Ok message returns Ok and leaves Yes in the queue.
            return x_choices == UserInputChoices.Ok || Answers.Count == 0 ? UserInputResponse.Ok : Answers.Dequeue();
        }

        public UserInputResponse Show(string x_message, string x_title, MessageSeverity x_severity)
        {
            return Show(x_message, x_title, UserInputChoices.Ok, UserInputResponse.Ok, x_severity);
        }
    }

    /// <summary>The library's public calls, made as the README's example makes them.</summary>
    public class LibraryTests : IDisposable
    {
        readonly string m_dir = Directory.CreateTempSubdirectory("beltevia").FullName;
        readonly ScriptedUserInput m_userInput = new ScriptedUserInput();
        readonly IUserInput m_savedUserInput = UserInput.Current;
        readonly LibBoardLink m_link;
        readonly ChainTdmFbwLib m_chain;

        public LibraryTests()
        {
            // Set before the link opens, so any prompt raised while opening is recorded too.
            UserInput.Current = m_userInput;
            // No synchronisation context, as in the console program that calls the library.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            // The state file is written before the device is opened on it.
            File.WriteAllText(StateFile, ConsoleTests.State);
            m_link = new LibBoardLink(new DataTreeRoot(BoardDescription.Default), new BoardLibSettings(), x_usb => new Protocol(x_usb));
            m_link.OpenDevice(new UFE_USB(StateFile));
            m_chain = new ChainTdmFbwLib(m_link);
        }

        public void Dispose()
        {
            UserInput.Current = m_savedUserInput;
        }

        string StateFile { get { return Path.Combine(m_dir, "state.txt"); } }
        string[] Log { get { return File.ReadAllLines(StateFile + ".log"); } }

        [Fact]
        public void Chain_checks_throw_the_failing_slot()
        {
            // Slots are given as a |-separated list, and only the listed boards 0 and 2 get
            // HvOn=1.
            m_chain.ChainSetHVs("0|2", true);
            Assert.Equal(new[] { "board 0 Board.DirectParam.HvOn=1", "board 2 Board.DirectParam.HvOn=1" }, Log.Where(l => l.Contains("HvOn")));
            m_chain.ChainSetCheckSyncAndGtx(0, 1);
            m_chain.ChainCheckSyncAndGtx(0, 1);
            // The check over slots 0 to 1 passes. The check over 1 to 3 throws ArgumentException
            // naming SLOT2.
            Assert.Equal("CHECK FAILED : ERROR with GtxRxSynchronized on SLOT2 !", Assert.Throws<ArgumentException>(() => m_chain.ChainCheckSyncAndGtx(1, 3)).Message);
            // The set-and-check form over 1|2|3 fails on the same slot with the same message.
            Exception l_error = Assert.Throws<ArgumentException>(() => m_chain.ChainSetCheckSyncAndGtxs("1|2|3"));
            Assert.Equal("CHECK FAILED : ERROR with GtxRxSynchronized on SLOT2 !", l_error.Message);
            // Slot 7 surfaces as IndexOutOfRangeException rather than an argument error.
            Assert.Throws<IndexOutOfRangeException>(() => m_chain.ChainSetHV(1, 7, true));
        }

        [Fact]
        public void TDM_and_FBW_acquisitions_write_the_board_words()
        {
            string l_cfg = Path.Combine(m_dir, "run.cfg");
            // A one-line configuration file, passed to both the TDM and FBW prepare calls.
            File.WriteAllText(l_cfg, "FPGA.GlobalControl.SyncInGresetEn 1\n");
            m_chain.TDMPrepareDaq(0, 1, new[] { l_cfg }, 0);
            m_chain.TDMStartDaqs("0|1", Path.Combine(m_dir, "tdm.daq"), 0);
            System.Threading.Thread.Sleep(200);
            m_chain.TDMResetFifoOneBoard(1);
            // The chain's stop sequence waits while the main thread uses the link.
            m_link.MainThread.RunOnMainThread(() =>
            {
                m_chain.TDMStopDaq();
                System.Threading.Thread.Sleep(200);
                Assert.Single(Log, l => l.EndsWith("Acquisition=Stop"));
            }, false);
            System.Threading.Thread.Sleep(400);
            m_chain.FBWPrepareDaq(0, 1, 1, l_cfg, 0);
            m_chain.FBWStartDaq(0, 1, Path.Combine(m_dir, "fbw.daq"), 0, true, x_monitoring: true);
            System.Threading.Thread.Sleep(200);
            m_chain.FBWStopDaq();
            System.Threading.Thread.Sleep(300);
            // Over both runs, board 0 logs three Stop lines. tdm.daq and the DaqWriter's contents
            // are each expected to be 16 bytes long.
            Assert.Equal(16, new FileInfo(Path.Combine(m_dir, "tdm.daq")).Length);
            Assert.Equal(16, m_link.DaqWriter.ReadAll().Length);
            Assert.Equal(3, Log.Count(l => l == "board 0 Acquisition=Stop"));
            // The FBW run logs GbMuxRxEn off for board 1 and on for board 0.
            Assert.Contains("board 1 FPGA.GlobalControl.GbMuxRxEn=0", Log);
            Assert.Contains("board 0 FPGA.GlobalControl.GbMuxRxEn=1", Log);
            // A path in a folder that does not exist throws FileNotFoundException when starting.
            Assert.Throws<FileNotFoundException>(() => m_chain.TDMStartDaq(0, 1, "/no/such/dir/run.daq", 0));
        }

        [Fact]
        public void TestDelay_scans_on_a_copy_until_No()
        {
            // Three answers: Yes, Yes, then No to stop.
            m_userInput.Answers.Enqueue(UserInputResponse.Yes);
            m_userInput.Answers.Enqueue(UserInputResponse.Yes);
            m_userInput.Answers.Enqueue(UserInputResponse.No);
            FpgaTools.TestDelay(m_link);
            // Each Yes writes the delay its prompt named to board 0, so the No given to 12 leaves
            // 12 unwritten.
            Assert.Equal(new[] { "Continue the test with LG & HG hold delay = 10", "Continue the test with LG & HG hold delay = 11", "Continue the test with LG & HG hold delay = 12" }, m_userInput.Messages);
            Assert.Equal(new[] { "board 0 FPGA.GlobalControl.L1HoldHG_Delay=10", "board 0 FPGA.GlobalControl.L1HoldHG_Delay=11" }, Log.Where(l => l.Contains("HoldHG")));
            // The data tree still holds 10 after the scan, so the scan's writes did not change it.
            Assert.Equal(10, m_link.DataTree.Find("FPGA.GlobalControl.L1HoldHG_Delay").Value);
            // A board that does not answer ends the scan at the first configure.
            m_link.SetBoardId(9);
            m_userInput.Answers.Enqueue(UserInputResponse.Yes);
            m_userInput.Answers.Enqueue(UserInputResponse.Yes);
            FpgaTools.TestDelay(m_link);
            Assert.Single(m_userInput.Answers);
        }

        [Fact]
        public void setProbe_sends_the_reversed_channel_index()
        {
            Protocol l_protocol = (Protocol)m_link.Protocol;
            // ASIC 1 channel 5 is expected to send 442, and ASIC 2 channel 223 to send 0. No other
            // write reaches the log in this test.
            l_protocol.setProbe(1, 5);
            l_protocol.setProbe(2, 223);
            Assert.Equal(new[] { "board 0 UserSet.Probe=442", "board 0 UserSet.Probe=0" }, Log);
            // An out-of-range ASIC or channel number throws ProtocolException naming the allowed
            // range.
            Assert.Equal("Set probe error : ASIC number must be set within the range [0..2]", Assert.Throws<ProtocolException>(() => l_protocol.setProbe(3, 0)).Message);
            Assert.Equal("Set probe error : Probe channel must be set within the range [0..223]", Assert.Throws<ProtocolException>(() => l_protocol.setProbe(0, 224)).Message);
        }
    }
}
