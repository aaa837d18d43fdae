/*
 * Script host utilities: reading script files, a few app hooks, and Run, which splits a script's
 * text into pieces for an action callback. Comments are stripped first, so commented-out code is
 * never extracted, and then {~n} parameters are filled in. Next, using directives, Import(...)
 * statements and class declarations are cut out and each passed to the action before the remaining
 * body. Cut pieces are blanked with spaces or newlines rather than deleted, which keeps positions
 * in the rest.
 */
using FTPRushCore.Settings;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

namespace FTPRushCore.Scripts
{
    public static class Sys
    {
        public static string ReadFile(string filename)
        {
            try
            {
                // Relative names resolve under the program's scripts folder, and VerifyLocalPath
                // takes the name by ref and may rewrite it before it is opened.
                if (!Rush.IsLocalAbsolutePath(filename))
                {
                    filename = Rush.ProgramLocation + "scripts/" + filename;
                }

                if (!Rush.VerifyLocalPath(ref filename))
                {
                    throw new Exception(string.Format("{0}: {1}", Options.Lang[L.INVALID_LOCAL_PATH], filename));
                }
                using (StreamReader sr = new StreamReader(filename))
                {                    
                    return sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // Every failure, a rejected path included, is logged and turned into an empty
                // string, so callers cannot tell it from an empty file.
                Rush.Log(LogFrom.Script, LogLevel.Error, e.Message);
                return string.Empty;
            }
        }

        public static void Quit()
        {
            Rush.Quit();
        }

        public static int ColorFromRGB(int r, int g, int b)
        {
            return Rush.GuiHelper.ColorFromRGB(r, g, b);
        }

        public static void Run(Func<string, bool> action, string input, List<string> paramList)
        {
            // Parameters are substituted before the usings, imports and classes are cut, so those
            // pieces may contain {~n} placeholders. The action's bool result is ignored.
            ProcessAnnotation(ref input);
            ProcessParam(ref input, paramList);

            List<string> usings = ProcessUsing(ref input);
            foreach(string u in usings)
            {
                action(u);
            }

            List<string> imports = ProcessImport(ref input);
            foreach (string i in imports)
            {
                action(i);
            }

            List<string> classes = ProcessClass(ref input);
            foreach (string c in classes)
            {
                action(c);
            }
               
            action(input);
        }

        public static void Print(ITerminalConsole terminalConsole, string message)
        {
            if (terminalConsole != null)
            {
                terminalConsole.Print(message);
            }
        }

        private static List<string> ProcessUsing(ref string input)
        {
            List<string> result = new List<string>();

            // Each pass takes the first "using " through the next semicolon, and blanking it
            // removes it from later searches. A missing semicolon gives a negative span, and a
            // parenthesis marks a using statement; either one ends the scan, leaving any later
            // directives in the body.
            for (int sIndex = input.IndexOf("using "); sIndex != -1; sIndex = input.IndexOf("using "))
            {
                int eIndex = input.IndexOf(";", sIndex);
                if (eIndex - sIndex <= 0)
                {
                    break;
                }

                string usingStr = input.Substring(sIndex, eIndex - sIndex + 1);

                if (usingStr.IndexOf("(") != -1)
                {
                    break;
                }

                result.Add(usingStr);

                StringBuilder whitespase = new StringBuilder();
                for (int i = 0; i < usingStr.Length; i++)
                {
                    whitespase.Append(" ");
                }

                // Replace blanks every identical occurrence of the text, and the spaces keep its
                // length, so other offsets do not move.
                input = input.Replace(usingStr, whitespase.ToString());
            }

            return result;
        }

        private static List<string> ProcessImport(ref string input)
        {
            List<string> result = new List<string>();

            // Uses the same scheme as ProcessUsing, but a piece must contain both parentheses to
            // count; the first one lacking them ends the scan.
            for (int sIndex = input.IndexOf("Import"); sIndex != -1; sIndex = input.IndexOf("Import"))
            {
                int eIndex = input.IndexOf(";", sIndex);
                if (eIndex - sIndex <= 0)
                {
                    break;
                }

                string usingStr = input.Substring(sIndex, eIndex - sIndex + 1);

                if (usingStr.IndexOf("(") == -1 || usingStr.IndexOf(")") == -1)
                {
                    break;
                }

                result.Add(usingStr);

                StringBuilder whitespase = new StringBuilder();
                for (int i = 0; i < usingStr.Length; i++)
                {
                    whitespase.Append(" ");
                }

                input = input.Replace(usingStr, whitespase.ToString());
            }

            return result;
        }

        private static List<string> ProcessClass(ref string input)
        {
            List<string> result = new List<string>();
            // Matches up to two modifiers, then class, then lazily to the first brace. The
            // balancing group pushes on each "{" and pops on each "}", and the conditional fails
            // while any brace is open, so the match ends at the class's own closing brace.
            string pattern = @"(((internal)|(public)|(private)|(protected)|(sealed)|(abstract)|(static))?[\s\r\n\t]+){0,2}class[\s\S]+?\{((?<brace>\{)|(?<-brace>\})|[^{}])*(?(brace)(?!))\}";

            MatchCollection matches = Regex.Matches(input, pattern);         

            foreach (Match m in matches)
            {
                int cIndex = input.IndexOf(m.Value);

                int line = 0;
                int startOffset = 0;
                StringBuilder newLine = new StringBuilder();

                // Adds one newline per line before the class and records where its line starts, so
                // the extracted piece sits at the same line and column; a class on the fourth line
                // with 8 characters before it gets three newlines and 8 spaces.
                while ((line = input.IndexOf("\n", line) + 1) != 0 && line < cIndex)
                {
                    newLine.Append("\n");
                    startOffset = line;
                }

                StringBuilder whitespace = new StringBuilder();

                for (int i = 0; i < cIndex - startOffset; ++i)
                {
                    whitespace.Append(" ");
                }
                newLine.Append(whitespace.ToString());
                newLine.Append(m.Value);

                result.Add(newLine.ToString());

                line = 0;
                startOffset = 0;

                StringBuilder replaceInput = new StringBuilder();
                whitespace.Clear();

                // The body keeps one newline for each inside the class plus spaces for its last
                // line, so lines after it keep their numbers.
                while ((line = m.Value.IndexOf("\n", line) + 1) != 0)
                {
                    replaceInput.Append("\n");
                    startOffset = line;
                }

                for (int i = 0; i< m.Value.Length - startOffset; ++i)
                {
                    whitespace.Append(" ");
                }

                replaceInput.Append(whitespace);

                input = input.Replace(m.Value, replaceInput.ToString());
            }

            return result;
        }

        private static void ProcessAnnotation(ref string input)
        {
            for (int sIndex = input.IndexOf("/*"); sIndex != -1; sIndex = input.IndexOf("/*"))
            {
                int eIndex = input.IndexOf("*/", sIndex + 2);
                if (eIndex == -1)
                {
                    input = input.Substring(0, sIndex);
                }
                else
                {
                    input = input.Substring(0, sIndex) + input.Substring(eIndex + 2);
                }
            }

            for (int sIndex = input.IndexOf("//"); sIndex != -1; sIndex = input.IndexOf("//", sIndex))
            {
                // a "//" inside a string literal, such as a URL, starts no comment
                int lineStart = input.LastIndexOf("\n", sIndex) + 1;
                // An odd count of unescaped quotes before the "//" on its line means it lies
                // inside a string, so the search moves past it.
                if (Regex.Matches(input.Substring(lineStart, sIndex - lineStart), "(?<!\\\\)\"").Count % 2 == 1)
                {
                    sIndex += 2;
                    continue;
                }

                int eIndex = input.IndexOf("\n", sIndex + 2);
                if (eIndex == -1)
                {
                    input = input.Substring(0, sIndex);
                }
                else
                {
                    // The newline is kept, so removing a line comment never joins two lines.
                    input = input.Substring(0, sIndex) + input.Substring(eIndex);
                }
            }
        }

        private static void ProcessParam(ref string input, List<string> paramList)
        {
            int paramIndex = 0;
            foreach (string param in paramList)
            {
                // Placeholders take the list items in order as raw text; with the one item "a",
                // "f({~0},{~1})" becomes "f(a,{~1})" here and "f(a,null)" after the loop below.
                string paramStr = "{~" + paramIndex + "}";
                input = input.Replace(paramStr, param);
                paramIndex++;
            }

            // Any placeholder left without a value, up to its next "}", becomes null; a "{~" with
            // no later "}" stops the loop.
            for (int sIndex = input.IndexOf("{~"); sIndex != -1; sIndex = input.IndexOf("{~"))
            {
                int eIndex = input.IndexOf("}", sIndex);
                if (eIndex - sIndex <= 0)
                {
                    break;
                }

                string paramStr = input.Substring(sIndex, eIndex - sIndex + 1);
                input = input.Replace(paramStr, "null");
            }
        }
    }
}
