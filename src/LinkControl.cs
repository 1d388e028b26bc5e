/*
 * Estimates the capacity of the link to a live viewer and picks a quality level from it. Each sent
 * frame is recorded in an in-flight list by OnQueued and removed by OnAck, OnDropped or the 4 s
 * loss timeout. Acknowledgements produce RTT and capacity samples. CanSend/IsOpen compare
 * in-flight bytes with a window derived from capacity and minimum RTT. Update, called
 * periodically, turns skips and queueing delay into level changes. Every public member locks
 * _gate, and if the viewer never acknowledges, a legacy mode turns the window off.
 */
using System;
using System.Collections.Generic;

// Odhad kapacity linky k divákovi pripojenému naživo a výber levelu
// (šírka/qp) podľa nej.
sealed class LinkControl
{
    /// <summary>
    /// Cost is the step's expected bitrate relative to the base width at qp 0: (Width/base)² ×
    /// QpCost(MinQp), so level 0 always has cost 1.
    /// </summary>
    public struct Step
    {
        public int Width;
        public int MinQp;
        public double Cost;
        public override string ToString() { return Width + "/" + MinQp; }
    }

    /// <summary>
    /// DeliveredAtSend and DeliveredTimeAtSend snapshot the delivery counters when the frame is
    /// sent. Busy marks a frame sent while the link was at least half full. OnAck uses these to
    /// choose how to measure the rate.
    /// </summary>
    sealed class Sent
    {
        public int Seq;
        public int Bytes;
        public double At;
        public long DeliveredAtSend;
        public double DeliveredTimeAtSend;
        public bool Busy;
    }

    /// <summary>
    /// TargetQueueMs is the queueing allowance added to min RTT in Limit; CongestQueueMs is the
    /// smoothed-RTT excess over min RTT that OnAck flags as congestion.
    /// </summary>
    const double TargetQueueMs = 120;
    const double CongestQueueMs = 200;
    const int MinWindow = 12 * 1024;
    const int InitialWindow = 160 * 1024;
    // Viac než toľko v lete = toto sa v tranzite stratilo
    const double LostAfterMs = 4000;
    // Divák ani po pár sekundách nepotvrdil prijatie = stará
    // implementácia bez potvrdení
    const double LegacyAfterMs = 2500;

    readonly object _gate = new object();

    int _baseWidth;
    readonly List<Sent> _flight = new List<Sent>();
    long _inflightBytes;
    long _delivered;
    double _deliveredTime;
    /// <summary>
    /// MaxValue until the first ack; Limit only reads it once _capacity &gt; 0, which needs an ack.
    /// </summary>
    double _minRtt = double.MaxValue;
    double _srtt;
    struct RttSample { public double At; public double Rtt; public int Bytes; }
    /// <summary>
    /// Holds RTT samples in ascending RTT order over the last 10 s, so the first element is always
    /// the windowed minimum.
    /// </summary>
    readonly LinkedList<RttSample> _rttMin = new LinkedList<RttSample>();
    int _minRttBytes;

    /// <summary>
    /// Rate samples (time, B/ms) from the last 2 s; _capacity is their maximum.
    /// </summary>
    readonly Queue<KeyValuePair<double, double>> _rates = new Queue<KeyValuePair<double, double>>();
    double _capacity;        // odhad kapacity v B/ms
    double _capacityAt;      // kedy bola posledná dôveryhodná vzorka
    double _congestAt = -1e9; // kedy bolo naposledy zahltenie

    /// <summary>
    /// Non-key frame sizes from the last 1.5 s, used by Update for the freeMargin test.
    /// </summary>
    readonly Queue<KeyValuePair<double, int>> _recent = new Queue<KeyValuePair<double, int>>();
    long _recentBytes;
    double _frameEma;
    int _lastKeyBytes;

    List<Step> _steps = new List<Step>();
    int _level;
    double _levelAt;
    double _upHoldMs = 3000;
    double _lastUpAt = -1e9;

    double _windowStart;
    int _slots, _skips;
    bool _congestedWindow;
    bool _acked, _legacy;

    /// <summary>
    /// Rows are {width, qp}; width 0 means the base width. BuildSteps drops rows that save too
    /// little at a given base width.
    /// </summary>
    static readonly int[,] Ladder = {
        { 0, 0 }, { 0, 33 }, { 0, 38 }, { 1600, 34 }, { 1280, 36 }, { 960, 38 }, { 640, 40 }
    };

    static double QpCost(int qp)
    {
        // 28 equals the first qps entry. Below it the cost stays at 1; between entries it is
        // linear, so qp 34 gives 0.75 − 0.13/3 ≈ 0.707.
        if (qp <= 28)
            return 1.0;
        int[] qps = { 28, 33, 36, 40, 44 };
        double[] cost = { 1.0, 0.75, 0.62, 0.49, 0.35 };
        for (int i = 1; i < qps.Length; i++)
        {
            if (qp <= qps[i])
                return cost[i - 1] + (cost[i] - cost[i - 1]) * (qp - qps[i - 1]) / (qps[i] - qps[i - 1]);
        }
        // Above qp 44 the cost stays at 0.35.
        return cost[cost.Length - 1];
    }

    /// <summary>
    /// True only after an ack has arrived and legacy mode is not set, which is also when CanSend
    /// counts slots and Update changes level.
    /// </summary>
    public bool Active { get { lock (_gate) { return _acked && !_legacy; } } }
    public int Level { get { lock (_gate) { return _level; } } }
    public double RttMs { get { lock (_gate) { return _srtt; } } }
    public double KbitPerSec { get { lock (_gate) { return _capacity * 8; } } }
    public int Steps { get { lock (_gate) { return _steps.Count; } } }
    public Step Current { get { lock (_gate) { return _steps[_level]; } } }

    public LinkControl()
    {
        Reset(1920, 0);
    }

    /// <summary>
    /// RTT samples, rate samples, _capacity and the ack/legacy flags are left untouched, so link
    /// knowledge carries over a stream restart.
    /// </summary>
    public void Reset(int baseWidth, double now)
    {
        lock (_gate)
        {
            _baseWidth = Math.Max(320, baseWidth);
            // Kľúčový rámec z doterajšieho levelu sa prepočíta na najjemnejší level
            if (_lastKeyBytes > 0)
                _lastKeyBytes = (int)(_lastKeyBytes / _steps[_level].Cost);
            // The rescale above must run before this line, because it divides by the cost of the
            // old ladder.
            _steps = BuildSteps(_baseWidth);
            _flight.Clear();
            _inflightBytes = 0;
            _frameEma = 0;
            _recent.Clear();
            _recentBytes = 0;
            _windowStart = now;
            _slots = _skips = 0;
            _congestedWindow = false;
            _level = 0;
            _levelAt = now;
            // Capacity and key size survive a reset. The start level is the finest one whose key
            // frame transfers within 1.5 s, and the key size is rescaled to it.
            if (_capacity > 0 && _lastKeyBytes > 0)
            {
                // _level is already 0 here, so KeyMs measures against level-0 cost, matching the
                // rescaled key size. Example: a 300000-byte key at 100 B/ms gives 3000 ms at level
                // 0 and 1665 ms at cost 0.555, so the loop moves on to cost 0.49 (1470 ms).
                int start = 0;
                while (start + 1 < _steps.Count && KeyMs(start) > 1500)
                    start++;
                _lastKeyBytes = (int)(_lastKeyBytes * _steps[start].Cost);
                _level = start;
            }
        }
    }

    /// <summary>
    /// For base 1920 all seven rows survive, with costs 1, 0.75, 0.555, 0.491, 0.276, 0.139 and
    /// 0.054. For base 1280 the 1600 and 1280 rows (0.707, 0.62) are not 8 % cheaper than 0.555, so
    /// they are skipped.
    /// </summary>
    static List<Step> BuildSteps(int baseWidth)
    {
        List<Step> steps = new List<Step>();
        for (int i = 0; i < Ladder.GetLength(0); i++)
        {
            int w = Ladder[i, 0] == 0 ? baseWidth : Math.Min(baseWidth, Ladder[i, 0]);
            double s = (double)w / baseWidth;
            double cost = s * s * QpCost(Ladder[i, 1]);
            // Schod, ktorý nie je aspoň o 8 % lacnejší, sa vynechá
            if (steps.Count > 0 && cost >= steps[steps.Count - 1].Cost * 0.92)
                continue;
            steps.Add(new Step { Width = w, MinQp = Ladder[i, 1], Cost = cost });
        }
        return steps;
    }

    // Čas prenosu kľúčového rámca pri danom leveli
    double KeyMs(int level)
    {
        if (_capacity <= 0 || _lastKeyBytes <= 0)
            return 0;
        // Bytes divided by B/ms gives ms. _lastKeyBytes belongs to the current level, hence the
        // cost ratio. Returns 0 when unknown, so every KeyMs limit passes.
        return _lastKeyBytes * _steps[level].Cost / _steps[_level].Cost / _capacity;
    }

    public void OnQueued(int seq, int bytes, bool key, double now)
    {
        lock (_gate)
        {
            // The link counts as saturated when something is already in flight and at least half
            // of the window is used.
            bool busy = _flight.Count > 0 && _capacity > 0 && _inflightBytes >= Limit() * 0.5;
            // With an empty flight list the delivery interval starts at this send time; otherwise
            // it starts at the last ack.
            _flight.Add(new Sent
            {
                Seq = seq,
                Bytes = bytes,
                At = now,
                DeliveredAtSend = _delivered,
                DeliveredTimeAtSend = _flight.Count > 0 ? _deliveredTime : now,
                Busy = busy
            });
            _inflightBytes += bytes;
            // Key frames only update the key size estimate and stay out of the per-frame average
            // and the recent window.
            if (key)
                _lastKeyBytes = bytes;
            else
            {
                // Exponential average with weight 0.15 for the new frame, seeded by the first
                // frame.
                _frameEma = _frameEma <= 0 ? bytes : _frameEma * 0.85 + bytes * 0.15;
                _recent.Enqueue(new KeyValuePair<double, int>(now, bytes));
                _recentBytes += bytes;
            }
        }
    }

    /// <summary>
    /// Frees the window for a frame that was queued but not sent; an unknown seq changes nothing.
    /// </summary>
    public void OnDropped(int seq)
    {
        lock (_gate)
        {
            for (int i = 0; i < _flight.Count; i++)
            {
                if (_flight[i].Seq == seq)
                {
                    _inflightBytes -= _flight[i].Bytes;
                    _flight.RemoveAt(i);
                    break;
                }
            }
        }
    }

    // Divák dostal celý rámec - meria sa RTT a kapacita linky.
    public void OnAck(int seq, double now)
    {
        lock (_gate)
        {
            _acked = true;
            _legacy = false;
            int acked = 0;
            Sent last = null;
            // Acks are cumulative: every frame up to seq is released. The subtraction keeps
            // ordering correct across int wraparound while the gap stays under 2³¹.
            while (acked < _flight.Count && _flight[acked].Seq - seq <= 0)
            {
                last = _flight[acked];
                _delivered += last.Bytes;
                _inflightBytes -= last.Bytes;
                acked++;
            }
            if (acked == 0)
                return;
            _flight.RemoveRange(0, acked);
            _deliveredTime = now;

            // RTT is taken from the newest acknowledged frame, with a floor of 1 ms.
            double rtt = Math.Max(1, now - last.At);
            _srtt = _srtt <= 0 ? rtt : _srtt * 0.8 + rtt * 0.2;
            // Later samples that are not smaller can never become the minimum while the new one is
            // in the window, so they are discarded.
            while (_rttMin.Count > 0 && _rttMin.Last.Value.Rtt >= rtt)
                _rttMin.RemoveLast();
            _rttMin.AddLast(new RttSample { At = now, Rtt = rtt, Bytes = last.Bytes });
            // The new sample has age 0, so the list never empties here.
            while (now - _rttMin.First.Value.At > 10000)
                _rttMin.RemoveFirst();
            _minRtt = _rttMin.First.Value.Rtt;
            _minRttBytes = _rttMin.First.Value.Bytes;

            double interval = now - last.DeliveredTimeAtSend;
            double rate = 0;
            bool trusted = false;
            if (last.Busy && interval >= 20)
            {
                // Linka beží naplno - potvrdená/čas je kapacita
                rate = (_delivered - last.DeliveredAtSend) / interval;
                trusted = true;
            }
            else if (last.Bytes - _minRttBytes >= 12000)
            {
                // Rámec je aspoň o 12 kB väčší než ten s minimálnym RTT -
                // kapacita z rozdielu veľkosti a oneskorenia
                rate = (last.Bytes - _minRttBytes) / Math.Max(30.0, rtt - _minRtt);
                // Example: a 60000-byte frame against a 20000-byte minimum-RTT frame, with RTT 250
                // vs 50 ms, gives 40000/200 = 200 B/ms (1.6 Mbit/s). It is trusted only if the
                // frame went out with nothing in flight (its delivery time equals its send time)
                // and the extra delay is at least 30 ms.
                trusted = last.DeliveredTimeAtSend == last.At && rtt - _minRtt >= 30;
            }
            else if (interval >= 20)
                rate = (_delivered - last.DeliveredAtSend) / interval;
            // An untrusted sample can only raise the estimate. A lower value takes effect through
            // a trusted sample once older, larger samples leave the 2 s window.
            if (trusted || rate > _capacity)
            {
                if (trusted)
                    _capacityAt = now;
                _rates.Enqueue(new KeyValuePair<double, double>(now, rate));
                while (_rates.Count > 1 && now - _rates.Peek().Key > 2000)
                    _rates.Dequeue();
                double best = 0;
                foreach (KeyValuePair<double, double> r in _rates)
                    best = Math.Max(best, r.Value);
                if (best > 0)
                    _capacity = best;
            }

            // The flag stays set until the next 500 ms evaluation in Update.
            if (_srtt - _minRtt > CongestQueueMs)
                _congestedWindow = true;
        }
    }

    // Volá sa pred odoslaním rámca: započíta jeden slot a či bol
    // preskočený pre plné okno.
    public bool CanSend(double now)
    {
        lock (_gate)
        {
            bool open = OpenLocked(now);
            // Slots and skips count only in ack mode; IsOpen checks the same condition without
            // counting.
            if (_acked && !_legacy)
            {
                _slots++;
                if (!open)
                    _skips++;
            }
            return open;
        }
    }

    public bool IsOpen(double now)
    {
        lock (_gate)
            return OpenLocked(now);
    }

    bool OpenLocked(double now)
    {
        if (_legacy)
        {
            // Bez potvrdení sa rámce v lete nesledujú
            _flight.Clear();
            _inflightBytes = 0;
            return true;
        }
        // The viewer has never acked, and the oldest unacknowledged frame is older than 2.5 s.
        if (!_acked && _flight.Count > 0 && now - _flight[0].At > LegacyAfterMs)
        {
            // Divák nepotvrdzuje - okno sa nepoužíva
            _legacy = true;
            _flight.Clear();
            _inflightBytes = 0;
            return true;
        }
        if (_acked)
            DropLost(now);
        // An empty flight list always opens the window, so one frame can go out even if it is
        // larger than the limit.
        return _flight.Count == 0 || _inflightBytes < Limit();
    }

    public void SetBaseWidth(int width)
    {
        lock (_gate)
        {
            width = Math.Max(320, width);
            if (width == _baseWidth)
                return;
            _baseWidth = width;
            _steps = BuildSteps(width);
            // A narrower base can yield fewer steps; clamping keeps Current valid. Sizes and the
            // level's meaning are not rescaled.
            if (_level >= _steps.Count)
                _level = _steps.Count - 1;
        }
    }

    /// <summary>
    /// Roughly bandwidth × (min RTT + 120 ms). Example: 200 B/ms with min RTT 40 gives 32000 bytes.
    /// Min RTT is capped at 300 ms and the result floored at 12 KiB.
    /// </summary>
    double Limit()
    {
        if (_capacity <= 0)
            return InitialWindow;
        return Math.Max(MinWindow,
                        _capacity * (Math.Min(_minRtt, 300) + TargetQueueMs));
    }

    /// <summary>
    /// Flight is ordered by send time, so expired frames form a prefix. Their bytes are released
    /// but not counted as delivered.
    /// </summary>
    void DropLost(double now)
    {
        int i = 0;
        while (i < _flight.Count && now - _flight[i].At > LostAfterMs)
        {
            _inflightBytes -= _flight[i].Bytes;
            i++;
        }
        if (i > 0)
            _flight.RemoveRange(0, i);
    }

    // Vráti True, keď sa má prepnúť level. fps je aktuálna snímková frekvencia.
    public bool Update(double now, int fps)
    {
        lock (_gate)
        {
            // Staré rámce sa odoberajú aj vtedy, keď divák nepotvrdzuje
            while (_recent.Count > 0 && now - _recent.Peek().Key > 1500)
                _recentBytes -= _recent.Dequeue().Value;
            if (!_acked || _legacy)
                return false;
            // Decisions are made at most once per 500 ms window; the slot counters keep
            // accumulating until then.
            if (now - _windowStart < 500)
                return false;
            double skipFrac = _slots > 0 ? (double)_skips / _slots : 0;
            // Example: 6 skips in 20 slots is 0.3 with at least 3 skips, so it counts as
            // congested.
            bool congested = _congestedWindow || (skipFrac > 0.25 && _skips >= 3);
            _windowStart = now;
            _slots = _skips = 0;
            _congestedWindow = false;

            // Krátko po zmene levelu sa zahltenie neberie do úvahy
            bool settling = now - _levelAt < Math.Max(1000, KeyMs(_level) * 1.5 + 500);
            if (settling)
                congested = false;
            if (congested)
                _congestAt = now;

            // The recent byte rate is scaled back to level-0 cost; if even full quality would use
            // under 30 % of capacity, fit checks are waived.
            bool freeMargin = _capacity <= 0 ||
                _recentBytes / 1500.0 / _steps[_level].Cost < _capacity * 0.3;
            int newLevel = _level;
            // Projected bytes per ms at the current level; for example, 8000-byte frames at 30 fps
            // give 240 B/ms.
            double frameBytes = _frameEma * Math.Max(1, fps) / 1000.0;

            // Steps coarser by at least one, then keeps going while the projected rate exceeds 80
            // % of capacity. With base 1920, 240 B/ms and 150 B/ms capacity from level 0: 180 and
            // 133 are above 120, so it stops at level 3 (118).
            if (congested && _level + 1 < _steps.Count)
            {
                newLevel = _level + 1;
                while (newLevel + 1 < _steps.Count && _capacity > 0 &&
                       frameBytes > 0 &&
                       frameBytes * _steps[newLevel].Cost / _steps[_level].Cost > _capacity * 0.8)
                    newLevel++;
                // Zhoršenie krátko po zlepšení predĺži čakanie na ďalšie zlepšenie
                if (now - _lastUpAt < 10000)
                    _upHoldMs = Math.Min(30000, _upHoldMs * 2);
            }
            else if (!congested && _level > 0 && now - _levelAt >= _upHoldMs &&
                     now - _congestAt >= _upHoldMs && _srtt - _minRtt < 60)
            {
                // With no trusted sample for max(5 s, twice the hold), the estimate is treated as
                // stale and a one-step finer trial is allowed.
                bool capacityStale = now - _capacityAt > Math.Max(5000, _upHoldMs * 2);
                if (freeMargin || _capacity <= 0 || frameBytes <= 0 ||
                    frameBytes * _steps[_level - 1].Cost / _steps[_level].Cost <= _capacity * 0.9 ||
                    capacityStale)
                {
                    if (KeyMs(_level - 1) <= 2000)
                        newLevel = _level - 1;
                }
                // Scans from the finest level and takes the first that fits 60 % of capacity with
                // a key transfer of at most 800 ms; this can override the single step above and
                // jump several levels.
                for (int i = 0; i < _level - 1; i++)
                {
                    bool cheapFits = freeMargin || _capacity <= 0 || frameBytes <= 0 ||
                        frameBytes * _steps[i].Cost / _steps[_level].Cost <= _capacity * 0.6;
                    if (cheapFits && KeyMs(i) <= 800)
                    {
                        newLevel = i;
                        break;
                    }
                }
                if (newLevel < _level)
                    _lastUpAt = now;
            }

            // Po 30 s bez zahltenia sa čakanie na zlepšenie vráti na 3 s
            if (now - _congestAt > 30000)
                _upHoldMs = 3000;

            if (newLevel == _level)
                return false;
            // Frame and key size estimates are rescaled so they predict sizes at the new level.
            double ratio = _steps[newLevel].Cost / _steps[_level].Cost;
            _frameEma *= ratio;
            _lastKeyBytes = (int)(_lastKeyBytes * ratio);
            _level = newLevel;
            _levelAt = now;
            return true;
        }
    }
}
