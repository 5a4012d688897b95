using System.Runtime.InteropServices;

namespace Bootstrapper
{
    public class ConsoleHelper
    {
        static bool Attached = false;
        private const int ATTACH_TO_PARENT_PROCESS = -1;

        public ConsoleHelper()
        {
            if (Attached == false)
            {
                // Attaching to the parent's console is tried first. A new console is allocated
                // only if that fails.
                if (!AttachConsole(ATTACH_TO_PARENT_PROCESS))
                {
                    // Set only when AllocConsole succeeds, so the finalizer frees only a console
                    // this class allocated. The flag is static and shared by every instance.
                    Attached = AllocConsole();
                }
            }
        }

        ~ConsoleHelper()
        {
            if (Attached)
            {
                FreeConsole();
                Attached = false;
            }
        }

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();
    }
}
