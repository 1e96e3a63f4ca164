/*
 * Stand-in for the outside framework's user prompts and main-thread dispatch (PritaRel.Tools).
 * UserInput.Show goes to UserInput.Current: by default the console prompt below, which prints the
 * message and reads the answer from standard input; the front end puts its GTK dialog there.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace PritaRel.Tools
{
    public enum UserInputChoices { Ok, OkCancel, YesNo, YesNoCancel }
    public enum UserInputResponse { None, Ok, Cancel, Yes, No }
    public enum MessageSeverity { Info, Good, Warning, Error }

    public interface IUserInput
    {
        UserInputResponse Show(string x_message, string x_title, UserInputChoices x_choices = UserInputChoices.OkCancel, UserInputResponse x_default = UserInputResponse.Ok, MessageSeverity x_severity = MessageSeverity.Info);
        UserInputResponse Show(string x_message, string x_title, MessageSeverity x_severity);
    }

    public static class UserInput
    {
        public static IUserInput Current = new ConsoleUserInput();

        public static UserInputResponse Show(string x_message, string x_title, UserInputChoices x_choices = UserInputChoices.OkCancel, UserInputResponse x_default = UserInputResponse.Ok, MessageSeverity x_severity = MessageSeverity.Info)
        {
            return Current.Show(x_message, x_title, x_choices, x_default, x_severity);
        }

        public static UserInputResponse Show(string x_message, string x_title, MessageSeverity x_severity)
        {
            return Current.Show(x_message, x_title, x_severity);
        }
    }

    /// <summary>
    /// Prints "[title] message"; with a choice it reads one line: its first letter picks the answer
    /// (o, c, y, n), an empty line or the end of the input takes the default.
    /// </summary>
    public class ConsoleUserInput : IUserInput
    {
        public UserInputResponse Show(string x_message, string x_title, UserInputChoices x_choices = UserInputChoices.OkCancel, UserInputResponse x_default = UserInputResponse.Ok, MessageSeverity x_severity = MessageSeverity.Info)
        {
            Console.WriteLine("[{0}] {1}", x_title, x_message);
            if (x_choices == UserInputChoices.Ok)
                return UserInputResponse.Ok;
            Console.Write("{0} (default {1}) ? ", x_choices, x_default);
            string l_answer = Console.ReadLine();
            Console.WriteLine();
            if (string.IsNullOrWhiteSpace(l_answer))
                return x_default;
            switch (char.ToLower(l_answer.Trim()[0]))
            {
                case 'o': return UserInputResponse.Ok;
                case 'y': return UserInputResponse.Yes;
                case 'n': return UserInputResponse.No;
                default: return UserInputResponse.Cancel;
            }
        }

        public UserInputResponse Show(string x_message, string x_title, MessageSeverity x_severity)
        {
            return Show(x_message, x_title, UserInputChoices.Ok, UserInputResponse.Ok, x_severity);
        }
    }

    /// <summary>
    /// Runs actions on the thread that created it, through that thread's SynchronizationContext
    /// (the GLib main loop in the front end). Without one (the console) the action runs on the
    /// calling thread, one at a time.
    /// </summary>
    public class MainThread
    {
        readonly Thread m_thread = Thread.CurrentThread;
        readonly SynchronizationContext m_context = SynchronizationContext.Current;
        readonly object m_lock = new object();

        public void RunOnMainThread(Action x_action, bool x_asynchronous)
        {
            if (m_context == null || Thread.CurrentThread == m_thread)
            {
                if (x_asynchronous && m_context == null)
                    ThreadCall(x_action, true);
                else
                    lock (m_lock) x_action();
            }
            else if (x_asynchronous)
                m_context.Post(_ => x_action(), null);
            else
            {
                Exception l_error = null;
                m_context.Send(_ => { try { x_action(); } catch (Exception e) { l_error = e; } }, null);
                if (l_error != null)
                    ExceptionDispatchInfo.Capture(l_error).Throw();
            }
        }

        /// <summary>Runs the action on a new foreground thread; errors are shown when asked.</summary>
        public void ThreadCall(Action x_action, bool x_showErrors, ThreadPriority x_priority = ThreadPriority.Normal)
        {
            Thread l_thread = new Thread(() =>
            {
                try
                {
                    x_action();
                }
                catch (Exception e)
                {
                    if (!x_showErrors)
                        throw;
                    UserInput.Show(e.Message, "Error", MessageSeverity.Error);
                }
            });
            l_thread.Priority = x_priority;
            l_thread.Start();
        }
    }

    public static class Utils
    {
        public static readonly MainThread MainThread = new MainThread();

        public static void RunOnMainThread(Action x_action)
        {
            MainThread.RunOnMainThread(x_action, false);
        }

        public static string ExceptionToString(Exception x_exception)
        {
            return x_exception.ToString();
        }
    }
}
