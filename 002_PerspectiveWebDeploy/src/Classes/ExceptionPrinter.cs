/*
 * Shows a message in a modal box and, when asked, kills the current process once the user closes
 * it.
 */
using System.Diagnostics;
using System.Windows;

namespace Perspective.WebDeploy.Classes
{
    static class ExceptionPrinter
    {
        public static void PrintAndMaybeCrash(string message, bool shouldCrash)
        {
            MessageBox.Show(message);

            if (shouldCrash)
            {
                // Kill ends the process without unwinding, so no catch or finally block further up
                // the caller's stack runs.
                Process.GetCurrentProcess().Kill();
            }
        }
    }
}
