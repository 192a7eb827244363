/*
 * Runs the patch tool end to end. Each test writes a generated shikigami.exe into its own
 * temporary folder, starts VoicePatch.dll through dotnet, then checks the exit code, the output
 * and the file bytes. A successful patch must change only the 13 bytes at Offset, save the
 * untouched file as a .bak once, and leave the file alone on a second run. Every refusal must keep
 * the file as written and create no backup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Runs the built VoicePatch.dll as its users do, in a fresh folder, with standard input redirected
// so that Pause returns at once.
public class VoicePatchTests : IDisposable
{
    static readonly byte[] Original = { 0x8B, 0x8C, 0x9D, 0x04, 0x87, 0x00, 0x00, 0x57, 0xE8, 0x7E, 0x66, 0x02, 0x00 };
    static readonly byte[] Patched = { 0xE9, 0x08, 0x00, 0x00, 0x00, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90 };
    const int Offset = 0x5B085;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder, and Dispose
    /// removes it afterwards.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("voicepatch").FullName;
    string Exe => Path.Combine(dir, "shikigami.exe");

    public void Dispose() { Directory.Delete(dir, true); }

    // A stand-in exe: counting bytes around the expected instructions, so a stray write shows.
    static byte[] Stand(int len = Offset + 13 + 16)
    {
        byte[] d = new byte[len];
        // Each byte equals its position mod 251, so neighbouring bytes differ (d[250] is 250,
        // d[251] is 0) and a write in the wrong place changes the comparison.
        for (int i = 0; i < len; i++) d[i] = (byte)(i % 251);
        // A length below Offset + 13 skips this copy, so the short file holds only counting bytes.
        if (len >= Offset + 13) Array.Copy(Original, 0, d, Offset, 13);
        return d;
    }

    int Run(out string o, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true,
            RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VoicePatch.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using (Process p = Process.Start(psi))
        {
            // Closing input gives the tool end of stream at once.
            p.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from blocking both
            // processes.
            o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void PatchesByPathAndReportsASecondRun()
    {
        byte[] d = Stand();
        File.WriteAllBytes(Exe, d);
        Assert.Equal(0, Run(out string o, Exe));
        // The generated file draws this notice, yet the run still patches and exits with 0.
        Assert.Contains("校验值和补丁针对的版本不同", o);
        byte[] v = File.ReadAllBytes(Exe);
        Assert.Equal(Patched, v.Skip(Offset).Take(13));
        Assert.Equal(d.Take(Offset), v.Take(Offset));
        Assert.Equal(d.Skip(Offset + 13), v.Skip(Offset + 13));
        Assert.Equal(d, File.ReadAllBytes(Exe + ".bak"));

        // A second run must exit with 0 and leave every byte as the first run left them.
        Assert.Equal(0, Run(out o, Exe));
        Assert.Contains("已经打过补丁", o);
        Assert.Equal(v, File.ReadAllBytes(Exe));
    }

    [Fact]
    public void RestoreBringsBackTheOriginal()
    {
        byte[] d = Stand();
        File.WriteAllBytes(Exe, d);
        Assert.Equal(0, Run(out _, Exe));
        Assert.Equal(0, Run(out _, "restore", Exe));
        Assert.Equal(d, File.ReadAllBytes(Exe));
    }

    [Fact]
    public void FindsTheExeInTheWorkingFolder()
    {
        File.WriteAllBytes(Exe, Stand());
        // With no argument, the tool finds the exe in its working folder and prints the full path.
        Assert.Equal(0, Run(out string o));
        Assert.Contains(Exe, o);
        Assert.Equal(Patched, File.ReadAllBytes(Exe).Skip(Offset).Take(13));
    }

    [Fact]
    public void KeepsAnExistingBackup()
    {
        File.WriteAllBytes(Exe, Stand());
        File.WriteAllText(Exe + ".bak", "older backup");
        Assert.Equal(0, Run(out _, Exe));
        Assert.Equal("older backup", File.ReadAllText(Exe + ".bak"));
        Assert.Equal(Patched, File.ReadAllBytes(Exe).Skip(Offset).Take(13));
    }

    [Theory]
    [InlineData("missing", 2)]
    [InlineData("nothing to find", 2)]
    [InlineData("too short", 4)]
    [InlineData("other bytes", 5)]
    [InlineData("restore without backup", 3)]
    public void Refuses(string why, int code)
    {
        // Offset + 12 bytes is one byte short of the 13-byte window, which gives exit code 4.
        byte[] d = why == "too short" ? Stand(Offset + 12) : Stand();
        // Changing the window's first byte means it no longer matches Original, which gives exit
        // code 5.
        if (why == "other bytes") d[Offset] = 0x90;
        if (why != "missing" && why != "nothing to find") File.WriteAllBytes(Exe, d);
        string[] args = why == "nothing to find" ? new string[0] : why == "restore without backup" ? new[] { "restore", Exe } : new[] { Exe };
        Assert.Equal(code, Run(out _, args));
        if (File.Exists(Exe)) Assert.Equal(d, File.ReadAllBytes(Exe));
        Assert.False(File.Exists(Exe + ".bak"));
    }
}
