/*
 * Draws a two-channel oscilloscope screen with OpenGL inside a Windows Forms control: a grid, then
 * up to two traces of 601 samples each. The constructor creates a double-buffered OpenGL context
 * on the control's window and starts a 40 ms timer. Both the timer and paint events call
 * Redessine. OnResize sets the viewport and the projection that Redessine draws into, while
 * Redessine resets only the modelview matrix. Callers write into the arrays from Voie1 and Voie2
 * in place, and the next redraw shows the new values.
 */
using System; 
using System.ComponentModel; 
using System.Windows.Forms; 
using System.Timers; 

namespace oscilloscope { 
    public class Ecran : Control { 

	/// <summary>
	/// OpenGL enum values passed to the native glBegin, glClear and glMatrixMode calls.
	/// </summary>
	private const uint GL_LINES = 0x0001; 
	private const uint GL_LINE_STRIP = 0x0003; 
	private const uint GL_DEPTH_BUFFER_BIT = 0x00000100; 
	private const uint GL_COLOR_BUFFER_BIT = 0x00004000; 
	private const uint GL_MODELVIEW = 0x1700; 
	private const uint GL_PROJECTION = 0x1701; 

	/// <summary>
	/// Timer period in seconds, which the constructor multiplies by 1000 to get 40 ms.
	/// </summary>
	private static float intervalleTimer = 40 / 1000.0f; 

	private System.Timers.Timer timer; 

	private unsafe HDC__ *hDC; 
	private unsafe HGLRC__ *hglRC; 

	private float[] voie1, voie2; 

	private bool voie1Active, voie2Active; 

	[Category("Paramètres")] 
	[Description("Voie 1 active")] 
	[DefaultValue(true)] 
	public bool Voie1Active { 

	    get { return this.voie1Active; }
	    set { this.voie1Active = value; } 

	} 

	[Category("Paramètres")] 
	[Description("Voie 2 active")] 
	[DefaultValue(true)] 
	public bool Voie2Active { 

	    get { return this.voie2Active; }
	    set { this.voie2Active = value; } 

	} 

	/// <summary>
	/// Returns the field's own array, so writes through it change what is drawn. With no setter,
	/// the array stays 601 long, one sample for each x unit from 0 to 600.
	/// </summary>
	[Description("Voie 1 (de -100f à 100f). Taille 601.")] 
	[Category("Paramètres")] 
	public float[] Voie1 { 

	    get { return this.voie1; } 

	} 

	[Category("Paramètres")] 
	[Description("Voie 2 (de -100f à 100f). Taille 601.")] 
	public float[] Voie2 { 

	    get { return this.voie2; } 

	} 

	public unsafe Ecran() { 
	    this.voie1 = new float[601];
	    this.voie2 = new float[601];
	    this.voie1Active = true;
	    this.voie2Active = true; 

	    // Contexte OpenGL sur la fenetre du controle, en RGBA et double tampon
	    this.hDC = AppelsNatifs.GetDC(this.Handle);
	    PIXELFORMATDESCRIPTOR pfd = new PIXELFORMATDESCRIPTOR();
	    pfd.nSize = (ushort)sizeof(PIXELFORMATDESCRIPTOR);
	    pfd.nVersion = 1;
	    pfd.dwFlags = AppelsNatifs.PFD_DRAW_TO_WINDOW | AppelsNatifs.PFD_SUPPORT_OPENGL | AppelsNatifs.PFD_DOUBLEBUFFER;
	    pfd.iPixelType = AppelsNatifs.PFD_TYPE_RGBA;
	    pfd.cColorBits = 24;
	    pfd.cDepthBits = 16;
	    AppelsNatifs.SetPixelFormat(this.hDC, AppelsNatifs.ChoosePixelFormat(this.hDC, &pfd), &pfd);
	    this.hglRC = AppelsNatifs.wglCreateContext(this.hDC); 

	    // Redessine toutes les intervalleTimer secondes, dans le fil de l'interface
	    this.timer = new System.Timers.Timer(intervalleTimer * 1000);
	    // Raises Elapsed on the control's thread, so timer redraws and paint redraws never run at
	    // the same time.
	    this.timer.SynchronizingObject = this;
	    this.timer.Elapsed += new ElapsedEventHandler(this.RappelTimer);
	    this.timer.Start();
	} 

	private unsafe void libereContexte() { 
	    // Unbinds the context from the thread before deleting it.
	    AppelsNatifs.wglMakeCurrent(null, null);
	    AppelsNatifs.wglDeleteContext(this.hglRC); 
	} 

	protected override void OnPaint(PaintEventArgs e) { 
	    this.Redessine();
	} 

	protected override unsafe void OnResize(EventArgs e) { 
	    AppelsNatifs.wglMakeCurrent(this.hDC, this.hglRC);
	    AppelsNatifs.glViewport(0, 0, this.Width, this.Height);
	    AppelsNatifs.glMatrixMode(GL_PROJECTION);
	    AppelsNatifs.glLoadIdentity();
	    // Sample index 600 maps to the right edge, and -100 and 100 map to the bottom and top of
	    // the grid, with an 8-unit margin below.
	    AppelsNatifs.gluOrtho2D(0, 600, -108, 100);
	} 

	private unsafe void Redessine() { 
	    AppelsNatifs.wglMakeCurrent(this.hDC, this.hglRC);
	    AppelsNatifs.glClearColor(0, 0, 0, 1);
	    AppelsNatifs.glClear(GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT);
	    AppelsNatifs.glMatrixMode(GL_MODELVIEW);
	    AppelsNatifs.glLoadIdentity(); 

	    AppelsNatifs.glColor3d(0, 1, 0); 
	    AppelsNatifs.glBegin(GL_LINES);
	    AppelsNatifs.glColor3d(0, 0.5, 0); 

	    // Draws nine interior divisions: i=1 gives a vertical line at x=60 and a horizontal one at
	    // y=-80, and i=9 gives x=540 and y=80, making a 10 by 10 grid.
	    for (int i = 1; i < 10; i++) { 
		AppelsNatifs.glVertex2d(60 * i, -100);
		AppelsNatifs.glVertex2d(60 * i, 100);
		AppelsNatifs.glVertex2d(0, -100 + i * 20);
		AppelsNatifs.glVertex2d(600, -100 + i * 20);
	    } 

	    // Each vertex pair is one segment: the four sides of the frame, then the centre axes at
	    // x=300 and y=0.
	    AppelsNatifs.glColor3d(0, 1, 0); 
	    AppelsNatifs.glVertex2d(0, -100);
	    AppelsNatifs.glVertex2d(0, 100);
	    AppelsNatifs.glVertex2d(0, -100);
	    AppelsNatifs.glVertex2d(600, -100);
	    AppelsNatifs.glVertex2d(600, -100);
	    AppelsNatifs.glVertex2d(600, 100);
	    AppelsNatifs.glVertex2d(0, 100);
	    AppelsNatifs.glVertex2d(600, 100);
	    AppelsNatifs.glVertex2d(300, -100);
	    AppelsNatifs.glVertex2d(300, 100);
	    AppelsNatifs.glVertex2d(0, 0);
	    AppelsNatifs.glVertex2d(600, 0);
	    AppelsNatifs.glEnd();
	    
	    if (this.voie1Active) {
		AppelsNatifs.glColor3d(1, 0, 1);
		AppelsNatifs.glBegin(GL_LINE_STRIP);
		for (int t = 0; t <= 600; t++) {
		    // Zero samples are skipped, so the strip links the nonzero neighbours on either side
		    // of them instead of dropping to the axis.
		    if (this.voie1[t] != 0) { 
			 AppelsNatifs.glVertex2d(t, this.voie1[t]);
		    } 
		} 
		AppelsNatifs.glEnd(); 
	    } 
	    if (this.voie2Active) { 
		AppelsNatifs.glColor3d(0, 0, 1);
		AppelsNatifs.glBegin(GL_LINE_STRIP);
		for (int t = 0; t <= 600; t++) { 
		    if (this.voie2[t] != 0) { 
			 AppelsNatifs.glVertex2d(t, this.voie2[t]);
		    }
		} 
		AppelsNatifs.glEnd(); 
	    } 
	    
	    // Shows the back buffer drawn above, since the pixel format asked for double buffering.
	    AppelsNatifs.SwapBuffers(this.hDC);
	} 

	private void RappelTimer(Object sender, ElapsedEventArgs e) { 
	    this.Redessine();
	} 

	protected override void Dispose(bool disposing) { 
	    // The context is released only on explicit disposal, and the finally still disposes the
	    // base control if that release throws.
	    if (disposing) { 
		try { 
		    this.libereContexte();
		} finally { 
		    base.Dispose(disposing);
		} 
	    } else { 
		base.Dispose(disposing);
	    } 
	} 
    } 
} 
