// Stand-in for the programmer host's SDK: DataIO.Logger.
using System;

namespace DataIO.Logger
{
    /// <summary>
    /// Writes one line per call on standard error.
    /// </summary>
    public class DAIOLogger
    {
        private readonly string _name;

        public DAIOLogger(string name)
        {
            _name = name;
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void Debug(string msg)
        {
            Write("DEBUG", msg, null);
        }

        private void Write(string level, string format, object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Console.Error.WriteLine("{0} {1}: {2}", level, _name, text);
        }
    }

    /// <summary>
    /// Hands out a logger named after the calling class.
    /// </summary>
    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            var type = new System.Diagnostics.StackFrame(1, false).GetMethod()?.DeclaringType;
            return new DAIOLogger(type?.Name ?? "Algo");
        }
    }
}
