/*
 * Reports whether at least one running process has the given name, as matched by
 * Process.GetProcessesByName.
 */
using System.Diagnostics;

namespace Bootstrapper
{
    class Common
    {
        public static bool DetectRunningExecutable(string executableName)
        {
            if (Process.GetProcessesByName(executableName).Length == 0)
            {
                return false;
            }

            return true;
        }
    }
}
