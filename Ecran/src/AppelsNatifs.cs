/*
 * Declares the Win32 GDI, WGL, OpenGL and GLU entry points for drawing into a window. GDI picks
 * and sets a double-buffered pixel format on the window's device context. WGL then creates a
 * rendering context and makes it current. The legacy gl* and GLU calls set a 2D orthographic view
 * and draw coloured vertices, and SwapBuffers shows the finished frame.
 */
using System;
using System.Runtime.InteropServices;

// Appels natifs de l'ecran : OpenGL, GLU et WGL / GDI de Windows

namespace oscilloscope {
    // Poignees opaques, comme les declare windows.h
    public struct HDC__ { public int unused; }
    public struct HGLRC__ { public int unused; }

    // Description du format des pixels demande a ChoosePixelFormat
    [StructLayout(LayoutKind.Sequential)]
    public struct PIXELFORMATDESCRIPTOR {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so a pointer to this struct can
        /// go straight to ChoosePixelFormat and SetPixelFormat.
        /// </summary>
        public ushort nSize, nVersion;
        public uint dwFlags;
        public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift;
        public byte cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits;
        public byte cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
        public uint dwLayerMask, dwVisibleMask, dwDamageMask;
    }

    internal static unsafe class AppelsNatifs {
        /// <summary>
        /// These flag bits are OR-ed together into dwFlags, while PFD_TYPE_RGBA is a value for
        /// iPixelType.
        /// </summary>
        public const uint PFD_DOUBLEBUFFER = 0x00000001;
        public const uint PFD_DRAW_TO_WINDOW = 0x00000004;
        public const uint PFD_SUPPORT_OPENGL = 0x00000020;
        public const byte PFD_TYPE_RGBA = 0;

        [DllImport("user32.dll")] public static extern HDC__* GetDC(IntPtr hWnd);
        [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(HDC__* hdc, PIXELFORMATDESCRIPTOR* ppfd);
        [DllImport("gdi32.dll")] public static extern int SetPixelFormat(HDC__* hdc, int format, PIXELFORMATDESCRIPTOR* ppfd);
        [DllImport("gdi32.dll")] public static extern int SwapBuffers(HDC__* hdc);

        [DllImport("opengl32.dll")] public static extern HGLRC__* wglCreateContext(HDC__* hdc);
        /// <summary>
        /// The context is bound to the calling thread, so every later gl* call must run on that
        /// same thread.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern int wglMakeCurrent(HDC__* hdc, HGLRC__* hglrc);
        [DllImport("opengl32.dll")] public static extern int wglDeleteContext(HGLRC__* hglrc);

        [DllImport("opengl32.dll")] public static extern void glViewport(int x, int y, int width, int height);
        [DllImport("opengl32.dll")] public static extern void glMatrixMode(uint mode);
        [DllImport("opengl32.dll")] public static extern void glLoadIdentity();
        [DllImport("opengl32.dll")] public static extern void glClearColor(float red, float green, float blue, float alpha);
        [DllImport("opengl32.dll")] public static extern void glClear(uint mask);
        [DllImport("opengl32.dll")] public static extern void glColor3d(double red, double green, double blue);
        /// <summary>
        /// glBegin opens a primitive, the glVertex2d calls feed it points, and glEnd closes it.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern void glBegin(uint mode);
        [DllImport("opengl32.dll")] public static extern void glVertex2d(double x, double y);
        [DllImport("opengl32.dll")] public static extern void glEnd();

        /// <summary>
        /// gluOrtho2D multiplies the current matrix, so callers select it with glMatrixMode and
        /// reset it with glLoadIdentity first.
        /// </summary>
        [DllImport("glu32.dll")] public static extern void gluOrtho2D(double left, double right, double bottom, double top);
    }
}
