/*
 * Starts the desktop support agent once per data directory, and first installs, upgrades or hands
 * off to an installed copy before any window runs. Main uses a named mutex and two named
 * auto-reset events. A second launch either asks the running instance to show its window or, when
 * its own executable differs from the installed one, asks it to quit, overwrites the installed
 * file and relaunches it. DeviceConfig keeps the registration (server, id, secret, unattended
 * flag) as DPAPI-protected JSON, which Installer writes after the server's register call.
 * InstallForm collects the optional unattended consent and calls Installer.Install; once
 * installed, tray and form are wired to agent events on the UI thread.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;

static class Program
{
    /// <summary>
    /// When DataDir.Sandbox is true, every name gets the hash of the lowercased data root,
    /// formatted by "x8" as eight hex digits, so different roots get different mutex and event
    /// names. Otherwise the suffix is empty.
    /// </summary>
    static readonly string Suffix = DataDir.Sandbox
        ? "-test-" + DataDir.Root.ToLowerInvariant().GetHashCode().ToString("x8") : "";
    /// <summary>
    /// The Local\ prefix scopes the mutex and both events to the current logon session.
    /// </summary>
    static readonly string MutexName = "Local\\BriroTec-Podpora" + Suffix;
    static readonly string ShowEventName = "Local\\BriroTec-Ukaz-Okno" + Suffix;
    static readonly string QuitEventName = "Local\\BriroTec-Koniec" + Suffix;

    [STAThread]
    static void Main(string[] args)
    {
        // Runs before any window or Graphics object exists, so the DpiX read below reports the
        // real DPI. Failure is ignored.
        try { Native.SetProcessDPIAware(); } catch {}
        try
        {
            // Sets the UI scale from desktop DPI. For example, 144 DPI gives 1.5, while 96 DPI or
            // less gives 1.0 because of Math.Max.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                Ui.Scale = Math.Max(1.0f, g.DpiX / 96.0f);
        }
        catch {}
        try
        {
            // OR-ing adds TLS 1.2 without clearing protocols that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; }
            catch {} // Tls13 — staršie .NET ho nemá
        }
        catch {}
        bool createdNew;
        // initiallyOwned is true, so when createdNew comes back true this process already owns the
        // mutex. Otherwise it owns nothing until a WaitOne succeeds.
        using (Mutex mutex = new Mutex(true, MutexName, out createdNew))
        {
            if (!createdNew)
            {
                // Autorun (--background) and post-install launches (--po-instalacii) are normally
                // started by a process that still holds the mutex. They wait up to 8 s for it to
                // exit. A mutex left owned by an exited process raises AbandonedMutexException,
                // which still grants ownership, so it counts as acquired.
                if (Array.IndexOf(args, "--background") >= 0
                    || Array.IndexOf(args, "--po-instalacii") >= 0)
                {
                    try { createdNew = mutex.WaitOne(8000); }
                    catch (AbandonedMutexException) { createdNew = true; }
                }
            }

            // Setting this variable to "1" skips both the first-run installer and the upgrade
            // hand-off.
            bool bezInstalacie = Environment.GetEnvironmentVariable("BRIROTEC_BEZ_INSTALACIE") == "1";
            DeviceConfig existing = DeviceConfig.Load();
            // Upgrade applies only to a registered device launched from a path other than the
            // installed exe. A replace is needed when the files differ, or when the comparison
            // fails, since SameAsInstalled returns false on any error.
            bool shouldUpgrade = existing.Installed && !bezInstalacie && !Installer.RunningInstalledCopy();
            bool needsReplace = shouldUpgrade && !Installer.SameAsInstalled();

            // Spustenie nainštalovaného súboru, keď už iná (staršia) verzia
            // beží: žiada sa jej o ukončenie cez zdieľanú udalosť a počká do
            // uvoľnenia mutexu. Bez novej verzie nikdy nikoho neovplyvní.
            if (!createdNew && needsReplace)
            {
                try
                {
                    // OpenExisting throws when no instance created the event, and that is
                    // swallowed. Setting the event wakes the running instance's quitThread, which
                    // closes it.
                    using (EventWaitHandle q = EventWaitHandle.OpenExisting(QuitEventName)) q.Set();
                }
                catch {}
                // Gives the old instance up to 15 s to exit and release the mutex.
                try { createdNew = mutex.WaitOne(15000); }
                catch (AbandonedMutexException) { createdNew = true; }
                if (!createdNew)
                {
                    MessageBox.Show("Starší Pomoc Alfa Servis sa nepodarilo ukončiť. Ukončite ho cez ikonku pri hodinách a spustite tento súbor znova.",
                        "Pomoc Alfa Servis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // This copy never runs the agent itself. It refreshes the installed file if needed,
            // starts the installed exe and returns. --aktualizacia maps to --background, so the
            // relaunched copy starts hidden; anything else maps to --po-instalacii.
            if (createdNew && shouldUpgrade)
            {
                try
                {
                    if (needsReplace) Installer.UpdateInstalledCopy();
                    bool upd = Array.IndexOf(args, "--aktualizacia") >= 0;
                    Process.Start(new ProcessStartInfo(Installer.InstalledExe, upd ? "--background" : "--po-instalacii") { UseShellExecute = false });
                }
                catch (Exception ex)
                {
                    // The failure is both logged and shown, and the method still returns below
                    // without starting an agent.
                    DeskAgent.Log("Aktualizácia nainštalovanej kópie zlyhala: " + ex.Message);
                    MessageBox.Show("Novú verziu sa nepodarilo nainštalovať: " + ex.Message,
                        "Pomoc Alfa Servis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            // Another instance owns the mutex and no replacement is needed, so this launch only
            // signals its show event. The message box appears only when that event cannot be
            // opened.
            if (!createdNew)
            {
                try
                {
                    using (EventWaitHandle ev = EventWaitHandle.OpenExisting(ShowEventName))
                        ev.Set();
                }
                catch
                {
                    MessageBox.Show("Pomoc Alfa Servis už beží. Okno s číslom pre technika otvoríte cez ikonku pri hodinách.",
                        "Pomoc Alfa Servis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            // Only the mutex owner reaches this point, so these are the events that other launches
            // open by name. Auto-reset means each Set releases a single wait.
            EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            EventWaitHandle quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);

            string server = "wss://eye.alfaservis.example";
            bool serverOverride = false;
            bool startInBackground = false;
            // "--server value" overrides the default and also blocks the stored server below. A
            // trailing --server with no value is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--server" && i + 1 < args.Length)
                {
                    server = args[++i];
                    serverOverride = true;
                }
                else if (args[i] == "--background")
                {
                    startInBackground = true;
                }
            }

            DeviceConfig cfg = DeviceConfig.Load();
            // Precedence: an explicit --server wins, then the stored server of an installed
            // device, then the built-in default.
            if (cfg.Installed && !serverOverride && cfg.Server.Length > 0) server = cfg.Server;
            DeskAgent.Log("Štart BriroTec 1.0 → " + server + (cfg.Installed ? " (nainštalovaný " + cfg.Id + ")" : ""));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // First run on an unregistered device: the modal installer decides everything, and
            // cancel exits. After OK the installed copy is started with any --server override
            // passed on, and this process returns. Its mutex is then released, which the child's 8
            // s wait depends on.
            if (!cfg.Installed && !bezInstalacie)
            {
                using (InstallForm ins = new InstallForm(server))
                {
                    ins.StartPosition = FormStartPosition.CenterScreen;
                    if (ins.ShowDialog() != DialogResult.OK) return;
                }
                // Inštalátor skopíroval program do AppData; ďalej beží
                // nainštalovaná kópia.
                try
                {
                    Process.Start(new ProcessStartInfo(Installer.InstalledExe,
                        "--po-instalacii" + (serverOverride ? " --server " + server : ""))
                        { UseShellExecute = false });
                    return;
                }
                catch (Exception ex)
                {
                    DeskAgent.Log("Spustenie nainštalovanej kópie: " + ex.Message);
                    // When the installed copy cannot be started, the configuration is reloaded so
                    // this process carries on with the registration just saved.
                    cfg = DeviceConfig.Load();
                }
            }

            DeskAgent agent = new DeskAgent(server);
            // The agent gets no device identity while the device is unregistered.
            agent.Device = cfg.Installed ? cfg : null;
            RemoteInput.Install();
            RemoteInput.OnTimeout = agent.NotifyControlReleased;
            // Declared outside the try so the finally block can dispose it. It stays null until
            // hookTray runs.
            TrayController tray = null;
            try
            {
                MainForm form = new MainForm(agent, server, cfg.Installed);
                form.Background = startInBackground && cfg.Installed;
                form.SetUnattended(cfg.Installed && cfg.Unattended);
                Updater.Start(agent, server, form);
                // Runs at once for an installed device, or later through form.Installed after
                // in-window registration. The null check turns later calls into no-ops, so the
                // agent handlers are subscribed only once.
                Action<DeviceConfig> hookTray = delegate(DeviceConfig nove)
                {
                    if (tray != null) return;
                    agent.Device = nove;
                    form.MarkInstalled();
                    tray = new TrayController(agent, nove,
                        delegate { form.Show(); form.WindowState = FormWindowState.Normal; form.Activate(); },
                        delegate { form.AllowClose = true; form.Close(); Application.Exit(); });
                    agent.UnattendedChanged += delegate(bool zap)
                    {
                        // Agent events may arrive on other threads. BeginInvoke moves the tray and
                        // form updates onto the form's UI thread.
                        form.BeginInvoke((Action)delegate
                        {
                            tray.SetUnattended(zap);
                            form.SetUnattended(zap);
                            if (!zap) tray.ShowDisabledNotice();
                        });
                    };
                    agent.UnattendedSession += delegate(string tech, string reason)
                    {
                        form.BeginInvoke((Action)delegate
                        {
                            // The reason is appended after a colon only when it is non-empty, and
                            // the recording notice only while agent.Recording is true.
                            tray.Offered("Technik " + tech + " (Alfa Servis) sa pripája"
                                + (reason.Length > 0 ? ": " + reason : "")
                                + (agent.Recording ? ". Reláciu si nahráva" : "") + ".");
                        });
                    };
                    agent.HistoryReceived += delegate(List<string> lines)
                    {
                        form.BeginInvoke((Action)delegate { tray.ShowHistory(lines); });
                    };
                };
                form.Installed += hookTray;
                if (cfg.Installed) hookTray(cfg);

                // Loops on the show event. Each Set from a later launch shows, un-minimizes and
                // activates the form. The loop exits when the wait or BeginInvoke throws.
                Thread showThread = new Thread(delegate()
                {
                    while (true)
                    {
                        try { showEvent.WaitOne(); }
                        catch { break; }
                        try { form.BeginInvoke((Action)delegate
                        { form.Show(); if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal; form.Activate(); }); }
                        catch { break; }
                    }
                });
                // Background threads, so neither waiting loop keeps the process alive after
                // Application.Run returns.
                showThread.IsBackground = true;
                showThread.Start();

                // Iná (novšia) spustená kópia ukončí túto rovnakou cestou
                // ako skutočné zavretie okna.
                Thread quitThread = new Thread(delegate()
                {
                    // Waits once. It then sets AllowClose, closes the form and exits the message
                    // loop, the same sequence the tray's exit action uses.
                    try { quitEvent.WaitOne(); } catch { return; }
                    DeskAgent.Log("Ukončujem sa kvôli novej verzii programu");
                    try { form.BeginInvoke((Action)delegate { form.AllowClose = true; form.Close(); Application.Exit(); }); }
                    catch {}
                });
                quitThread.IsBackground = true;
                quitThread.Start();

                // Only a hidden, installed start calls StartAgent explicitly before the message
                // loop begins.
                if (form.Background) form.StartAgent();
                Application.Run(form);
            }
            catch (Exception ex)
            {
                // Any exception from setup or the message loop is only logged, and cleanup still
                // runs in finally.
                DeskAgent.Log("Chyba: " + ex.ToString());
            }
            finally
            {
                // Removes the input hook first. Disposal of tray and agent each sit in their own
                // try, so one failure does not skip the other.
                RemoteInput.Uninstall();
                try { if (tray != null) tray.Dispose(); } catch {}
                try { agent.Dispose(); } catch {}
            }
        }
    }
}

/// <summary>
/// Stores the device registration for the current Windows user. Every read and write goes through
/// one encrypted file in the data directory.
/// </summary>
sealed class DeviceConfig
{
    static string Dir { get { return DataDir.Root; } }
    static string FilePath { get { return Path.Combine(Dir, "device.dat"); } }
    /// <summary>
    /// DPAPI optional entropy. Protect and Unprotect must use the same bytes, so changing them
    /// makes existing device.dat files unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BriroTec.device.v1");

    public string Server = "";
    public string Id = "";
    public string Secret = "";
    public bool Unattended;        // trvalý prístup

    /// <summary>
    /// Requires an id of exactly 9 characters and a non-empty secret. For example, an 8-character
    /// id counts as not installed.
    /// </summary>
    public bool Installed { get { return Id.Length == 9 && Secret.Length > 0; } }

    /// <summary>
    /// Never throws. A missing file yields the empty defaults, and a decrypt or parse failure is
    /// logged and returns whatever fields were set before it.
    /// </summary>
    public static DeviceConfig Load()
    {
        DeviceConfig d = new DeviceConfig();
        try
        {
            if (!File.Exists(FilePath)) return d;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            Dictionary<string, object> m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
            d.Server = Get(m, "server");
            d.Id = Get(m, "id");
            d.Secret = Get(m, "secret");
            object u;
            // Counts as unattended only when the stored value is a JSON boolean true.
            d.Unattended = m.TryGetValue("unattended", out u) && u is bool && (bool)u;
        }
        catch (Exception ex) { DeskAgent.Log("Nastavenia počítača sa nedajú načítať: " + ex.Message); }
        return d;
    }
    /// <summary>
    /// Missing or null keys become "", and any other value goes through ToString.
    /// </summary>
    static string Get(Dictionary<string, object> m, string k) { object o; return (m != null && m.TryGetValue(k, out o) && o != null) ? o.ToString() : ""; }

    /// <summary>
    /// CurrentUser scope means only the same Windows account can decrypt the file. The whole file
    /// is rewritten, and errors propagate to the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Dir);
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
        { { "server", Server }, { "id", Id }, { "secret", Secret }, { "unattended", Unattended } });
        byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, enc);
    }

    public static void Delete()
    {
        try { File.Delete(FilePath); } catch {}
    }
}

/// <summary>
/// Every request created by this WebClient gets a 20 000 ms timeout.
/// </summary>
sealed class TimedWebClient : WebClient
{
    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest wr = base.GetWebRequest(address);
        if (wr != null) wr.Timeout = 20000;
        return wr;
    }
}

static class Installer
{
    public const string ConsentText = "Povoľujem firme Alfa Servis, s.r.o. pripájať sa na tento počítač aj vtedy, keď pri ňom nie som, bez môjho potvrdenia. Prístup môžem kedykoľvek vypnúť cez ikonku pri hodinách. Podrobnosti sú v Podmienkach vzdialenej podpory na alfaservis.example.";
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string RunName = "BriroTec";

    // Nainštalovaný program je v priečinku app pod dátovým priečinkom.
    public static string InstallDir { get { return Path.Combine(DataDir.Root, "app"); } }
    public static string InstalledExe { get { return Path.Combine(InstallDir, "BriroTec.exe"); } }

    public static bool RunningInstalledCopy()
    {
        // Compares full paths without regard to case. Any path error yields false, so the process
        // is treated as not the installed copy.
        try { return string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // Porovná aktuálny súbor s nainštalovanou kópiou (dĺžka a SHA-256).
    public static bool SameAsInstalled()
    {
        try
        {
            FileInfo a = new FileInfo(Application.ExecutablePath);
            FileInfo b = new FileInfo(InstalledExe);
            // A missing installed file or a size difference answers false without hashing. Only
            // equal sizes lead to reading both files.
            if (!b.Exists || a.Length != b.Length) return false;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] ha, hb;
                using (FileStream fa = File.OpenRead(a.FullName)) ha = sha.ComputeHash(fa);
                using (FileStream fb = File.OpenRead(b.FullName)) hb = sha.ComputeHash(fb);
                // Equal SHA-256 digests, compared through their Base64 text, mean identical
                // content.
                return Convert.ToBase64String(ha) == Convert.ToBase64String(hb);
            }
        }
        catch { return false; }
    }

    // Nainštalovaná kópia nesmie byť pri prepisovaní súboru spustená (Windows
    // by nedovolil) — nová verzia preto čaká na uvoľnenie súboru
    // (niekoľko opakovaní).
    public static void UpdateInstalledCopy()
    {
        Directory.CreateDirectory(InstallDir);
        // Makes up to 21 copy attempts (i from 0 to 20), 500 ms apart, which is about 10 s. After
        // that the last IOException or UnauthorizedAccessException is rethrown; any other
        // exception propagates at once.
        for (int i = 0; ; i++)
        {
            try
            {
                File.Copy(Application.ExecutablePath, InstalledExe, true);
                DeskAgent.Log("Nainštalovaná kópia aktualizovaná na verziu 1.0");
                return;
            }
            catch (IOException) { if (i >= 20) throw; }
            catch (UnauthorizedAccessException) { if (i >= 20) throw; }
            Thread.Sleep(500);
        }
    }

    internal static string HttpBase(string wsUrl)
    {
        string h = (wsUrl ?? "").TrimEnd('/');
        if (h.StartsWith("wss://")) return "https://" + h.Substring(6);
        if (h.StartsWith("ws://")) return "http://" + h.Substring(5);
        return h;
    }

    /// <summary>
    /// Posts the body as JSON and returns the parsed JSON object. Every WebException becomes an
    /// InvalidOperationException carrying either the server's "detail" text or a generic connection
    /// message.
    /// </summary>
    static Dictionary<string, object> Post(string server, string path, Dictionary<string, object> body)
    {
        JavaScriptSerializer json = new JavaScriptSerializer();
        using (TimedWebClient wc = new TimedWebClient())
        {
            wc.Encoding = Encoding.UTF8;
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            try
            {
                string resp = wc.UploadString(HttpBase(server) + path, "POST", json.Serialize(body));
                return json.Deserialize<Dictionary<string, object>>(resp);
            }
            catch (WebException ex)
            {
                string detail = null;
                try
                {
                    // With no response at all, ex.Response is null and the read throws. The empty
                    // catch then leaves detail null, so the generic message is used.
                    using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        Dictionary<string, object> m = json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                        if (m != null && m.ContainsKey("detail")) detail = Convert.ToString(m["detail"]);
                    }
                }
                catch { }
                throw new InvalidOperationException(detail ?? "Server sa nedá zastihnúť. Skontrolujte pripojenie na internet.");
            }
        }
    }

    // Zaregistruje počítač na serveri a v zabezpečenom súbore (device.dat)
    // si ho zapamätá spolu s tajným tokenom.
    public static DeviceConfig Install(string server, string name, bool unattended, string terms)
    {
        // The existing file is loaded first so that an already registered device sends its id and
        // secret along with the new registration.
        DeviceConfig d = DeviceConfig.Load();
        Dictionary<string, object> body = new Dictionary<string, object>
        { { "hostname", Environment.MachineName }, { "unattended", unattended },
          { "name", name },
          { "consent_text", unattended ? ConsentText : "" },
          { "terms_text", terms ?? "" } };
        if (d.Installed) { body["id"] = d.Id; body["secret"] = d.Secret; }
        // The order is register on the server, copy the exe, save the config, then add autorun. A
        // failure at any step throws to the caller, and later steps do not run.
        Dictionary<string, object> res = Post(server, "/api/device/register", body);
        d.Server = server;
        // A response without "id" throws here. When the response has no "secret", the previously
        // stored secret is kept.
        d.Id = Convert.ToString(res["id"]);
        if (res.ContainsKey("secret")) d.Secret = Convert.ToString(res["secret"]);
        d.Unattended = unattended;
        Directory.CreateDirectory(InstallDir);
        // Skipped when already running from the installed path, because the copy would target the
        // running file itself.
        if (!RunningInstalledCopy())
            File.Copy(Application.ExecutablePath, InstalledExe, true);
        d.Save();
        if (!DataDir.Sandbox)
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RunKey))
                rk.SetValue(RunName, "\"" + InstalledExe + "\" --background", RegistryValueKind.String);
        DeskAgent.Log("Nainštalované: číslo " + d.Id + (unattended ? ", trvalý prístup zapnutý (" + name + ")" : ", bez trvalého prístupu"));
        return d;
    }

    // Odhlási počítač zo servera a zmaže autorun; samotné súbory program
    // vymaže po ukončení procesu.
    public static void Uninstall(DeviceConfig cfg)
    {
        // Server removal is best effort: a failure is only logged, and local cleanup continues.
        try
        {
            if (cfg.Installed)
                Post(cfg.Server, "/api/device/remove", new Dictionary<string, object>
                { { "id", cfg.Id }, { "secret", cfg.Secret } });
        }
        catch (Exception ex) { DeskAgent.Log("Odhlásenie počítača zo servera zlyhalo: " + ex.Message); }
        try
        {
            if (!DataDir.Sandbox)
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (rk != null) rk.DeleteValue(RunName, false);
        }
        catch {}
        DeviceConfig.Delete();
        // Priečinok uvoľníme až po ukončení tohto procesu (ping = čakanie).
        try
        {
            // The four localhost pings delay cmd by about three seconds, so this process can exit
            // and free its files before rmdir deletes the app folder.
            string cmd = "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + InstallDir + "\"";
            Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false });
        }
        catch { }
        DeskAgent.Log("Program odinštalovaný");
    }
}

/// <summary>
/// Modal first-run dialog that registers the device. On success it returns DialogResult.OK with
/// Result set; cancel leaves Result null.
/// </summary>
sealed class InstallForm : Form
{
    readonly CheckBox _consent;
    readonly RoundButton _ok;
    readonly Label _err;
    readonly string _server;
    public DeviceConfig Result;

    const string MustControl = "Súhlasím, aby technik po mojom povolení pripojenia ovládal myš a klávesnicu tohto počítača.";
    const string MustFiles = "Súhlasím s prenosom súborov medzi týmto počítačom a technikom počas pripojenia.";
    const string MustTerms = "Som oprávnený udeliť tento súhlas pre tento počítač a prečítal som si Podmienky vzdialenej podpory a Informácie o spracúvaní osobných údajov.";

    public InstallForm(string server)
    {
        _server = server;
        Text = "Pomoc Alfa Servis – inštalácia";
        Font = Ui.Base;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Layout: a branded side panel of width colW, then a content column starting pad pixels to
        // its right, with y advancing downward. All sizes go through Ui.S for DPI scaling.
        int colW = Ui.S(300);
        int pad = Ui.S(36);
        int w = Ui.S(440);
        BrandPanel side = new BrandPanel { Width = colW, ShowLogo = true };
        side.Sub = "Vzdialená podpora";
        side.Perks = new[] { "Keď budete potrebovať pomoc, technik sa pripojí hneď", Ui.CallUs };
        Controls.Add(side);
        int left = colW + pad;
        int y = Ui.S(30);
        Label title = Ui.Text("Nainštalovať Pomoc Alfa Servis", Ui.H1, left, y, w, Ui.Ink, Color.White);
        Controls.Add(title);
        y = title.Bottom;
        Label subtitle = Ui.Text("Program sa bude spúšťať po prihlásení do Windows.", Ui.Base, left, y, w, Ui.Muted, Color.White);
        Controls.Add(subtitle);
        y = subtitle.Bottom + Ui.S(14);
        Card warn = new Card(Ui.Soft) { Left = left, Top = y, Width = w, Edge = Ui.Line };
        Label warnT = warn.Add("SÚHLASY ZO STIAHNUTIA", Ui.Caption, Ui.Muted, Ui.S(10));
        Label warnB = warn.Add("Kliknutím na Nainštalovať potvrdzujete, že technik po vašom povolení pripojenia ovláda myš a klávesnicu tohto počítača a prenáša súbory medzi počítačom a sebou, a že súhlasíte s Podmienkami vzdialenej podpory (alfaservis.example).",
            Ui.Base, Ui.Ink, warnT.Bottom + Ui.S(4));
        warn.Height = warnB.Bottom + Ui.S(10);
        Controls.Add(warn);
        y = warn.Bottom + Ui.S(10);
        Label optional = Ui.Text("NEPOVINNÉ", Ui.Caption, left, y, w, Ui.Muted, Color.White);
        Controls.Add(optional);
        y = optional.Bottom + Ui.S(4);
        Card opt = new Card(Ui.Soft) { Left = left, Top = y, Width = w, Edge = Ui.Line };
        _consent = new CheckBox
        {
            Left = Ui.S(14), Top = Ui.S(12), Width = w - Ui.S(28), Checked = false,
            AutoSize = false, BackColor = Ui.Soft,
            Text = Installer.ConsentText
        };
        _consent.CheckAlign = ContentAlignment.TopLeft; _consent.TextAlign = ContentAlignment.TopLeft;
        // The checkbox height follows the wrapped consent text, measured at the checkbox width
        // less a scaled 24 px allowance.
        _consent.Height = Ui.TextHeight(Installer.ConsentText, Ui.Base, _consent.Width - Ui.S(24)) + Ui.S(6);
        opt.Controls.Add(_consent);
        opt.Height = _consent.Bottom + Ui.S(10);
        Controls.Add(opt);
        y = opt.Bottom + Ui.S(14);
        _err = Ui.Text("", Ui.Base, left, y, w, Ui.Danger, Color.White);
        _err.Height = Ui.S(36);
        Controls.Add(_err);
        y = _err.Bottom + Ui.S(4);
        RoundButton cancel = new RoundButton("Zrušiť");
        // Places cancel 10 px left of the 150 px OK button, both right-aligned to the content
        // column.
        cancel.SetBounds(left + w - Ui.S(150) - Ui.S(10) - Ui.S(110), y, Ui.S(110), Ui.S(40));
        cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        _ok = RoundButton.Solid("Nainštalovať", Ui.Ok); _ok.Glow = true;
        _ok.SetBounds(left + w - Ui.S(150), y, Ui.S(150), Ui.S(45));
        _ok.Click += delegate { DoInstall(); };
        Controls.Add(cancel); Controls.Add(_ok);
        LinkLabel priv = Ui.PrivacyLink(y + Ui.S(12)); priv.Left = left;
        Controls.Add(priv);
        CancelButton = cancel;
        // The client area is at least 460 scaled px high. Error, buttons and privacy link then
        // shift so OK sits 26 px above the bottom. For example, with _ok.Bottom at 400 and scale
        // 1, shift = 460 - 26 - 400 = 34.
        int clientH = Math.Max(_ok.Bottom + Ui.S(26), Ui.S(460));
        int shift = clientH - Ui.S(26) - _ok.Bottom;
        foreach (Control c in new Control[] { _err, cancel, _ok, priv }) c.Top += shift;
        ClientSize = new Size(left + w + pad, clientH);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.DarkFrame(this);
    }

    static string WindowsUser()
    {
        string u = Environment.UserDomainName + "\\" + Environment.UserName;
        return u.Length <= 80 ? u : u.Substring(0, 80);
    }

    void DoInstall()
    {
        _err.Text = "";
        _ok.Enabled = false;
        UseWaitCursor = true;
        // Lets the disabled button and wait cursor repaint before the blocking network call, which
        // runs on the UI thread.
        Application.DoEvents();
        try
        {
            // The three mandatory statements are sent as terms_text, joined by newlines. Only the
            // optional unattended consent depends on the checkbox.
            Result = Installer.Install(_server, WindowsUser(), _consent.Checked,
                MustControl + "\n" + MustFiles + "\n" + MustTerms);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            DeskAgent.Log("Inštalácia zlyhala: " + ex.Message);
            // Shows either the server's detail text or the generic connection message from Post,
            // and re-enables the button so the user can retry.
            _err.Text = ex.Message;
            UseWaitCursor = false;
            _ok.Enabled = true;
        }
    }
}
