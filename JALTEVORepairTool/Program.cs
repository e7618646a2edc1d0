using System;
using System.Threading;
using System.Windows.Forms;

namespace JALTEVORepairTool
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The patcher waits on this global mutex and will not start while the game or this
            // tool holds it.
            using (Mutex gameMutex = new Mutex(true, string.Format("Global\\{{{0}}}", "JALTEVOApp")))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                RepairToolForm repairToolForm = new RepairToolForm(args);
                if (repairToolForm.isOkToRun)
                {
                    Application.Run(repairToolForm);
                }
            }
        }
    }
}
