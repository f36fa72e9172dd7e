/*
 * Echoes each message to the console and appends it, with a timestamp, to a per-day text file in a
 * Logs folder under Utils.TempPath. Every failure is caught and printed, so logging never throws
 * to its caller.
 */
using System;
using System.IO;

namespace talnoNor
{
    public class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
            try
            {
                // The date in the name changes daily, so each day's entries go to a separate file.
                string fileName = "log_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt";
                string logDir = Utils.TempPath + @"\Logs";
                Directory.CreateDirectory(logDir);
                using (StreamWriter txtWriter = File.AppendText(logDir + @"\" + fileName))
                {
                    // This calls the private two-argument overload, not this method again.
                    Logger.Log(message, txtWriter);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        private static void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                // Each entry starts a new line with a bracketed timestamp, and the message follows
                // on the same line.
                txtWriter.Write("\n\r[" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "]");
                txtWriter.Write(logMessage);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
