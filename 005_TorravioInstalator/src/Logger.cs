/*
 * Writes timestamped lines to the console and appends them to a daily file under a relative Logs
 * folder. Any failure while logging is caught and only its message is printed. LogException logs
 * the exception and then each inner exception in turn.
 */
using System;
using System.IO;

namespace Torravio.Instalator;

public static class Logger
{
    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory("Logs");

            string logFile = "Logs/log";
            string addition = DateTime.Today.ToString("yyyy-MM-dd");
            string logFileExtension = ".txt";

            string segment = $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}] {message}\n";

            Console.WriteLine(segment);

            // Produces a name such as Logs/log2024-05-01.txt, resolved against the current
            // directory.
            File.AppendAllText($"{logFile}{addition}{logFileExtension}", segment);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    public static void LogException(Exception exception)
    {
        Log($"Message: {exception.Message}  StackTrace: {exception.StackTrace}");

        if(exception.InnerException != null)
        {
            LogException(exception.InnerException);
        }
    }
}
