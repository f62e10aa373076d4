/* Stand-in (off Windows only, not part of the product): the Win32 half of OpenGL on a window that
 * GlStress uses, on GLX, so it draws with Mesa under Xvfb. stubs/app.config (PCCheck.exe.config) maps user32 (GetDC,
 * ReleaseDC), gdi32 (ChoosePixelFormat, SetPixelFormat, SwapBuffers) and opengl32 (wgl*) here; the
 * gl* calls are found through this library in the libGL it links. Under Mono's X11 Windows Forms a
 * control's handle is its X window, so the "DC" is that window and the pixel format is the
 * window's own visual (an X window cannot change it). For the nvidia-smi stand-in, SwapBuffers marks
 * the card busy (file gpu-busy in $PCC_MACHINE) and the textures made here count as the card's
 * memory in use (file gpu-memory: "MB pid"). Built by stubs/run.sh. */
#define _GNU_SOURCE
#include <GL/glx.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static Display *dpy;

static XVisualInfo *window_visual(Window w)
{
    XWindowAttributes a;
    XVisualInfo want;
    int n;
    if (!XGetWindowAttributes(dpy, w, &a)) return NULL;
    want.visualid = XVisualIDFromVisual(a.visual);
    return XGetVisualInfo(dpy, VisualIDMask, &want, &n);
}

void *GetDC(void *hwnd)
{
    if (!dpy) { XInitThreads(); dpy = XOpenDisplay(NULL); }
    return dpy && hwnd ? hwnd : NULL;
}

int ReleaseDC(void *hwnd, void *hdc) { return 1; }

/* The format number is the window's visual id when that visual can do double-buffered GL. */
int ChoosePixelFormat(void *hdc, const void *pfd)
{
    XVisualInfo *vi = window_visual((Window)hdc);
    int gl = 0, db = 0, id;
    if (!vi) return 0;
    glXGetConfig(dpy, vi, GLX_USE_GL, &gl);
    glXGetConfig(dpy, vi, GLX_DOUBLEBUFFER, &db);
    id = gl && db ? (int)vi->visualid : 0;
    XFree(vi);
    return id;
}

int SetPixelFormat(void *hdc, int format, const void *pfd) { return format != 0; }

void *wglCreateContext(void *hdc)
{
    XVisualInfo *vi = window_visual((Window)hdc);
    GLXContext ctx;
    if (!vi) return NULL;
    ctx = glXCreateContext(dpy, vi, NULL, True);
    XFree(vi);
    return ctx;
}

int wglMakeCurrent(void *hdc, void *ctx)
{
    return dpy && glXMakeCurrent(dpy, ctx ? (Window)hdc : None, (GLXContext)ctx);
}

/* Texture memory: glBindTexture/glTexImage2D/glDeleteTextures are counted here and passed on. */
static GLuint bound;
static long long tex_bytes[65536], total;

static void note_memory(void)
{
    const char *m = getenv("PCC_MACHINE");
    char path[4096];
    FILE *f;
    if (!m) return;
    snprintf(path, sizeof path, "%s/gpu-memory", m);
    if ((f = fopen(path, "w"))) { fprintf(f, "%lld %d\n", total >> 20, (int)getpid()); fclose(f); }
}

void glBindTexture(GLenum target, GLuint tex)
{
    static PFNGLBINDTEXTUREEXTPROC real;
    if (!real) real = (PFNGLBINDTEXTUREEXTPROC)dlsym(RTLD_NEXT, "glBindTexture");
    if (target == GL_TEXTURE_2D) bound = tex;
    real(target, tex);
}

void glTexImage2D(GLenum target, GLint level, GLint ifmt, GLsizei w, GLsizei h, GLint border,
                  GLenum format, GLenum type, const void *data)
{
    static void (*real)(GLenum, GLint, GLint, GLsizei, GLsizei, GLint, GLenum, GLenum, const void *);
    if (!real) real = (void (*)(GLenum, GLint, GLint, GLsizei, GLsizei, GLint, GLenum, GLenum, const void *))
        dlsym(RTLD_NEXT, "glTexImage2D");
    real(target, level, ifmt, w, h, border, format, type, data);
    /* RGBA8, as GlStress makes them; a texture the driver could not make is deleted by GlStress */
    if (target == GL_TEXTURE_2D && level == 0 && bound < 65536) {
        total += 4LL * w * h - tex_bytes[bound];
        tex_bytes[bound] = 4LL * w * h;
        note_memory();
    }
}

void glDeleteTextures(GLsizei n, const GLuint *tex)
{
    static PFNGLDELETETEXTURESEXTPROC real;
    if (!real) real = (PFNGLDELETETEXTURESEXTPROC)dlsym(RTLD_NEXT, "glDeleteTextures");
    real(n, tex);
    for (GLsizei i = 0; i < n; i++)
        if (tex[i] < 65536) { total -= tex_bytes[tex[i]]; tex_bytes[tex[i]] = 0; }
    note_memory();
}

/* The context's textures go with it. */
int wglDeleteContext(void *ctx)
{
    glXDestroyContext(dpy, (GLXContext)ctx);
    memset(tex_bytes, 0, sizeof tex_bytes);
    total = 0;
    note_memory();
    return 1;
}

/* Only gl* names: the wgl extensions GlStress asks for (swap interval) are optional there. */
void *wglGetProcAddress(const char *name)
{
    return strncmp(name, "gl", 2) == 0 ? (void *)glXGetProcAddressARB((const GLubyte *)name) : NULL;
}

int SwapBuffers(void *hdc)
{
    static time_t marked;
    const char *m = getenv("PCC_MACHINE");
    glXSwapBuffers(dpy, (Window)hdc);
    if (m && time(NULL) != marked) {
        char path[4096];
        int fd;
        marked = time(NULL);
        snprintf(path, sizeof path, "%s/gpu-busy", m);
        fd = open(path, O_WRONLY | O_CREAT, 0644);
        if (fd >= 0) { futimens(fd, NULL); close(fd); }
    }
    return 1;
}
