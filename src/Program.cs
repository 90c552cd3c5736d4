/*
 * Runs UpdateForm on an STA thread until that form closes.
 */
using System;
using System.Windows.Forms;

namespace Renvizo.Updater {
    static class Program {
        [STAThread]
        static void Main() {
            Application.Run(new UpdateForm());
        }
    }
}
