/*
 * Patches an executable in place by overwriting a fixed byte sequence at a fixed file offset, and
 * can undo this by copying a ".bak" backup back over it. Main reads the arguments and uses FindExe
 * when no path is given. It then checks the bytes at Offset with Match: an already patched file is
 * left alone, and a file matching neither sequence is refused. A SHA-256 mismatch only prints a
 * warning. The backup is made once, before the first write, and the file is reread afterwards to
 * confirm the change.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

class VoicePatch
{
    /// <summary>
    /// Original and Patched are both 13 bytes, so the copy below replaces exactly the range that
    /// Match checked.
    /// </summary>
    static readonly byte[] Original = {
        0x8B,0x8C, 0x9D, 0x04, 0x87, 0x00, 0x00, 0x57,
        0xE8, 0x7E, 0x66, 0x02, 0x00
    };
    static readonly byte[] Patched = {
        0xE9, 0x08, 0x00, 0x00, 0x00, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90
    };
    const long Offset = 0x5B085L;
    const string ExpectSha = "7253DB89E64F3B16A3808DC7E2A9E169C38F5AE9943DF0CFB722C203D6C04C06";

    static int Main(string[] args)
    {
        // Code page 936 may be unavailable on some runtimes; the failure is ignored and the
        // default output encoding stays.
        try { Console.OutputEncoding = Encoding.GetEncoding(936); } catch { }
        Console.Title = "式神 语音不中断补丁";
        bool restore = false;
        string target = null;
        // Any argument that is not a restore keyword becomes the target path, and the last
        // non-empty one wins.
        foreach (string a in args)
        {
            string s = a.Trim();
            if (s == "/restore" || s == "-restore" || s == "restore" || s == "还原") restore = true;
            else if (s.Length > 0) target = s;
        }

        string path = target != null ? Path.GetFullPath(target) : FindExe();
        if (path == null)
        {
            Console.WriteLine("没有找到 shikigami.exe。");
            Console.WriteLine("请把本程序放到游戏目录（shikigami.exe 所在文件夹）里再运行。");
            Pause(); return 2;
        }
        Console.WriteLine("目标文件: " + path);
        if (!File.Exists(path)) { Console.WriteLine("文件不存在。"); Pause(); return 2; }

        string bak = path + ".bak";
        if (restore)
        {
            if (!File.Exists(bak)) { Console.WriteLine("没有找到备份文件: " + bak);
                Console.WriteLine("如果游戏已经打补丁，可以用 Steam/压缩包重新解压该 exe 还原。"); Pause(); return 3; }
            File.Copy(bak, path, true);
            Console.WriteLine("已从备份还原: " + Path.GetFileName(path));
            Pause(); return 0;
        }

        byte[] d = File.ReadAllBytes(path);
        // Guards Match, which does no bounds checking, against reading past the end of the file.
        if (d.Length < Offset + Original.Length) { Console.WriteLine("文件长度异常，可能不是本游戏的可执行文件。"); Pause(); return 4; }

        // The patched check runs first, so a second run reports success without writing anything.
        bool already = Match(d, Offset, Patched);
        bool orig = Match(d, Offset, Original);
        if (already) { Console.WriteLine("这个 exe 已经打过补丁了，无需重复操作。");
            Console.WriteLine("如果要还原，请运行: 本程序 restore"); Pause(); return 0; }
        if (!orig)
        {
            Console.WriteLine("目标位置的数据和预期不一致，可能不是本补丁对应的版本。");
            Console.WriteLine("为安全起见已停止，没有修改任何文件。");
            Pause(); return 5;
        }

        string sha = Sha256(d);
        Console.WriteLine("SHA-256: " + sha);
        // The hash is advisory only. The comparison ignores case because Sha256 returns lowercase
        // hex while ExpectSha is uppercase.
        if (!string.Equals(sha, ExpectSha, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine();
            Console.WriteLine("提示: 这个 shikigami.exe 的校验值和补丁针对的版本不同。");
            Console.WriteLine("指令位置匹配，可以继续，但请确认游戏能正常运行。");
            Console.WriteLine();
        }

        // An existing backup is never overwritten, so it keeps the earliest copy made, even across
        // restore and re-patch cycles.
        if (!File.Exists(bak)) { File.Copy(path, bak, false); Console.WriteLine("已备份原文件: " + Path.GetFileName(bak)); }
        else Console.WriteLine("备份已存在，保留原备份: " + Path.GetFileName(bak));

        Array.Copy(Patched, 0, d, Offset, Patched.Length);
        File.WriteAllBytes(path, d);

        // Reading the file back from disk confirms what was actually stored, not just the buffer
        // in memory.
        byte[] v = File.ReadAllBytes(path);
        if (!Match(v, Offset, Patched)) { Console.WriteLine("写入后校验失败！请用备份还原。"); Pause(); return 6; }

        Console.WriteLine();
        Console.WriteLine("补丁完成：现在通过 Shikigami_CN.exe 正常启动游戏即可。");
        Console.WriteLine("效果：点击翻页不会切断正在播放的语音，语音会一直播完；");
        Console.WriteLine("      下一句有语音时，新语音会正常接上。");
        Console.WriteLine();
        Console.WriteLine("还原方法：运行  本程序 restore");
        Pause(); return 0;
    }

    static string FindExe()
    {
        string[] cands = {
            Path.Combine(Environment.CurrentDirectory, "shikigami.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shikigami.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shikigami\\shikigami.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\shikigami\\shikigami.exe")
        };
        // The first existing candidate wins, in this order: working directory, program directory,
        // a subfolder, a sibling folder. Path errors are skipped.
        foreach (string c in cands) { try { if (File.Exists(Path.GetFullPath(c))) return Path.GetFullPath(c); } catch { } }
        return null;
    }

    static bool Match(byte[] data, long off, byte[] pat)
    {
        for (int i = 0; i < pat.Length; i++) if (data[off + i] != pat[i]) return false;
        return true;
    }

    static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(data);
            return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// ReadKey throws when input is redirected; that is caught so the exit code is still returned.
    /// </summary>
    static void Pause() { Console.WriteLine(); Console.WriteLine("按任意键退出..."); try { Console.ReadKey(true);} catch {} }
}
