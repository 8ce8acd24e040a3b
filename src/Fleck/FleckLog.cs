/*
 * Static logging hub: Warn, Error, Debug and Info all route through the replaceable LogAction
 * delegate. By default that delegate prints time, level, message and exception to the console when
 * the level is at or above Level.
 */
using System;

namespace Fleck
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class FleckLog
    {
          public static LogLevel Level = LogLevel.Info;
            /// <summary>
            /// The Level check lives inside this default lambda, so a replacement delegate receives
            /// every message and must filter by itself.
            /// </summary>
            public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => {
            if(level >= Level) Console.WriteLine("{0} [{1}] {2} {3}", DateTime.Now, level, message, ex);
        };

        public static void Warn(string message, Exception ex = null) {
            LogAction(LogLevel.Warn, message, ex);
        }

        public static void Error(string message, Exception ex = null) {
            LogAction(LogLevel.Error, message, ex);
        }

        public static void Debug(string message, Exception ex = null) {
            LogAction(LogLevel.Debug, message, ex);
        }

        public static void Info(string message, Exception ex = null) {
            LogAction(LogLevel.Info, message, ex);
        }
    }
}
