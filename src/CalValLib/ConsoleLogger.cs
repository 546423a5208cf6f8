/*
 * Prints Logger messages to the console. Each constructor subscribes to Logger.WriteMessage, and
 * only messages at or above the filter level are written, Info by default. Each message is written
 * with or without a newline as requested.
 */
using System;

namespace CalValLib
{
    public class ConsoleLogger {
        private LogLevel filter = LogLevel.Info;

        public ConsoleLogger() {
            Logger.WriteMessage += LogToConsole;
        }

        public ConsoleLogger(LogLevel filter) {
            this.filter = filter;
            Logger.WriteMessage += LogToConsole;
        }

        private void LogToConsole(LogLevel level, string msg, bool newline) {
            if (level >= filter)
            {
                if(newline)
                {
                    Console.WriteLine(msg);
                }
                else
                {
                    Console.Write(msg);
                }
            }
        }
    }
}
