/*
 * Starts the updater window on an STA thread, passing the first four command-line arguments in
 * order, so fewer than four arguments throw.
 */
using System;
using System.Windows.Forms;

namespace RenroLix {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new 窗口_自动升级(args[0], args[1], args[2], args[3]));
        }
    }
}
