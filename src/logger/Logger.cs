using System;
using System.Diagnostics;

namespace com.gallavik.csbox.logger
{
    /// <summary>
    /// Writes each line, with the time, the level and the logger's name, to the trace listeners.
    /// </summary>
    class Logger
    {
        private readonly String name;

        private Logger(String name)
        {
            this.name = name;
        }

        public static Logger getLogger(String name)
        {
            return new Logger(name);
        }

        public void info(String format, params Object[] args)
        {
            write("INFO", format, args);
        }

        public void debug(String format, params Object[] args)
        {
            write("DEBUG", format, args);
        }

        private void write(String level, String format, Object[] args)
        {
            Trace.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}",
                DateTime.Now, level, name, String.Format(format, args)));
        }
    }
}
