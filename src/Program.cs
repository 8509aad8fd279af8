/*
 * Runs Form1 on an STA thread until the window closes.
 */
using System;
using System.Windows.Forms;

namespace NorleVik {
    static class Program {
        [STAThread]
        internal static void Main() {
            Application.Run(new Form1());
        }
    }
}
