/*
 * A small logger that each class creates with its own type. Every call writes one line with the
 * level and the class name to System.Diagnostics.Trace, so the hosting program decides where the
 * lines end up by adding its trace listeners.
 */
using System;
using System.Diagnostics;

namespace BrataFen
{
    /// <summary>
    /// Журнал сообщений библиотеки, помеченных классом-источником
    /// </summary>
    public class Logger
    {
        private readonly string _source;

        public Logger(Type source)
        {
            _source = source.Name;
        }

        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO", message);

        public void Warning(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {_source}: {message}");
        }
    }
}
