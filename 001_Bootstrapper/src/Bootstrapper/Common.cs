using System.Diagnostics;

namespace Bootstrapper
{
    class Common
    {
        /// <summary>
        /// True when at least one process with this name is running.
        /// </summary>
        public static bool DetectRunningExectuable(string exectuableName)
        {
            if (Process.GetProcessesByName(exectuableName).Length == 0)
            {
                return false;
            }

            return true;
        }
    }
}
