/*
 * Copies trade executions from NinjaTrader accounts into one JSON-lines file per day, and keeps
 * rewriting a single status JSON file. A static engine and a small WPF window work together to do
 * this. Start loads the saved per-account choices and the keys of fills already on disk. It then
 * runs a thread-pool timer that reattaches execution handlers to the wanted accounts and refreshes
 * the status file. Both live executions and backfilled history go through Write, which skips
 * duplicates by account and execution id before appending. The window starts the engine, saves
 * pause and account choices to a config file, and polls the engine's public fields once a second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Code;
using NinjaTrader.Core;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// All state here is static and shared by three threads: the timer thread, the threads that
    /// raise account execution events, and the UI thread. engineLock guards running, timer,
    /// attached and enabled. fileLock guards written, the daily counters, the file appends and
    /// the status file swap.
    /// </summary>
    internal static class PCSyncEngine
    {
        /// <summary>
        /// Shown in the window and embedded in the "source" field of every fill and status record.
        /// </summary>
        public const string Version       = "1.0.1";
        /// <summary>
        /// Written as "v" in every fill and status record.
        /// </summary>
        public const int    FormatVersion = 1;
        /// <summary>
        /// LoadWrittenIds scans today's file plus this many earlier days, so eight day files in
        /// all.
        /// </summary>
        private const int   BackfillDays      = 7;

        private static readonly object engineLock = new object();
        private static readonly object fileLock   = new object();
        /// <summary>
        /// Thread-pool timer created by Start and disposed by Stop.
        /// </summary>
        private static Timer timer;
        private static bool running;
        public static bool Paused;
        /// <summary>
        /// inTick is a 0/1 flag set with Interlocked so that overlapping timer callbacks skip.
        /// tickCount decides which ticks write the status file.
        /// </summary>
        private static int inTick, tickCount;

        /// <summary>
        /// Account name mapped to the exact Account object that carries our ExecutionUpdate
        /// handler. The object is kept so the handler can be removed from that same object later.
        /// </summary>
        private static readonly Dictionary<string, Account> attached = new Dictionary<string, Account>();
        /// <summary>
        /// Holds only choices the user made explicitly. Names that are absent fall back to
        /// DefaultOn.
        /// </summary>
        private static readonly Dictionary<string, bool>    enabled  = new Dictionary<string, bool>();
        /// <summary>
        /// Keys of the form "account|executionId" for fills already on disk or written in this
        /// session. This set is what prevents duplicate lines.
        /// </summary>
        private static readonly HashSet<string>             written  = new HashSet<string>();

        /// <summary>
        /// LastFill only moves forward. FillsToday counts fills dated countDay, and RollCount
        /// resets it when the day changes.
        /// </summary>
        public static DateTime LastFill   = DateTime.MinValue;
        public static string   LastError  = "";
        public static int      FillsToday = 0;
        private static DateTime countDay  = DateTime.Today;

        public static string Folder
        {
            get
            {
                // A Sync subfolder under the user's Documents folder, recomputed on every read.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PropCompass", "Sync");
            }
        }
        /// <summary>
        /// Kept in the platform's user data folder, not in the output folder.
        /// </summary>
        private static string CfgPath { get { return Path.Combine(Globals.UserDataDir, "PropCompassSync.cfg"); } }
        /// <summary>
        /// Files each execution under the calendar date of its own Time, not the day it is written.
        /// The yyyy-MM-dd name uses invariant digits.
        /// </summary>
        private static string FillFile(DateTime t)
        {
            return Path.Combine(Folder, "fills-" + t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
        }

        /// <summary>
        /// Calling this again while running does nothing. A folder creation failure is only
        /// recorded, because Write and WriteStatus create the folder again. Config and written ids
        /// load before the timer exists, so the first SyncAccounts sees the saved choices and its
        /// backfill skips fills already on disk.
        /// </summary>
        public static void Start()
        {
            lock (engineLock)
            {
                if (running) return;
                running = true;
                try { Directory.CreateDirectory(Folder); }
                catch (Exception ex) { LastError = "Could not create " + Folder + ": " + ex.Message; }
                LoadConfig();
                LoadWrittenIds();
                // First tick comes after 2 seconds, then one every 5 seconds. The count starts
                // again so that the first tick after any Start writes the status.
                tickCount = 0;
                timer = new Timer(delegate { OnTick(); }, null, 2000, 5000);
            }
            Log("started (v" + Version + "), writing to " + Folder);
        }

        /// <summary>
        /// Detaches every handler and clears attached before writing status. As a result the final
        /// status has running false and an empty accounts array.
        /// </summary>
        public static void Stop()
        {
            lock (engineLock)
            {
                if (!running) return;
                running = false;
                if (timer != null) { timer.Dispose(); timer = null; }
                foreach (Account a in attached.Values)
                { try { a.ExecutionUpdate -= OnExecUpdate; } catch {} }
                attached.Clear();
            }
            WriteStatus(false);
        }

        public static void Log(string msg)
        {
            // Any exception from the output window is swallowed, so logging never throws into
            // ticks or event handlers.
            try { Output.Process("PropCompass Sync: " + msg, PrintTo.OutputTab1); } catch {}
        }

        // ---------------------------------------------------------- accounts

        public static List<string> AccountNames()
        {
            List<string> names = new List<string>();
            lock (Account.All)
            {
                foreach (Account a in Account.All) names.Add(a.Name);
            }
            return names;
        }

        /// <summary>
        /// Returns the account object currently registered under this exact name, or null if there
        /// is none.
        /// </summary>
        private static Account FindAccount(string name)
        {
            lock (Account.All)
            {
                return Account.All.FirstOrDefault(delegate(Account a) { return a.Name == name; });
            }
        }

        /// <summary>
        /// Names starting with "Playback" in any case default to off, for example "playback101"
        /// gives false. Every other name, such as "Sim101", defaults to on.
        /// </summary>
        private static bool DefaultOn(string name)
        {
            return !name.StartsWith("Playback", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Public form that takes engineLock. IsEnabledLocked applies the same rule for code that
        /// already holds the lock.
        /// </summary>
        public static bool IsEnabled(string name)
        {
            lock (engineLock)
            {
                bool v;
                return enabled.TryGetValue(name, out v) ? v : DefaultOn(name);
            }
        }

        /// <summary>
        /// Saves and resyncs at once, so ticking an account attaches and backfills it without
        /// waiting for the next timer tick.
        /// </summary>
        public static void SetEnabled(string name, bool on)
        {
            lock (engineLock) { enabled[name] = on; }
            SaveConfig();
            SyncAccounts();
        }

        /// <summary>
        /// Reconciles attached against the platform's current accounts. A wanted account that is
        /// already attached to the same object stays unchanged. An unwanted account, or a name now
        /// held by a different object, is detached. A wanted account with no handler is then
        /// attached and queued for backfill. Backfill runs after engineLock is released, because it
        /// reads executions and writes files.
        /// </summary>
        public static void SyncAccounts()
        {
            List<Account> brandNew = new List<Account>();
            lock (engineLock)
            {
                if (!running) return;
                foreach (string name in AccountNames())
                {
                    bool wanted = IsEnabledLocked(name);
                    Account attachedAcc;
                    attached.TryGetValue(name, out attachedAcc);
                    Account fresh = FindAccount(name);
                    // If the platform now holds a different object under this name, the old
                    // handler is removed here and the new object is attached just below. Attaching
                    // also backfills it.
                    if (attachedAcc != null && (!wanted || !ReferenceEquals(fresh, attachedAcc)))
                    {
                        try { attachedAcc.ExecutionUpdate -= OnExecUpdate; } catch {}
                        attached.Remove(name);
                        attachedAcc = null;
                    }
                    if (wanted && attachedAcc == null && fresh != null)
                    {
                        fresh.ExecutionUpdate += OnExecUpdate;
                        attached[name] = fresh;
                        brandNew.Add(fresh);
                    }
                }
                // The ToList snapshot lets entries for vanished accounts be removed without
                // changing the dictionary while it is being enumerated.
                foreach (string name in attached.Keys.Where(delegate(string k) { return FindAccount(k) == null; }).ToList())
                {
                    try { attached[name].ExecutionUpdate -= OnExecUpdate; } catch {}
                    attached.Remove(name);
                }
            }
            // Re-sending an account's whole execution list is harmless, because Write skips every
            // key already in written.
            foreach (Account a in brandNew) Backfill(a);
        }

        private static bool IsEnabledLocked(string name)
        {
            bool v;
            return enabled.TryGetValue(name, out v) ? v : DefaultOn(name);
        }

        // --------------------------------------------------------- fills

        private static void Backfill(Account a)
        {
            if (Paused) return;
            List<Execution> execs;
            try
            {
                lock (a.Executions) { execs = a.Executions.OrderBy(delegate(Execution x) { return x.Time; }).ToList(); }
            }
            catch { return; }
            int n = 0;
            foreach (Execution x in execs) if (Write(x)) n++;
            if (n > 0) Log(a.Name + ": wrote " + n + " earlier fill(s)");
        }

        /// <summary>
        /// Runs on whatever thread the platform raises the event on. Errors are caught and shown
        /// through LastError instead of propagating to the caller.
        /// </summary>
        private static void OnExecUpdate(object sender, ExecutionEventArgs e)
        {
            try
            {
                if (Paused || e.Execution == null) return;
                Write(e.Execution);
            }
            catch (Exception ex) { LastError = ex.Message; Log("error: " + ex.Message); }
        }

        /// <summary>
        /// Returns true only when a new line was appended. The duplicate check and the append
        /// happen under the same fileLock, so an execution arriving both from backfill and from a
        /// live event is written once. FileShare.ReadWrite lets another process keep the day file
        /// open while it is appended to.
        /// </summary>
        private static bool Write(Execution x)
        {
            if (x == null || x.Account == null || x.Instrument == null || string.IsNullOrEmpty(x.ExecutionId)) return false;
            string key = x.Account.Name + "|" + x.ExecutionId;
            lock (fileLock)
            {
                if (written.Contains(key)) return false;
                string line = FillJson(x);
                try
                {
                    Directory.CreateDirectory(Folder);
                    using (FileStream fs = new FileStream(FillFile(x.Time), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        byte[] b = Encoding.UTF8.GetBytes(line + "\n");
                        fs.Write(b, 0, b.Length);
                    }
                }
                catch (Exception ex)
                {
                    // The key is not added on failure, so a later backfill or resume tries this
                    // execution again.
                    LastError = "Could not write fill: " + ex.Message;
                    Log(LastError);
                    return false;
                }
                // RollCount runs before the increment, so a fill written just after midnight
                // counts toward the new day. Only fills dated today add to FillsToday; backfilled
                // older fills do not.
                written.Add(key);
                RollCount();
                if (x.Time.Date == DateTime.Today) FillsToday++;
                if (x.Time > LastFill) LastFill = x.Time;
                // Cleared after each successful write, so the window's error line disappears once
                // writing works again.
                LastError = "";
                return true;
            }
        }

        /// <summary>
        /// Builds one JSON object on a single line with its fields in a fixed order. String fields
        /// are escaped by the string overload of J.
        /// </summary>
        private static string FillJson(Execution x)
        {
            string side;
            // With an order, Buy and BuyToCover map to "Buy" and every other action maps to
            // "Sell". Without an order, a Long market position gives "Buy" and anything else gives
            // "Sell".
            if (x.Order != null)
                side = (x.Order.OrderAction == OrderAction.Buy || x.Order.OrderAction == OrderAction.BuyToCover) ? "Buy" : "Sell";
            else
                side = (x.MarketPosition == MarketPosition.Long) ? "Buy" : "Sell";
            MasterInstrument mi = x.Instrument.MasterInstrument;

            StringBuilder sb = new StringBuilder(320);
            sb.Append('{');
            J(sb, "v", FormatVersion); sb.Append(',');
            J(sb, "type", "fill"); sb.Append(',');
            J(sb, "id", x.ExecutionId); sb.Append(',');
            J(sb, "account", x.Account.Name); sb.Append(',');
            J(sb, "instrument", x.Instrument.FullName); sb.Append(',');
            J(sb, "root", mi.Name); sb.Append(',');
            J(sb, "side", side); sb.Append(',');
            J(sb, "qty", x.Quantity); sb.Append(',');
            J(sb, "price", x.Price); sb.Append(',');
            // Milliseconds plus the UTC offset, for example 09:30:00.125 followed by +01:00.
            J(sb, "time", x.Time.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture)); sb.Append(',');
            J(sb, "commission", x.Commission); sb.Append(',');
            J(sb, "pointValue", mi.PointValue); sb.Append(',');
            J(sb, "tickSize", mi.TickSize); sb.Append(',');
            J(sb, "orderId", x.OrderId ?? ""); sb.Append(',');
            J(sb, "orderName", x.Order == null ? "" : (x.Order.Name ?? "")); sb.Append(',');
            J(sb, "source", "PropCompassSync " + Version);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Callers must hold fileLock, and every caller here does.
        /// </summary>
        private static void RollCount()
        {
            if (countDay != DateTime.Today) { countDay = DateTime.Today; FillsToday = 0; }
        }

        /// <summary>
        /// Rebuilds the duplicate set from the last eight day files. Unique keys from today's file
        /// (d == 0) become the starting FillsToday. Duplicate lines do not count twice, because Add
        /// returns false for them. If one file fails to read, it is logged and the other files
        /// still load.
        /// </summary>
        private static void LoadWrittenIds()
        {
            lock (fileLock)
            {
                written.Clear();
                FillsToday = 0;
                countDay = DateTime.Today;
                for (int d = 0; d <= BackfillDays; d++)
                {
                    string path = FillFile(DateTime.Today.AddDays(-d));
                    try
                    {
                        if (!File.Exists(path)) continue;
                        string[] lines;
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                            lines = sr.ReadToEnd().Split('\n');
                        // Splitting on '\n' leaves a final empty string. That string has no
                        // fields, so the Length checks skip it.
                        foreach (string l in lines)
                        {
                            // Pulls values out with a regex instead of a JSON parser. This relies
                            // on the exact output form of the string overload of J.
                            string acct = Field(l, "account");
                            string id   = Field(l, "id");
                            if (acct.Length == 0 || id.Length == 0) continue;
                            if (written.Add(acct + "|" + id) && d == 0) FillsToday++;
                        }
                    }
                    catch (Exception ex) { Log("could not read " + path + ": " + ex.Message); }
                }
            }
        }

        // ------------------------------------------------- status file

        private static double Item(Account a, AccountItem item)
        {
            // Returns 0 on an exception, NaN, an infinity, or the double extremes, so the status
            // file only ever carries finite amounts in US dollars.
            try
            {
                double v = a.Get(item, Currency.UsDollar);
                if (double.IsNaN(v) || double.IsInfinity(v) || v == double.MaxValue || v == double.MinValue) return 0;
                return v;
            }
            catch { return 0; }
        }

        private static bool Connected(Account a)
        {
            // Any exception while reading the connection counts as not connected.
            try { return a.Connection != null && a.Connection.Status == ConnectionStatus.Connected; }
            catch { return false; }
        }

        /// <summary>
        /// Builds the status from a snapshot of attached, sorted by account name. running is true
        /// only when alive and not paused. The JSON goes to a .tmp file first and is then swapped
        /// in with File.Replace, or with File.Move when no status file exists yet.
        /// </summary>
        private static void WriteStatus(bool alive)
        {
            try
            {
                List<Account> accs;
                lock (engineLock) { accs = attached.Values.ToList(); }
                StringBuilder sb = new StringBuilder();
                sb.Append('{');
                J(sb, "v", FormatVersion); sb.Append(',');
                J(sb, "type", "status"); sb.Append(',');
                J(sb, "source", "PropCompassSync " + Version); sb.Append(',');
                J(sb, "running", alive && !Paused); sb.Append(',');
                J(sb, "updated", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture)); sb.Append(',');
                sb.Append("\"accounts\":[");
                bool first = true;
                foreach (Account a in accs.OrderBy(delegate(Account x) { return x.Name; }))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{');
                    J(sb, "account", a.Name); sb.Append(',');
                    J(sb, "connected", Connected(a)); sb.Append(',');
                    J(sb, "cashValue", Item(a, AccountItem.CashValue)); sb.Append(',');
                    J(sb, "netLiquidation", Item(a, AccountItem.NetLiquidation)); sb.Append(',');
                    J(sb, "realizedToday", Item(a, AccountItem.RealizedProfitLoss)); sb.Append(',');
                    J(sb, "unrealized", Item(a, AccountItem.UnrealizedProfitLoss));
                    sb.Append('}');
                }
                sb.Append("]}");

                string path = Path.Combine(Folder, "status.json");
                string tmp  = path + ".tmp";
                lock (fileLock)
                {
                    Directory.CreateDirectory(Folder);
                    // UTF8Encoding(false) writes no byte order mark.
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    // If the replace or move throws an IOException, the temporary file is copied over
                    // the target and then deleted. Any other failure ends in LastError.
                    try { if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
                    catch (IOException) { File.Copy(tmp, path, true); File.Delete(tmp); }
                }
            }
            catch (Exception ex) { LastError = "Could not write status: " + ex.Message; }
        }

        // ------------------------------------------------------------ tick

        private static void OnTick()
        {
            // If a previous tick is still running, this callback returns at once instead of
            // queueing behind it.
            if (Interlocked.Exchange(ref inTick, 1) == 1) return;
            try
            {
                // A callback that was already queued can still fire after Stop, and this check
                // makes it do nothing.
                if (!running) return;
                tickCount++;
                SyncAccounts();
                // True on ticks 1, 4, 7 and so on. Status is therefore written about 2 seconds
                // after Start and then every 15 seconds.
                if (tickCount % 3 == 1) WriteStatus(true);
                // Resets FillsToday at midnight even on days with no fills.
                lock (fileLock) RollCount();
            }
            catch (Exception ex) { LastError = ex.Message; }
            finally { Interlocked.Exchange(ref inTick, 0); }
        }

        // ---------------------------------------------------------- config

        private static void LoadConfig()
        {
            try
            {
                if (!File.Exists(CfgPath)) return;
                foreach (string raw in File.ReadAllLines(CfgPath))
                {
                    string[] f = raw.Split('|');
                    if (f.Length >= 3 && f[0] == "ACC") enabled[f[1]] = (f[2] == "1");
                    else if (f.Length >= 2 && f[0] == "PAUSED") Paused = (f[1] == "1");
                }
            }
            catch (Exception ex) { Log("could not read settings: " + ex.Message); }
        }

        /// <summary>
        /// Rewrites the whole file, with PAUSED first and then one line per explicitly set account.
        /// </summary>
        public static void SaveConfig()
        {
            try
            {
                List<string> lines = new List<string>();
                lines.Add("PAUSED|" + (Paused ? "1" : "0"));
                lock (engineLock)
                {
                    foreach (KeyValuePair<string, bool> kv in enabled) lines.Add("ACC|" + kv.Key + "|" + (kv.Value ? "1" : "0"));
                }
                File.WriteAllLines(CfgPath, lines.ToArray());
            }
            catch (Exception ex) { Log("could not save settings: " + ex.Message); }
        }

        /// <summary>
        /// On resume, every attached account is backfilled. This writes fills from the pause that
        /// are still in the account's executions and not yet in written. Status is written at once,
        /// so the file reflects the change without waiting for a tick.
        /// </summary>
        public static void SetPaused(bool p)
        {
            Paused = p;
            SaveConfig();
            if (!p)
            {
                List<Account> accs;
                lock (engineLock) { accs = attached.Values.ToList(); }
                foreach (Account a in accs) Backfill(a);
            }
            WriteStatus(true);
        }

        // ------------------------------------------------------ json

        private static void J(StringBuilder sb, string name, string v)
        {
            sb.Append('"').Append(name).Append("\":\"");
            string s = v ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static void J(StringBuilder sb, string name, double v)
        {
            // JSON has no NaN or infinity literals, so these become 0. "R" with the invariant
            // culture always uses '.' as the decimal point, for example 0.25 gives 0.25.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            sb.Append('"').Append(name).Append("\":").Append(v.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void J(StringBuilder sb, string name, int v)
        {
            sb.Append('"').Append(name).Append("\":").Append(v.ToString(CultureInfo.InvariantCulture));
        }

        private static void J(StringBuilder sb, string name, bool v)
        {
            sb.Append('"').Append(name).Append("\":").Append(v ? "true" : "false");
        }

        /// <summary>
        /// Returns the first quoted string value for this key, or an empty string if there is none.
        /// The key's surrounding quotes are part of the pattern, so "id" does not match inside
        /// "orderId". Only the \" and \\ escapes are undone.
        /// </summary>
        private static string Field(string json, string name)
        {
            Match m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            return m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }

    public class PropCompassSyncWindow : NTWindow
    {
        /// <summary>
        /// The single open window, cleared when it closes.
        /// </summary>
        private static PropCompassSyncWindow current;

        public static void OpenFromAnyThread()
        {
            // Posts ShowOrActivate to one of the platform's UI dispatchers, so this can be called
            // from any thread.
            try { Globals.RandomDispatcher.BeginInvoke(new Action(ShowOrActivate)); }
            catch {}
        }

        /// <summary>
        /// An existing window is restored and activated on its own dispatcher. If that throws, the
        /// reference is dropped and a new window is built.
        /// </summary>
        private static void ShowOrActivate()
        {
            if (current != null)
            {
                try
                {
                    PropCompassSyncWindow w = current;
                    w.Dispatcher.InvokeAsync(delegate { if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal; w.Activate(); });
                    return;
                }
                catch { current = null; }
            }
            try { current = new PropCompassSyncWindow(); current.Show(); }
            catch (Exception ex) { current = null; PCSyncEngine.Log("could not open the window: " + ex); }
        }

        private static readonly Brush Fg = Brushes.Gainsboro;
        private static readonly Brush Accent = Frozen(Color.FromRgb(91, 130, 255));
        /// <summary>
        /// A frozen brush is read-only and can be used from any WPF thread.
        /// </summary>
        private static Brush Frozen(Color c) { SolidColorBrush b = new SolidColorBrush(c); b.Freeze(); return b; }

        private StackPanel  acctPanel;
        private TextBlock   txtState, txtErr;
        private CheckBox    chkPause;
        private DispatcherTimer timer;
        /// <summary>
        /// Set while code changes checkboxes, so their handlers do not save settings or resync.
        /// </summary>
        private bool        building;
        /// <summary>
        /// Starts at -1, so the first count comparison in Refresh always differs.
        /// </summary>
        private int         shownAccounts = -1;

        public PropCompassSyncWindow()
        {
            Caption = "PropCompass Sync";
            Width = 520; Height = 520;
            // Start loads the saved config before BuildUi reads Paused and IsEnabled, so the
            // checkboxes open in their saved state. Closing the window stops only its timer; the
            // engine keeps running.
            PCSyncEngine.Start();
            Content = BuildUi();
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += delegate { try { Refresh(); } catch {} };
            timer.Start();
            this.Closed += delegate { if (timer != null) timer.Stop(); current = null; };
        }

        private UIElement BuildUi()
        {
            StackPanel root = new StackPanel();
            StackPanel head = new StackPanel();
            head.Orientation = Orientation.Horizontal;
            head.Margin = new Thickness(0, 0, 0, 4);
            head.Children.Add(new TextBlock { Text = "Prop", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, FontFamily = new FontFamily("Segoe UI") });
            head.Children.Add(new TextBlock { Text = "Compass", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Accent, FontFamily = new FontFamily("Segoe UI") });
            head.Children.Add(new TextBlock { Text = "  Sync  v" + PCSyncEngine.Version, FontSize = 18, Foreground = Brushes.Silver, FontFamily = new FontFamily("Segoe UI") });
            root.Children.Add(head);
            root.Children.Add(new TextBlock
            {
                Text = "Sends each fill on the ticked accounts to the PropCompass app through a folder on this computer. Read-only: it never places, changes or cancels orders, and nothing leaves this computer.",
                Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });

            txtState = new TextBlock { FontSize = 12, Foreground = Fg, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas") };
            Border box = new Border();
            box.Background = new SolidColorBrush(Color.FromRgb(34, 42, 60));
            box.CornerRadius = new CornerRadius(4);
            box.Padding = new Thickness(10, 8, 10, 8);
            box.Margin = new Thickness(0, 0, 0, 6);
            box.Child = txtState;
            root.Children.Add(box);

            txtErr = new TextBlock { FontSize = 11, Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            root.Children.Add(txtErr);

            StackPanel btns = new StackPanel();
            btns.Orientation = Orientation.Horizontal;
            btns.Margin = new Thickness(0, 0, 0, 10);
            Button open = new Button { Content = "Open the Sync folder", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0) };
            open.Click += delegate
            {
                try
                {
                    Directory.CreateDirectory(PCSyncEngine.Folder);
                    Process.Start("explorer.exe", "\"" + PCSyncEngine.Folder + "\"");
                }
                catch (Exception ex) { txtErr.Text = ex.Message; }
            };
            btns.Children.Add(open);
            chkPause = new CheckBox { Content = "Pause sending", Foreground = Fg, VerticalAlignment = VerticalAlignment.Center, IsChecked = PCSyncEngine.Paused };
            // Refresh sets IsChecked every second, and without the building guard each of those
            // changes would call SetPaused and rewrite the config.
            chkPause.Checked   += delegate { if (!building) PCSyncEngine.SetPaused(true); };
            chkPause.Unchecked += delegate { if (!building) PCSyncEngine.SetPaused(false); };
            btns.Children.Add(chkPause);
            root.Children.Add(btns);

            root.Children.Add(new TextBlock { Text = "Accounts to send:", Foreground = Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            acctPanel = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = acctPanel, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            root.Children.Add(new TextBlock
            {
                Text = "Playback (market replay) accounts are off by default. Untick any account you do not want in PropCompass, such as Sim101.",
                Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });

            // Refresh needs chkPause and acctPanel, so it can only run after they have been
            // created above.
            RefreshAccounts();
            Refresh();

            Border outer = new Border();
            outer.Padding = new Thickness(12);
            outer.Background = new SolidColorBrush(Color.FromRgb(28, 32, 42));
            outer.Child = root;
            return outer;
        }

        /// <summary>
        /// Rebuilds the checkbox list in name order. Each handler captures its own account name and
        /// checkbox. The building flag keeps the initial IsChecked values from firing SetEnabled.
        /// </summary>
        private void RefreshAccounts()
        {
            building = true;
            acctPanel.Children.Clear();
            List<string> names = PCSyncEngine.AccountNames();
            shownAccounts = names.Count;
            foreach (string name in names.OrderBy(delegate(string x) { return x; }))
            {
                CheckBox cb = new CheckBox { Content = name, IsChecked = PCSyncEngine.IsEnabled(name), Foreground = Fg, Margin = new Thickness(0, 0, 0, 3) };
                RoutedEventHandler h = delegate { if (building) return; PCSyncEngine.SetEnabled(name, cb.IsChecked == true); };
                cb.Checked += h;
                cb.Unchecked += h;
                acctPanel.Children.Add(cb);
            }
            if (names.Count == 0)
                acctPanel.Children.Add(new TextBlock { Text = "No accounts yet. Connect to your broker or data feed first.", Foreground = Brushes.Gray });
            building = false;
        }

        private void Refresh()
        {
            // The list is rebuilt only when the number of accounts differs from the last build.
            if (PCSyncEngine.AccountNames().Count != shownAccounts) RefreshAccounts();
            building = true; chkPause.IsChecked = PCSyncEngine.Paused; building = false;
            // Shown as weekday and time, for example "Mon 09:30:05".
            string last = PCSyncEngine.LastFill == DateTime.MinValue ? "none yet" : PCSyncEngine.LastFill.ToString("ddd HH:mm:ss");
            txtState.Text =
                (PCSyncEngine.Paused ? "PAUSED - fills are not being sent" : "RUNNING") +
                "\nFills sent today:  " + PCSyncEngine.FillsToday +
                "\nLast fill:         " + last +
                "\nFolder:            " + PCSyncEngine.Folder;
            txtState.Foreground = PCSyncEngine.Paused ? Brushes.Orange : Brushes.LimeGreen;
            // Shows the engine's latest error, or an empty string once a later write succeeds.
            txtErr.Text = PCSyncEngine.LastError;
        }
    }
}
