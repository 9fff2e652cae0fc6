/* Stand-in for the Windows WGL and GDI calls of AppelsNatifs (Ecran/src/AppelsNatifs.cs), for Mono
 * on X11: GetDC, ChoosePixelFormat, SetPixelFormat, SwapBuffers and the wgl context calls, over GLX
 * on a display connection of its own. Under Mono a control's Handle is its X window id, which
 * stands here for the device context. Ecran.dll.config sends the calls here. */
#include <GL/glx.h>
#include <X11/Xutil.h>

static Display *affichage;

static Display *connexion(void) {
    if (!affichage) affichage = XOpenDisplay(NULL);
    return affichage;
}

void *GetDC(void *fenetre) { return fenetre; }

int ChoosePixelFormat(void *dc, const void *pfd) { return 1; }

int SetPixelFormat(void *dc, int format, const void *pfd) { return 1; }

/* Contexte GLX avec le visuel de la fenetre elle-meme */
void *wglCreateContext(void *dc) {
    XWindowAttributes attributs;
    XVisualInfo modele, *visuel;
    GLXContext contexte;
    int n;
    if (!XGetWindowAttributes(connexion(), (Window)dc, &attributs)) return NULL;
    modele.visualid = XVisualIDFromVisual(attributs.visual);
    visuel = XGetVisualInfo(affichage, VisualIDMask, &modele, &n);
    if (!visuel) return NULL;
    contexte = glXCreateContext(affichage, visuel, NULL, True);
    XFree(visuel);
    return contexte;
}

int wglMakeCurrent(void *dc, void *contexte) {
    if (!contexte) return connexion() && glXMakeCurrent(affichage, None, NULL);
    return glXMakeCurrent(connexion(), (Window)dc, (GLXContext)contexte);
}

int wglDeleteContext(void *contexte) {
    if (contexte) glXDestroyContext(connexion(), (GLXContext)contexte);
    return contexte != NULL;
}

int SwapBuffers(void *dc) {
    glXSwapBuffers(connexion(), (Window)dc);
    return 1;
}
