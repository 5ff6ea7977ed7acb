using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

internal class SasBridge {
  [DllImport("sas.dll")]
  static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);
  [DllImport("advapi32.dll", SetLastError=true)]
  static extern bool GetTokenInformation(IntPtr token,int kind,out int value,int size,out int returned);
  static int Main(string[] args) {
    // && binds tighter than ||, so anything but a single "check" or "send" argument exits 1.
    if (args.Length!=1||args[0]!="check"&&args[0]!="send") return 1;
    var path=Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      "ZALNELIN Remote","SasBridge.exe");
    // The comparison ignores case. A copy run from anywhere else exits 2.
    if (!string.Equals(Assembly.GetExecutingAssembly().Location,path,
      StringComparison.OrdinalIgnoreCase)) return 2;
    // A failed token query exits 3, the same as a value other than 1.
    using (var id=WindowsIdentity.GetCurrent())
      if (!GetTokenInformation(id.Token,26,out int uiAccess,4,out int len)||
        uiAccess!=1) return 3;
    using (var p=Registry.LocalMachine.OpenSubKey(
      @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")) {
      if (p==null||!Equals(p.GetValue("EnableLUA"),1)) return 4;
      var mode=p.GetValue("SoftwareSASGeneration");
      // A missing or string-typed value fails these boxed int comparisons.
      if (!Equals(mode,2)&&!Equals(mode,3)) return 4;
    }
    if (args[0]=="send") {
      // No is the default button, so pressing Enter declines.
      var answer=MessageBox.Show(
        "Den Windows-Sicherheitsbildschirm jetzt öffnen?","ZALNELIN Remote",
        MessageBoxButtons.YesNo,MessageBoxIcon.Question,
        MessageBoxDefaultButton.Button2);
      if (answer!=DialogResult.Yes) return 5;
      SendSAS(true);
    }
    return 0;
  }
}
