// Stand-in for the host framework's logging (DataIO.Logger): a logger per class that writes each
// line with its level to the console.
using System;
using System.Diagnostics;

namespace DataIO.Logger
{
    /// <summary>
    /// Writes log lines of one class, formatted, with their level.
    /// </summary>
    public class DAIOLogger
    {
        private static readonly object Gate = new object();

        public DAIOLogger(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The class the lines come from.
        /// </summary>
        public string Name { get; }

        public void Info(string format, params object[] args)
        {
            Write("INFO ", format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write("WARN ", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        /// <summary>
        /// A message without arguments is written as it is, so braces in it need no escaping.
        /// </summary>
        private void Write(string level, string format, object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (Gate)
            {
                Console.Out.WriteLine("{0} {1}: {2}", level, Name, text);
            }
        }
    }

    /// <summary>
    /// Hands out the logger of the calling class.
    /// </summary>
    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            var caller = new StackFrame(1, false).GetMethod();
            return new DAIOLogger(caller?.DeclaringType?.Name ?? "Driver");
        }
    }
}
