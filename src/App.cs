using System;
using System.Windows;

namespace RensaTo
{
    /// <summary>
    /// Starts the program with its main window; the process ends when that window closes, since
    /// the progress windows only hide.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new MainWindow());
        }
    }
}
