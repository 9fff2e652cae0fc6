/*
 * Runs xUnit tests against the oscilloscope window by reading and driving its controls by name.
 * Each test gets a fresh, shown Form1. Attend pumps the Windows message loop on the test thread,
 * so the form's timers and handlers run while a condition is polled. Acquisition tests first start
 * a Carte, a Python script that announces itself by creating a COM<number> file. Demarre then
 * connects and starts capture, and each new frame is detected by TBfe being written again. The
 * assertions recompute the expected screen values and volts from raw sample counts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace oscilloscope {
    // La carte de doublure (stubs/carte.py) sur la voie COM<numero>, dans le dossier de travail
    sealed class Carte : IDisposable {
        private readonly Process processus;

        public Carte(string numero) {
            // The stale file is deleted first, so the wait below only succeeds once the new script
            // has recreated it.
            File.Delete("COM" + numero);
            // The path climbs four directories from the test assembly's folder to reach
            // stubs/carte.py.
            string script = Path.Combine(Path.GetDirectoryName(typeof(Carte).Assembly.Location), "..", "..", "..", "..", "stubs", "carte.py");
            processus = Process.Start(new ProcessStartInfo("python3", script + " " + numero) { UseShellExecute = false });
            Form1Tests.Attend(() => File.Exists("COM" + numero));
        }

        public void Dispose() {
            // Kill ends the script abruptly, which is how LiaisonPerdueArreteLAcquisition cuts the
            // link while capture is running.
            processus.Kill();
            processus.WaitForExit();
        }
    }

    public class Form1Tests : IDisposable {
        // la fenetre comme Main l'ouvre
        private readonly Form1 fenetre = new Form1();

        public Form1Tests() {
            // The window is shown so that its controls, including the OpenGL screen, get real
            // handles before any test runs.
            fenetre.Show();
        }

        public void Dispose() {
            fenetre.Dispose();
        }

        private T Controle<T>(string nom) where T : Control {
            return (T)fenetre.Controls[nom];
        }

        private Ecran Ecran { get { return Controle<Ecran>("ecran"); } }

        /// <summary>
        /// Polls every 10 ms for up to 5 seconds, calling DoEvents between checks. The final Assert
        /// re-evaluates the condition, so a timeout fails the test rather than passing silently.
        /// </summary>
        internal static void Attend(Func<bool> condition) {
            for (DateTime fin = DateTime.Now.AddSeconds(5); !condition() && DateTime.Now < fin; Thread.Sleep(10)) {
                Application.DoEvents();
            }
            Assert.True(condition());
        }

        private static string Volts(double valeur) {
            // Two decimals under the current culture: 1.25 gives "1.25 V" or "1,25 V", whichever
            // matches the form's own formatting.
            return String.Format("{0:0.00} V", valeur);
        }

        // connexion sur la carte, puis Start ; on attend la premiere trame
        private void Demarre(string numero) {
            Controle<TextBox>("TBcom").Text = numero;
            Controle<Button>("connect").PerformClick();
            Assert.True(Controle<Button>("start").Enabled);
            Assert.Equal("Oscilloscope connecté sur COM" + numero + ".", Controle<Label>("etatOscillo").Text);
            Controle<Button>("start").PerformClick();
            Assert.Equal("Stop", Controle<Button>("start").Text);
            NouvelleTrame();
        }

        private void NouvelleTrame() {
            // TBfe is cleared and then waited on, so returning means the form has rewritten it,
            // which these tests treat as a new frame.
            Controle<TextBox>("TBfe").Text = "";
            Attend(() => Controle<TextBox>("TBfe").Text != "");
        }

        private static void Extremes(float[] voie, double max, double min) {
            // The comparison uses 3 decimal places of precision.
            Assert.Equal(max, voie.Max(), 3);
            Assert.Equal(min, voie.Min(), 3);
        }

        [Fact]
        public void EtatAuDemarrage() {
            Assert.Equal("500mV", Controle<ComboBox>("voltDiv1").Text);
            Assert.Equal("500mV", Controle<ComboBox>("voltDiv2").Text);
            Assert.Equal("2ms", Controle<ComboBox>("timeDiv").Text);
            Assert.Equal("Oscilloscope non connecté.", Controle<Label>("etatOscillo").Text);
            Assert.False(Controle<Button>("start").Enabled);
            Assert.True(Ecran.Voie1Active && Ecran.Voie2Active);
            // Each channel holds 601 samples.
            Assert.Equal(601, Ecran.Voie1.Length);
            Assert.Equal(601, Ecran.Voie2.Length);
        }

        [DllImport("libGL.so.1")] private static extern void glReadBuffer(uint mode);
        [DllImport("libGL.so.1")] private static extern void glReadPixels(int x, int y, int largeur, int hauteur, uint format, uint type, byte[] pixels);

        [Fact]
        public void EcranDessineLaGrille() {
            // le minuteur de l'ecran redessine dans ce fil, ou son contexte OpenGL reste courant
            DateTime fin = DateTime.Now.AddSeconds(0.5);
            // Waiting with Attend rather than Sleep lets the screen's timer fire and redraw on
            // this thread before the pixels are read.
            Attend(() => DateTime.Now > fin);
            int largeur = Ecran.Width, hauteur = Ecran.Height;
            // Each pixel takes 4 bytes, and offset +1 in the index below selects its green byte.
            byte[] rgba = new byte[largeur * hauteur * 4];
            glReadBuffer(0x0405);
            glReadPixels(0, 0, largeur, hauteur, 0x1908, 0x1401, rgba);
            // vert autour de l'abscisse x (0..600), a la hauteur y = 50 (-108..100, depuis le bas)
            int ligne = (50 + 108) * hauteur / 208;
            // Scales x from 0..600 to a pixel column and takes the brightest green of three
            // adjacent columns. For example, with largeur 600, vert(330) checks columns 329 to
            // 331.
            Func<int, int> vert = x => Enumerable.Range(x * largeur / 600 - 1, 3).Max(c => rgba[(ligne * largeur + c) * 4 + 1]);
            Assert.Equal(0, vert(330));
            Assert.InRange(vert(300), 250, 255);
            Assert.InRange(vert(60), 120, 135);
        }

        [Fact]
        public void CasesVoieCachentEtMontrentLesVoies() {
            Controle<CheckBox>("CBvoie1").Checked = false;
            Controle<CheckBox>("CBvoie2").Checked = false;
            // The flags follow the check boxes at once, with no message pumping needed.
            Assert.False(Ecran.Voie1Active || Ecran.Voie2Active);
            Controle<CheckBox>("CBvoie1").Checked = true;
            Assert.True(Ecran.Voie1Active && !Ecran.Voie2Active);
            Controle<CheckBox>("CBvoie2").Checked = true;
            Assert.True(Ecran.Voie2Active);
        }

        [Fact]
        public void AcquisitionRemplitLesDeuxVoies() {
            using (new Carte("6")) {
                Demarre("6");
                // 500mV / div, 0V en bas : sinus de 256 a 768, carre de 128 a 576
                Extremes(Ecran.Voie1, 768 / 5.12 - 100, 256 / 5.12 - 100);
                Extremes(Ecran.Voie2, 576 / 5.12 - 100, 128 / 5.12 - 100);
                // Volts are counts * 5 / 1024, and amplitude is half the swing: (768 - 256) * 5 /
                // 1024 / 2 = 1.25. The mean is (768 + 256) / 2 * 5 / 1024 = 2.5.
                Assert.Equal(Volts(1.25), Controle<TextBox>("TBamplitude1").Text);
                Assert.Equal(Volts(2.5), Controle<TextBox>("TBmoyenne1").Text);
                Assert.Equal(Volts(448 * 5 / 2048.0), Controle<TextBox>("TBamplitude2").Text);
                // 5 periodes de 120 echantillons et un dernier echantillon haut
                Assert.Equal(Volts((300 * 576 + 300 * 128 + 576) * 5 / 1024.0 / 601), Controle<TextBox>("TBmoyenne2").Text);
                Assert.Equal("30", Controle<TextBox>("TBfe").Text);

                Controle<Button>("start").PerformClick();
                Assert.Equal("Start", Controle<Button>("start").Text);
            }
        }

        [Fact]
        public void VoltDivEtReferenceA25V() {
            using (new Carte("6")) {
                Demarre("6");
                Controle<ComboBox>("voltDiv1").SelectedIndex = 4;
                Controle<ComboBox>("voltDiv2").SelectedIndex = 2;
                NouvelleTrame();
                // Index 4 doubles the divisor to 10.24 and index 2 halves it to 2.56, so the
                // traces shrink and grow around the same -100 bottom.
                Extremes(Ecran.Voie1, 768 / 10.24 - 100, 256 / 10.24 - 100);
                Extremes(Ecran.Voie2, 576 / 2.56 - 100, 128 / 2.56 - 100);

                Controle<CheckBox>("CB25").Checked = true;
                Assert.Equal("0V", Controle<Label>("labelMilieu").Text);
                Assert.Equal("", Controle<Label>("labelBas").Text);
                NouvelleTrame();
                // With CB25 checked, 0 V sits mid-screen: 512 counts are subtracted and the -100
                // offset disappears. For example, (768 - 512) / 10.24 = 25 and (128 - 512) / 2.56
                // = -150.
                Extremes(Ecran.Voie1, 256 / 10.24, -256 / 10.24);
                Extremes(Ecran.Voie2, 64 / 2.56, -384 / 2.56);
                Assert.Equal(Volts(0), Controle<TextBox>("TBmoyenne1").Text);
                Assert.Equal(Volts((300 * 576 + 300 * 128 + 576) * 5 / 1024.0 / 601 - 2.5), Controle<TextBox>("TBmoyenne2").Text);
            }
        }

        [Fact]
        public void TempsDivChangeFeEtTrames() {
            using (new Carte("6")) {
                Demarre("6");
                string[] fe = {"120", "60", "30", "12", "6"};
                for (int i = 0; i < fe.Length; i++) {
                    Controle<ComboBox>("timeDiv").SelectedIndex = i;
                    NouvelleTrame();
                    Assert.Equal(fe[i], Controle<TextBox>("TBfe").Text);
                    // le sinus de 500 Hz est a son minimum aux trois quarts de sa periode
                    int periode = int.Parse(fe[i]) * 1000 / 500;
                    Assert.Equal(Ecran.Voie1.Min(), Ecran.Voie1[periode * 3 / 4]);
                }
            }
        }

        [Fact]
        public void ConnexionSansPortLaisseStartInactif() {
            // No script is started for these numbers, so the connection must fail, including with
            // an empty port number.
            foreach (string numero in new[] {"99", ""}) {
                Controle<TextBox>("TBcom").Text = numero;
                Controle<Button>("connect").PerformClick();
                Assert.False(Controle<Button>("start").Enabled);
                Assert.Equal("Échec de la connexion sur COM" + numero + ".", Controle<Label>("etatOscillo").Text);
            }
        }

        [Fact]
        public void LiaisonPerdueArreteLAcquisition() {
            using (new Carte("7")) {
                Demarre("7");
            }
            Attend(() => Controle<Label>("etatOscillo").Text == "Liaison avec l'oscilloscope perdue.");
            Assert.Equal("Start", Controle<Button>("start").Text);
        }
    }
}
