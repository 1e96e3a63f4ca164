/*
 * Stand-in for the outside framework's scripting side (PritaRel.Scripting, UFE_PritaRel.Scripting):
 * the visibility attributes, the base class that gives a scripting library its board link and its
 * thread helpers, and the console interpreter that runs a typed command or a C# script file
 * (through Microsoft.CodeAnalysis.CSharp.Scripting) against that library.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;
using UFE_PritaRel.Scripting;
using UFE_PritaRel.USB;

namespace PritaRel.Scripting
{
    [AttributeUsage(AttributeTargets.Method)] public class VisibleFromInterpreterAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class VisibleFromScriptAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class VisibleFromScriptNoInvokeAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class VisibleFromSocketAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class VisibleFromSocketNoInvokeAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class VisibleFromScriptRunOnSocketAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class VisibleFromScriptRunOnSocketNoInvokeAttribute : Attribute { }

    public class ConsoleInterpreter
    {
        public static string m_ansError = "ERR ";

        static string Signature(MethodInfo x_method)
        {
            return x_method.Name + "(" + string.Join(", ", x_method.GetParameters().Select(p =>
                p.ParameterType.Name + " " + p.Name + (p.HasDefaultValue ? " = " + (p.DefaultValue ?? "null") : ""))) + ")";
        }

        /// <summary>Lists the interpreter commands, or with x_scripting the members a script can call.</summary>
        public static void Help(bool x_scripting, UFE_BaseSynchronization x_lib)
        {
            Type[] l_attributes = x_scripting ? new[] { typeof(VisibleFromScriptAttribute), typeof(VisibleFromScriptNoInvokeAttribute) } : new[] { typeof(VisibleFromInterpreterAttribute) };
            Console.WriteLine(x_scripting ? "Script file members:" : "Commands:");
            foreach (MethodInfo l_method in x_lib.GetType().GetMethods().Where(m => l_attributes.Any(a => m.IsDefined(a))))
                Console.WriteLine("  " + Signature(l_method));
        }

        /// <summary>
        /// Builds the data tree, creates the link, opens the board stand-in named by
        /// BELTEVIA_BOARD_STATE, then invokes the named command with the other arguments or runs the
        /// named C# script file with x_lib as its globals.
        /// </summary>
        public void Run(string[] x_args, Func<DataTreeRoot, BoardLink> x_boardLinkCreator, UFE_BaseSynchronization x_lib)
        {
            BoardLink l_link = x_boardLinkCreator(new DataTreeRoot(BoardDescription.Default));
            x_lib.BoardLib = l_link;
            string l_stateFile = Environment.GetEnvironmentVariable(UFE_USB.StateFileVariable);
            if (!string.IsNullOrEmpty(l_stateFile))
                l_link.OpenDevice(new UFE_USB(l_stateFile));
            string l_mcbPort = Environment.GetEnvironmentVariable(McbStandIn.PortVariable);
            if (!string.IsNullOrEmpty(l_mcbPort))
                McbStandIn.Start(l_mcbPort);

            MethodInfo l_command = x_lib.GetType().GetMethods().FirstOrDefault(m => m.Name == x_args[0] && m.IsDefined(typeof(VisibleFromInterpreterAttribute)));
            if (l_command != null)
            {
                ParameterInfo[] l_parameters = l_command.GetParameters();
                object[] l_values = l_parameters.Select((p, i) => i + 1 < x_args.Length ? Convert.ChangeType(x_args[i + 1], p.ParameterType) : p.DefaultValue).ToArray();
                object l_result;
                try
                {
                    l_result = l_command.Invoke(x_lib, l_values);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                if (l_result != null)
                    Console.WriteLine(l_result);
            }
            else if (File.Exists(x_args[0]))
            {
                ScriptOptions l_options = ScriptOptions.Default
                    .AddReferences(x_lib.GetType().Assembly, typeof(BoardLink).Assembly, typeof(System.IO.Ports.SerialPort).Assembly)
                    .AddImports("System", "System.IO", "System.Threading", x_lib.GetType().Namespace);
                CSharpScript.RunAsync(File.ReadAllText(x_args[0]), l_options, x_lib, x_lib.GetType()).GetAwaiter().GetResult();
            }
            else
                throw new ArgumentException(m_ansError + string.Format("[Unknown command or script file '{0}']", x_args[0]));
        }
    }
}

namespace UFE_PritaRel.Scripting
{
    /// <summary>Thread helpers for scripts: GUI calls go through the link's main thread.</summary>
    public class UFE_Synchronization
    {
        readonly UFE_BaseSynchronization m_owner;

        public UFE_Synchronization(UFE_BaseSynchronization x_owner)
        {
            m_owner = x_owner;
        }

        MainThread MainThread { get { return m_owner.BoardLib?.MainThread ?? Utils.MainThread; } }

        public void GuiCall(Action x_action)
        {
            MainThread.RunOnMainThread(x_action, false);
        }

        public void Sleep(int x_milliseconds, bool x_onMainThread)
        {
            Thread.Sleep(x_milliseconds);
        }

        public void ThreadCall(Action x_action, bool x_showErrors)
        {
            MainThread.ThreadCall(x_action, x_showErrors);
        }
    }

    public abstract class UFE_BaseSynchronization
    {
        protected UFE_BaseSynchronization()
        {
            Sync = new UFE_Synchronization(this);
        }

        public BoardLink BoardLib { get; set; }
        public UFE_Synchronization Sync { get; }
    }
}
