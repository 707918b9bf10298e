/*
 * Appends one timestamped, semicolon-terminated line per call to log.log in the working directory,
 * creating the file if missing.
 */
using System;
using System.IO;

namespace IDTEST500.Util
{
    class Log
    {
        const string logPath = @".\log.log";
        public static void log(Object input)
        {
            File.AppendAllLines(logPath, new[] { Dateprovider.getActualDate() + ": " + input + ";" });
        }
    }
}
