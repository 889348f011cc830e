/*
 * Starts a PowerShell script found next to the exe, or else one unpacked from embedded resources
 * into a per-user folder, and also serves two internal modes that only write result files: a
 * self-test report and an online self-update. Main first runs HousekeepAfterUpdate, then sends a
 * first argument of "selftest" or "update" to SelfTest or DoUpdate. Otherwise it parses switches,
 * resolves the script through ResolveScript and ExtractPayload, and relaunches itself through
 * runas when the main script needs admin rights. It then starts powershell.exe hidden. DoUpdate
 * fetches a JSON manifest, downloads a newer exe, checks its size, SHA-256 and PE header, and
 * swaps it in with a backup. It then writes a marker that the next start uses to decide whether to
 * clear the backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// ===========================================================================
//  obdeto · 启动器 v2.8.0
//  外壳：自带图标，双击不再闪黑框；脚本优先用 exe 同目录的文件，
//  没有就把内嵌的脚本释放到 %LOCALAPPDATA% 再运行。
//
//  两种模式，由传参决定：
//    (无参数)        完整版 Zero.ps1，以管理员身份运行
//    widget          桌面小部件 Widget.ps1，以当前用户身份运行
//
//  可选参数（可叠加）：
//    silent          以 -Silent 传给脚本
//    space           以 -Space 传给脚本
//
//  内部参数：
//    selftest [输出文件]    自检
//    update   [状态文件]    在线升级
// ===========================================================================
internal static class Program
{
    /// <summary>
    /// The three suffixes are appended to the full exe path, so the marker, the backup and the
    /// staged download all sit beside the exe. DoUpdate creates them and HousekeepAfterUpdate
    /// deletes them.
    /// </summary>
    private const string UpdateMarkerSuffix = ".update";
    private const string BackupSuffix       = ".bak";
    private const string NewSuffix          = ".new";
    private const string DefaultScript = "Zero.ps1";
    /// <summary>
    /// Main combines this with the widget flag, so widget mode never triggers the runas relaunch.
    /// </summary>
    private const bool EntryNeedsAdmin = true;
    private const bool ForceSilent = false;
    private const string AppTitle = "obdeto";

    // 更新清单地址。可用环境变量 ZY_UPDATE_URL 覆盖。
    private const string DefaultManifestUrl = @"https://update-server.example/version.json";

    // 资源名 -> 落地文件名。
    private static readonly string[] ResNames = { "ZY.Zero.ps1", "ZY.Widget.ps1", "ZY.App.ico" };
    /// <summary>
    /// This array is parallel to ResNames by index: resource i is written under file name i. The
    /// two arrays must keep the same length and order, and SelfTest relies on index 2 being the
    /// icon.
    /// </summary>
    private static readonly string[] ResFiles = { "Zero.ps1",   "Widget.ps1",   "obdeto.ico" };

    /// <summary>
    /// Windows Forms message boxes expect a single-threaded apartment on the calling thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] argv)
    {
        // This path is the target of the runas relaunch and the base for the update suffixes. It
        // is also passed to the script as ZY_APP_EXE.
        string exePath = Assembly.GetExecutingAssembly().Location;
        string baseDir = Path.GetDirectoryName(exePath);

        // 上一次升级之后的清理。
        HousekeepAfterUpdate(exePath);

        // --------------------------------------------------------------
        // 自检与更新模式入口：本身不弹窗，只写结果文件。
        // --------------------------------------------------------------
        if (argv != null && argv.Length > 0)
        {
            // The internal modes are recognized only in the first position; the next argument, if
            // any, is their output file path.
            if (String.Equals(argv[0], "selftest", StringComparison.OrdinalIgnoreCase))
            {
                return SelfTest(argv);
            }
            if (String.Equals(argv[0], "update", StringComparison.OrdinalIgnoreCase))
            {
                return DoUpdate(argv);
            }
        }

        // Switches may appear at any position and are matched case-insensitively. Anything else is
        // kept in rest, in its original order, and forwarded to the script.
        bool isWidget = false;
        bool isSilent = false;
        bool isSpace = false;
        List<string> rest = new List<string>();
        if (argv != null)
        {
            foreach (string arg in argv)
            {
                if (String.Equals(arg, "widget", StringComparison.OrdinalIgnoreCase)) { isWidget = true; continue; }
                if (String.Equals(arg, "silent", StringComparison.OrdinalIgnoreCase)) { isSilent = true; continue; }
                if (String.Equals(arg, "space", StringComparison.OrdinalIgnoreCase)) { isSpace = true; continue; }
                rest.Add(arg);
            }
        }

        string scriptName = isWidget ? "Widget.ps1" : DefaultScript;
        string runDir;
        string mode;
        // ResolveScript returns the external path even when nothing was found, so the File.Exists
        // check below is what detects the missing case.
        string script = ResolveScript(baseDir, scriptName, out runDir, out mode);

        if (!File.Exists(script))
        {
            MessageBox.Show(
                "找不到 " + scriptName + "。\n\n" +
                "本程序会自动把内置的程序文件释放到 " +
                "%LOCALAPPDATA%\\" + AppTitle + "，但这次没成功。\n" +
                "常见原因：安全软件拦住了写入，或者系统磁盘已满。\n\n" +
                "请把本程序放到一个有写入权限的位置再试一次。",
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Exit codes here: 2 when the script is missing, 1 when UAC is refused, 3 when
            // PowerShell fails to start, and 0 once PowerShell is started.
            return 2;
        }

        // 主脚本本身需要管理员身份，先提权再拉起 PowerShell
        bool needsAdmin = EntryNeedsAdmin && !isWidget;
        // The non-elevated instance starts a copy of itself with the runas verb, which needs
        // UseShellExecute, and returns 0 without waiting. The elevated copy parses the same
        // arguments again and passes this check.
        if (needsAdmin && !IsElevated())
        {
            try
            {
                ProcessStartInfo su = new ProcessStartInfo();
                su.FileName = exePath;
                su.UseShellExecute = true;
                su.Verb = "runas";
                su.WorkingDirectory = baseDir;
                // Switches are re-emitted first and the other arguments after them. Because Main
                // matches switches at any position, the elevated copy ends up with the same flags
                // and the same rest.
                su.Arguments = RebuildArgs(isWidget, isSilent, isSpace, rest);
                Process.Start(su);
                return 0;
            }
            catch
            {
                // 用户在 UAC 弹窗点了"否"：不弹警告，直接退出
                return 1;
            }
        }

        // PowerShell binds everything after the -File path to the script's own parameters, so
        // -Silent, -Space and the forwarded arguments must come after it. Example: arguments
        // widget silent foo give ...-File "<dir>\Widget.ps1" -Silent "foo".
        string args = "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + script + "\"";
        if (isSilent) args += " -Silent";
        if (isSpace) args += " -Space";
        if (rest.Count > 0) args = args + " " + JoinArgs(rest);

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            psi.Arguments = args;
            // With UseShellExecute false, CreateNoWindow takes effect and the child inherits this
            // process's environment, including the two variables set below.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = runDir;
            try
            {
                // The variables are set on this process just before Start so that PowerShell
                // inherits them. A failure here is ignored because the launch does not depend on
                // them.
                Environment.SetEnvironmentVariable("ZY_APP_EXE", exePath);
                Environment.SetEnvironmentVariable("ZY_APP_ROOT", runDir);
            }
            catch { }
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("启动失败：\n\n" + ex.Message, AppTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 3;
        }
        return 0;
    }

    // 定位脚本。优先用外部放置的文件，其次用内嵌资源（释放到 %LOCALAPPDATA%）。
    private static string ResolveScript(string baseDir, string targetScript,
                                        out string runDir, out string mode)
    {
        runDir = baseDir;
        mode = "folder";

        string external = Path.Combine(baseDir, targetScript);
        if (File.Exists(external)) return external;

        // Extraction runs only when no external script exists. It unpacks every resource, not just
        // the requested script.
        string extracted = ExtractPayload();
        if (extracted != null)
        {
            string inPayload = Path.Combine(extracted, targetScript);
            if (File.Exists(inPayload))
            {
                runDir = extracted;
                mode = "embedded";
                return inPayload;
            }
        }

        // The path beside the exe is returned with mode "missing"; SelfTest reports this mode and
        // Main shows its warning.
        mode = "missing";
        return external;
    }

    // 把内嵌资源原样释放到 %LOCALAPPDATA%，不做任何解码
    // 返回释放目录；失败返回 null
    private static string ExtractPayload()
    {
        string dir;
        try
        {
            // The files go to <LocalApplicationData>\<AppTitle>\bin. The result is null only if
            // this folder cannot be created.
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppTitle, "bin");
            Directory.CreateDirectory(dir);
        }
        catch { return null; }

        Assembly asm = Assembly.GetExecutingAssembly();
        for (int i = 0; i < ResNames.Length; i++)
        {
            try
            {
                byte[] blob;
                using (Stream ms = asm.GetManifestResourceStream(ResNames[i]))
                {
                    // A missing resource is skipped, so the returned folder may lack files and
                    // callers must check each file themselves.
                    if (ms == null) continue;
                    blob = ReadAll(ms);
                }
                if (blob == null) continue;

                string outPath = Path.Combine(dir, ResFiles[i]);
                // Files already identical are left untouched, so repeated launches do not rewrite
                // them.
                if (BytesMatch(outPath, blob)) continue;
                File.WriteAllBytes(outPath, blob);
            }
            catch { }
        }
        // The folder is returned even if some writes failed inside the loop, because those
        // exceptions are swallowed per resource.
        return dir;
    }

    private static byte[] ReadAll(Stream s)
    {
        // Reads until Read returns 0 and returns a copy of everything read.
        MemoryStream ms = new MemoryStream();
        byte[] buf = new byte[81920];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
        return ms.ToArray();
    }

    // 已落地的文件与内嵌内容逐字节相同才算齐。
    private static bool BytesMatch(string path, byte[] want)
    {
        try
        {
            FileInfo fi = new FileInfo(path);
            // The length check avoids reading the whole file when the sizes already differ.
            if (!fi.Exists || fi.Length != want.Length) return false;
            byte[] have = File.ReadAllBytes(path);
            // This compares the bytes actually read, not just the earlier FileInfo length.
            if (have.Length != want.Length) return false;
            for (int i = 0; i < have.Length; i++)
            {
                if (have[i] != want[i]) return false;
            }
            return true;
        }
        catch { return false; }
    }

    // ---------------------------------------------------------------------- //
    //  selftest：检查启动壳路由与解包是否正常。
    // ---------------------------------------------------------------------- //
    private static int SelfTest(string[] argv)
    {
        StringBuilder sb = new StringBuilder();
        // Each problem found adds one to bad, and the final verdict and exit code depend only on
        // whether it is zero.
        int bad = 0;

        string exePath = Assembly.GetExecutingAssembly().Location;
        string baseDir = Path.GetDirectoryName(exePath);

        sb.AppendLine("=== ZhengYu Cleaner launcher selftest ===");
        sb.AppendLine("exe      = " + exePath);
        try { sb.AppendLine("exeSize  = " + new FileInfo(exePath).Length); } catch { }
        sb.AppendLine("baseDir  = " + baseDir);
        sb.AppendLine("baseDir has Zero.ps1   = " + File.Exists(Path.Combine(baseDir, DefaultScript)));
        sb.AppendLine("baseDir has Widget.ps1 = " + File.Exists(Path.Combine(baseDir, "Widget.ps1")));
        sb.AppendLine("baseDir has ico        = " + File.Exists(Path.Combine(baseDir, ResFiles[2])));

        Assembly asm = Assembly.GetExecutingAssembly();
        string[] names = asm.GetManifestResourceNames();
        sb.AppendLine("resources = " + names.Length);
        foreach (string n in names) sb.AppendLine("    " + n);

        sb.AppendLine("--- embedded payload ---");
        // The embedded bytes are kept so the unpacked copies can be compared against them below.
        byte[][] blobs = new byte[ResNames.Length][];
        for (int i = 0; i < ResNames.Length; i++)
        {
            try
            {
                using (Stream ms = asm.GetManifestResourceStream(ResNames[i]))
                    blobs[i] = ms == null ? null : ReadAll(ms);
            }
            catch { blobs[i] = null; }
            if (blobs[i] == null)
            {
                sb.AppendLine("  " + ResNames[i] + " -> MISSING");
                bad++;
            }
            else
            {
                sb.AppendLine("  " + ResNames[i] + " -> " + ResFiles[i] + "  bytes=" + blobs[i].Length);
            }
        }

        sb.AppendLine("--- unpack ---");
        // ExtractPayload is called unconditionally here, so a self-test really writes or refreshes
        // the files in the per-user folder.
        string bin = ExtractPayload();
        sb.AppendLine("binDir   = " + (bin == null ? "(FAILED)" : bin));
        if (bin == null) bad++;
        else
        {
            for (int i = 0; i < ResFiles.Length; i++)
            {
                string p = Path.Combine(bin, ResFiles[i]);
                FileInfo fi = new FileInfo(p);
                // A file counts as correct only if its embedded resource was readable and the two
                // match byte for byte.
                bool ok = fi.Exists && blobs[i] != null && fi.Length == blobs[i].Length && BytesMatch(p, blobs[i]);
                if (!ok) bad++;
                sb.AppendLine("  " + ResFiles[i] + "  exists=" + fi.Exists + "  size=" + (fi.Exists ? fi.Length : 0) + "  contentOk=" + ok);
            }
            // 解出来的脚本开头必须带 UTF-8 BOM。
            foreach (string f in new string[] { DefaultScript, "Widget.ps1" })
            {
                string p = Path.Combine(bin, f);
                try
                {
                    byte[] head = new byte[3];
                    int got;
                    using (FileStream fs = File.OpenRead(p)) got = fs.Read(head, 0, 3);
                    // The script is counted bad unless its first three bytes are the UTF-8 byte
                    // order mark EF BB BF. A file shorter than three bytes also fails.
                    bool bom = got == 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF;
                    sb.AppendLine("  BOM " + f + " = " + bom);
                    if (!bom) bad++;
                }
                catch (Exception ex) { sb.AppendLine("  BOM " + f + " = READ ERROR " + ex.Message); bad++; }
            }
        }

        sb.AppendLine("--- routing ---");
        foreach (string m in new string[] { DefaultScript, "Widget.ps1" })
        {
            string runDir;
            string mode;
            // This runs after extraction, so the mode reads "embedded" unless a script sits beside
            // the exe, and "missing" otherwise.
            string script = ResolveScript(baseDir, m, out runDir, out mode);
            sb.AppendLine("  " + m + "  mode=" + mode + "  dir=" + runDir + "  script=" + script);
        }

        sb.AppendLine("bad = " + bad);
        sb.AppendLine(bad == 0 ? "=== OK ===" : "=== FAILED ===");

        // 默认写到 %TEMP%\zy_selftest.txt
        string outPath = argv.Length > 1 && argv[1].Length > 0
            ? argv[1]
            : Path.Combine(Path.GetTempPath(), "zy_selftest.txt");
        // The report is written as UTF-8 without a BOM. Exit code 4 means the report could not be
        // written, 1 means bad is nonzero, and 0 means every check passed.
        try { File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false)); }
        catch { return 4; }
        return bad == 0 ? 0 : 1;
    }

    // ---------------------------------------------------------------------- //
    //  DoUpdate —— 下载新版 exe、校验、留好回滚、换上去，结果写进状态文件。
    // ---------------------------------------------------------------------- //
    private static int DoUpdate(string[] argv)
    {
        string exePath = Assembly.GetExecutingAssembly().Location;
        // The status file holds one line of fields separated by '|', such as
        // noupdate|local|remote, updated|version|size or failed|reason|detail.
        string statusPath = argv.Length > 1 && argv[1].Length > 0
            ? argv[1]
            : Path.Combine(Path.GetTempPath(), "zy_update_status.txt");

        string manifestUrl = Environment.GetEnvironmentVariable("ZY_UPDATE_URL");
        if (String.IsNullOrEmpty(manifestUrl)) manifestUrl = DefaultManifestUrl;

        string localVer = LocalVersion(exePath);

        try
        {
            // HttpGet throws if both the proxy and direct attempts fail; the catch blocks below
            // turn that into failed|error.
            string json = HttpGet(manifestUrl);
            // JsonStr returns null for an absent field; the ?? "" keeps Trim safe and turns a
            // missing field into an empty string.
            string remoteVer = (JsonStr(json, "version") ?? "").Trim();
            string exeFile   = (JsonStr(json, "exeFile") ?? "").Trim();
            string exeSha    = (JsonStr(json, "exeSha256") ?? "").Trim().ToUpperInvariant();
            // JsonNum returns -1 when the field is absent or not a plain number, and the size
            // check below then skips itself.
            long   exeSize   = JsonNum(json, "exeSize");

            if (remoteVer.Length == 0)
                return Fail(statusPath, "manifest", "no version field");

            if (CompareVersion(remoteVer, localVer) <= 0)
                return Write(statusPath, "noupdate|" + localVer + "|" + remoteVer);

            if (exeFile.Length == 0 || exeSha.Length == 0)
                return Fail(statusPath, "manifest", "no exeFile/exeSha256");

            // exeFile is resolved against the manifest URL. A bare file name lands in the
            // manifest's folder, and an absolute URL is used as it is.
            string exeUrl = new Uri(new Uri(manifestUrl), exeFile).AbsoluteUri;

            string newExe = exePath + NewSuffix;
            string oldBak = exePath + BackupSuffix;

            // 清理上一轮没走完的残件
            try { if (File.Exists(newExe)) File.Delete(newExe); } catch { /* ignore */ }

            // The download goes to the .new file beside the exe. HttpDownload deletes a partial
            // file before it throws.
            HttpDownload(exeUrl, newExe);

            FileInfo fi = new FileInfo(newExe);
            if (exeSize > 0 && fi.Length != exeSize)
                return Fail(statusPath, "size", fi.Length + " != " + exeSize);

            // Sha256File returns uppercase hex; the manifest value was uppercased too, and the
            // comparison ignores case in any case.
            string gotSha = Sha256File(newExe);
            if (!String.Equals(gotSha, exeSha, StringComparison.OrdinalIgnoreCase))
                return Fail(statusPath, "sha", gotSha);

            // CheckPe returns null on success, otherwise a short reason that goes into the status
            // file.
            string bad = CheckPe(newExe);
            if (bad != null)
                return Fail(statusPath, "pe", bad);

            // 换上去：现有的 exe 正在跑，用 Replace 原子换，
            // 换失败就退而求其次用“改名让位 -> 挪进去”的两步法。
            bool swapped = false;
            try
            {
                // Replace 兼具“留备份”与“原子换入”，这正是想要的。
                File.Replace(newExe, exePath, oldBak, true);
                // swapped is set only after Replace returns. If Replace throws, the two-step
                // fallback below decides the outcome.
                swapped = true;
            }
            catch
            {
                // 退路：先让位再挪入。
                try { if (File.Exists(oldBak)) File.Delete(oldBak); } catch { /* ignore */ }

                // The current exe is renamed to .bak first, and the new file is then moved into
                // its name. If that second move fails, the backup is moved back so the original
                // exe stays in place.
                if (TryMove(exePath, oldBak))
                {
                    swapped = TryMove(newExe, exePath);
                    if (!swapped) TryMove(oldBak, exePath);   // 退回去，别留半截
                }
            }

            // Fail always returns 0, so callers read the update result from the status file; the
            // exit code is nonzero only when writing a status fails.
            if (!swapped)
                return Fail(statusPath, "replace", "could not swap the exe");

            // 标记“正处在更新后验证期”：新版下一次启动且版本相符时才清理备份。
            try { File.WriteAllText(exePath + UpdateMarkerSuffix, remoteVer, new UTF8Encoding(false)); }
            catch { /* 写不进去也不影响升级本身 */ }

            // The reported size is read from the swapped-in file at the exe path.
            return Write(statusPath, "updated|" + remoteVer + "|" + new FileInfo(exePath).Length);
        }
        catch (UnauthorizedAccessException e)
        {
            // Access-denied errors get their own reason, "denied", so they can be told apart from
            // other failures in the status file.
            return Fail(statusPath, "denied", Short(e));
        }
        catch (Exception e)
        {
            return Fail(statusPath, "error", Short(e));
        }
    }

    // 仅当更新标记里的版本与当前 exe 的版本相符时，清掉标记、备份和残件。
    private static void HousekeepAfterUpdate(string exePath)
    {
        try
        {
            string marker = exePath + UpdateMarkerSuffix;
            if (!File.Exists(marker)) return;

            string expect = File.ReadAllText(marker).Trim();
            if (expect.Length == 0) return;
            if (CompareVersion(expect, LocalVersion(exePath)) != 0) return;   // 没跑成，标记留着

            try { File.Delete(marker); } catch { /* ignore */ }
            try { File.Delete(exePath + BackupSuffix); } catch { /* ignore */ }
            try { File.Delete(exePath + NewSuffix); }    catch { /* ignore */ }
        }
        catch
        {
        }
    }

    // ---------------------------------------------------------------------- //
    //  版本 / 清单 / 网络 / 校验
    // ---------------------------------------------------------------------- //
    private static string LocalVersion(string exePath)
    {
        try
        {
            string fv = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
            if (!String.IsNullOrEmpty(fv)) return fv.Trim();
        }
        catch { }
        try
        {
            object[] attrs = Assembly.GetExecutingAssembly()
                                     .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            if (attrs.Length > 0) return ((AssemblyFileVersionAttribute)attrs[0]).Version;
        }
        catch { }
        return "0.0.0.0";
    }

    // 四段式数字比较用的。对 "1.2"、"1.2.3.4" 以及带 "-rc1" 这类尾巴都能认，解不出来一律当 0，
    // 绝不为此抛异常。
    private static int[] ParseVersion(string s)
    {
        // Only the leading digits of each part count. Example: "1.2.3-rc1" gives [1,2,3,0], "v2"
        // gives 0 because it starts with a letter, and parts after the fourth are ignored. A part
        // too large for Int32 fails TryParse and becomes 0.
        string[] parts = (s == null ? "" : s).Split('.');
        int[] v = new int[4];
        for (int i = 0; i < 4 && i < parts.Length; i++)
        {
            string t = parts[i].Trim();
            int end = 0;
            while (end < t.Length && t[end] >= '0' && t[end] <= '9') end++;
            int n = 0;
            if (end > 0) Int32.TryParse(t.Substring(0, end), out n);
            v[i] = n;
        }
        return v;
    }

    private static int CompareVersion(string left, string right)
    {
        int[] va = ParseVersion(left);
        int[] vb = ParseVersion(right);
        for (int i = 0; i < 4; i++)
        {
            if (va[i] != vb[i]) return va[i] < vb[i] ? -1 : 1;
        }
        return 0;
    }

    // 极简 JSON 字段取值
    // key 可能出现在文本里的描述里
    private static string JsonStr(string json, string key)
    {
        if (String.IsNullOrEmpty(json)) return null;
        // The first occurrence of the quoted key is used wherever it appears. The value is the
        // text between the next two double quotes after the following colon; for example,
        // "version": "2.9.1" gives 2.9.1.
        int p = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (p < 0) return null;
        int colon = json.IndexOf(':', p);
        if (colon < 0) return null;
        int q1 = json.IndexOf('"', colon + 1);
        if (q1 < 0) return null;
        int q2 = json.IndexOf('"', q1 + 1);
        if (q2 < 0) return null;
        return json.Substring(q1 + 1, q2 - q1 - 1);
    }

    // 抽个数字字段
    private static long JsonNum(string json, string key)
    {
        if (String.IsNullOrEmpty(json)) return -1;
        int p = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (p < 0) return -1;
        int colon = json.IndexOf(':', p);
        if (colon < 0) return -1;
        // Only spaces and tabs are skipped after the colon, then a run of digits is read. Example:
        // "exeSize": 123456 gives 123456, while a quoted or negative number gives -1.
        int i = colon + 1;
        while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
        int j = i;
        while (j < json.Length && json[j] >= '0' && json[j] <= '9') j++;
        if (j == i) return -1;
        long n;
        if (!Int64.TryParse(json.Substring(i, j - i), out n)) return -1;
        return n;
    }

    // 组一个 HttpWebRequest
    private static HttpWebRequest MakeRequest(string url, int timeoutMs, bool useProxy)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "ZhengYuQingLi-Updater/2.1";
        req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        // A null Proxy forces a direct connection, which is the second attempt made by HttpGet and
        // HttpDownload.
        req.Proxy = useProxy ? WebRequest.DefaultWebProxy : null;
        return req;
    }

    // 先走系统代理，不通再直连一次。
    private static string HttpGet(string url)
    {
        Exception last = null;
        // The system proxy is tried first and a direct connection second. If both attempts fail,
        // the exception from the direct attempt is thrown.
        bool[] order = new bool[] { true, false };
        foreach (bool useProxy in order)
        {
            try
            {
                HttpWebRequest req = MakeRequest(url, 20000, useProxy);
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (Exception e)
            {
                last = e;
            }
        }
        throw last;
    }

    private static void HttpDownload(string url, string dest)
    {
        Exception last = null;
        bool[] order = new bool[] { true, false };
        foreach (bool useProxy in order)
        {
            try
            {
                // The timeout here is 60 s, compared with 20 s for the manifest. It applies both
                // to getting the response and to each read.
                HttpWebRequest req = MakeRequest(url, 60000, useProxy);
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (Stream rs = res.GetResponseStream())
                using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                }
                return;
            }
            catch (Exception e)
            {
                last = e;
                // Any partial file is removed before the retry, so a later failure never leaves a
                // truncated .new behind.
                try { if (File.Exists(dest)) File.Delete(dest); } catch { /* ignore */ }
            }
        }
        throw last;
    }

    private static string Sha256File(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
        {
            byte[] h = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder(h.Length * 2);
            // Produces 64 uppercase hex characters, the same form that DoUpdate compares against
            // the manifest.
            foreach (byte b in h) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }

    // 子系统取 2 = GUI。
    private static string CheckPe(string path)
    {
        try
        {
            byte[] h = new byte[512];
            using (FileStream fs = File.OpenRead(path))
            {
                // At least 256 of the first 512 bytes must be readable.
                if (fs.Read(h, 0, h.Length) < 256) return "too small";
            }
            if (h[0] != 0x4D || h[1] != 0x5A) return "no MZ";

            // e_lfanew is the little-endian 32-bit offset at byte 60. Capping it at 400 keeps
            // every index below inside the buffer: 400 + 24 + 69 = 493, which is under 512.
            int peOff = h[60] | (h[61] << 8) | (h[62] << 16) | (h[63] << 24);
            if (peOff <= 0 || peOff > 400) return "bad PE offset";
            if (h[peOff] != 0x50 || h[peOff + 1] != 0x45 || h[peOff + 2] != 0 || h[peOff + 3] != 0)
                return "no PE signature";

            // The optional header starts 24 bytes after "PE\0\0" (4 signature bytes plus the
            // 20-byte COFF header). The Subsystem field sits at offset 68 in both PE32 and PE32+,
            // and a console image (3) is rejected.
            int subsystem = h[peOff + 24 + 68] | (h[peOff + 24 + 69] << 8);
            if (subsystem != 2) return "subsystem " + subsystem;
            return null;
        }
        catch (Exception e)
        {
            return Short(e);
        }
    }

    // 杀毒刚放掉扫描句柄时 Move 偶尔会被锁一下，等几百毫秒再试。
    private static bool TryMove(string from, string to)
    {
        // Twelve tries with 250 ms pauses give up after about 3 s. A missing source returns false
        // at once, without retrying.
        for (int i = 0; i < 12; i++)
        {
            try
            {
                if (!File.Exists(from)) return false;
                File.Move(from, to);
                return true;
            }
            catch
            {
                Thread.Sleep(250);
            }
        }
        return false;
    }

    // 异常压成一行短文本，放进状态文件。
    private static string Short(Exception ex)
    {
        string s = ex == null ? "unknown" : (ex.GetType().Name + ": " + ex.Message);
        // '|' becomes '/' because the status file uses '|' as its field separator, and line breaks
        // are flattened so the status stays on one line.
        s = s.Replace("\r", " ").Replace("\n", " ").Replace("|", "/");
        if (s.Length > 300) s = s.Substring(0, 300);
        return s;
    }

    private static int Write(string statusPath, string text)
    {
        // The status is written as UTF-8 without a BOM. The result is 5 if the write fails,
        // otherwise 0.
        try { File.WriteAllText(statusPath, text, new UTF8Encoding(false)); }
        catch { return 5; }
        return 0;
    }

    private static int Fail(string statusPath, string reason, string detail)
    {
        Write(statusPath, "failed|" + reason + "|" + detail);
        return 0;
    }

    // 提权重启时把能识别的开关原样带回。
    private static string RebuildArgs(bool widget, bool silent, bool space, List<string> rest)
    {
        StringBuilder sb = new StringBuilder();
        if (widget) Append(sb, "widget");
        if (silent) Append(sb, "silent");
        if (space) Append(sb, "space");
        foreach (string arg in rest) Append(sb, arg);
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, string s)
    {
        if (sb.Length > 0) sb.Append(' ');
        sb.Append(QuoteArg(s));
    }

    // 按 Windows 命令行规则给参数加引号，内含的引号与结尾反斜杠都转义。
    private static string QuoteArg(string s)
    {
        // Each argument is always quoted, so an empty one becomes "". Backslashes are doubled only
        // when they come before a quote or the closing quote. Example: a"b becomes "a\"b", and
        // C:\dir\ becomes "C:\dir\\".
        StringBuilder sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in s ?? "")
        {
            if (ch == '\\') { slashes++; continue; }
            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
            sb.Append(ch);
            slashes = 0;
        }
        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }

    private static bool IsElevated()
    {
        try
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal p = new WindowsPrincipal(id);
                // Under UAC this is true only when the process runs with an elevated token. Any
                // exception returns false, which leads Main to try the runas relaunch.
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Quotes and joins the forwarded script arguments in the same way RebuildArgs does for the
    /// relaunch.
    /// </summary>
    private static string JoinArgs(List<string> items)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string s in items)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(QuoteArg(s));
        }
        return sb.ToString();
    }
}
