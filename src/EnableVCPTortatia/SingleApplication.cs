using System.Threading;
using System.Windows.Forms;


namespace EnableVCPTortatia
{
    /// <summary>
    /// Runs the program's form unless another instance of the program is already running; the named
    /// mutex is held while the form runs.
    /// </summary>
    static class SingleApplication
    {
        public static void Run(Form mainForm)
        {
            bool createdNew;
            using (Mutex mutex = new Mutex(true, "EnableTortatiaVCP", out createdNew))
            {
                if (createdNew)
                {
                    Application.Run(mainForm);
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
