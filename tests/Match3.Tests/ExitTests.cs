using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Match3.Tests
{
    /// <summary>
    /// job 6: the program ends. MonoGame runs one game a process, so each way out starts the game
    /// as the README does, in a process and on a virtual display of its own, and a person's keys
    /// come from xdotool
    /// </summary>
    public class ExitTests
    {
        /// <summary>
        /// Each row is one way out, typed after Return. The game must then end by itself.
        /// </summary>
        [Theory]
        [InlineData("Escape")]
        [InlineData("Down Down Down space")]
        [InlineData("space BackSpace Down Down space")]
        public void Exit_EndsTheProgram(string keys)
        {
            // -displayfd 1 makes Xvfb pick a free display and write its number on standard output.
            // Runs side by side then never share a display.
            using (Process display = Run("Xvfb", "-displayfd 1 -screen 0 1280x720x24", null, true))
            {
                string name = ":" + display.StandardOutput.ReadLine();
                Process game = Run("dotnet", Path.Combine(AppContext.BaseDirectory, "Match3.dll"), name, false);
                try
                {
                    // the window is up, then a person presses Enter (Start) and the keys
                    Assert.True(Run("xdotool", "search --sync --onlyvisible --pid " + game.Id, name, false).WaitForExit(30000));
                    // The keys wait 3 seconds after the window shows. Each key is held for 0.1 s,
                    // with 1 s after it. "Escape" gives "sleep 3 keydown Return sleep 0.1 keyup
                    // Return sleep 1 keydown Escape sleep 0.1 keyup Escape sleep 1".
                    string presses = "sleep 3";
                    foreach (string key in ("Return " + keys).Split(' '))
                    {
                        presses += " keydown " + key + " sleep 0.1 keyup " + key + " sleep 1";
                    }
                    Run("xdotool", presses, name, false).WaitForExit();

                    Assert.True(game.WaitForExit(20000), "the game still runs");
                }
                finally
                {
                    // Runs whether or not the asserts held, so neither the game nor Xvfb outlives
                    // the test.
                    game.Kill();
                    display.Kill();
                }
            }
        }

        static Process Run(string command, string arguments, string display, bool readOutput)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, arguments);
            start.RedirectStandardOutput = readOutput;
            if (display != null)
            {
                start.Environment["DISPLAY"] = display;
                // OpenAL Soft's null driver lets the game's music play with no sound device.
                start.Environment["ALSOFT_DRIVERS"] = "null";
                start.Environment["DOTNET_STARTUP_HOOKS"] = Path.Combine(AppContext.BaseDirectory, "VirtualGamepad.dll");
            }
            return Process.Start(start);
        }
    }
}
