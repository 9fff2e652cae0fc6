using System;
using System.Windows.Forms;

// Demarrage du programme : la fenetre de l'oscilloscope

namespace oscilloscope {
    static class Program {
        [STAThread]
        static void Main() {
            Application.Run(new Form1());
        }
    }
}
