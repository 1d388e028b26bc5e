/*
 * Shows a dialog that either lists what changed after an update (news mode) or offers a newer
 * version and installs it. The constructor lays controls out top to bottom with a running y: a
 * branded side rail, a scrollable list of changes, a status line, then the buttons. In offer mode
 * the main button calls StartInstall, which runs Updater.Install on a background thread and sends
 * every status change back to the UI thread through BeginInvoke. If the install fails, the error
 * is logged, shown in red, and both buttons are enabled again so the user can retry or close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Okno s prehľadom noviniek alebo s ponukou novej verzie.
class UpdateForm : Form
{
    private readonly UpdateInfo _info;
    private readonly Label _status;
    private readonly RoundButton _go;
    private readonly RoundButton _later;

    public UpdateForm(UpdateInfo info, List<UpdateChange> changes, bool news)
    {
        _info = info;
        Text = "Pomoc Vzorový Servis" + (news ? " – čo je nové" : " – nová verzia");
        Font = Ui.Base;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        // If the icon cannot be extracted, the exception is swallowed and the form keeps its
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var rail = Ui.S(300);
        var pad = Ui.S(32);
        var textW = Ui.S(420);

        var side = new BrandPanel
        {
            Width = rail,
            TitleFont = Ui.HeroName,
            ShowLogo = true,
        };
        side.Kicker = news ? "Aktualizované" : "Nová verzia";
        side.Title = "Verzia " + (news ? "1.0" : info.Version);
        side.Sub = news ? "Program je aktualizovaný." : "Máte verziu 1.0.";
        side.Perks = new[] { "Vaše číslo pre technika ostáva rovnaké", Ui.CallUs };
        Controls.Add(side);

        int tx = rail + pad, y = Ui.S(30);
        var title = Ui.Text(news ? "Čo je nové" : "Je dostupná nová verzia", Ui.H1, tx, y, textW, Ui.Ink, Color.White);
        Controls.Add(title);
        y = title.Bottom + Ui.S(10);

        var panel = new Panel { Left = tx, Top = y, Width = textW, Height = Ui.S(250), AutoScroll = true, BackColor = Color.White };
        // Leaves room for the vertical scrollbar plus a small margin, so wrapped labels do not sit
        // under the scrollbar when AutoScroll shows it.
        int py = 0, innerW = textW - SystemInformation.VerticalScrollBarWidth - Ui.S(4);
        foreach (var ch in changes)
        {
            // The date is appended only when it has at least 10 characters, because FormatDate
            // cuts exactly the first 10.
            var head = Ui.Text("Verzia " + ch.Version + (ch.Date.Length >= 10 ? "  ·  " + FormatDate(ch.Date) : ""), Ui.Bold, 0, py, innerW, Ui.Ink, Color.White);
            panel.Controls.Add(head);
            py = head.Bottom + Ui.S(2);

            // An empty notes array gets one generic placeholder line, so every version has at
            // least one bullet.
            var notes = ch.Notes.Length > 0 ? ch.Notes : new[] { "Drobné opravy a vylepšenia." };
            foreach (var n in notes)
            {
                var bullet = Ui.Text("•  " + n, Ui.Base, Ui.S(4), py, innerW - Ui.S(4), Ui.Muted, Color.White);
                panel.Controls.Add(bullet);
                py = bullet.Bottom;
            }
            py += Ui.S(10);
        }
        // Clamps the panel to the actual content height between S(60) and S(280). For example,
        // content 500 scaled pixels tall gives a 280-pixel panel, and AutoScroll handles the rest.
        panel.Height = Math.Min(Ui.S(280), Math.Max(Ui.S(60), py));
        Controls.Add(panel);
        y = panel.Bottom + Ui.S(12);

        _status = Ui.Text(news ? "" : "Aktualizácia trvá pár sekúnd. Program sa sám znova spustí.", Ui.Small, tx, y, textW, Ui.Muted, Color.White);
        Controls.Add(_status);
        y = _status.Bottom + Ui.S(12);

        _go = RoundButton.Solid(news ? "Rozumiem" : "Aktualizovať", news ? Ui.Ok : Brand.Accent);
        _go.Glow = true;
        _go.SetBounds(tx + textW - Ui.S(150), y, Ui.S(150), Ui.S(45));
        Controls.Add(_go);

        _later = new RoundButton("Neskôr");
        // Sits to the left of _go with a 10-pixel gap, so both buttons are right-aligned to the
        // text column.
        _later.SetBounds(tx + textW - Ui.S(150) - Ui.S(10) - Ui.S(120), y, Ui.S(120), Ui.S(40));
        _later.Visible = !news;
        _later.Click += (s, e) => Close();
        Controls.Add(_later);

        if (news)
        {
            _go.Click += (s, e) => Close();
        }
        else
        {
            _go.Click += (s, e) => StartInstall();
        }

        AcceptButton = _go;
        // In news mode _later is hidden, so Escape is bound to _go, which also just closes the
        // form.
        CancelButton = news ? _go : _later;

        // Width covers the rail, the text column and the right padding. Height follows the buttons
        // but never drops below S(420).
        ClientSize = new Size(tx + textW + pad, Math.Max(_go.Bottom + Ui.S(26), Ui.S(420)));
    }

    private static string FormatDate(string iso)
    {
        DateTime d;
        // Parses the first 10 characters. If that fails, the input is returned unchanged. On
        // success, a yyyy-MM-dd prefix becomes day. month. year without leading zeros.
        if (!DateTime.TryParse(iso.Substring(0, 10), out d)) return iso;
        return d.Day + ". " + d.Month + ". " + d.Year;
    }

    private void StartInstall()
    {
        // Both buttons stay disabled while the worker runs, so a second install cannot start in
        // parallel.
        _go.Enabled = false;
        _later.Enabled = false;
        _status.Text = "Sťahujem novú verziu…";
        _status.ForeColor = Ui.Muted;

        // A background thread keeps the window responsive during the download, and IsBackground
        // keeps it from holding the process open.
        new Thread(delegate()
        {
            try
            {
                Updater.Install(_info);
                // On success only the text changes; the buttons stay disabled.
                BeginInvoke((Action)delegate
                {
                    _status.Text = "Inštalujem… Program sa o chvíľu sám znova spustí.";
                });
            }
            catch (Exception ex)
            {
                DeskAgent.Log("Aktualizácia zlyhala: " + ex.Message);
                // BeginInvoke throws if the form's handle is gone, for example after the window
                // closed. That exception is swallowed so the worker thread ends quietly.
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _status.Text = "Nepodarilo sa: " + ex.Message;
                        _status.ForeColor = Ui.Danger;
                        _go.Enabled = true;
                        _later.Enabled = true;
                    });
                }
                catch { }
            }
        }) { IsBackground = true }.Start();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call, so the window handle already exists when Ui.DarkFrame receives
        // the form.
        Ui.DarkFrame(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Activate();
    }
}
