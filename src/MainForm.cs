using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Hlavné okno: číslo pre technika, stav spojenia a relácie, trvalý prístup a žiadosť technika.
sealed class MainForm : Form
{
    readonly DeskAgent _agent;
    readonly string _server;
    readonly Label _number;
    readonly Label _state;
    readonly Label _session;
    readonly Label _unattended;
    readonly RoundButton _install;
    readonly Card _ask;
    readonly Label _askText;
    bool _installed;
    bool _started;

    public bool Background;
    public bool AllowClose;
    // Nová inštalácia z tohto okna; Program na ňu pripojí ikonku pri hodinách.
    public event Action<DeviceConfig> Installed;

    public MainForm(DeskAgent agent, string server, bool installed)
    {
        _agent = agent;
        _server = server;
        _installed = installed;
        Text = Brand.AppName;
        Font = Ui.Base;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        int colW = Ui.S(300), pad = Ui.S(36), w = Ui.S(420);
        BrandPanel side = new BrandPanel { Width = colW, ShowLogo = true };
        side.Sub = "Vzdialená podpora";
        side.Perks = new[] { "Technik sa pripojí až po vašom povolení", Ui.CallUs };
        Controls.Add(side);
        int left = colW + pad, y = Ui.S(30);
        Label caption = Ui.Text("VAŠE ČÍSLO PRE TECHNIKA", Ui.Caption, left, y, w, Ui.Muted, Color.White);
        Controls.Add(caption);
        _number = Ui.Text("–", Ui.HeroName, left, caption.Bottom, w, Ui.Ink, Color.White);
        Controls.Add(_number);
        _state = Ui.Text("Pripájam sa k serveru…", Ui.Base, left, _number.Bottom + Ui.S(4), w, Ui.Muted, Color.White);
        Controls.Add(_state);
        _session = Ui.Text("Nikto nie je pripojený.", Ui.Base, left, _state.Bottom + Ui.S(8), w, Ui.Ink, Color.White);
        _session.Height *= 2;
        Controls.Add(_session);
        _unattended = Ui.Text("", Ui.Base, left, _session.Bottom + Ui.S(4), w, Ui.Muted, Color.White);
        _unattended.Height = _session.Height;
        Controls.Add(_unattended);
        y = _unattended.Bottom + Ui.S(14);

        _ask = new Card(Ui.Soft) { Left = left, Top = y, Width = w, Edge = Ui.Line, Visible = false };
        Label askT = _ask.Add("ŽIADOSŤ O PRIPOJENIE", Ui.Caption, Ui.Muted, Ui.S(10));
        _askText = _ask.Add("", Ui.Base, Ui.Ink, askT.Bottom + Ui.S(4));
        _askText.Height = Ui.S(60);
        RoundButton no = new RoundButton("Odmietnuť");
        no.SetBounds(w - Ui.S(14) - Ui.S(130) - Ui.S(10) - Ui.S(110), _askText.Bottom + Ui.S(6), Ui.S(110), Ui.S(40));
        no.Click += delegate { Reply(false); };
        RoundButton yes = RoundButton.Solid("Povoliť", Ui.Ok);
        yes.SetBounds(w - Ui.S(14) - Ui.S(130), _askText.Bottom + Ui.S(6), Ui.S(130), Ui.S(40));
        yes.Click += delegate { Reply(true); };
        _ask.Controls.Add(no);
        _ask.Controls.Add(yes);
        _ask.Height = yes.Bottom + Ui.S(12);
        Controls.Add(_ask);

        _install = RoundButton.Solid("Nainštalovať", Ui.Ok);
        _install.Glow = true;
        _install.SetBounds(left + w - Ui.S(150), _ask.Bottom + Ui.S(14), Ui.S(150), Ui.S(45));
        _install.Visible = !installed;
        _install.Click += delegate { DoInstall(); };
        Controls.Add(_install);
        LinkLabel priv = Ui.PrivacyLink(_install.Top + Ui.S(12));
        priv.Left = left;
        Controls.Add(priv);
        ClientSize = new Size(left + w + pad, Math.Max(_install.Bottom + Ui.S(26), Ui.S(460)));

        agent.NumberReceived += delegate(string n) { OnUi(delegate { _number.Text = n; }); };
        agent.ConnectionChanged += delegate(bool on)
        {
            OnUi(delegate { _state.Text = on ? "Pripojené k serveru podpory." : "Bez spojenia so serverom, skúšam znova…"; });
        };
        agent.SessionChanged += delegate(string tech)
        {
            OnUi(delegate
            {
                _session.Text = tech == null ? "Nikto nie je pripojený."
                    : "Pripojený technik: " + tech + (agent.Recording ? ". Reláciu si nahráva." : ".");
            });
        };
        agent.SessionRequested += delegate(string tech, string reason)
        {
            OnUi(delegate
            {
                _askText.Text = "Technik " + tech + " sa chce pripojiť na tento počítač"
                    + (reason.Length > 0 ? ": " + reason : "") + ". Povolíte mu to?";
                _ask.Visible = true;
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            });
        };
    }

    public void SetUnattended(bool on)
    {
        _unattended.Text = on ? "Trvalý prístup je zapnutý: technik sa môže pripojiť aj bez vášho potvrdenia."
            : "Technik sa pripojí len s vaším povolením.";
    }

    public void MarkInstalled()
    {
        _installed = true;
        _install.Visible = false;
        SetUnattended(_agent.Device != null && _agent.Device.Unattended);
    }

    public void StartAgent()
    {
        if (_started) return;
        _started = true;
        // Udalosti agenta idú cez BeginInvoke, a to potrebuje handle aj pre skryté okno.
        if (!IsHandleCreated) CreateHandle();
        _agent.Start();
    }

    protected override void SetVisibleCore(bool value)
    {
        // Pri štarte na pozadí ostane okno skryté, kým ho neotvorí ikonka pri hodinách.
        if (Background)
        {
            Background = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        StartAgent();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.DarkFrame(this);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Nainštalovaný program beží ďalej pri hodinách; zavretie okna ho len skryje.
        if (_installed && !AllowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    void Reply(bool accept)
    {
        _ask.Visible = false;
        _agent.Answer(accept);
    }

    void DoInstall()
    {
        using (InstallForm ins = new InstallForm(_server))
        {
            if (ins.ShowDialog(this) != DialogResult.OK) return;
            if (Installed != null) Installed(ins.Result);
        }
    }

    void OnUi(Action a)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
    }
}

// Ikonka pri hodinách s ponukou programu.
sealed class TrayController : IDisposable
{
    readonly NotifyIcon _icon;
    readonly ToolStripMenuItem _disable;

    public TrayController(DeskAgent agent, DeviceConfig cfg, Action show, Action exit)
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Otvoriť okno", null, delegate { show(); });
        menu.Items.Add("História pripojení", null, delegate { agent.RequestHistory(); });
        _disable = new ToolStripMenuItem("Vypnúť trvalý prístup", null, delegate { agent.DisableUnattended(); });
        _disable.Visible = cfg.Unattended;
        menu.Items.Add(_disable);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Odinštalovať", null, delegate
        {
            if (MessageBox.Show("Naozaj chcete odinštalovať " + Brand.AppName + "? Technik sa potom na tento počítač nepripojí.",
                Brand.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Installer.Uninstall(cfg);
            exit();
        });
        menu.Items.Add("Ukončiť", null, delegate { exit(); });

        _icon = new NotifyIcon { Text = Brand.AppName, ContextMenuStrip = menu, Visible = true };
        try { _icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { _icon.Icon = SystemIcons.Application; }
        _icon.DoubleClick += delegate { show(); };
    }

    public void SetUnattended(bool on)
    {
        _disable.Visible = on;
    }

    public void ShowDisabledNotice()
    {
        _icon.ShowBalloonTip(5000, Brand.AppName, "Trvalý prístup je vypnutý. Technik sa pripojí len s vaším povolením.", ToolTipIcon.Info);
    }

    public void Offered(string text)
    {
        _icon.ShowBalloonTip(8000, Brand.AppName, text, ToolTipIcon.Info);
    }

    public void ShowHistory(List<string> lines)
    {
        MessageBox.Show(lines.Count > 0 ? string.Join(Environment.NewLine, lines) : "Zatiaľ sa na tento počítač nikto nepripájal.",
            Brand.AppName + " – história pripojení", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
