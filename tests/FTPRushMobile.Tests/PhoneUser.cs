using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FTPRushMobile.Host;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPRushMobile.Tests
{
    /// <summary>
    /// The app, started once by the host's start code, and a user typing the host's commands
    /// </summary>
    public static class PhoneUser
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "ftprush-app-tests-" + Guid.NewGuid().ToString("N")) + "/";
        public static readonly StringWriter Output = new StringWriter();
        private static readonly Lazy<Commands> _commands = new Lazy<Commands>(() =>
        {
            Program.Start(DataFolder, Output);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(DataFolder, true);
            return new Commands(Output);
        });

        public static App App => Program.App;
        public static string Storage => DataFolder + "storage/";

        /// <summary>
        /// Types the commands; returns the screen printed after the last one
        /// </summary>
        public static string Do(params string[] lines)
        {
            var commands = _commands.Value;
            foreach (string line in lines)
            {
                Output.GetStringBuilder().Clear();
                commands.Execute(line);
                Assert.DoesNotContain("error:", Output.ToString());
            }
            return Output.ToString();
        }

        /// <summary>
        /// The screen the host shows now
        /// </summary>
        public static string Screen()
        {
            _ = _commands.Value;
            return string.Join("\n", UiThread.Invoke(() => Commands.Screen().ToList()));
        }

        /// <summary>
        /// The app started again as another program on the same phone: what it shows after the commands
        /// </summary>
        public static string Restart(params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(DataFolder);
            using var process = Process.Start(start);
            foreach (string line in lines.Append("quit"))
                process.StandardInput.WriteLine(line);
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }

        /// <summary>
        /// Back to the servers tab with no popup
        /// </summary>
        public static void Home()
        {
            _ = _commands.Value;
            while (Phone.TopScreen is not TabbedPage)
                Phone.PressBack();
            Do("tab 0");
        }
    }
}
