using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Works windows as a person would, through xdotool: Mono gives each control an X window named
    /// after its text. A window that has just appeared is given a moment before it is worked.
    /// </summary>
    public static class Screen
    {
        /// <summary>
        /// Waits for a visible window whose name matches the pattern and gives its id; failure
        /// says, when not null, why waiting longer is no use.
        /// </summary>
        public static string WaitForWindow(string namePattern, Func<string> failure = null)
        {
            failure = failure ?? (() => null);
            for (int i = 0; i < 150 && failure() == null; i++)
            {
                string id = Xdotool("search --onlyvisible --name \"" + namePattern + "\"").Split('\n').FirstOrDefault(line => line.Length > 0);
                if (id != null)
                {
                    return id;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("No window '" + namePattern + "'. " + failure());
        }

        public static void Click(string controlText, Func<string> failure = null)
        {
            Thread.Sleep(300);
            Xdotool("mousemove --window " + WaitForWindow("^" + controlText + "$", failure) + " 4 4 click 1");
        }

        public static void PressEnter(string windowPattern, Func<string> failure = null)
        {
            Xdotool("windowfocus --sync " + WaitForWindow(windowPattern, failure) + " key Return");
        }

        /// <summary>
        /// Types to the window that has the focus, e.g. "Down Return".
        /// </summary>
        public static void Keys(string keys)
        {
            Thread.Sleep(500);
            Xdotool("key --delay 200 " + keys);
        }

        static string Xdotool(string arguments)
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string text = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return text;
            }
        }
    }
}
