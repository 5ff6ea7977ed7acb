using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

class DesktopCapture {
  static volatile bool Running = true;
  static volatile int Fps = 8;
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

  [DllImport("user32.dll")] static extern int GetSystemMetrics(int n);
  [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

  static int Number(Dictionary<string, object> d, string key) {
    if (!d.ContainsKey(key)) return 0;
    return Convert.ToInt32(d[key]);
  }

  static bool Bounds(int x, int y, int w, int h) {
    const int X=76,Y=77,W=78,H=79;
    int l=GetSystemMetrics(X),t=GetSystemMetrics(Y),vw=GetSystemMetrics(W),vh=GetSystemMetrics(H);
    // The long casts keep x+w and y+h from overflowing int, which is how the self-test's
    // int.MaxValue case is rejected. The rectangle has to lie wholly inside the virtual screen,
    // whose origin can be negative.
    return w>0&&h>0&&w<=32768&&h<=32768&&x>=l&&y>=t&&(long)x+w<=l+vw&&(long)y+h<=t+vh;
  }

  static void Main(string[] args) {
    try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { SetProcessDPIAware(); }
    if (args.Length == 1 && args[0] == "--self-test") {
      if (Bounds(0,0,0,0) || Bounds(int.MaxValue,0,2,2)) Environment.Exit(2);
      Console.WriteLine("Native capture self-test passed (no screen captured).");
      return;
    }
    try {
      string line=Console.ReadLine();
      if(line==null || line.Length>2048) throw new ArgumentException();
      var d=Json.Deserialize<Dictionary<string,object>>(line);
      int x=Number(d,"left"),y=Number(d,"top"),w=Number(d,"width"),h=Number(d,"height");
      if(!Bounds(x,y,w,h)) throw new ArgumentException();
      // Scale never goes above 1, so frames are only ever shrunk. For example, 3840×2160 gives
      // 0.5, which makes 1920×1080.
      double scale=Math.Min(1.0,Math.Min(1920.0/w,1080.0/h));
      // The floor of 2 keeps each side at least 2 pixels even after a very thin strip is scaled
      // down.
      int ow=Math.Max(2,(int)(w*scale)),oh=Math.Max(2,(int)(h*scale));
      var controls=new Thread(delegate(){ try { string control; while((control=Console.ReadLine())!=null) {
        if(control.Length>2048) break; var o=Json.Deserialize<Dictionary<string,object>>(control);
        if(o.ContainsKey("stop")) { Running=false; return; }
        if(o.ContainsKey("fps")) { Fps=Math.Max(4,Math.Min(8,Number(o,"fps"))); }
      } } catch {} finally { Running=false; } });
      controls.IsBackground=true; controls.Start();
      using(var source=new Bitmap(w,h,PixelFormat.Format24bppRgb))
      using(var output=new Bitmap(ow,oh,PixelFormat.Format24bppRgb))
      using(var sg=Graphics.FromImage(source))
      using(var og=Graphics.FromImage(output))
      using(var ms=new MemoryStream())
      using(var writer=new BinaryWriter(Console.OpenStandardOutput())) {
        og.InterpolationMode=InterpolationMode.HighQualityBicubic;
        og.CompositingMode=CompositingMode.SourceCopy;
        while(Running) {
          var started=Environment.TickCount;
          // Bounds is checked again on every frame, so capture ends if the displays change and the
          // rectangle no longer fits.
          if(!Bounds(x,y,w,h)) throw new InvalidOperationException();
          sg.CopyFromScreen(x,y,0,0,new Size(w,h),CopyPixelOperation.SourceCopy);
          if(ow==w&&oh==h) og.DrawImageUnscaled(source,0,0); else og.DrawImage(source,new Rectangle(0,0,ow,oh));
          ms.SetLength(0); output.Save(ms,ImageFormat.Png);
          if(ms.Length>8*1024*1024) throw new InvalidOperationException();
          // Each frame is a four-byte little-endian length followed by that many PNG bytes.
          // GetBuffer avoids a copy, so only the first Length bytes are valid.
          writer.Write((int)ms.Length); writer.Write(ms.GetBuffer(),0,(int)ms.Length); writer.Flush();
          // Subtracting the two tick counts stays correct across the wraparound of
          // Environment.TickCount. For example, at 8 fps the frame budget is 125 ms, so a frame
          // that took 40 ms sleeps 85 ms and a frame slower than 125 ms doesn't sleep at all.
          int wait=1000/Fps-(Environment.TickCount-started);
          if(wait>0) Thread.Sleep(wait);
        }
      }
    } catch {
      Console.Error.WriteLine("Compatibility capture could not read the approved display.");
      Environment.ExitCode=1;
    }
  }
}
