using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Spojenie so serverom podpory: číslo pre technika, relácie s prenosom obrazovky,
// trvalý prístup, história pripojení a budenie počítačov.
sealed class DeskAgent : IDisposable
{
    static readonly object LogGate = new object();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static readonly ImageCodecInfo JpegCodec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);

    readonly string _server;
    readonly object _sendGate = new object();
    readonly CancellationTokenSource _stop = new CancellationTokenSource();
    readonly LinkControl _link = new LinkControl();
    ClientWebSocket _ws;
    Thread _thread;
    DeviceConfig _device;
    string _pendingTech;
    int _session;               // číslo aktuálnej relácie; 0 = žiadna
    int _sessionCount;
    Size _frame = Size.Empty;   // rozmer posledného odoslaného rámca
    Rectangle _screen;

    public bool Recording;
    public event Action<bool> UnattendedChanged;
    public event Action<string, string> UnattendedSession;
    public event Action<List<string>> HistoryReceived;
    public event Action<string> NumberReceived;
    public event Action<bool> ConnectionChanged;
    public event Action<string, string> SessionRequested;
    // Meno pripojeného technika, alebo null po skončení relácie.
    public event Action<string> SessionChanged;

    public DeskAgent(string server)
    {
        _server = server;
    }

    public DeviceConfig Device
    {
        get { return _device; }
        set
        {
            _device = value;
            if (_ws != null) SendHello();
        }
    }

    public static void Log(string text)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(DataDir.Root);
                File.AppendAllText(Path.Combine(DataDir.Root, "agent.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    public void Start()
    {
        if (_thread != null) return;
        _thread = new Thread(Run) { IsBackground = true };
        _thread.Start();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _session = 0;
    }

    public void Answer(bool accept)
    {
        Send(new Dictionary<string, object> { { "type", "answer" }, { "accept", accept } });
        Log("Technik " + _pendingTech + (accept ? ": pripojenie povolené" : ": pripojenie odmietnuté"));
        if (accept) StartSession(_pendingTech);
    }

    public void DisableUnattended()
    {
        SetUnattended(false, true);
    }

    public void RequestHistory()
    {
        Send(new Dictionary<string, object> { { "type", "history" } });
    }

    public void NotifyControlReleased()
    {
        Send(new Dictionary<string, object> { { "type", "released" } });
    }

    // Po výpadku sa pripája znova každé 3 s, kým sa agent nezruší.
    void Run()
    {
        string lastError = null;
        while (!_stop.IsCancellationRequested)
        {
            ClientWebSocket ws = new ClientWebSocket();
            try
            {
                ws.ConnectAsync(new Uri(_server), _stop.Token).Wait();
                _ws = ws;
                lastError = null;
                Log("Pripojené k serveru " + _server);
                ConnectionChanged?.Invoke(true);
                SendHello();
                Receive(ws);
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                if (ex.Message != lastError && !_stop.IsCancellationRequested) Log("Spojenie so serverom: " + ex.Message);
                lastError = ex.Message;
            }
            bool was = _ws != null;
            _ws = null;
            ws.Dispose();
            EndSession();
            if (was) ConnectionChanged?.Invoke(false);
            _stop.Token.WaitHandle.WaitOne(3000);
        }
    }

    void Receive(ClientWebSocket ws)
    {
        byte[] buf = new byte[16384];
        MemoryStream msg = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r = ws.ReceiveAsync(new ArraySegment<byte>(buf), _stop.Token).Result;
            if (r.MessageType == WebSocketMessageType.Close) return;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text)
                Handle(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(msg.ToArray())));
            msg.SetLength(0);
        }
    }

    void Handle(Dictionary<string, object> m)
    {
        switch (Str(m, "type"))
        {
            case "welcome":
                Log("Číslo pre technika: " + Str(m, "number"));
                NumberReceived?.Invoke(Str(m, "number"));
                break;
            case "session":
                string tech = Str(m, "tech"), reason = Str(m, "reason");
                Recording = Flag(m, "recording");
                _pendingTech = tech;
                // Bez potvrdenia len keď to device.dat dovoľuje; inak rozhodne používateľ.
                if (Flag(m, "unattended") && _device != null && _device.Unattended)
                {
                    Log("Technik " + tech + " sa pripája bez potvrdenia: " + reason);
                    UnattendedSession?.Invoke(tech, reason);
                    StartSession(tech);
                    Send(new Dictionary<string, object> { { "type", "answer" }, { "accept", true } });
                }
                else
                {
                    Log("Technik " + tech + " žiada o pripojenie: " + reason);
                    SessionRequested?.Invoke(tech, reason);
                }
                break;
            case "ack":
                _link.OnAck(Convert.ToInt32(m["seq"]), Clock.Elapsed.TotalMilliseconds);
                break;
            case "mouse":
                if (_session == 0 || _frame.Width == 0) break;
                RemoteInput.Mouse(_screen.X + Convert.ToInt32(m["x"]) * _screen.Width / _frame.Width,
                    _screen.Y + Convert.ToInt32(m["y"]) * _screen.Height / _frame.Height,
                    Str(m, "button"), Flag(m, "down"), m.ContainsKey("wheel") ? Convert.ToInt32(m["wheel"]) : 0);
                break;
            case "key":
                if (_session != 0) RemoteInput.Key(Convert.ToInt32(m["key"]), Flag(m, "down"));
                break;
            case "end":
                EndSession();
                break;
            case "wake":
                List<string> macs = Strings(m["macs"]);
                new Thread(delegate()
                {
                    int sent = NetTools.SendWake(macs);
                    Send(new Dictionary<string, object> { { "type", "woken" }, { "sent", sent } });
                }) { IsBackground = true }.Start();
                break;
            case "unattended":
                SetUnattended(Flag(m, "on"), false);
                break;
            case "history":
                HistoryReceived?.Invoke(Strings(m["lines"]));
                break;
        }
    }

    static string Str(Dictionary<string, object> m, string k)
    {
        object o;
        return m.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : "";
    }

    static List<string> Strings(object list)
    {
        List<string> result = new List<string>();
        foreach (object o in (IEnumerable)list) result.Add(Convert.ToString(o));
        return result;
    }

    static bool Flag(Dictionary<string, object> m, string k)
    {
        object o;
        return m.TryGetValue(k, out o) && o is bool && (bool)o;
    }

    void SendHello()
    {
        DeviceConfig d = _device;
        Dictionary<string, object> hello = new Dictionary<string, object>
        { { "type", "hello" }, { "version", "1.0" }, { "hostname", Environment.MachineName },
          { "macs", NetTools.Macs() }, { "unattended", d != null && d.Unattended } };
        if (d != null) { hello["id"] = d.Id; hello["secret"] = d.Secret; }
        Send(hello);
    }

    void SetUnattended(bool on, bool tellServer)
    {
        DeviceConfig d = _device;
        if (d == null) return;
        d.Unattended = on;
        try { d.Save(); }
        catch (Exception ex) { Log("Nastavenia počítača sa nedajú uložiť: " + ex.Message); }
        if (tellServer) Send(new Dictionary<string, object> { { "type", "unattended" }, { "on", on } });
        Log("Trvalý prístup " + (on ? "zapnutý" : "vypnutý"));
        UnattendedChanged?.Invoke(on);
    }

    void Send(Dictionary<string, object> message)
    {
        Send(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(message)), WebSocketMessageType.Text);
    }

    // Chyba odoslania sa len zapíše; spojenie obnoví Run.
    bool Send(byte[] data, WebSocketMessageType type)
    {
        ClientWebSocket ws = _ws;
        if (ws == null) return false;
        try
        {
            lock (_sendGate) ws.SendAsync(new ArraySegment<byte>(data), type, true, _stop.Token).Wait();
            return true;
        }
        catch (Exception ex)
        {
            Log("Odoslanie zlyhalo: " + (ex.InnerException ?? ex).Message);
            return false;
        }
    }

    void StartSession(string tech)
    {
        int id = Interlocked.Increment(ref _sessionCount);
        _session = id;
        SessionChanged?.Invoke(tech);
        new Thread(delegate() { Stream(id); }) { IsBackground = true }.Start();
    }

    void EndSession()
    {
        if (_session == 0) return;
        _session = 0;
        Log("Relácia skončila");
        SessionChanged?.Invoke(null);
    }

    // Obrazovka asi 10-krát za sekundu; LinkControl určuje, či a v akej kvalite rámec pôjde.
    void Stream(int id)
    {
        _screen = Screen.PrimaryScreen.Bounds;
        _link.Reset(_screen.Width, Clock.Elapsed.TotalMilliseconds);
        Queue<double> sent = new Queue<double>();
        bool key = true;
        long lastHash = 0;
        int seq = 0;
        string lastError = null;
        while (_session == id)
        {
            double now = Clock.Elapsed.TotalMilliseconds;
            try
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                if (screen.Width != _screen.Width) _link.SetBaseWidth(screen.Width);
                _screen = screen;
                while (sent.Count > 0 && now - sent.Peek() > 1000) sent.Dequeue();
                if (_link.Update(now, sent.Count)) key = true;
                if (_link.CanSend(now))
                {
                    LinkControl.Step step = _link.Current;
                    using (Bitmap full = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(full))
                            g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                        int w = Math.Min(step.Width, screen.Width);
                        Bitmap frame = full;
                        if (w < screen.Width)
                        {
                            frame = new Bitmap(w, Math.Max(1, screen.Height * w / screen.Width), PixelFormat.Format32bppRgb);
                            ImageOps.Downscale(full, frame);
                        }
                        try
                        {
                            long hash = ImageOps.Hash(frame);
                            if (key || hash != lastHash)
                            {
                                byte[] jpeg = Jpeg(frame, step.MinQp == 0 ? 90 : 100 - 2 * step.MinQp);
                                byte[] data = new byte[5 + jpeg.Length];
                                seq++;
                                data[0] = (byte)(seq >> 24);
                                data[1] = (byte)(seq >> 16);
                                data[2] = (byte)(seq >> 8);
                                data[3] = (byte)seq;
                                data[4] = (byte)(key ? 1 : 0);
                                Buffer.BlockCopy(jpeg, 0, data, 5, jpeg.Length);
                                // Pred odoslaním, aby potvrdenie nikdy neprišlo skôr než záznam o rámci.
                                _link.OnQueued(seq, data.Length, key, now);
                                if (Send(data, WebSocketMessageType.Binary))
                                {
                                    _frame = frame.Size;
                                    lastHash = hash;
                                    key = false;
                                    sent.Enqueue(now);
                                }
                                else _link.OnDropped(seq);
                            }
                        }
                        finally
                        {
                            if (frame != full) frame.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message != lastError) Log("Snímanie obrazovky zlyhalo: " + ex.Message);
                lastError = ex.Message;
            }
            Thread.Sleep(100);
        }
    }

    static byte[] Jpeg(Bitmap bmp, int quality)
    {
        using (EncoderParameters ps = new EncoderParameters(1))
        using (MemoryStream ms = new MemoryStream())
        {
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            bmp.Save(ms, JpegCodec, ps);
            return ms.ToArray();
        }
    }
}

// Vstup technika (myš a klávesnica) cez SendInput. Čo drží stlačené, pustí po chvíli bez vstupu.
static class RemoteInput
{
    public static Action OnTimeout;
    const int TimeoutMs = 3000;

    static readonly object Gate = new object();
    static readonly HashSet<int> HeldKeys = new HashSet<int>();
    static readonly HashSet<string> HeldButtons = new HashSet<string>();
    static DateTime _last;
    static System.Threading.Timer _watch;
    static bool _missing;

    public static void Install()
    {
        lock (Gate)
            if (_watch == null) _watch = new System.Threading.Timer(delegate { Watch(); }, null, 500, 500);
    }

    public static void Uninstall()
    {
        lock (Gate)
        {
            if (_watch != null) _watch.Dispose();
            _watch = null;
            ReleaseAll();
        }
    }

    public static void Mouse(int x, int y, string button, bool down, int wheel)
    {
        lock (Gate)
        {
            _last = DateTime.UtcNow;
            // Absolútne súradnice v rozsahu 0..65535 cez primárnu obrazovku.
            Rectangle s = Screen.PrimaryScreen.Bounds;
            MouseEvent(0x8001, x * 65535 / Math.Max(1, s.Width - 1), y * 65535 / Math.Max(1, s.Height - 1), 0);
            if (wheel != 0) MouseEvent(0x0800, 0, 0, wheel);
            if (button.Length == 0) return;
            if (down) HeldButtons.Add(button);
            else HeldButtons.Remove(button);
            Button(button, down);
        }
    }

    public static void Key(int vk, bool down)
    {
        lock (Gate)
        {
            _last = DateTime.UtcNow;
            if (down) HeldKeys.Add(vk);
            else HeldKeys.Remove(vk);
            KeyEvent(vk, down);
        }
    }

    static void Watch()
    {
        lock (Gate)
        {
            if (HeldKeys.Count + HeldButtons.Count == 0 || (DateTime.UtcNow - _last).TotalMilliseconds < TimeoutMs) return;
            DeskAgent.Log("Technik nič nerobí, držané klávesy a tlačidlá sú pustené");
            ReleaseAll();
        }
        OnTimeout?.Invoke();
    }

    static void ReleaseAll()
    {
        foreach (int vk in HeldKeys) KeyEvent(vk, false);
        foreach (string b in HeldButtons) Button(b, false);
        HeldKeys.Clear();
        HeldButtons.Clear();
    }

    static void Button(string button, bool down)
    {
        int flag = button == "right" ? 0x0008 : button == "middle" ? 0x0020 : 0x0002;
        MouseEvent(down ? flag : flag << 1, 0, 0, 0);
    }

    static void MouseEvent(int flags, int x, int y, int data)
    {
        Native.Input i = new Native.Input { Type = Native.InputMouse };
        i.U.Mouse = new Native.MouseInput { Dx = x, Dy = y, MouseData = data, Flags = flags };
        Inject(i);
    }

    static void KeyEvent(int vk, bool down)
    {
        Native.Input i = new Native.Input { Type = Native.InputKeyboard };
        i.U.Keyboard = new Native.KeyboardInput { Vk = (short)vk, Flags = down ? 0 : 0x0002 };
        Inject(i);
    }

    static void Inject(Native.Input input)
    {
        try { Native.SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Native.Input))); }
        catch (Exception ex)
        {
            if (!_missing) DeskAgent.Log("Vstup technika sa nedá vložiť: " + ex.Message);
            _missing = true;
        }
    }
}
