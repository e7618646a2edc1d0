/*
 * Runs the patcher only when a launcher starts it with the single argument "patch" and the process
 * can own two named global mutexes. The first mutex is held by the game and its repair tool while
 * they run. It is taken and then released at once, so it only checks that neither is running. The
 * second mutex is named after this assembly's GUID and is held while the patcher window runs, so a
 * second patcher times out. A crash in the UI is written to a log file instead of being shown.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using PatchUtil;

namespace Patcher
{
    static class Program
    {
        static GamePatcherForm m_patcherUI;

        [STAThread]
        static void Main(string[] a_args)
        {
			// The game (and repair tool) hold this global mutex while running; make sure they're closed first.
			string gameGuidGlobal = string.Format("Global\\{{{0}}}", "JALTEVOApp");
			// Created with initialOwner false, so it is owned only if WaitOne succeeds within 5
			// seconds.
			using (System.Threading.Mutex gameMutex = new Mutex(false, gameGuidGlobal))
			{
				// Give everyone authorization...
				MutexAccessRule gameRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
					MutexRights.FullControl, AccessControlType.Allow);
				MutexSecurity gameSecuritySettings = new MutexSecurity();
				gameSecuritySettings.AddAccessRule(gameRule);
				try
				{
					// Everyone gets full control so processes under other accounts can open the
					// same named mutex.
					gameMutex.SetAccessControl(gameSecuritySettings);
				}
				catch (PlatformNotSupportedException)
				{
					// Mono has no access control for mutexes; the rule only matters to other
					// accounts on Windows.
				}

				bool hasGameHandle = false;
				try
				{
					try
					{
						hasGameHandle = gameMutex.WaitOne(5000, false);
						if (hasGameHandle == false)
							throw new TimeoutException("Timeout waiting for exclusive access");
					}
					catch (AbandonedMutexException)
					{
						// An abandoned mutex means the last owner exited without releasing it, and
						// the wait still grants ownership.
						hasGameHandle = true;
					}
				}
				catch (Exception)
				{
					// A timeout or any other failure of the wait ends Main before the patcher
					// mutex is touched.
					MessageBox.Show("There's an instance of the game running.  The patcher cannot be started while MechWarrior Online game (or repair tool) is running.", "Error");
					return;
				}
				finally
				{
					// ReleaseMutex on a mutex this thread does not own throws, so it runs only
					// after a successful wait.
					if (hasGameHandle)
						gameMutex.ReleaseMutex();
				}
			}

			{
				// GetValue(0) requires the assembly to carry a GuidAttribute, or it throws.
				String appGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();
				string appGuidGlobal = string.Format("Global\\{{{0}}}", appGuid);
				using (System.Threading.Mutex exclusivityMutex = new Mutex(false, appGuidGlobal))
				{
					// Give everyone authorization...
					MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
						MutexRights.FullControl, AccessControlType.Allow);
					MutexSecurity securitySettings = new MutexSecurity();
					securitySettings.AddAccessRule(rule);
					try
					{
						exclusivityMutex.SetAccessControl(securitySettings);
					}
					catch (PlatformNotSupportedException)
					{
						// As above: not supported by Mono.
					}

					bool hasHandle = false;
					try  // ...seize the app single instance handle...
					{
						try
						{
							// Ownership is kept across Application.Run below and released only in
							// the finally block.
							hasHandle = exclusivityMutex.WaitOne(5000, false);
							if (hasHandle == false)
								throw new TimeoutException("Timeout waiting for exclusive access");
						}
						catch (AbandonedMutexException)
						{
							hasHandle = true;
						}

						if (a_args.Length == 1 && a_args[0] == "patch")
						{
							
							// Start the app
							try
							{
								// Both flags are always passed to the form as false.
								bool bResetTempFolder = false;
								bool bFaultyPatchNo = false;

								Application.EnableVisualStyles();
								Application.SetCompatibleTextRenderingDefault(false);
								m_patcherUI = new GamePatcherForm(bResetTempFolder, bFaultyPatchNo);

								// The form decides whether patching may start, and if it returns
								// false Main exits without a window.
								if (m_patcherUI.IsOkToStart())
								{
									Application.Run(m_patcherUI);
								}
							}
							catch (Exception ex)
							{
								// UI exceptions are logged and swallowed, so the outer catch never
								// reports them as a running instance.
								logCrash(ex);
							}
						}
						else
						{
							CustomTextBox.ShowBox("Error", "JALTEVOPatcher.exe cannot be run directly.  Please use MechWarriorOnline.exe.", "Ok");
						}

					}
					catch (Exception)
					{
						MessageBox.Show("There's already an instance of the patcher running!", "Error");
					}

					finally
					{
						if (hasHandle)
							exclusivityMutex.ReleaseMutex();
					}

				}


			}

        }

		private static bool NeedsElevation(string a_assemblyLocation)
		{
			// The check is a case-sensitive substring match on the path.
			if (a_assemblyLocation.Contains("Program Files"))
				return true;

			return false;

		}

		public static bool IsElevated
		{
			get
			{
				return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
		}

		private static void logCrash(Exception ex)
		{
			// ToFileTimeUtc gives a distinct file name per crash; the PatcherLogs folder is made
			// if it is missing.
			string path = Directory.GetCurrentDirectory() + "\\PatcherLogs\\" + "crashLog_" + DateTime.Now.ToFileTimeUtc() + ".txt";
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			StreamWriter sw = File.AppendText(path);
			
			sw.WriteLine("Caught an exception somewhere in the patcher.  Closing down...");
			sw.WriteLine("Exception messages:");
			sw.WriteLine("-------------------");

			// Each nested exception gets one more dash, so the outer message has none, its inner
			// has "-" and the next has "--".
			int prefix = 0;
			Exception exChain = ex;
			while (exChain != null)
			{
				string prefixString = "";
				for (int i = 0; i < prefix; i++)
					prefixString = prefixString + "-";

				// Message
				sw.WriteLine(prefixString + exChain.Message);

				exChain = exChain.InnerException;
				prefix++;
			}
			sw.WriteLine("--------------------------");
			// ToString adds exception types and stack traces after the plain messages.
			sw.WriteLine("+" + ex.ToString());
			sw.Close();
		}

		private static void log(string entry)
		{
		}
    }
}
