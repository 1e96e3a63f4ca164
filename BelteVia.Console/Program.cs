/*
 * Parses the command line and then either prints usage or help, or starts the console interpreter.
 * Before starting, it sets static data tool options and board library settings, then builds a
 * chain of factories: USB to protocol, and data tree to board link. Any exception that reaches
 * Main is printed as a message.
 */
using BelteVia.Lib;
using System;
using UFE_PritaRel.Protocol;
using UFE_PritaRel.USB;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Scripting;
using PritaRel.Tools;

namespace BelteVia.Console
{
    class Program
    {
        static void Main(string[] x_args)
        {
            try
            {
                // Help is shown only when the sole argument is exactly "/?" or "/?s"; any other
                // arguments go to the interpreter.
                if (x_args.Length == 0)
                    System.Console.WriteLine(ConsoleInterpreter.m_ansError + "[Tow few arguments, run with /? or /?s (scripting) for help]");
                else if (x_args.Length == 1 && x_args[0] == "/?")
                    ConsoleInterpreter.Help(false, new LibScripting());
                else if (x_args.Length == 1 && x_args[0] == "/?s")
                    ConsoleInterpreter.Help(true, new LibScripting());
                else
                {
                    LibScripting l_libScripting = new LibScripting();
                    LibDaqTools.CsvSeparator = ";";
                    LibDaqTools.TimeOverflowPeriod = 4000;

                    BoardLibSettings l_settings = new BoardLibSettings();
                    l_settings.Configuration.DefaultConfigExtXML= true;
                    l_settings.Configuration.DefaultSelDevices = 15; //MUST BE AS SOON AS XML ARE THE LAST FILES!

                    // Protocol errors can arrive asynchronously, so printing them is sent to the
                    // main thread.
                    Action<string> l_protocolException = x_msg => Utils.RunOnMainThread(() => System.Console.WriteLine("Error during Protocol communication (asynchronous cmd/ans) :\n" + x_msg));

                    Func<UFE_USB, UFE_Protocol> l_protocolCreator = x_usb => new Protocol(x_usb, l_protocolException);

                    Func<DataTreeRoot, BoardLink> l_boardLinkCreator = delegate (DataTreeRoot x_dataTree)
                    {
                        // The assignment stores the new link on the scripting object and also
                        // returns it, so the interpreter and the scripts share one link.
                        return l_libScripting.LibBoardLink = new LibBoardLink(x_dataTree, l_settings, l_protocolCreator);
                    };

                    ConsoleInterpreter l_interpreter = new ConsoleInterpreter();
                    // The interpreter gets a factory rather than a link; a link exists only after
                    // the interpreter calls it with a data tree.
                    l_interpreter.Run(x_args, l_boardLinkCreator, l_libScripting);
                }
            }
            catch (Exception x_ex)
            {
                // Only the message is printed; the stack trace is dropped and Main returns
                // normally.
                System.Console.WriteLine(x_ex.Message);
            }
        }
    }
}
