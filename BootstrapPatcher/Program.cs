using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PatchUtil;

namespace BootstrapPatcher
{
    static class Program
    {
        [DllImport("USER32.DLL", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            //Prevent the user from running the bootstrap patcher multiple times concurrently
            Mutex mutex = new Mutex(true, "295f2d1885f5b45b682f3b4914a2b2d6", out createdNew);
            // createdNew is false when another process already owns the named mutex, so this copy exits.
            if (!createdNew)
            {
                CustomTextBox.ShowBox("Error", "You already have an instance of the bootstrap patcher running!", "Ok");
                return;
            }

            if (isGameRunning() == true)
            {
                CustomTextBox.ShowBox("Error", "The patcher cannot be run while the game is active.  Please close MechWarrior Online in order to patch.", "Ok");
                return;
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                BootstrapPatcherForm bootstrapPatcherForm = new BootstrapPatcherForm();
                if (bootstrapPatcherForm.ReadyToRun())
                {
                    Application.Run(bootstrapPatcherForm);
                }
            }
            catch (UnauthorizedAccessException)
            {
                //If we were run without admin permission, try to elevate it.
                CustomTextBox.ShowBox("Insufficient permission level, attempting to restart under admin permissions");
                Thread.Sleep(1000);
                ProcessStartInfo psi = new ProcessStartInfo(Assembly.GetEntryAssembly().Location);
                // "runas" asks Windows to start the copy with administrator rights, which shows
                // the UAC prompt.
                psi.Verb = "runas";
                var process = new Process()
                {
                    EnableRaisingEvents = true,
                    StartInfo = psi
                };
                // The elevated copy takes the mutex over, or its own check would see this one.
                mutex.ReleaseMutex();
                process.Start();
                process.WaitForExit();
            }

            // Keeps the mutex reachable until Main ends; without it the GC could collect it early
            // and a second copy could start while this one runs.
            GC.KeepAlive(mutex);
        }

        private static bool isGameRunning()
        {
            try
            {
                //Check to see if a game window titled "MechWarrior Online" exists
                //if so, do not launch.
                IntPtr hwndGame = IntPtr.Zero;
                // Matches on both window class and exact title; a window with a different title is
                // not detected.
                hwndGame = FindWindow("CryENGINE", "MechWarrior Online");
                if (hwndGame != IntPtr.Zero)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Any failure in the lookup counts as the game not running, so patching goes
                // ahead.
                return false;
            }
        }
    }
}
