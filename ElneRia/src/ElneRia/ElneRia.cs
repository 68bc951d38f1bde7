using System;
using Controller;

namespace ElneRia
{
    class ElneRia
    {
        /// The main entry point for the application.
        [STAThread]
        public static void Main()
        {
            // Runs on this thread, which the STAThread attribute makes single-threaded apartment.
            FenvoVo.Main();
        }
    }
}
