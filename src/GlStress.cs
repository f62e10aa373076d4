/*
 * Opens a window, creates a legacy OpenGL context on its panel and runs a GPU stress test with
 * self-checks, publishing results through public fields that callers read during and after the
 * run. Run optionally calls RunVram first, which fills graphics memory with textures and verifies
 * patterns written into them. Run then tunes per-pixel work to a frame-time target and loops
 * through a compute phase, an optional memory phase prepared by SetupMemory, and an on/off phase.
 * Stop and Closed end every loop; Run's finally block always releases the context, device context
 * and form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PcCheck {
 // ============================================================ GL 스트레스
 internal class GlStress {
  public const int W=1920, H=1080;            // 렌더링 해상도
  /// <summary>
  /// Fixed iteration count used only for check frames, so their hash does not change when the tuned
  /// Work changes.
  /// </summary>
  public const int CheckWork=64;              // 비교 화면 전용 계산 부하
  public const int TargetMs=40;               // FPS 자동 조정 목표 (≈25 FPS)
  /// <summary>
  /// Bounds that NextWork clamps its result to.
  /// </summary>
  public const int MinWork=16, MaxWork=200000;
  /// <summary>
  /// A 4096×4096 RGBA8 texture holds 4096*4096*4 bytes, which is TexMB. VerifySize is TexSize/4
  /// because each verify pixel checks a 4×4 block of texels.
  /// </summary>
  public const int TexSize=4096, TexMB=64, VerifySize=1024;

  [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
  [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
  /// <summary>
  /// Sequential layout matching the Win32 pixel format descriptor; only size, version, flags and
  /// colour bits are filled in before ChoosePixelFormat.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct PixelFormat {
   public ushort nSize, nVersion; public uint dwFlags; public byte iPixelType, cColorBits,
    cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift, cAlphaBits, cAlphaShift,
    cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits, cDepthBits,
    cStencilBits, cAuxBuffers; public sbyte iLayerType; public byte bReserved;
    public uint dwLayerMask, dwVisibleMask, dwDamageMask; }
  const uint PFD_DOUBLEBUFFER=0x1, PFD_DRAW_TO_WINDOW=0x4, PFD_SUPPORT_OPENGL=0x20;
  [DllImport("gdi32.dll")] static extern int ChoosePixelFormat(IntPtr hdc, ref PixelFormat pfd);
  [DllImport("gdi32.dll")] static extern bool SetPixelFormat(IntPtr hdc, int format, ref PixelFormat pfd);
  [DllImport("gdi32.dll")] static extern bool SwapBuffers(IntPtr hdc);
  [DllImport("opengl32.dll")] static extern IntPtr wglCreateContext(IntPtr hdc);
  [DllImport("opengl32.dll")] static extern bool wglMakeCurrent(IntPtr hdc, IntPtr ctx);
  [DllImport("opengl32.dll")] static extern bool wglDeleteContext(IntPtr ctx);
  [DllImport("opengl32.dll", CharSet=CharSet.Ansi)] static extern IntPtr wglGetProcAddress(string name);
  [DllImport("opengl32.dll")] static extern IntPtr glGetString(uint name);
  [DllImport("opengl32.dll")] static extern uint glGetError();
  [DllImport("opengl32.dll")] static extern void glViewport(int x, int y, int w, int h);
  [DllImport("opengl32.dll")] static extern void glBegin(uint mode);
  [DllImport("opengl32.dll")] static extern void glEnd();
  [DllImport("opengl32.dll")] static extern void glVertex2f(float x, float y);
  [DllImport("opengl32.dll")] static extern void glFinish();
  [DllImport("opengl32.dll")] static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, byte[] data);
  [DllImport("opengl32.dll")] static extern void glGenTextures(int n, out uint textures);
  [DllImport("opengl32.dll")] static extern void glDeleteTextures(int n, uint[] textures);
  [DllImport("opengl32.dll")] static extern void glBindTexture(uint target, uint texture);
  [DllImport("opengl32.dll")] static extern void glTexParameteri(uint target, uint pname, int param);
  [DllImport("opengl32.dll")] static extern void glTexImage2D(uint target, int level, int internalFormat, int w, int h, int border, uint format, uint type, byte[] data);
  [DllImport("opengl32.dll")] static extern void glClearColor(float r, float g, float b, float a);
  [DllImport("opengl32.dll")] static extern void glClear(uint mask);
  public static readonly string[] SceneNames={"부동소수점","텍스처 샘플링","정수 연산"};
  const uint GL_QUADS=0x7, GL_RGBA=0x1908, GL_UNSIGNED_BYTE=0x1401, GL_RENDERER=0x1F01;
  const uint GL_FRAGMENT_SHADER=0x8B30, GL_VERTEX_SHADER=0x8B31, GL_COMPILE_STATUS=0x8B81, GL_LINK_STATUS=0x8B82;
  const uint GL_TEXTURE_2D=0x0DE1, GL_RGBA8=0x8058, GL_TEXTURE_MAG_FILTER=0x2800, GL_TEXTURE_MIN_FILTER=0x2801, GL_LINEAR=0x2601, GL_NEAREST=0x2600;
  const uint GL_FRAMEBUFFER=0x8D40, GL_READ_FRAMEBUFFER=0x8CA8, GL_DRAW_FRAMEBUFFER=0x8CA9, GL_COLOR_ATTACHMENT0=0x8CE0, GL_FRAMEBUFFER_COMPLETE=0x8CD5;
  const uint GL_COLOR_BUFFER_BIT=0x4000;
  const uint GL_SAMPLES_PASSED=0x8914, GL_QUERY_RESULT=0x8866;
  const uint GL_TEXTURE0=0x84C0;
  /// <summary>
  /// Passes vertices through unchanged, so the full-screen quad from DrawQuad runs the fragment
  /// shader once per viewport pixel.
  /// </summary>
  const string VertexSrc="#version 120\nvoid main() { gl_Position = gl_Vertex; }\n";
  /// <summary>
  /// Each pixel takes 16 rotated and progressively scaled samples of the bound texture and averages
  /// them.
  /// </summary>
  const string SceneTexSrc="#version 120\nuniform sampler2D tex;\nuniform vec2 res;\nvoid main() {\n    vec2 uv = gl_FragCoord.xy / res.y;\n    vec4 acc = vec4(0.0);\n    for (int i = 0; i < 16; i++) {\n        float a = float(i) * 0.3927;\n        mat2 r = mat2(cos(a), -sin(a), sin(a), cos(a));\n        acc += texture2D(tex, r * uv * (1.0 + float(i) * 0.37));\n    }\n    gl_FragColor = acc / 16.0;\n}\n";
  /// <summary>
  /// Works only with whole numbers kept under 65521 by mod, so the floats stay exact and the image
  /// should be identical on every frame.
  /// </summary>
  const string SceneIntSrc="#version 120\nvoid main() {\n    vec2 p = floor(gl_FragCoord.xy);\n    float a = p.x * 3.0 + p.y * 7.0 + 1.0, b = p.y + 11.0;\n    for (int i = 0; i < 300; i++) { a = mod(a * 37.0 + b, 65521.0); b = mod(b * 13.0 + a, 4093.0); }\n    gl_FragColor = vec4(mod(a, 256.0), mod(b, 256.0), mod(a + b, 256.0), 255.0) / 255.0;\n}\n";
  /// <summary>
  /// Iterates a Julia-type map up to 96 times with c drifting over t, then runs a sin/cos loop
  /// `work` times whose result only shades brightness. This loop is the load that NextWork tunes.
  /// </summary>
  const string FragmentSrc="#version 120\nuniform vec2 res;\nuniform float t;\nuniform int work;\nvoid main() {\n    vec2 uv = (gl_FragCoord.xy - 0.5 * res) / res.y;\n    vec2 c = vec2(-0.745 + 0.08 * cos(t * 0.31), 0.186 + 0.08 * sin(t * 0.37));\n    vec2 z = uv * 1.6;\n    float n = 0.0;\n    for (int i = 0; i < 96; i++) {\n        z = vec2(z.x * z.x - z.y * z.y, 2.0 * z.x * z.y) + c;\n        if (dot(z, z) > 4.0) break;\n        n += 1.0;\n    }\n    float a = n * 0.01;\n    for (int k = 0; k < work; k++) a = sin(a * 1.013 + uv.x) * cos(a * 0.987 + uv.y) + a * 0.5;\n    float v = n / 96.0;\n    vec3 col = 0.5 + 0.5 * cos(6.2831 * (v * 3.0 + vec3(0.0, 0.33, 0.67)) + t * 0.6);\n    col *= 0.75 + 0.25 * sin(a * 3.0);\n    gl_FragColor = vec4(col * step(0.002, v) + vec3(0.02, 0.02, 0.05), 1.0);\n}\n";
  /// <summary>
  /// Shared by the write and verify shaders so both compute the same expected byte per channel.
  /// Mode 2 gives an 85/170 checkerboard, mode 0 a position-and-seed pattern, and mode 1 its
  /// inverse 255-k.
  /// </summary>
  const string PatternFn="\nuniform float seed;\nuniform float mode;\nfloat expect(vec2 p, float ch) {\n    if (mode > 1.5) return mod(p.x + p.y + ch, 2.0) < 0.5 ? 85.0 : 170.0;\n    float k = mod(p.x * 31.0 + p.y * 17.0 + ch * 7.0 + seed, 256.0);\n    return mode > 0.5 ? 255.0 - k : k;\n}\n";
  const string VramWriteSrc="#version 120\n"+PatternFn+"\nvoid main() {\n    vec2 p = floor(gl_FragCoord.xy);\n    gl_FragColor = vec4(expect(p, 0.0), expect(p, 1.0), expect(p, 2.0), expect(p, 3.0)) / 255.0;\n}\n";
  /// <summary>
  /// Each pixel hashes its position into 8 rounds of four scattered lookups, one in each texture,
  /// so reads jump across all 256 MB rather than staying local.
  /// </summary>
  const string MemSrc="#version 120\nuniform sampler2D t0;\nuniform sampler2D t1;\nuniform sampler2D t2;\nuniform sampler2D t3;\nvec2 at(vec2 p, float h, float k) {\n    return (vec2(mod(p.x * 61.0 + h * (k + 1.0), 4096.0), mod(p.y * 37.0 + floor(h / 7.0) + k * 911.0, 4096.0)) + 0.5) / 4096.0;\n}\nvoid main() {\n    vec2 p = floor(gl_FragCoord.xy);\n    float h = mod(p.x * 1259.0 + p.y * 3001.0, 42209.0);\n    vec4 acc = vec4(0.0);\n    for (int i = 0; i < 8; i++) {\n        h = mod(h * 397.0 + 1013.0, 42209.0);\n        acc += texture2D(t0, at(p, h, 0.0)) + texture2D(t1, at(p, h, 1.0)) + texture2D(t2, at(p, h, 2.0)) + texture2D(t3, at(p, h, 3.0));\n    }\n    gl_FragColor = acc / 32.0;\n}\n";
  /// <summary>
  /// Each output pixel rereads a 4×4 texel block and compares it with the expected pattern.
  /// Matching blocks are discarded; a block with any mismatch writes one sample, which the
  /// occlusion query counts.
  /// </summary>
  const string VramVerifySrc="#version 120\n"+PatternFn+"\nuniform sampler2D tex;\nuniform float size;\nvoid main() {\n    vec2 base = floor(gl_FragCoord.xy) * 4.0;\n    for (int j = 0; j < 4; j++)\n        for (int i = 0; i < 4; i++) {\n            vec2 p = base + vec2(float(i), float(j));\n            vec4 v = floor(texture2D(tex, (p + 0.5) / size) * 255.0 + 0.5);\n            if (v.r != expect(p, 0.0) || v.g != expect(p, 1.0) || v.b != expect(p, 2.0) || v.a != expect(p, 3.0)) {\n                gl_FragColor = vec4(1.0);\n                return;\n            }\n        }\n    discard;\n}\n";

  /// <summary>
  /// Polled in every loop of Run and RunVram; setting Stop ends the test, and Closed is also set by
  /// the form closing and by Run's finally block.
  /// </summary>
  public volatile bool Stop, Closed, Started, Minimized;
  public long Frames;
  public volatile string Overlay="";
  /// <summary>
  /// Indexed by scene number, in the same order as SceneNames.
  /// </summary>
  public readonly int[] SceneChecks=new int[3], SceneErrors=new int[3];
  public int Checks, Errors;
  public string Error, Renderer;
  public int Work;                    // 픽셀당 계산 반복 횟수
  public bool Fixed;                  // 1920×1080 고정 해상도 사용 여부
  /// <summary>
  /// With the default MaxValue, Run never leaves the compute phase unless a caller sets a smaller
  /// value.
  /// </summary>
  public long ComputeMs=long.MaxValue, MemoryMs;
  public readonly Stopwatch Clock=new Stopwatch();
  public volatile int Phase;
  /// <summary>
  /// Updated only during phase 0, so the FPS shown reflects just the compute phase.
  /// </summary>
  public long ComputeFrames; public double ComputeSeconds;
  public int MemChecks, MemErrors; public string MemSkip;
  /// <summary>
  /// FirstGlError keeps the first nonzero code seen; later errors only raise GlErrors.
  /// </summary>
  public int GlErrors; public uint FirstGlError;
  readonly float scale;               // UI 글꼴·창 크기는 100% 기준이므로 화면 DPI에 맞춘다

  // ---- 그래픽 메모리 시험
  public int VramSecs; public long VramBudgetMB; public Func<long> VramUsedMB;
  /// <summary>
  /// Stay -1 when VramUsedMB is not supplied.
  /// </summary>
  public long VramUsedBefore=-1, VramUsedAfter=-1;
  public int VramTextures, VramPasses;
  /// <summary>
  /// VramErrors counts failing 4×4 blocks over all passes. VramErrTex holds up to 10 distinct
  /// texture indices that had failures.
  /// </summary>
  public long VramErrors; public readonly List<int> VramErrTex=new List<int>(); public string VramSkip;
  public double VramSeconds;

  /// <summary>
  /// Loaded in Run and shared with RunVram and SetupMemory; each is null when the driver provides
  /// neither the core nor the EXT name.
  /// </summary>
  GenFn genFb; BindFn bindFb; FbTexFn fbTex; FbStatusFn fbStatus; BlitFn blit;
  UseProgramFn useProgram; GetUniformLocationFn uniformLoc;
  Uniform1fFn uniform1f; Uniform2fFn uniform2f; Uniform1iFn uniform1i;

  public GlStress(float scale) { this.scale=scale; }

  delegate int SwapIntervalFn(int interval);

  delegate uint CreateShaderFn(uint type);
  delegate void ShaderSourceFn(uint shader, int count, [MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPStr)] string[] src, int[] lengths);
  delegate void CompileShaderFn(uint shader);
  delegate void GetivFn(uint obj, uint pname, out int value);
  delegate void InfoLogFn(uint obj, int maxLength, out int length, StringBuilder log);
  delegate uint CreateProgramFn();
  delegate void AttachShaderFn(uint program, uint shader);
  delegate void LinkProgramFn(uint program);
  delegate void UseProgramFn(uint program);
  delegate int GetUniformLocationFn(uint program, string name);
  delegate void Uniform1fFn(int location, float v);
  delegate void Uniform2fFn(int location, float a, float b);
  delegate void Uniform1iFn(int location, int v);
  delegate void ActiveTextureFn(uint texture);
  delegate void GenFn(int n, out uint id);
  delegate void BindFn(uint target, uint id);
  delegate void FbTexFn(uint target, uint attachment, uint texTarget, uint texture, int level);
  delegate uint FbStatusFn(uint target);
  delegate void BlitFn(int sx0, int sy0, int sx1, int sy1, int dx0, int dy0, int dx1, int dy1, uint mask, uint filter);
  delegate void EndQueryFn(uint target);
  delegate void GetQueryFn(uint id, uint pname, out uint value);

  /// <summary>
  /// Scales work by TargetMs/ms and clamps to [MinWork, MaxWork]. Example: work 32 at 80 ms gives
  /// 32*40/80 = 16. Work 32 at 10 ms gives 128. NaN or anything up to 0.5 ms is treated as 0.5, so
  /// 32 gives 2560.
  /// </summary>
  public static int NextWork(int work, double ms) {
   if (!(ms>0.5)) ms=0.5;
   return (int)Math.Max(MinWork,Math.Min(MaxWork,work*(double)TargetMs/ms));
  }

  /// <summary>
  /// Passing null data allocates storage without contents. The new texture is left bound to
  /// GL_TEXTURE_2D on the active unit.
  /// </summary>
  static uint NewTexture(int w, int h, uint filter, byte[] data) {
   uint tex; glGenTextures(1,out tex);
   glBindTexture(GL_TEXTURE_2D,tex);
   glTexParameteri(GL_TEXTURE_2D,GL_TEXTURE_MIN_FILTER,(int)filter);
   glTexParameteri(GL_TEXTURE_2D,GL_TEXTURE_MAG_FILTER,(int)filter);
   glTexImage2D(GL_TEXTURE_2D,0,(int)GL_RGBA8,w,h,0,GL_RGBA,GL_UNSIGNED_BYTE,data);
   return tex;
  }

  public void Run() {
   Form form=null; IntPtr hdc=IntPtr.Zero, ctx=IntPtr.Zero, hwnd=IntPtr.Zero;
   try {
    Func<int,int> px=v => (int)Math.Round(v*scale);
    form=new Form { Text="그래픽카드 테스트 — 창을 닫으면 중지", ClientSize=new Size(px(1100),px(660)),
     StartPosition=FormStartPosition.CenterScreen, FormBorderStyle=FormBorderStyle.FixedSingle, MaximizeBox=false, BackColor=Color.Black };
    var info=new Label { Dock=DockStyle.Top, Height=px(34), ForeColor=Color.White, BackColor=Color.FromArgb(24,28,34),
     Font=new Font("맑은 고딕",10f), TextAlign=ContentAlignment.MiddleLeft, Padding=new Padding(px(10),0,0,0), Text="준비 중..." };
    var view=new Panel { Dock=DockStyle.Fill, BackColor=Color.Black };
    form.Controls.Add(view); form.Controls.Add(info);
    // Only records the close; the render loop notices it on its next pass.
    form.FormClosing+=(s,e) => { Closed=true; };
    // Show plus DoEvents makes the panel's handle and size real before a device context is taken
    // from it.
    form.Show(); Application.DoEvents();
    hwnd=view.Handle; hdc=GetDC(hwnd);

    var pfd=new PixelFormat { nSize=(ushort)Marshal.SizeOf(typeof(PixelFormat)), nVersion=1,
     dwFlags=PFD_DRAW_TO_WINDOW|PFD_SUPPORT_OPENGL|PFD_DOUBLEBUFFER, cColorBits=32 };
    int format=ChoosePixelFormat(hdc,ref pfd);
    if (format==0 || !SetPixelFormat(hdc,format,ref pfd)) throw new Exception("픽셀 형식을 설정하지 못함");
    ctx=wglCreateContext(hdc);
    if (ctx==IntPtr.Zero || !wglMakeCurrent(hdc,ctx)) throw new Exception("OpenGL을 시작하지 못함");
    Renderer=Marshal.PtrToStringAnsi(glGetString(GL_RENDERER));
    var swapInterval=TryLoad<SwapIntervalFn>("wglSwapIntervalEXT");
    // An interval of 0 turns off vertical sync, so frame times reflect GPU load rather than the
    // display's refresh.
    if (swapInterval!=null) swapInterval(0);

    useProgram=Load<UseProgramFn>("glUseProgram"); uniformLoc=Load<GetUniformLocationFn>("glGetUniformLocation");
    uniform1f=Load<Uniform1fFn>("glUniform1f"); uniform2f=Load<Uniform2fFn>("glUniform2f"); uniform1i=Load<Uniform1iFn>("glUniform1i");
    uint prog=BuildProgram(FragmentSrc);
    int locRes=uniformLoc(prog,"res"), locT=uniformLoc(prog,"t"), locWork=uniformLoc(prog,"work");

    // Framebuffer entry points are tried as core names first, then EXT names.
    genFb=TryLoad<GenFn>("glGenFramebuffers") ?? TryLoad<GenFn>("glGenFramebuffersEXT");
    bindFb=TryLoad<BindFn>("glBindFramebuffer") ?? TryLoad<BindFn>("glBindFramebufferEXT");
    fbTex=TryLoad<FbTexFn>("glFramebufferTexture2D") ?? TryLoad<FbTexFn>("glFramebufferTexture2DEXT");
    fbStatus=TryLoad<FbStatusFn>("glCheckFramebufferStatus") ?? TryLoad<FbStatusFn>("glCheckFramebufferStatusEXT");
    blit=TryLoad<BlitFn>("glBlitFramebuffer") ?? TryLoad<BlitFn>("glBlitFramebufferEXT");
    // Blit is not part of this test because the VRAM test never blits; fixed-resolution rendering
    // additionally requires blit.
    bool fbOk=genFb!=null && bindFb!=null && fbTex!=null && fbStatus!=null;

    if (VramSecs>0) {
     if (!fbOk) VramSkip="OpenGL 화면 밖 버퍼를 지원하지 않음";
     else RunVram(info);
     // Discards errors left by the VRAM test so they are not counted in GlErrors later.
     while (glGetError()!=0) { }
    }
    // Leaving here still runs the finally block.
    if (Stop || Closed) return;

    uint fbo=0, fixedTex=0;
    if (fbOk && blit!=null) {
     fixedTex=NewTexture(W,H,GL_LINEAR,null);
     genFb(1,out fbo); bindFb(GL_FRAMEBUFFER,fbo);
     fbTex(GL_FRAMEBUFFER,GL_COLOR_ATTACHMENT0,GL_TEXTURE_2D,fixedTex,0);
     // Fixed is only true when the 1920×1080 texture framebuffer is complete. Otherwise rendering
     // falls back to the window at its own size.
     Fixed=fbStatus(GL_FRAMEBUFFER)==GL_FRAMEBUFFER_COMPLETE;
     if (!Fixed) bindFb(GL_FRAMEBUFFER,0);
    }
    uint progTex=0, progInt=0, noiseTex=0;
    if (Fixed) {
     progTex=BuildProgram(SceneTexSrc); progInt=BuildProgram(SceneIntSrc);
     // A fixed seed and xorshift steps produce the same noise every run, so scene 1 always samples
     // the same texture contents.
     var noise=new byte[256*256*4]; uint rnd=2463534242u;
     for (int i=0;i<noise.Length;i++) { rnd^=rnd<<13; rnd^=rnd>>17; rnd^=rnd<<5; noise[i]=(byte)(rnd>>24); }
     noiseTex=NewTexture(256,256,GL_LINEAR,noise);
    }
    // prog remains the default program; every other program use switches back to it afterward.
    useProgram(prog);

    Action<float> draw=time => {
     int cw=view.ClientSize.Width, ch=view.ClientSize.Height;
     // In fixed mode the scene renders offscreen at 1920×1080 and is then scaled into the window.
     // Without it the window size is the resolution.
     if (Fixed) { bindFb(GL_FRAMEBUFFER,fbo); glViewport(0,0,W,H); uniform2f(locRes,W,H); }
     else { glViewport(0,0,cw,ch); uniform2f(locRes,cw,ch); }
     uniform1f(locT,time);
     DrawQuad();
     // Skips the blit for a view under 16 pixels in either direction.
     if (Fixed && cw>=16 && ch>=16) {
      bindFb(GL_READ_FRAMEBUFFER,fbo); bindFb(GL_DRAW_FRAMEBUFFER,0);
      glViewport(0,0,cw,ch); glClearColor(0f,0f,0f,1f); glClear(GL_COLOR_BUFFER_BIT);
      // Letterboxes while keeping 16:9. Example: 1000×400 gives bh 562 > 400, so bh becomes 400,
      // bw 711 and bx 144.
      int bw=cw, bh=cw*H/W;
      if (bh>ch) { bh=ch; bw=ch*W/H; }
      int bx=(cw-bw)/2, by=(ch-bh)/2;
      blit(0,0,W,H,bx,by,bx+bw,by+bh,GL_COLOR_BUFFER_BIT,GL_LINEAR);
     }
     SwapBuffers(hdc);
    };

    info.Text="준비 중... (작업량 맞추는 중)";
    Work=32;
    var warm=Stopwatch.StartNew();
    // Tuning runs at most 5 rounds. Each round lasts at least 400 ms and 3 frames, and at most 200
    // frames. glFinish makes each frame's time include the GPU work.
    for (int round=0; round<5 && !Stop && !Closed; round++) {
     uniform1i(locWork,Work);
     int frames=0; var sw=Stopwatch.StartNew();
     for (; (sw.ElapsedMilliseconds<400 || frames<3) && frames<200 && !Stop && !Closed; frames++) {
      Application.DoEvents();
      draw((float)warm.Elapsed.TotalSeconds);
      glFinish();
     }
     int next=NextWork(Work,sw.Elapsed.TotalMilliseconds/Math.Max(1,frames));
     // Settled means the change is within a tenth of Work (integer division). Example: 32 to 35
     // differs by 3 ≤ 3, so tuning stops.
     bool settled=Math.Abs(next-Work)<=Work/10;
     Work=next;
     if (settled) break;
    }
    uniform1i(locWork,Work);
    // Drops errors from tuning so only the timed loop feeds GlErrors.
    while (glGetError()!=0) { }

    var big=new byte[1280*720*4]; var small=new byte[64*64*4];
    var refHash=new uint[3]; var hasRef=new bool[3];
    long lastCheck=0, lastInfo=0;
    uint progMem=0, memRef=0; bool memOk=false, memTried=false;
    var activeTex=TryLoad<ActiveTextureFn>("glActiveTexture") ?? TryLoad<ActiveTextureFn>("glActiveTextureARB");
    Clock.Start(); Started=true;
    while (!Stop && !Closed) {
     Application.DoEvents();
     if (Closed) break;
     // A view under 64 pixels in either direction counts as minimized. Nothing is rendered then,
     // but Clock keeps running, so phases still advance.
     Minimized=view.ClientSize.Width<64 || view.ClientSize.Height<64;
     if (Minimized) { Thread.Sleep(50); continue; }

     long now=Clock.ElapsedMilliseconds;
     // Phase 0 runs until ComputeMs, phase 1 for the next MemoryMs, and phase 2 after that.
     int phase=now<ComputeMs ? 0 : now<ComputeMs+MemoryMs ? 1 : 2;
     if (phase==1 && !memTried) { memTried=true; memOk=SetupMemory(activeTex,out progMem); useProgram(prog); }
     if (phase==1 && !memOk) phase=0;
     // Phase still holds the previous frame's value here, so this restores texture unit 0 and the
     // main program only when leaving the memory phase.
     if (phase!=1 && Phase==1 && activeTex!=null) { activeTex(GL_TEXTURE0); useProgram(prog); }
     Phase=phase;

     // Sleeps through every odd second of phase 2. Example: 3.2 s into phase 2 gives 3%2 = 1, so
     // it idles; at 2.5 s it renders.
     if (phase==2 && (now-ComputeMs-MemoryMs)/1000%2==1) Thread.Sleep(15);
     else if (phase==1) {
      useProgram(progMem); bindFb(GL_FRAMEBUFFER,fbo); glViewport(0,0,W,H); DrawQuad();
      // Once per second, hashes the lower-left 1280×720 of the offscreen result. The first hash
      // becomes the reference, and any later mismatch counts as a memory error.
      if (now-lastCheck>=1000) {
       glFinish();
       glReadPixels(0,0,1280,720,GL_RGBA,GL_UNSIGNED_BYTE,big);
       uint hash=2166136261u;
       // 32-bit FNV-1a over every byte read back.
       for (int i=0;i<big.Length;i++) hash=(hash^big[i])*16777619u;
       if (MemChecks==0) memRef=hash; else if (hash!=memRef) MemErrors++;
       MemChecks++;
       uint err=glGetError();
       if (err!=0) { GlErrors++; if (FirstGlError==0) FirstGlError=err; }
       lastCheck=now;
      }
      int cw=view.ClientSize.Width, ch=view.ClientSize.Height;
      bindFb(GL_READ_FRAMEBUFFER,fbo); bindFb(GL_DRAW_FRAMEBUFFER,0);
      glViewport(0,0,cw,ch);
      int bw=cw, bh=cw*H/W;
      if (bh>ch) { bh=ch; bw=ch*W/H; }
      blit(0,0,W,H,(cw-bw)/2,(ch-bh)/2,(cw-bw)/2+bw,(ch-bh)/2+bh,GL_COLOR_BUFFER_BIT,GL_LINEAR);
      SwapBuffers(hdc);
      Interlocked.Increment(ref Frames);
      if (now-lastInfo>=250) {
       info.Text="메모리 집중 부하  ·  "+Overlay+(MemErrors>0 ? "  ·  ⚠ 결과 다름 "+MemErrors+"회" : "");
       lastInfo=now;
      }
     } else {
      // At most once per second a check frame is drawn at 1280×720 with fixed inputs before the
      // normal frame. In fixed mode it rotates through the three scenes by Checks%3.
      if (Clock.ElapsedMilliseconds-lastCheck>=1000) {
       int scene=Fixed ? Checks%3 : 0;
       if (Fixed) bindFb(GL_FRAMEBUFFER,fbo);
       glViewport(0,0,1280,720);
       if (scene==0) {
        // Time and work are fixed so the image is deterministic. Work is restored right after;
        // draw() resets res and t on its next call.
        uniform2f(locRes,1280f,720f); uniform1f(locT,1.2345f); uniform1i(locWork,CheckWork);
        DrawQuad();
        uniform1i(locWork,Work);
       } else if (scene==1) {
        useProgram(progTex); glBindTexture(GL_TEXTURE_2D,noiseTex);
        uniform2f(uniformLoc(progTex,"res"),1280f,720f);
        DrawQuad();
        useProgram(prog);
       } else {
        useProgram(progInt); DrawQuad(); useProgram(prog);
       }
       glFinish();
       var buf=Fixed ? big : small;
       if (Fixed) glReadPixels(0,0,1280,720,GL_RGBA,GL_UNSIGNED_BYTE,buf);
       else glReadPixels(560,300,64,64,GL_RGBA,GL_UNSIGNED_BYTE,buf);
       uint hash=2166136261u;
       for (int i=0;i<buf.Length;i++) hash=(hash^buf[i])*16777619u;
       // Each scene's first hash becomes its reference; every later mismatch counts as a rendering
       // error.
       if (!hasRef[scene]) { refHash[scene]=hash; hasRef[scene]=true; }
       else if (hash!=refHash[scene]) { Errors++; SceneErrors[scene]++; }
       SceneChecks[scene]++; Checks++;
       uint err=glGetError();
       if (err!=0) { GlErrors++; if (FirstGlError==0) FirstGlError=err; }
       lastCheck=Clock.ElapsedMilliseconds;
      }
      draw((float)Clock.Elapsed.TotalSeconds);
      Interlocked.Increment(ref Frames);
      if (phase==0) { ComputeFrames++; ComputeSeconds=Clock.Elapsed.TotalSeconds; }
      if (Clock.ElapsedMilliseconds-lastInfo>=250) {
       double fps=ComputeFrames/Math.Max(0.001,ComputeSeconds);
       info.Text=(phase==2 ? "부하 반복(1초 켜기/끄기)  ·  " : "FPS "+fps.ToString("0.0")+(Fixed ? " (1920×1080)" : "")+"  ·  ")
        +Overlay+(Errors>0 ? "  ·  ⚠ 렌더링 오류 "+Errors+"회" : "");
       lastInfo=Clock.ElapsedMilliseconds;
      }
     }
    }
   } catch (Exception ex) {
    // Shader, context and pixel format failures all end up here, and the message is exposed
    // through Error.
    Error=ex.Message;
   } finally {
    Clock.Stop();
    if (ctx!=IntPtr.Zero) { wglMakeCurrent(IntPtr.Zero,IntPtr.Zero); wglDeleteContext(ctx); }
    if (hdc!=IntPtr.Zero) ReleaseDC(hwnd,hdc);
    // Closes the form only if the user did not, then disposes it. Closed is set last so observers
    // see the test as finished.
    if (form!=null) { if (!Closed) form.Close(); form.Dispose(); }
    Closed=true;
   }
  }

  void RunVram(Label info) {
   var genQuery=TryLoad<GenFn>("glGenQueries") ?? TryLoad<GenFn>("glGenQueriesARB");
   var beginQuery=TryLoad<BindFn>("glBeginQuery") ?? TryLoad<BindFn>("glBeginQueryARB");
   var endQuery=TryLoad<EndQueryFn>("glEndQuery") ?? TryLoad<EndQueryFn>("glEndQueryARB");
   var getQuery=TryLoad<GetQueryFn>("glGetQueryObjectuiv") ?? TryLoad<GetQueryFn>("glGetQueryObjectuivARB");
   if (genQuery==null || beginQuery==null || endQuery==null || getQuery==null) { VramSkip="OpenGL 가림 쿼리를 지원하지 않음"; return; }
   // Caps the count at 256 textures of 64 MB each. Example: a budget of 3000 MB gives 46 textures,
   // shown as 2.9 GB.
   int count=(int)Math.Min(256,VramBudgetMB/TexMB);
   if (count<1) { VramSkip="여유 그래픽 메모리가 부족함"; return; }
   uint progWrite=BuildProgram(VramWriteSrc), progVerify=BuildProgram(VramVerifySrc);
   var textures=new List<uint>();
   uint writeFb=0, verifyFb=0, verifyTex=0, query;
   var clock=Stopwatch.StartNew();
   try {
    VramUsedBefore=VramUsedMB!=null ? VramUsedMB() : -1;
    // Clears stale errors so the per-texture check below sees only that allocation's error.
    while (glGetError()!=0) { }
    info.Text="그래픽 메모리 확보 중...";
    Application.DoEvents();
    for (int i=0;i<count && !Stop && !Closed;i++) {
     uint tex=NewTexture(TexSize,TexSize,GL_NEAREST,null);
     // Stops allocating at the first GL error and deletes the texture that failed.
     if (glGetError()!=0) { glDeleteTextures(1,new[]{tex}); break; }
     textures.Add(tex);
    }
    VramTextures=textures.Count;
    // Returning here still runs the finally block, which frees whatever was created.
    if (textures.Count==0) { VramSkip="그래픽 메모리를 확보하지 못함"; return; }
    genFb(1,out writeFb);
    verifyTex=NewTexture(VerifySize,VerifySize,GL_NEAREST,null);
    genFb(1,out verifyFb);
    bindFb(GL_FRAMEBUFFER,verifyFb);
    fbTex(GL_FRAMEBUFFER,GL_COLOR_ATTACHMENT0,GL_TEXTURE_2D,verifyTex,0);
    if (fbStatus(GL_FRAMEBUFFER)!=GL_FRAMEBUFFER_COMPLETE) { VramSkip="검증용 버퍼를 만들지 못함"; return; }
    genQuery(1,out query);
    int wMode=uniformLoc(progWrite,"mode"), wSeed=uniformLoc(progWrite,"seed");
    int vMode=uniformLoc(progVerify,"mode"), vSeed=uniformLoc(progVerify,"seed"), vSize=uniformLoc(progVerify,"size"), vTex=uniformLoc(progVerify,"tex");
    while (clock.ElapsedMilliseconds<VramSecs*1000L && !Stop && !Closed) {
     int kind=VramPasses%4;
     // Passes cycle through four kinds. Kinds 0, 1 and 2 use that mode; kind 3 uses mode 0 with a
     // shifted seed. Example: pass 5 gives mode 1 and seed 265%256 = 9; pass 7 gives mode 0 and
     // seed (371+97)%256 = 212.
     float mode=kind==3 ? 0 : kind;
     float seed=(VramPasses*53+(kind==3 ? 97 : 0))%256;

     useProgram(progWrite); uniform1f(wMode,mode); uniform1f(wSeed,seed);
     bindFb(GL_FRAMEBUFFER,writeFb); glViewport(0,0,TexSize,TexSize);
     foreach (uint tex in textures) {
      fbTex(GL_FRAMEBUFFER,GL_COLOR_ATTACHMENT0,GL_TEXTURE_2D,tex,0);
      DrawQuad();
     }
     // Detaches the last texture so none of the written textures stays attached while the verify
     // pass samples them.
     fbTex(GL_FRAMEBUFFER,GL_COLOR_ATTACHMENT0,GL_TEXTURE_2D,0,0);
     glFinish();
     // Measured once, after the first pass has written into every texture.
     if (VramPasses==0 && VramUsedMB!=null) VramUsedAfter=VramUsedMB();

     useProgram(progVerify); uniform1f(vMode,mode); uniform1f(vSeed,seed); uniform1f(vSize,TexSize); uniform1i(vTex,0);
     bindFb(GL_FRAMEBUFFER,verifyFb); glViewport(0,0,VerifySize,VerifySize);
     for (int i=0;i<textures.Count && !Stop && !Closed;i++) {
      glBindTexture(GL_TEXTURE_2D,textures[i]);
      beginQuery(GL_SAMPLES_PASSED,query);
      DrawQuad();
      endQuery(GL_SAMPLES_PASSED);
      // Reading GL_QUERY_RESULT waits for the draw to finish. bad is the number of 4×4 blocks in
      // texture i with at least one wrong byte.
      uint bad; getQuery(query,GL_QUERY_RESULT,out bad);
      if (bad>0) {
       VramErrors+=bad;
       if (!VramErrTex.Contains(i) && VramErrTex.Count<10) VramErrTex.Add(i);
      }
     }
     VramPasses++;
     info.Text="그래픽 메모리 시험 중... "+(textures.Count*TexMB/1024d).ToString("0.0")+" GB · "+VramPasses+"회"
      +(VramErrors>0 ? " · ⚠ 오류 "+VramErrors+"곳" : "")+" · "+Math.Max(0L,VramSecs-clock.ElapsedMilliseconds/1000)+"초 남음";
     Application.DoEvents();
    }
   } finally {
    VramSeconds=clock.Elapsed.TotalSeconds;
    // bindFb can be null here because this block runs even after an early return.
    if (bindFb!=null) bindFb(GL_FRAMEBUFFER,0);
    if (textures.Count>0) glDeleteTextures(textures.Count,textures.ToArray());
    if (verifyTex!=0) glDeleteTextures(1,new[]{verifyTex});
    glFinish();
   }
  }

  bool SetupMemory(ActiveTextureFn activeTex, out uint progMem) {
   progMem=0;
   // Requires the offscreen buffer and multitexturing; otherwise the memory phase is skipped, with
   // the reason in MemSkip.
   if (!Fixed || activeTex==null) { MemSkip="OpenGL 기능 부족(화면 밖 버퍼·다중 텍스처)"; return false; }
   var tex=new uint[4];
   try {
    while (glGetError()!=0) { }
    // Four 4096×4096 RGBA8 textures, 256 MB in total. Errors are checked once after all four are
    // created.
    for (int i=0;i<4;i++) tex[i]=NewTexture(TexSize,TexSize,GL_NEAREST,null);
    if (glGetError()!=0) { glDeleteTextures(4,tex); MemSkip="그래픽 메모리 256MB를 확보하지 못함"; return false; }
    uint progWrite=BuildProgram(VramWriteSrc);
    uint fb; genFb(1,out fb);
    useProgram(progWrite);
    uniform1f(uniformLoc(progWrite,"mode"),0f);
    bindFb(GL_FRAMEBUFFER,fb); glViewport(0,0,TexSize,TexSize);
    for (int i=0;i<4;i++) {
     // Seeds 0, 41, 82 and 123 give each texture different contents.
     uniform1f(uniformLoc(progWrite,"seed"),i*41);
     fbTex(GL_FRAMEBUFFER,GL_COLOR_ATTACHMENT0,GL_TEXTURE_2D,tex[i],0);
     DrawQuad();
    }
    fbTex(GL_FRAMEBUFFER,GL_COLOR_ATTACHMENT0,GL_TEXTURE_2D,0,0);
    bindFb(GL_FRAMEBUFFER,0);
    progMem=BuildProgram(MemSrc);
    useProgram(progMem);
    for (int i=0;i<4;i++) {
     // Sampler t0..t3 is pointed at unit 0..3, and each unit gets the matching texture.
     uniform1i(uniformLoc(progMem,"t"+i),i);
     activeTex(GL_TEXTURE0+(uint)i);
     glBindTexture(GL_TEXTURE_2D,tex[i]);
    }
    // Unit 0 is left active so later glBindTexture calls in Run affect unit 0.
    activeTex(GL_TEXTURE0);
    glFinish();
    if (glGetError()!=0) { glDeleteTextures(4,tex); MemSkip="메모리 집중 준비 중 OpenGL 오류"; return false; }
    return true;
   } catch (Exception ex) {
    glDeleteTextures(4,tex);   // names not yet made are 0, which GL ignores
    MemSkip="준비 실패: "+ex.Message;
    return false;
   }
  }

  /// <summary>
  /// Immediate-mode quad over clip space -1..1, covering the whole current viewport.
  /// </summary>
  static void DrawQuad() {
   glBegin(GL_QUADS);
   glVertex2f(-1f,-1f); glVertex2f(1f,-1f); glVertex2f(1f,1f); glVertex2f(-1f,1f);
   glEnd();
  }

  /// <summary>
  /// Looks up shader entry points on every call, so a context must be current. Vertex and fragment
  /// stages share one program. A compile failure throws with up to 2048 characters of log; a link
  /// failure throws without one.
  /// </summary>
  static uint BuildProgram(string fragmentSrc) {
   var create=Load<CreateShaderFn>("glCreateShader"); var source=Load<ShaderSourceFn>("glShaderSource");
   var compileShader=Load<CompileShaderFn>("glCompileShader"); var getShader=Load<GetivFn>("glGetShaderiv");
   var log=Load<InfoLogFn>("glGetShaderInfoLog"); var newProgram=Load<CreateProgramFn>("glCreateProgram");
   var attach=Load<AttachShaderFn>("glAttachShader"); var link=Load<LinkProgramFn>("glLinkProgram");
   var getProgram=Load<GetivFn>("glGetProgramiv");
   uint program=newProgram();
   foreach (var stage in new[]{new KeyValuePair<uint,string>(GL_VERTEX_SHADER,VertexSrc),new KeyValuePair<uint,string>(GL_FRAGMENT_SHADER,fragmentSrc)}) {
    uint sh=create(stage.Key); source(sh,1,new[]{stage.Value},null); compileShader(sh);
    int ok; getShader(sh,GL_COMPILE_STATUS,out ok);
    if (ok==0) { var sb=new StringBuilder(2048); int len; log(sh,sb.Capacity,out len,sb); throw new Exception("셰이더 컴파일 실패: "+sb); }
    attach(program,sh);
   }
   link(program); int linked; getProgram(program,GL_LINK_STATUS,out linked);
   if (linked==0) throw new Exception("셰이더 연결 실패");
   return program;
  }

  /// <summary>
  /// Like TryLoad, but a missing function becomes an exception that Run reports through Error.
  /// </summary>
  static T Load<T>(string name) where T : class {
   T fn=TryLoad<T>(name);
   if (fn==null) throw new Exception("OpenGL 2.0 이상이 필요함 ("+name+" 없음) — 그래픽 드라이버를 설치하세요");
   return fn;
  }

  static T TryLoad<T>(string name) where T : class {
   IntPtr p=wglGetProcAddress(name);
   long v=p.ToInt64();
   // Besides null, the values 1, 2, 3 and -1 are treated as missing, since they are not usable
   // function addresses.
   if (v==0 || v==1 || v==2 || v==3 || v==-1) return null;
   return Marshal.GetDelegateForFunctionPointer(p,typeof(T)) as T;
  }
 }
}
