using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RPHelper
{
    // ---------- ОБНОВЛЕНИЕ ----------
    // Программа спрашивает свой сервер раз в три часа. Новый exe прямо во время
    // работы не заменишь (windows держит файл за тем, кто им пользуется), поэтому
    // сначала скачиваем архив, проверяем сумму, а сам exe ставится только после
    // выхода: копией через отдельный скрипт.
    internal static class Updater
    {
        public const string Version = "2.5.2";

        static readonly string Dir = Environment.GetEnvironmentVariable("RPHELPER_UPDATE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RPHelper", "update");

        static readonly string ReadyFile = Path.Combine(Dir, "ready.json");
        static readonly string FilesDir = Path.Combine(Dir, "files");
        static readonly string AppDir = Path.GetDirectoryName(Application.ExecutablePath);

        /// <summary>Сообщение на баннер. Вызывается один раз, когда версия скачана.</summary>
        public static Action<string, string> Ready;

        /// <summary>Скачанная и готовая к установке версия и её заметки.</summary>
        public static string ReadyVersion, ReadyNotes;

        static Settings settings;

        /// <summary>
        /// Compares dot-separated numeric parts; a missing part counts as 0, and so does a part
        /// that is not a number. "2.5.10" is newer than "2.5.2", and "2.5" equals "2.5.0", so the
        /// result is false.
        /// </summary>
        public static bool Newer(string a, string b)
        {
            var A = (a ?? "").Split('.');
            var B = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(A.Length, B.Length); i++)
            {
                int.TryParse(i < A.Length ? A[i] : "0", out int x);
                int.TryParse(i < B.Length ? B[i] : "0", out int y);
                if (x != y) return x > y;
            }
            return false;
        }

        static Dictionary<string, object> ReadState()
        {
            try { return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ReadyFile)) as Dictionary<string, object>; }
            catch { return null; }
        }

        static void WriteState(Dictionary<string, object> d)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(ReadyFile, new JavaScriptSerializer().Serialize(d));
        }

        static string Str(Dictionary<string, object> d, string k) => d != null && d.TryGetValue(k, out object v) && v != null ? Convert.ToString(v) : "";
        static int Int(Dictionary<string, object> d, string k) => int.TryParse(Str(d, k), out int v) ? v : 0;

        static string Quote(string s) => "\"" + s.Replace("\"", "") + "\"";

        static void Clean()
        {
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
            catch (Exception e) { Log.Write("update: не убрал папку обновления: " + e.Message); }
        }

        /// <summary>
        /// Запускается до показа интерфейса. Если скачанная версия новее, отдаёт
        /// управление установщику и возвращает true: дальше запускаться не надо.
        /// </summary>
        public static bool ApplyIfStaged(string args)
        {
            var d = ReadState();
            if (d == null) return false;
            string want = Str(d, "version");
            if (!Newer(want, Version))
            {
                Clean();
                return false;
            }
            // After two launches of the installer the staged copy is left on disk but no longer
            // applied, so a broken update cannot restart the program in a loop. Check also skips
            // re-downloading that same version.
            if (Int(d, "attempts") >= 2) return false;
            // Clean here and below wipes ready.json too, so the next check downloads again from
            // scratch.
            if (!Directory.Exists(Path.Combine(FilesDir, "RP Helper"))) { Clean(); return false; }
            return Launch(args);
        }

        /// <summary>
        /// Кнопка «Перезапустить сейчас». Возвращает false, если обновление ещё
        /// не скачано целиком: тогда об этом скажем, а не выйдем впустую.
        /// </summary>
        public static bool ApplyNow()
        {
            if (ReadyVersion == null) return false;
            if (!Launch("")) return false;
            // The script waits for this process id, so the copy starts only after exit.
            Application.Exit();
            return true;
        }

        static bool Launch(string args)
        {
            try
            {
                // The attempt is counted before the installer starts. A launch that dies midway
                // still counts toward the limit of two.
                var d = ReadState() ?? new Dictionary<string, object>();
                int tries = Int(d, "attempts") + 1;
                d["attempts"] = tries;
                WriteState(d);

                string script = Path.Combine(Dir, "apply.ps1");
                // Written with a BOM: Windows PowerShell reads a script without one in the ANSI
                // code page, which breaks non-ASCII paths.
                File.WriteAllText(script, string.Join("\r\n", new[] {
                    "param([int]$ProcId, [string]$Src, [string]$Dst, [string]$Exe, [string]$ExeArgs, [string]$LogFile)",
                    // Ждём, а не стреляем по pid: после выхода процесса та цифра свободна.
                    "Wait-Process -Id $ProcId -Timeout 30 -ErrorAction SilentlyContinue",
                    "Start-Sleep -Milliseconds 400",
                    // Любой whisper-server, чья папка внутри ставимого дерева,
                    // держит библиотеку: его прибиваем.
                    "Get-Process whisper-server -ErrorAction SilentlyContinue | Where-Object { $_.Path -and $_.Path.StartsWith($Dst, [StringComparison]::OrdinalIgnoreCase) } | Stop-Process -Force -ErrorAction SilentlyContinue",
                    // robocopy с повторами: файл может быть ненадолго занят.
                    "robocopy $Src $Dst /E /R:5 /W:1 /NFL /NDL /NJH /NJS /NP | Out-Null",
                    "$code = $LASTEXITCODE",
                    "Add-Content -Path $LogFile -Value ((Get-Date).ToString('dd.MM HH:mm:ss') + '  update: robocopy ' + $code) -Encoding UTF8",
                    "if ($ExeArgs) { Start-Process -FilePath $Exe -ArgumentList $ExeArgs } else { Start-Process -FilePath $Exe }",
                }), new System.Text.UTF8Encoding(true));

                // Quote drops inner quotes instead of escaping them. --updated is always appended
                // so the new instance can tell it was just installed.
                string a = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Quote(script) +
                    " -ProcId " + Process.GetCurrentProcess().Id +
                    " -Src " + Quote(Path.Combine(FilesDir, "RP Helper")) +
                    " -Dst " + Quote(AppDir) +
                    " -Exe " + Quote(Application.ExecutablePath) +
                    " -ExeArgs " + Quote(string.IsNullOrEmpty(args) ? "--updated" : args + " --updated") +
                    " -LogFile " + Quote(Path.Combine(Path.GetDirectoryName(Dir), "log.txt"));
                Process.Start(new ProcessStartInfo("powershell.exe", a) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
                Log.Write("update: ставлю версию " + Str(d, "version") + " (попытка " + tries + ")");
                return true;
            }
            catch (Exception e) { Log.Write("update: не запустил установку: " + e.Message); return false; }
        }

        public static void Start(Settings s)
        {
            settings = s;
            // Restores the ready banner state after a restart, using the same conditions as
            // ApplyIfStaged, so "restart now" works without downloading again.
            var d = ReadState();
            if (d != null && Newer(Str(d, "version"), Version) && Int(d, "attempts") < 2 &&
                Directory.Exists(Path.Combine(FilesDir, "RP Helper")))
            {
                ReadyVersion = Str(d, "version");
                ReadyNotes = Str(d, "notes");
            }

            // A background thread does not keep the process alive on exit. Announce, and so Ready,
            // runs on this thread, not the UI thread.
            var t = new Thread(() =>
            {
                Thread.Sleep(20000);
                while (true)
                {
                    try { Check(); }
                    catch (Exception e) { Log.Write("update: проверка не удалась: " + e.Message); }
                    Thread.Sleep(TimeSpan.FromHours(3));
                }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            t.Start();
        }

        static void Check()
        {
            var r = (HttpWebRequest)WebRequest.Create(settings.Server + "/api/version");
            r.Timeout = 15000; r.ReadWriteTimeout = 15000;
            r.UserAgent = "RPHelper/" + Version;
            Dictionary<string, object> info;
            using (var resp = r.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                info = new JavaScriptSerializer().DeserializeObject(rd.ReadToEnd()) as Dictionary<string, object>;

            // The sum is lowercased to match the hex string computed below. 64 characters is the
            // hex length of SHA-256.
            string ver = Str(info, "version"), url = Str(info, "url"), sha = Str(info, "sha256").ToLowerInvariant();
            long.TryParse(Str(info, "size"), out long size);
            if (!Newer(ver, Version) || url.Length == 0 || sha.Length != 64) return;
            // Адрес приходит с сервера; принимаем только https.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            // The cap is 200 * 1024 * 1024 = 209,715,200 bytes.
            if (size <= 0 || size > 200 * 1024 * 1024) return;

            var have = ReadState();
            // The same version is already staged, so only the banner is shown again.
            if (have != null && Str(have, "version") == ver && Directory.Exists(Path.Combine(FilesDir, "RP Helper")))
            {
                if (Int(have, "attempts") >= 2) return; // уже пытались ставить и не вышло
                Announce(ver, Str(info, "notes"));
                return;
            }

            // The whole folder, ready.json included, is removed first. A failed download therefore
            // leaves no state pointing at half-written files.
            Clean();
            Directory.CreateDirectory(Dir);
            string zip = Path.Combine(Dir, "package.zip");
            Log.Write("update: качаю версию " + ver);
            var dr = (HttpWebRequest)WebRequest.Create(url);
            dr.Timeout = 30000; dr.ReadWriteTimeout = 60000;
            dr.UserAgent = "RPHelper/" + Version;
            using (var resp = dr.GetResponse())
            using (var fs = resp.GetResponseStream())
            using (var outf = File.Create(zip))
            {
                var buf = new byte[81920];
                long total = 0;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    // The declared size also bounds the download, so the server cannot fill the
                    // disk beyond it.
                    if (total > size) throw new Exception("архив больше заявленного");
                    outf.Write(buf, 0, n);
                    Thread.Sleep(1);
                }
            }

            string got;
            using (var s = File.OpenRead(zip)) using (var h = SHA256.Create())
                got = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            // The length is checked as well, so a shorter file is rejected too.
            if (got != sha || new FileInfo(zip).Length != size)
            {
                Clean();
                throw new Exception("контрольная сумма архива не совпала");
            }

            // Unpacking goes to a side folder and is moved into place only once complete. Other
            // code treats the presence of FilesDir\RP Helper as "ready". The move succeeds because
            // Clean removed FilesDir.
            string tmp = FilesDir + ".new";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, tmp);
            if (!File.Exists(Path.Combine(tmp, "RP Helper", "RP Helper.exe"))) { Clean(); throw new Exception("в архиве нет программы"); }
            Directory.Move(tmp, FilesDir);
            File.Delete(zip);
            // State is written last, with attempts reset to 0.
            WriteState(new Dictionary<string, object> { { "version", ver }, { "notes", Str(info, "notes") }, { "attempts", 0 } });
            Log.Write("update: версия " + ver + " скачана и проверена");
            Announce(ver, Str(info, "notes"));
        }

        static void Announce(string v, string notes)
        {
            // Ready fires only when the version changes, so checks every three hours do not repeat
            // the banner.
            bool first = ReadyVersion != v;
            ReadyVersion = v; ReadyNotes = notes;
            if (Ready != null && first) Ready(v, notes);
        }
    }
}
