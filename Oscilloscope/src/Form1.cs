/*
 * Drives a two-channel oscilloscope window fed over a serial link. Connect opens the COM port
 * typed in TBcom and enables Start, which toggles an 80 ms timer. Each tick sends the chosen
 * time-division index as one byte and reads a 2404-byte frame; afficheVoie then turns each half
 * into the float arrays of ecran plus amplitude and mean text. The combo and checkbox handlers
 * only update fields, ecran flags or labels that the next tick reads, so a setting takes effect on
 * the following frame. A link error stops the timer through arretAcquisition.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

// Fenêtre graphique avec le Scope

namespace oscilloscope {
    public partial class Form1 : System.Windows.Forms.Form {
    private System.Windows.Forms.Button start;
    private Ecran ecran;
    private System.Windows.Forms.Timer timer;
    /// <summary>
    /// Created on components, so disposing the form disposes the port with it; 115200 baud, and
    /// each Read call waits at most 500 ms.
    /// </summary>
    private System.IO.Ports.SerialPort portSerie;

    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.CheckBox CBvoie1;
    private System.Windows.Forms.TextBox TBamplitude1;
    private System.Windows.Forms.TextBox TBmoyenne1;
    private System.Windows.Forms.TextBox TBmoyenne2;
    private System.Windows.Forms.TextBox TBamplitude2;
    private System.Windows.Forms.CheckBox CBvoie2;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.ComboBox voltDiv1;
    private System.Windows.Forms.ComboBox voltDiv2;
    private System.Windows.Forms.ComboBox timeDiv;
    private System.Windows.Forms.Button connect;
    private System.Windows.Forms.Label etatOscillo;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.TextBox TBfe;
    private System.Windows.Forms.TextBox TBcom;
    private System.Windows.Forms.CheckBox CB25;
    private System.Windows.Forms.Label labelMilieu;
    private System.Windows.Forms.Label labelBas;
    private System.Windows.Forms.Label label7;

    /// <summary>
    /// Divisor from raw 10-bit counts to screen units for channel 1, not a voltage; 5.12 matches
    /// index 3 (500mV) of voltDiv1.
    /// </summary>
    public float voltDivision1;    // En valeur de volts
    public float voltDivision2;
    /// <summary>
    /// Sent to the board as the one-byte frame request and used as the index into tempsDivision.
    /// </summary>
    public int timeDivision;   // En index des ComboBox

    // Temps / div en ms, dans l'ordre de la ComboBox : 60 echantillons par division
    private static readonly float[] tempsDivision = {0.5f, 1, 2, 5, 10};

    public Form1() {
        bool initialise = false;
        try {
            InitializeComponent();
            voltDivision1 = 5.12f;
            voltDivision2 = 5.12f;
            timeDivision = 2;
            // Default values
            voltDiv1.SelectedIndex = 3;
            voltDiv2.SelectedIndex = 3;
            timeDiv.SelectedIndex = 2;
            initialise = true;
        } finally {
            // If InitializeComponent or a selection handler throws, the partly built form is
            // disposed before the exception propagates.
            if (!initialise) {
                base.Dispose(true);
            }
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
        try {

            // The container owns timer and portSerie, so this stops the timer and releases the
            // port.
            if (components != null) {
                components.Dispose();
            }
        } finally {
            base.Dispose(disposing);
        }
        } else base.Dispose(disposing);
    }

    private void InitializeComponent() {
        components = new System.ComponentModel.Container();
        start = new System.Windows.Forms.Button();
        ecran = new Ecran();
        timer = new System.Windows.Forms.Timer(components);
        portSerie = new System.IO.Ports.SerialPort(components);
        CBvoie1 = new System.Windows.Forms.CheckBox();
        TBamplitude1 = new System.Windows.Forms.TextBox();
        TBmoyenne1 = new System.Windows.Forms.TextBox();
        TBmoyenne2 = new System.Windows.Forms.TextBox();
        TBamplitude2 = new System.Windows.Forms.TextBox();
        CBvoie2 = new System.Windows.Forms.CheckBox();
        label1 = new System.Windows.Forms.Label();
        label2 = new System.Windows.Forms.Label();
        label4 = new System.Windows.Forms.Label();
        label5 = new System.Windows.Forms.Label();
        voltDiv1 = new System.Windows.Forms.ComboBox();
        voltDiv2 = new System.Windows.Forms.ComboBox();
        timeDiv = new System.Windows.Forms.ComboBox();
        connect = new System.Windows.Forms.Button();
        etatOscillo = new System.Windows.Forms.Label();
        label6 = new System.Windows.Forms.Label();
        TBfe = new System.Windows.Forms.TextBox();
        TBcom = new System.Windows.Forms.TextBox();
        label7 = new System.Windows.Forms.Label();
        CB25 = new System.Windows.Forms.CheckBox();
        labelMilieu = new System.Windows.Forms.Label();
        labelBas = new System.Windows.Forms.Label();
        SuspendLayout();
        // Spécifications générales de la fenetre ...
        start.Enabled = false;
        start.Location = new System.Drawing.Point(785, 20);
        start.Name = "start";
        start.Size = new System.Drawing.Size(75, 23);
        start.TabIndex = 0;
        start.Text = "Start";
        start.UseVisualStyleBackColor = true;
        start.Click += new System.EventHandler(clicStart);
        ecran.Location = new System.Drawing.Point(67, 49);
        ecran.Name = "ecran";
        ecran.Size = new System.Drawing.Size(600, 600);
        ecran.TabIndex = 1;
        ecran.Text = "ecran";

        timer.Interval = 80;
        timer.Tick += new System.EventHandler(tickTimer);

        // Liaison serie avec la carte d'acquisition (8N1)
        portSerie.BaudRate = 115200;
        portSerie.ReadTimeout = 500;

        // Case a cocher permettant de choisir les voies
        CBvoie1.AutoSize = true;
        CBvoie1.Checked = true;
        CBvoie1.CheckState = System.Windows.Forms.CheckState.Checked;
        CBvoie1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Bold)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        CBvoie1.Location = new System.Drawing.Point(788, 89);
        CBvoie1.Name = "CBvoie1";
        CBvoie1.Size = new System.Drawing.Size(71, 20);
        CBvoie1.TabIndex = 3;
        CBvoie1.Text = "Voie 1";
        CBvoie1.UseVisualStyleBackColor = true;
        CBvoie1.CheckedChanged += new System.EventHandler(clicTB1);

        // Text box affichant les données du scope voie 1
        TBamplitude1.Location = new System.Drawing.Point(788, 140);
        TBamplitude1.Name = "TBamplitude1";
        TBamplitude1.Size = new System.Drawing.Size(71, 20);
        TBamplitude1.TabIndex = 4;

        TBmoyenne1.Location = new System.Drawing.Point(788, 193);
        TBmoyenne1.Name = "TBmoyenne1";
        TBmoyenne1.Size = new System.Drawing.Size(71, 20);
        TBmoyenne1.TabIndex = 6;


        TBmoyenne2.Location = new System.Drawing.Point(903, 193);
        TBmoyenne2.Name = "TBmoyenne2";
        TBmoyenne2.Size = new System.Drawing.Size(71, 20);
        TBmoyenne2.TabIndex = 10;

        TBamplitude2.Location = new System.Drawing.Point(903, 140);
        TBamplitude2.Name = "TBamplitude2";
        TBamplitude2.Size = new System.Drawing.Size(71, 20);
        TBamplitude2.TabIndex = 8;

        // Case a cocher voie 2
        CBvoie2.AutoSize = true;
        CBvoie2.Checked = true;
        CBvoie2.CheckState = System.Windows.Forms.CheckState.Checked;
        CBvoie2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Bold)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        CBvoie2.Location = new System.Drawing.Point(903, 89);
        CBvoie2.Name = "CBvoie2";
        CBvoie2.Size = new System.Drawing.Size(71, 20);
        CBvoie2.TabIndex = 7;
        CBvoie2.Text = "Voie 2";
        CBvoie2.UseVisualStyleBackColor = true;
        CBvoie2.CheckedChanged += new System.EventHandler(clicTB2);

        // Label pour text box amplitude
        label1.AutoSize = true;
        label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Regular)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        label1.Location = new System.Drawing.Point(698, 140);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(62, 15);
        label1.TabIndex = 11;
        label1.Text = "Amplitude";

        // Label pour text box moyenne
        label2.AutoSize = true;
        label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Regular)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        label2.Location = new System.Drawing.Point(698, 194);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(58, 15);
        label2.TabIndex = 12;
        label2.Text = "Moyenne";

        // label volt / div
        label4.AutoSize = true;
        label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Regular)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        label4.Location = new System.Drawing.Point(698, 250);
        label4.Name = "label4";
        label4.Size = new System.Drawing.Size(53, 15);
        label4.TabIndex = 17;
        label4.Text = "Volt / Div";

        // label temps / div
        label5.AutoSize = true;
        label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Regular)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        label5.Location = new System.Drawing.Point(698, 299);
        label5.Name = "label5";
        label5.Size = new System.Drawing.Size(71, 15);
        label5.TabIndex = 18;
        label5.Text = "Temps / Div";

        // combobox des volts / div voie 1
        voltDiv1.FormattingEnabled = true;
        voltDiv1.Items.AddRange(new object[] {"50mV", "100mV", "250mV", "500mV", "1V"});
        voltDiv1.Location = new System.Drawing.Point(788, 244);
        voltDiv1.Name = "voltDiv1";
        voltDiv1.Size = new System.Drawing.Size(71, 21);
        voltDiv1.TabIndex = 19;
        voltDiv1.SelectedIndexChanged += new System.EventHandler(changeSelectedVolt);

        // combobox des volts / div voie 2
        voltDiv2.FormattingEnabled = true;
        voltDiv2.Items.AddRange(new object[] {"50mV", "100mV", "250mV", "500mV", "1V"});
        voltDiv2.Location = new System.Drawing.Point(903, 244);
        voltDiv2.Name = "voltDiv2";
        voltDiv2.Size = new System.Drawing.Size(71, 21);
        voltDiv2.TabIndex = 20;
        voltDiv2.SelectedIndexChanged += new System.EventHandler(changeSelectedVolt);

        // combobox des temps / div
        timeDiv.FormattingEnabled = true;
        timeDiv.Items.AddRange(new object[] {"500us", "1ms", "2ms", "5ms", "10ms"});
        timeDiv.Location = new System.Drawing.Point(788, 293);
        timeDiv.Name = "timeDiv";
        timeDiv.Size = new System.Drawing.Size(71, 21);
        timeDiv.TabIndex = 21;
        timeDiv.SelectedIndexChanged += new System.EventHandler(changeSelectedTime);

        // Bouton pour se connecter a la carte
        connect.Location = new System.Drawing.Point(578, 17);
        connect.Name = "connect";
        connect.Size = new System.Drawing.Size(86, 22);
        connect.TabIndex = 22;
        connect.Text = "Connect";
        connect.UseVisualStyleBackColor = true;
        connect.Click += new System.EventHandler(clicConnect);

        // label etat de l'oscillo
        etatOscillo.AutoSize = true;
        etatOscillo.Location = new System.Drawing.Point(294, 22);
        etatOscillo.Name = "etatOscillo";
        etatOscillo.Size = new System.Drawing.Size(139, 13);
        etatOscillo.TabIndex = 23;
        etatOscillo.Text = "Oscilloscope non connecté.";

        // label Fe
        label6.AutoSize = true;
        label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Regular)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        label6.Location = new System.Drawing.Point(698, 352);
        label6.Name = "label6";
        label6.Size = new System.Drawing.Size(54, 15);
        label6.TabIndex = 24;
        label6.Text = "Fe (kHZ)";

        // Valeur Fe
        TBfe.Location = new System.Drawing.Point(788, 347);
        TBfe.Name = "TBfe";
        TBfe.Size = new System.Drawing.Size(71, 20);
        TBfe.TabIndex = 25;

        // valeur COM
        TBcom.Location = new System.Drawing.Point(132, 17);
        TBcom.Name = "TBcom";
        TBcom.Size = new System.Drawing.Size(29, 20);
        TBcom.TabIndex = 28;
        TBcom.Text = "6";

        // label COM
        label7.AutoSize = true;
        label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Regular)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        label7.Location = new System.Drawing.Point(64, 20);
        label7.Name = "label7";
        label7.Size = new System.Drawing.Size(62, 15);
        label7.TabIndex = 29;
        label7.Text = "Voie COM";

        // bouton a 25
        CB25.AutoSize = true;
        CB25.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Regular)), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        CB25.Location = new System.Drawing.Point(701, 402);
        CB25.Name = "CB25";
        CB25.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
        CB25.Size = new System.Drawing.Size(120, 19);
        CB25.TabIndex = 30;
        CB25.Text = "Référence à 2,5V";
        CB25.UseVisualStyleBackColor = true;
        CB25.CheckedChanged += new System.EventHandler(clicReference);

        // label milieu pour le mode ref a 2,5V
        labelMilieu.AutoSize = true;
        labelMilieu.Location = new System.Drawing.Point(12, 352);
        labelMilieu.Name = "labelMilieu";
        labelMilieu.Size = new System.Drawing.Size(0, 13);
        labelMilieu.TabIndex = 32;

        // label bas
        labelBas.AutoSize = true;
        labelBas.Location = new System.Drawing.Point(12, 636);
        labelBas.Name = "labelBas";
        labelBas.Size = new System.Drawing.Size(20, 13);
        labelBas.TabIndex = 33;
        labelBas.Text = "0V";

        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1053, 699);
        Controls.Add(labelBas);
        Controls.Add(labelMilieu);
        Controls.Add(CB25);
        Controls.Add(ecran);
        Controls.Add(label7);
        Controls.Add(TBcom);
        Controls.Add(TBfe);
        Controls.Add(label6);
        Controls.Add(etatOscillo);
        Controls.Add(connect);
        Controls.Add(timeDiv);
        Controls.Add(voltDiv2);
        Controls.Add(voltDiv1);
        Controls.Add(label5);
        Controls.Add(label4);
        Controls.Add(label2);
        Controls.Add(label1);
        Controls.Add(TBmoyenne2);
        Controls.Add(TBamplitude2);
        Controls.Add(CBvoie2);
        Controls.Add(TBmoyenne1);
        Controls.Add(TBamplitude1);
        Controls.Add(CBvoie1);
        Controls.Add(start);
        Name = "Form1";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Oscilloscope";
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        ResumeLayout(false);
        PerformLayout();
    }

    // appellé lorsqu'on change l'etat du checkbox pour afficher ou non la voie 1
    private void clicTB1(object sender, System.EventArgs e) {

        // on check la valeur du checkbox
        if (CBvoie1.Checked) {
            // active la voie 1 dans ecran.cs
            ecran.Voie1Active = true;

        } else {
            // cache la voie 1 dans ecran.cs
            ecran.Voie1Active = false;
        }

    }

    // appellé lorsqu'on change l'etat du checkbox pour afficher ou non la voie 2
    private void clicTB2(object sender, System.EventArgs e) {

        // on check la valeur du checkbox
        if (CBvoie2.Checked) {
            // active la voie 2 dans ecran.cs
            ecran.Voie2Active = true;

        } else {
            // cache la voie 2 dans ecran.cs
            ecran.Voie2Active = false;
        }

    }

    // Changement des combobox pour les volt / div
    private void changeSelectedVolt(object sender, System.EventArgs e)
    {
        // on check l'objet envoyé en paramètre
        ComboBox cbSender = (ComboBox)sender;

        // assignation de la valeur correspondante
        float volt;
        // Maps the index to a count divisor. At 5.12, n=1023 gives 1023/5.12−100 ≈ 99.8 and n=0
        // gives −100, so 0–5 V spans about 200 units. The divisors keep the ratios of the labels,
        // e.g. 0.512 for 50mV is ten times finer than 500mV. Index −1 (no selection) falls back to
        // 5.12.
        switch (cbSender.SelectedIndex) {
            case 0:  { volt = 0.512f; break;}
            case 1:  { volt = 1.024f; break;}
            case 2:  { volt = 2.56f; break;}
            case 3:  { volt = 5.12f; break;}
            case 4:  { volt = 10.24f; break;}
            // default a 5V / div
            default: { volt = 5.12f;  break;}
        }

        // on assigne la valeur a la bonne voie
        if (sender == voltDiv1) {
            // Both combos share this handler; comparing the sender picks the channel.
            voltDivision1 = volt;
        }
        if (sender == voltDiv2) {
            voltDivision2 = volt;
        }
    }

    // Changement de la combobox des temps / div
    private void changeSelectedTime(object sender, System.EventArgs e)
    {
        // on check l'objet envoyé en paramètre
        ComboBox cbSender = (ComboBox)sender;

        // on assigne la valeur
        timeDivision = cbSender.SelectedIndex;
    }

    // appelle la ref a 2,5V ou a la masse
    private void clicReference(object sender, System.EventArgs e) {

        // on check l'etat du checkbox
        if (CB25.Checked) {
            // la droite passe par 2,5V
            labelMilieu.Text = "0V";
            // Only the axis labels change here; afficheVoie reads CB25.Checked for every sample,
            // so the trace shifts on the next tick.
            labelBas.Text = "";
        } else {
            // la droite passe par 0V
            labelMilieu.Text = "";
            labelBas.Text = "0V";
        }
    }

    // connexion a la carte sur la voie COM choisie
    private void clicConnect(object sender, System.EventArgs e) {

        // on ferme la liaison precedente avant de changer de port
        portSerie.Close();
        try {
            // The Close above runs first because PortName cannot be set on an open port.
            portSerie.PortName = "COM" + TBcom.Text;
            portSerie.Open();
            etatOscillo.Text = "Oscilloscope connecté sur " + portSerie.PortName + ".";
            start.Enabled = true;
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) {
            // A failed open also stops a running acquisition, since the port is closed and the
            // next tick would fail.
            arretAcquisition();
            etatOscillo.Text = "Échec de la connexion sur COM" + TBcom.Text + ".";
            start.Enabled = false;
        }
    }

    // lance ou arrete l'acquisition
    private void clicStart(object sender, System.EventArgs e) {

        // timer.Enabled is the acquisition state; Start stays disabled until a connection
        // succeeds.
        if (timer.Enabled) {
            arretAcquisition();
        } else {
            timer.Start();
            start.Text = "Stop";
        }
    }

    // arrete l'acquisition et remet le bouton sur Start
    private void arretAcquisition() {
        timer.Stop();
        start.Text = "Start";
    }

    // une trame par tick : 601 echantillons de la voie 1 puis 601 de la voie 2
    private void tickTimer(object sender, System.EventArgs e) {

        // 2 bytes × 601 samples × 2 channels = 2404 bytes; voie 1 fills bytes 0–1201, voie 2 bytes
        // 1202–2403.
        byte[] trame = new byte[4 * 601];
        try {
            // on demande une trame pour le temps / div choisi
            portSerie.Write(new byte[] {(byte)timeDivision}, 0, 1);
            // Read may return fewer bytes than asked, so the loop runs until the frame is full. A
            // Read waiting over 500 ms throws TimeoutException, and since Tick runs on the UI
            // thread the window freezes while it waits.
            for (int lu = 0; lu < trame.Length; ) {
                lu += portSerie.Read(trame, lu, trame.Length - lu);
            }
        } catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is InvalidOperationException) {
            // Any link error drops the whole frame, so ecran keeps the previous trace.
            arretAcquisition();
            etatOscillo.Text = "Liaison avec l'oscilloscope perdue.";
            return;
        }

        afficheVoie(trame, 0, ecran.Voie1, voltDivision1, TBamplitude1, TBmoyenne1);
        afficheVoie(trame, 2 * 601, ecran.Voie2, voltDivision2, TBamplitude2, TBmoyenne2);
        // Samples per ms, i.e. kHz: 60 samples per division over the division time, e.g. index 2
        // (2 ms) gives 30.
        TBfe.Text = (60 / tempsDivision[timeDivision]).ToString();
    }

    // convertit les echantillons d'une voie (10 bits sur deux octets, poids fort en premier)
    private void afficheVoie(byte[] trame, int debut, float[] voie, float voltDivision, TextBox amplitude, TextBox moyenne) {

        // min and max start at the ends of the 10-bit range so the first sample replaces both;
        // somme stays below 601×1023 = 614823, far inside int.
        int min = 1023, max = 0, somme = 0;
        for (int t = 0; t <= 600; t++) {
            // High byte first: bytes 0x02, 0x10 give 528.
            int n = trame[debut + 2 * t] << 8 | trame[debut + 2 * t + 1];
            min = Math.Min(min, n);
            max = Math.Max(max, n);
            somme += n;
            // 0V au milieu de l'ecran avec la reference a 2,5V, sinon en bas
            if (CB25.Checked) {
                // With the reference at 500mV, n=512 (2.5 V) lands on 0; without it, n=0 lands on
                // −100.
                voie[t] = (n - 512) / voltDivision;
            } else {
                voie[t] = n / voltDivision - 100;
            }
        }

        // en volts : 1024 pas pour 5V
        amplitude.Text = String.Format("{0:0.00} V", (max - min) * 5 / 2048f);
        // Mean of the 601 samples in volts, lowered by 2.5 V in reference mode: all samples at 512
        // give 2.50 V, or 0.00 V with CB25 checked. The amplitude above is half the peak-to-peak
        // swing, e.g. max 800, min 200 gives 600×5/2048 ≈ 1.46 V.
        moyenne.Text = String.Format("{0:0.00} V", somme * 5 / 1024f / 601 - (CB25.Checked ? 2.5f : 0));
    }
}
}
