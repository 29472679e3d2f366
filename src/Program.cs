/*
 * Starts the tray helper, with two modes picked from the arguments. A "--snapshot" run opens a
 * single HostForm on a given file and action, then quits when that form closes; it has no
 * elevation, mutex, updater or tray. A normal run first tries to relaunch itself elevated and
 * takes a single-instance mutex. It then applies any staged update, builds a hidden HostForm with
 * its hotkey and starts Binder and Updater. Finally it adds the tray icon, menu and balloons, and
 * runs a message loop with no main form. The static tray and updateBalloon fields link Main's tray
 * events to ShowUpdateBalloon and UpdateTray, which other code may call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace RPHelper
{
    static class Program
    {
        /// <summary>
        /// Stays null in snapshot mode and until Main builds it, so ShowUpdateBalloon and
        /// UpdateTray do nothing then.
        /// </summary>
        static NotifyIcon tray;
        /// <summary>
        /// True only while the shown balloon is the update one, so a click on the hotkey or startup
        /// balloons does not apply an update.
        /// </summary>
        static bool updateBalloon;
        public static Icon AppIcon;

        public static void ShowUpdateBalloon(string version)
        {
            // The flag is set after the show: Mono reports the previous balloon closed inside it.
            if (tray != null) {
                tray.ShowBalloonTip(10000, "Вышла версия " + version,
                    "Установится при следующем запуске. Нажми здесь, чтобы обновить сейчас (займёт пару секунд).",
                    ToolTipIcon.Info);
                updateBalloon = true; }
        }

        /// <summary>
        /// Prefers icon.ico beside the executable at small-icon size; if it is missing or fails to
        /// load, falls back to the executable's own icon.
        /// </summary>
        static Icon LoadIcon()
        {
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            try { if (File.Exists(p)) return new Icon(p, SystemInformation.SmallIconSize); } catch {}
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        public static void UpdateTray(string hotkey)
        {
            if (tray != null) tray.Text = "RP Helper (" + hotkey + ")";
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppIcon = LoadIcon();
            LocalStt.Init();

            if (args.Length >= 2 && args[0] == "--snapshot")
            {
                Settings ts = Settings.Load();
                if (args.Length > 3 && (args[3] == "rules" || args[3] == "laws")) ts.Scope = args[3];
                var form = new HostForm(ts);
                form.TestFile = args[1];
                form.TestAction = args.Length > 2 ? args[2] : "";
                form.StartPosition = FormStartPosition.Manual;
                // At x = -4000 the window renders off screen, unless the environment variable asks
                // for it on screen at (60, 60).
                form.Location = Environment.GetEnvironmentVariable("RPHELPER_TEST_ONSCREEN") == "1"
                    ? new Point(60, 60) : new Point(-4000, 40);
                // InitWeb starts only once the form is shown, so its window already exists.
                form.Shown += async (s, e) =>
                {
                    await form.InitWeb();
                };
                if (Environment.GetEnvironmentVariable("RPHELPER_TEST_ONSCREEN") == "1")
                {
                    // A topmost borderless board extends 20 px past the form on each side and is
                    // 700 px tall, so whatever shows through the form is a visible pattern.
                    Form backdrop = new Form();
                    backdrop.FormBorderStyle = FormBorderStyle.None;
                    backdrop.ShowInTaskbar = false;
                    backdrop.StartPosition = FormStartPosition.Manual;
                    backdrop.Location = new Point(form.Left - 20, form.Top - 20);
                    backdrop.Size = new Size(form.Width + 40, 700);
                    backdrop.TopMost = true;
                    backdrop.Paint += (s, e) =>
                    {
                        Graphics g = e.Graphics;
                        for (int y = 0; y < backdrop.Height; y += 40)
                            for (int x = 0; x < backdrop.Width; x += 40)
                            {
                                // x and y step by 40, so (x + y) / 40 is column plus row: (0,0) is
                                // orange, (40,0) is blue, (40,40) is orange again, giving a
                                // checkerboard.
                                using (SolidBrush b = new SolidBrush(((x + y) / 40) % 2 == 0
                                    ? Color.FromArgb(230, 120, 40) : Color.FromArgb(40, 140, 220)))
                                    g.FillRectangle(b, x, y, 40, 40);
                            }
                        using (Font f = new Font("Segoe UI", 40, FontStyle.Bold)) g.DrawString("ФОН ПОД ОКНОМ", f, Brushes.White, 200, 300);
                    };
                    backdrop.Show();
                    // Lifts the form above the topmost backdrop once it appears.
                    form.Shown += (s, e) => form.BringToFront();
                }
                Application.Run(form);
                // Pairs with LocalStt.Init above; it runs after the form closes and the loop ends.
                LocalStt.Shutdown();
                return;
            }

            // elevationFailed is set only when the elevation request threw, and that drives the "no
            // admin rights" balloon below.
            bool elevationFailed = false;
            // Relaunches with the same arguments through the "runas" verb and exits this process.
            // Win32Exception, thrown when the request is refused or fails, leaves this run going
            // without admin rights.
            if (!Log.IsElevated && Array.IndexOf(args, "--no-elevate") < 0)
            {
                try
                {
                    var psi = new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args));
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    Process.Start(psi);
                    return;
                }
                catch (Win32Exception) { elevationFailed = true; }
            }

            bool createdNew;
            // The mutex is held for the whole using block, which is the app's lifetime. A second
            // copy sees createdNew false, shows the notice and exits.
            using (var instanceMutex = new Mutex(true, "RPHelper.SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("RP Helper уже запущен — ищи значок у часов.", "RP Helper",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A true result ends Main here. Passing --updated skips this check.
                if (Array.IndexOf(args, "--updated") < 0 && Updater.ApplyIfStaged(string.Join(" ", args))) return;

                Settings settings = Settings.Load();
                Log.Write("start: version " + Updater.Version + ", admin=" + Log.IsElevated + ", args=" + string.Join(" ", args));
                var form = new HostForm(settings);
                // Forces the window handle to exist without showing the form, so the hotkey can be
                // registered and BeginInvoke can be used before the panel ever opens.
                form.CreateControl();
                _ = form.Handle;
                form.HotkeyOk = form.RegisterHotkey();
                Binder.Load();
                Binder.Start();
                // Ready may be raised off the UI thread, so it is marshalled onto the form.
                // Exceptions from BeginInvoke, such as after the form is gone, are dropped.
                Updater.Ready = (v, notes) =>
                {
                    try { form.BeginInvoke(new Action(() => form.OnUpdateReady(v, notes, true))); } catch { }
                };
                Updater.Start(settings);
                tray = new NotifyIcon { Icon = AppIcon, Visible = true };
                UpdateTray(settings.Hotkey);
                var menu = new ContextMenuStrip();
                menu.Items.Add("Открыть", null, (s, e) => form.ShowPanel());
                menu.Items.Add("Наш Telegram", null, (s, e) => { try { Process.Start("https://t.me/example_channel"); } catch { } });
                menu.Items.Add(new ToolStripSeparator());
                // Hiding the icon before exiting stops it lingering in the tray.
                menu.Items.Add("Выход", null, (s, e) => { tray.Visible = false; Application.Exit(); });
                tray.ContextMenuStrip = menu;
                tray.BalloonTipClicked += (s, e) =>
                {
                    if (updateBalloon) Updater.ApplyNow();
                };
                // Any closing balloon clears the flag, including the update balloon itself once it
                // times out.
                tray.BalloonTipClosed += (s, e) => updateBalloon = false;
                tray.MouseClick += (s, e) =>
                {
                    if (e.Button != MouseButtons.Left) return;
                    if (form.JustAutoHidden) return; // этим же щелчком панель уже сама убралась
                    form.TogglePanel();
                };

                // If the WebView2 runtime is absent, offers the download page and then quits the
                // whole app, because the panel cannot work without it.
                Action startWeb = async () =>
                {
                    try { await form.InitWeb(); }
                    catch (WebView2RuntimeNotFoundException)
                    {
                        if (MessageBox.Show("Для работы нужен компонент Microsoft Edge WebView2. Открыть страницу загрузки?",
                            "RP Helper", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                        }
                        tray.Visible = false;
                        Application.Exit();
                    }
                };
                // A one-shot 50 ms timer defers InitWeb until Application.Run below is pumping
                // messages; it stops itself before starting, so it fires once.
                var startTimer = new System.Windows.Forms.Timer { Interval = 50 };
                startTimer.Tick += (s, e) => { startTimer.Stop(); startWeb(); };
                startTimer.Start();

                bool trayOnly = Array.IndexOf(args, "--tray") >= 0;
                // Only one startup balloon shows, in this priority: hotkey taken, then failed
                // elevation, then just updated, then the plain start notice. The plain notice is
                // suppressed by --tray.
                if (!form.HotkeyOk)
                {
                    tray.ShowBalloonTip(6000, "Клавиша " + settings.Hotkey + " занята",
                        "Открой помощника кликом по значку и смени клавишу в настройках.", ToolTipIcon.Warning);
                }
                else if (elevationFailed)
                {
                    tray.ShowBalloonTip(8000, "Запущен без прав администратора",
                        "В игре клавиша " + settings.Hotkey + " может не срабатывать: игра работает от администратора. Перезапусти помощник и нажми «Да».",
                        ToolTipIcon.Warning);
                }
                else if (Array.IndexOf(args, "--updated") >= 0)
                    tray.ShowBalloonTip(5000, "RP Helper обновлён",
                        "Версия " + Updater.Version + ". Нажми " + settings.Hotkey + " в игре, чтобы открыть помощника.", ToolTipIcon.Info);
                else if (!trayOnly)
                {
                    tray.ShowBalloonTip(4000, "RP Helper запущен",
                        "Нажми " + settings.Hotkey + " в игре, чтобы открыть помощника.", ToolTipIcon.Info);
                }

                // The panel opens at start only when the setting is on and --tray was not given.
                if (settings.ShowOnStart && !trayOnly) form.ShowPanel();

                // The loop has no main form; it ends on Application.Exit from the menu or from a
                // failed WebView start.
                Application.Run();
                LocalStt.Shutdown();
                // Hiding and disposing removes the icon at once instead of leaving a stale one
                // until the mouse passes over it.
                tray.Visible = false;
                tray.Dispose();
            }
        }
    }
}
