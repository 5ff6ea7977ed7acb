using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

// Starts each built program under mono as the app does: arguments, standard input, then standard
// output, standard error and the exit code. DISPLAY must name an X display of 2560×1440.
static class Mono {
    public const int Width = 2560, Height = 1440;
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static Process Start(string part, string name, string args, string? window = null) {
        var folder = Path.Combine(Root, part, "bin", Configuration, "net48");
        var info = new ProcessStartInfo("mono", $"{name}.exe {args}") {
            WorkingDirectory = folder,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        if (window != null) info.Environment["USER32_WINDOW"] = window;
        return Process.Start(info)!;
    }

    public static (int Code, string Out, string Error) Run(string part, string name, string args,
                                                           string input = "", string? window = null) {
        using var process = Start(part, name, args, window);
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}

public class SasBridgeTests {
    static (int Code, string Out, string Error) Run(string args) => Mono.Run("SasBridge", "SasBridge", args);

    [Theory]
    [InlineData("check")]
    [InlineData("send")]
    public void CopyOutsideTheInstallFolderExits2(string verb) => Assert.Equal(2, Run(verb).Code);

    [Theory]
    [InlineData("")]
    [InlineData("open")]
    public void BadUsageExits1(string args) => Assert.Equal(1, Run(args).Code);
}

public class DeviceKeyProtectionTests {
    static (int Code, string Out, string Error) Run(string args, string input) =>
        Mono.Run("DeviceKeyProtection", "DeviceKeyProtection", args, input + "\n");

    static string Base64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));

    [Fact]
    public void UnprotectGivesBackWhatProtectWasGiven() {
        var key = Base64(32);
        var protectedKey = Run("protect", key);
        Assert.Equal(0, protectedKey.Code);
        Assert.NotEqual(key, protectedKey.Out);
        var (code, output, _) = Run("unprotect", protectedKey.Out);
        Assert.Equal((0, key), (code, output));
    }

    [Fact]
    public void RejectedInputAndBadUsageExit1() {
        Assert.Equal(1, Run("protect", "").Code);
        Assert.Equal(1, Run("protect", new string('A', 16388)).Code);
        Assert.Equal(1, Run("protect", "not base64!").Code);
        Assert.Equal(1, Run("protect", Base64(8193)).Code);
        Assert.Equal(1, Run("unprotect", Base64(32)).Code);
        Assert.Equal(1, Run("wrap", Base64(32)).Code);
    }
}

public class FileClipboardTests {
    static (int Code, string Out, string Error) Run(string args, string input = "") =>
        Mono.Run("FileClipboard", "FileClipboard", args, input);

    [Fact]
    public void ReadWithNoFileListPrintsAnEmptyArray() => Assert.Equal((0, "[]", ""), Run("read"));

    [Fact]
    public void WriteOfAPathListExits0() => Assert.Equal(0, Run("write", "[\"/tmp/a\",\"/tmp/b\"]").Code);

    [Theory]
    [InlineData("write", "not json", 2)]
    [InlineData("paste", "", 1)]
    public void ErrorsExitWithTheirCode(string args, string input, int code) => Assert.Equal(code, Run(args, input).Code);
}

public class DesktopCaptureTests {
    [Fact]
    public void SelfTestPasses() => Assert.Equal((0, "Native capture self-test passed (no screen captured).\n", ""),
        Mono.Run("DesktopCapture", "DesktopCapture", "--self-test"));

    [Theory]
    [InlineData(0, 0, 640, 480, 640, 480)]
    [InlineData(0, 0, Mono.Width, Mono.Height, 1920, 1080)]
    public void FramesArePngsOfTheRectangleFittedTo1920x1080(int left, int top, int width, int height,
                                                             int frameWidth, int frameHeight) {
        using var process = Mono.Start("DesktopCapture", "DesktopCapture", "");
        process.StandardInput.WriteLine($"{{\"left\":{left},\"top\":{top},\"width\":{width},\"height\":{height}}}");
        process.StandardInput.Flush();
        var reader = new BinaryReader(process.StandardOutput.BaseStream);
        var png = reader.ReadBytes(reader.ReadInt32());
        process.StandardInput.WriteLine("{\"stop\":true}");
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        Assert.Equal("\x89PNG\r\n\x1a\n\0\0\0\rIHDR", string.Concat(Array.ConvertAll(png[..16], b => (char)b)));
        Assert.Equal(frameWidth, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(frameHeight, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Theory]
    [InlineData("{\"left\":2000,\"top\":0,\"width\":640,\"height\":480}")]
    [InlineData("not json")]
    public void RectangleOffTheScreenOrNotJsonExits1(string line) =>
        Assert.Equal((1, "", "Compatibility capture could not read the approved display.\n"),
            Mono.Run("DesktopCapture", "DesktopCapture", "", line + "\n"));
}

public class MinimizeGuardTests {
    // The owner's window, pid 42, from (100,100) to (900,700): its caption's buttons lie at
    // x 854..899 (close), 808..853 (maximise) and 762..807 (minimise), y 100..129.
    static (int Code, string Out, string Error) Run(string window, string events) =>
        Mono.Run("MinimizeGuard/example", "MinimizeGuardExample", "42", events, window);

    static string Press(int x, int y) =>
        $"move {Math.Round(x * 65535.0 / (Mono.Width - 1))} {Math.Round(y * 65535.0 / (Mono.Height - 1))}\ndown 0\n";

    [Theory]
    [InlineData("cf0000,0", 785, "0xf020")]
    [InlineData("cf0000,0", 831, "0xf030")]
    [InlineData("cf0000,1", 831, "0xf120")]
    [InlineData("cf0000,0", 877, "0xf060")]
    public void ButtonPressIsPostedAndItsReleaseSwallowed(string styleAndZoomed, int x, string command) =>
        Assert.Equal((0, "True\nTrue\n", $"PostMessage 0x1 0x112 {command}\n"),
            Run($"42,100,100,900,700,{styleAndZoomed}", Press(x, 115) + "up 0\n"));

    [Theory]
    [InlineData("42,100,100,900,700,cf0000,0", 400, 400)] // client area
    [InlineData("7,100,100,900,700,cf0000,0", 877, 115)]  // another process's window
    [InlineData("42,100,100,900,700,cd0000,0", 785, 115)] // style without a minimise button
    public void OtherPressesFallThrough(string window, int x, int y) =>
        Assert.Equal((0, "False\nFalse\n", ""), Run(window, Press(x, y) + "up 0\n"));

    [Fact]
    public void ReleaseLetsTheNextUpThrough() {
        var (code, output, _) = Run("42,100,100,900,700,cf0000,0", Press(877, 115) + "release\nup 0\n");
        Assert.Equal((0, "True\nFalse\n"), (code, output));
    }
}
