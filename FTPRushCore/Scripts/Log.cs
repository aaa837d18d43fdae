/*
 * Sends script log messages to Rush.Log tagged LogFrom.Script, with one pair of overloads for each
 * level: Status, Error, Command and Response. The format overloads run string.Format through
 * FormatMessage first. A single string binds to the plain overloads, which pass the text through
 * untouched, so braces in a plain message are not interpreted.
 */
using System;

namespace FTPRushCore.Scripts
{
    public static class Log
    {
        private static string FormatMessage(string format, params object[] args)
        {
            try
            {
                // A malformed format string, a null format or too few arguments makes
                // string.Format throw. The exception's message is logged in place of the text, so
                // formatting never throws out of a logging call; for example, Status("{1}", "a")
                // logs the FormatException message.
                return string.Format(format, args);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static void Status(string format, params object[] args)
        {
            var text = FormatMessage(format, args);
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Status, text);
        }

        public static void Status(string message)
        {
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Status, message);
        }

        public static void Error(string format, params object[] args)
        {
            var text = FormatMessage(format, args);
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Error, text);
        }

        public static void Error(string message)
        {
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Error, message);
        }

        public static void Command(string format, params object[] args)
        {
            var text = FormatMessage(format, args);
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Command, text);
        }

        public static void Command(string message)
        {
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Command, message);
        }

        public static void Response(string format, params object[] args)
        {
            var text = FormatMessage(format, args);
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Response, text);
        }

        public static void Response(string message)
        {
            Rush.Log(LogFrom.Script, FTPRushCore.LogLevel.Response, message);
        }
    }
}
