/*
 * Finds MT4/MT5 terminal data folders, tells whether the panel and strategy experts in each are
 * installed and current, and writes them in. Scan collects candidates from AppData folders that
 * have an origin.txt, uninstall registry entries, Program Files and running terminal processes,
 * and builds each one through FromFolder. It then merges duplicates and folds portable installs
 * with their AppData copies into one entry whose Mirrors hold the rest. Install writes the chosen
 * binaries into the data root and its mirrors through WriteVerified and refreshes the flags.
 * Embedded resources are read once into ResCache; ApplyStagedOnce and RegisterAutoUpdater handle
 * staged panel updates and the background updater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Shared state lives in static fields: Only, Zh and DiscoveryNotes are process-wide, and Scan
/// replaces DiscoveryNotes on every call, so read the notes after the Scan they belong to.
/// </summary>
static class Core
{
    public const string HubVersion = "4.0.0";
    public const string OcSiteUrl = "https://chartdesk.example";
    public const string XsSiteUrl = "https://strategies.chartdesk.example";
    /// <summary>
    /// When non-null, Scan adds only these folders plus the explicit ones. It then skips AppData,
    /// registry and process discovery as well as the portable-copy folding.
    /// </summary>
    public static List<string> Only;

    /// <summary>
    /// Computed once when the type is initialised from the UI culture. T returns the Chinese text
    /// only when the two-letter language is zh, so a later culture change does not switch the
    /// language.
    /// </summary>
    public static bool Zh = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
    /// <summary>
    /// Readable reasons for folders that Scan skipped or could not attach; Scan replaces this with
    /// a new list at its start.
    /// </summary>
    public static List<string> DiscoveryNotes = new List<string>();

    /// <summary>
    /// Fixed list of installable experts. Exactly one entry has IsOrderCanvas set, and code that
    /// needs the panel selects by that flag. RelPath is relative to a data root and is what
    /// RefreshInstallState probes to count a strategy as installed. FileName is the name written
    /// under MQL5\Experts. ResourceId names an embedded resource that ResolveAssetBytes tries
    /// before any URL.
    /// </summary>
    public static readonly StrategySpec[] Catalog = new StrategySpec[]
    {
        new StrategySpec { Code = "OC-PANEL", TitleZh = "OrderCanvas · 画图下单 & Bar-by-Bar 复盘", TitleEn = "OrderCanvas · Chart Sizing & Bar-by-Bar Replay", ResourceId = "OrderCanvas.Expert", FileName = "OrderCanvas.ex5", RelPath = "MQL5\\Experts\\OrderCanvas.ex5", RemoteUrl = "https://chartdesk.example/oc/release/OrderCanvas.ex5", BadgeZh = "限时免费在线", BadgeEn = "Free Online", IsOrderCanvas = true, DefaultSelected = true },
        new StrategySpec { Code = "XS-JUCAI-V200", TitleZh = "星枢·聚财波段单枪 v4.50", TitleEn = "PrisaFen · Jubao Swing v4.50", ResourceId = "XS.Jucai", FileName = "XS_JubaoSwing_V200.ex5", RelPath = "MQL5\\Experts\\XS_JubaoSwing_V200.ex5", RemoteUrl = "https://strategies.chartdesk.example/downloads/experts/XS_JubaoSwing_V200.ex5", BadgeZh = "高胜率单枪", BadgeEn = "Swing", IsOrderCanvas = false, DefaultSelected = false },
        new StrategySpec { Code = "XS-PA-V12", TitleZh = "星枢·价格行为结构 v29.0", TitleEn = "PrisaFen · Price Action v29.0", ResourceId = "XS.PA", FileName = "XS_PriceAction_V29.ex5", RelPath = "MQL5\\Experts\\XS_PriceAction_V29.ex5", RemoteUrl = "https://strategies.chartdesk.example/downloads/experts/XS_PriceAction_V29.ex5", BadgeZh = "机构PA结构", BadgeEn = "Price Action", IsOrderCanvas = false, DefaultSelected = false },
        new StrategySpec { Code = "XS-ADAPTGRID-V300", TitleZh = "星枢·云图双支线 v4.10 (稳健护盾/美分抽水)", TitleEn = "PrisaFen · YunTu Adaptive Grid v4.10", ResourceId = "XS.YunTu", FileName = "XS_AdaptiveGrid_V300.ex5", RelPath = "MQL5\\Experts\\XS_AdaptiveGrid_V300.ex5", RemoteUrl = "https://strategies.chartdesk.example/downloads/experts/XS_AdaptiveGrid_V300.ex5", BadgeZh = "护盾+抽水", BadgeEn = "Grid", IsOrderCanvas = false, DefaultSelected = false },
        new StrategySpec { Code = "XS-TY-HONGTU-REP-V200", TitleZh = "星枢·云图自适应微网 v3.10", TitleEn = "PrisaFen · YunTu MicroGrid v3.10", ResourceId = "XS.Micro", FileName = "XS_YunTu_MicroGrid_V200.ex5", RelPath = "MQL5\\Experts\\XS_YunTu_MicroGrid_V200.ex5", RemoteUrl = "https://strategies.chartdesk.example/downloads/experts/XS_YunTu_MicroGrid_V200.ex5", BadgeZh = "美分微网", BadgeEn = "MicroGrid", IsOrderCanvas = false, DefaultSelected = false },
        new StrategySpec { Code = "XS-RESONANCE-V10", TitleZh = "星枢·长风趋势共振 v3.30", TitleEn = "PrisaFen · ChangFeng Trend v3.30", ResourceId = "XS.ChangFeng", FileName = "XS_TrendResonance_V100.ex5", RelPath = "MQL5\\Experts\\XS_TrendResonance_V100.ex5", RemoteUrl = "https://strategies.chartdesk.example/downloads/experts/XS_TrendResonance_V100.ex5", BadgeZh = "蓄势共振", BadgeEn = "Resonance", IsOrderCanvas = false, DefaultSelected = false }
    };

    /// <summary>
    /// Expert file names deleted from MQL5\Experts when an install runs with cleanOld. Missing
    /// files are skipped and delete failures are ignored.
    /// </summary>
    private static readonly string[] RetiredXsFiles = new string[]
    {
        "XS_AdaptiveGrid_V200.ex5", "XS_AdaptiveGrid_V220.ex5", "XS_AdaptiveGrid_V230.ex5", "XS_AdaptiveGrid_V250.ex5", "XS_AdaptiveGrid_V251.ex5",
        "XS_PriceAction_V12.ex5", "XS_PriceAction_V13.ex5", "XS_PriceAction_V15.ex5", "XS_PriceAction_V16.ex5", "XS_PriceAction_V17.ex5",
        "XS_PriceAction_V18.ex5", "XS_PriceAction_V19.ex5", "XS_PriceAction_V26.ex5", "XS_PriceAction_V27.ex5", "XS_PriceAction_V28.ex5",
        "XS_TianYuan_HongTuReplica_V200.ex5", "XS_JubaoSwing_V100.ex5", "XS_JubaoSwing_V120.ex5"
    };

    /// <summary>
    /// Keyed case-insensitively by resource id. Only resources that were found are stored, so a
    /// missing optional resource is looked up again on every call.
    /// </summary>
    private static readonly Dictionary<string, byte[]> ResCache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Win32 call used by Norm to expand 8.3 short names, so that two spellings of one folder
    /// compare equal. It returns the needed buffer size when the buffer is too small, and 0 on
    /// failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetLongPathName", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

    /// <summary>
    /// Every user-facing text goes through here with both languages supplied.
    /// </summary>
    public static string T(string zh, string en)
    {
        return Zh ? zh : en;
    }

    /// <summary>
    /// Prefers the assembly's informational version attribute. It falls back to HubVersion when the
    /// attribute is absent or empty, or when reading it throws.
    /// </summary>
    public static string Version
    {
        get
        {
            try
            {
                var attr = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyInformationalVersionAttribute));
                if (attr != null && !string.IsNullOrEmpty(attr.InformationalVersion)) return attr.InformationalVersion;
            }
            catch { }
            return HubVersion;
        }
    }

    /// <summary>
    /// Looks up a type named DefaultPreselect by reflection and returns its public static Code
    /// field as text. Returns an empty string when the type or field is absent, the value is null,
    /// or reflection throws. In that case the short Install overload falls back to the panel alone.
    /// </summary>
    public static string BuildPreselectCode()
    {
        try
        {
            Type type = Type.GetType("DefaultPreselect");
            if (type != null)
            {
                FieldInfo field = type.GetField("Code", BindingFlags.Static | BindingFlags.Public);
                if (field != null) return Convert.ToString(field.GetValue(null)) ?? "";
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Reads a manifest resource fully into memory and caches the array. Every caller gets the same
    /// array instance, so callers must not modify it. With optional set, a missing resource yields
    /// null; otherwise it throws IOException, which Install reports as a file error.
    /// </summary>
    public static byte[] Resource(string id, bool optional = false)
    {
        byte[] cached;
        if (ResCache.TryGetValue(id, out cached)) return cached;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(id))
        {
            if (stream == null)
            {
                if (optional) return null;
                throw new IOException("missing resource " + id);
            }
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                cached = ms.ToArray();
                ResCache[id] = cached;
                return cached;
            }
        }
    }

    /// <summary>
    /// Shortcuts for the embedded panel binaries, template and runtime service. Each may be null
    /// when that resource is not built into the assembly.
    /// </summary>
    public static byte[] Ex5 { get { return Resource("OrderCanvas.Expert", true); } }
    public static byte[] Ex4 { get { return Resource("OrderCanvas.ExpertMt4", true); } }
    public static byte[] Tpl { get { return Resource("OrderCanvas.Template", true); } }
    public static byte[] TruthSvcEx5 { get { return Resource("XS.RuntimeTruthSvc", true); } }

    /// <summary>
    /// Tries the panel logo first, then the strategy logo; the result is null when neither exists.
    /// </summary>
    public static byte[] LogoBytes()
    {
        return Resource("OrderCanvas.Logo", true) ?? Resource("XS.Logo", true);
    }

    /// <summary>
    /// Chooses where a spec's binary comes from. The panel uses the embedded ex5 or ex4 and
    /// downloads only when it is missing; MT4 uses a fixed ex4 address, never spec.RemoteUrl. Other
    /// specs use the embedded resource only when it is over 4096 bytes, then a per-profile URL
    /// keyed by Code, then RemoteUrl. Example: an embedded XS.PA of 1000 bytes with no profile URL
    /// leads to downloading RemoteUrl. The result can be null.
    /// </summary>
    public static byte[] ResolveAssetBytes(StrategySpec spec, string bearerToken, UnifiedProfileState profile, bool isMt4)
    {
        if (spec == null) return null;
        if (spec.IsOrderCanvas)
        {
            if (isMt4) return Ex4 ?? UnifiedApi.DownloadBytes("https://chartdesk.example/oc/release/OrderCanvas.ex4", bearerToken);
            return Ex5 ?? UnifiedApi.DownloadBytes(spec.RemoteUrl, bearerToken);
        }
        byte[] embedded = Resource(spec.ResourceId, true);
        if (embedded != null && embedded.Length > 4096) return embedded;
        string url = null;
        // A profile entry with an empty URL falls through to RemoteUrl rather than stopping the
        // lookup.
        if (profile != null && profile.DynamicEx5Urls.TryGetValue(spec.Code, out url) && !string.IsNullOrEmpty(url))
            return UnifiedApi.DownloadBytes(url, bearerToken);
        if (!string.IsNullOrEmpty(spec.RemoteUrl)) return UnifiedApi.DownloadBytes(spec.RemoteUrl, bearerToken);
        return null;
    }

    /// <summary>
    /// Removes the extended-length prefix. Example: \\?\UNC\srv\share becomes \\srv\share by
    /// keeping everything after the 8-character prefix and putting back two backslashes. Likewise,
    /// \\?\C:\x becomes C:\x, and other paths come back unchanged.
    /// </summary>
    private static string PlainPath(string p)
    {
        if (p.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) return "\\\\" + p.Substring(8);
        if (!p.StartsWith("\\\\?\\", StringComparison.OrdinalIgnoreCase)) return p;
        return p.Substring(4);
    }

    /// <summary>
    /// Public entry to the same normalisation used for every path comparison here, so callers can
    /// store paths in the form that Same and Scan compare.
    /// </summary>
    public static string NormPath(string p)
    {
        return Norm(p);
    }

    /// <summary>
    /// Produces the canonical comparison form. It trims whitespace and quotes, removes the extended
    /// prefix, makes the path absolute, expands short names when the path exists, and drops
    /// trailing separators except the root's. Example: "C:\PROGRA~1\MT5\" becomes C:\Program
    /// Files\MT5 when that folder exists. Null and empty input are returned as given. Any exception
    /// returns the prefix-stripped input without other changes.
    /// </summary>
    private static string Norm(string p)
    {
        if (string.IsNullOrEmpty(p)) return p;
        try
        {
            string full = Path.GetFullPath(PlainPath(p.Trim().Trim('"')));
            var sb = new StringBuilder(260);
            // The first call uses a 260-character buffer. A result at least as large as the
            // capacity is the size needed, so the buffer is grown and the call is repeated once.
            uint len = GetLongPathName(full, sb, (uint)sb.Capacity);
            if (len >= sb.Capacity)
            {
                sb.Capacity = (int)len + 1;
                len = GetLongPathName(full, sb, (uint)sb.Capacity);
            }
            // A zero result, from a missing path or a failed call, keeps the GetFullPath form.
            // Nonexistent paths therefore still normalise, but keep any short-name spelling.
            if (len > 0 && len < sb.Capacity) full = PlainPath(sb.ToString());
            string root = Path.GetPathRoot(full);
            // The root check keeps C:\ intact, while C:\MT5\\ loses both trailing separators.
            while (full.Length > root.Length && (full[full.Length - 1] == '\\' || full[full.Length - 1] == '/'))
                full = full.Substring(0, full.Length - 1);
            return full;
        }
        catch
        {
            return PlainPath(p);
        }
    }

    /// <summary>
    /// Path equality after Norm, ignoring case. It is used wherever folders are compared instead of
    /// raw string equality.
    /// </summary>
    public static bool Same(string a, string b)
    {
        return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true as soon as two terminals normalise to the same data folder; an empty sequence
    /// returns false.
    /// </summary>
    public static bool HasDuplicateData(IEnumerable<Terminal> terms)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Terminal t in terms)
        {
            if (!seen.Add(Norm(t.Data))) return true;
        }
        return false;
    }

    /// <summary>
    /// Ranks how informative a terminal's name is. It gives 0 for no name, 1 when the name equals
    /// the data folder's leaf name, and 2 when it differs. Merge keeps the higher-scoring name.
    /// </summary>
    private static int NameScore(Terminal t)
    {
        if (string.IsNullOrEmpty(t.Name)) return 0;
        if (!string.Equals(t.Name, Path.GetFileName(t.Data), StringComparison.OrdinalIgnoreCase)) return 2;
        return 1;
    }

    /// <summary>
    /// Folds a second discovery of the same terminal into the first. Running and AppData are ORed.
    /// Installed and Current are combined only when both entries point at the same data folder:
    /// Installed is ORed but Current is ANDed, so one stale copy marks the entry as needing an
    /// update. Name and Program are replaced together, and only by a strictly better name. Mirrors
    /// are unioned by normalised path.
    /// </summary>
    private static void Merge(Terminal into, Terminal other)
    {
        into.Running |= other.Running;
        into.AppData |= other.AppData;
        if (Same(into.Data, other.Data))
        {
            into.Installed |= other.Installed;
            into.Current &= other.Current;
        }
        if (NameScore(other) > NameScore(into))
        {
            into.Name = other.Name;
            into.Program = other.Program;
        }
        foreach (string m in other.Mirrors)
        {
            if (!into.Mirrors.Any(x => Same(x, m))) into.Mirrors.Add(m);
        }
    }

    /// <summary>
    /// True only when path lies strictly inside root; a root is not under itself. Appending a
    /// backslash to the normalised root stops C:\MT5x from counting as under C:\MT5. Empty inputs
    /// return false.
    /// </summary>
    private static bool Under(string path, string root)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root)) return false;
        string prefix = Norm(root).TrimEnd('\\') + "\\";
        return Norm(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the environment's Program Files folders and the fixed C: spellings. Scan does not
    /// list idle, uninstalled program folders found here, and Install does not write mirrors here.
    /// </summary>
    private static bool IsUnderProgramFiles(string path)
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return Under(path, pf) || Under(path, pf86) || Under(path, "C:\\Program Files") || Under(path, "C:\\Program Files (x86)");
    }

    /// <summary>
    /// Filters scratch, temp and test folders out of automatic discovery by lowercase substring
    /// match on the normalised path. A null or empty path counts as ignored. Folders passed
    /// explicitly to Scan bypass this filter.
    /// </summary>
    private static bool IsIgnoredAutoDiscovery(string path)
    {
        if (string.IsNullOrEmpty(path)) return true;
        string p = Norm(path).ToLowerInvariant();
        return p.Contains("\\appdata\\local\\temp\\") || p.Contains("\\mt5_lab\\runtimes\\") || p.Contains("\\validation_20")
            || p.Contains("\\mt5_native_test\\") || p.Contains("\\replayprobe-mt5") || p.Contains("\\_mt5_archive_")
            || p.Contains("\\mt5_probe_env") || p.Contains("\\pa_tickworkers_tmp\\") || p.Contains("\\_migrated_to_gcp\\")
            || p.Contains("\\albrookspa-20261105\\tester_") || p.Contains("\\ordercanvasqa\\") || p.EndsWith("\\ordercanvasqa");
    }

    /// <summary>
    /// A folder counts as a terminal program folder only if it exists and holds terminal64.exe or
    /// terminal.exe.
    /// </summary>
    private static bool HasTerminalExe(string prog)
    {
        if (string.IsNullOrEmpty(prog) || !Directory.Exists(prog)) return false;
        return File.Exists(Path.Combine(prog, "terminal64.exe")) || File.Exists(Path.Combine(prog, "terminal.exe"));
    }

    /// <summary>
    /// Builds a display name from the program folder. A generic leaf name gets its parent
    /// prepended, unless the parent is a Program Files folder. Example: D:\Brokers\Alpha\MT5 gives
    /// "Alpha \ MT5", while C:\Program Files\MT5 gives just MT5. A path with no leaf, such as a
    /// drive root, returns the whole normalised path.
    /// </summary>
    private static string FriendlyName(string program)
    {
        string full = Norm(program);
        string leaf = Path.GetFileName(full);
        if (string.IsNullOrEmpty(leaf)) return full;
        string parentDir = Path.GetDirectoryName(full);
        string parent = string.IsNullOrEmpty(parentDir) ? "" : Path.GetFileName(parentDir);
        bool generic = string.Equals(leaf, "MT5", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, "MT4", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, "portable", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, "terminal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, "MetaTrader 5", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, "MetaTrader 4", StringComparison.OrdinalIgnoreCase);
        if (generic && !string.IsNullOrEmpty(parent) && !parent.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase))
            return parent + " \\ " + leaf;
        return leaf;
    }

    /// <summary>
    /// Collects the folders of running terminal executables. It reads WMI first, whose command line
    /// shows whether /portable was passed. It then reads the process list, which adds only folders
    /// that WMI missed. WMI entries are deduplicated per folder and portable flag, so one folder
    /// can appear once portable and once not. KnownCmd false marks entries whose mode is unknown.
    /// All failures are swallowed, giving an empty or partial list.
    /// </summary>
    private static List<RunningProc> RunningProcesses()
    {
        var list = new List<RunningProc>();
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'terminal64.exe' OR Name = 'terminal.exe'"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    try
                    {
                        string exe = mo["ExecutablePath"] as string;
                        string cmd = mo["CommandLine"] as string;
                        if (string.IsNullOrEmpty(exe)) continue;
                        string dir = Norm(Path.GetDirectoryName(exe));
                        // Portable mode is detected by a case-insensitive substring search for
                        // /portable anywhere in the command line; a null command line counts as
                        // not portable.
                        bool portable = cmd != null && cmd.IndexOf("/portable", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!list.Any(x => Same(x.Dir, dir) && x.Portable == portable))
                            list.Add(new RunningProc { Dir = dir, Portable = portable, KnownCmd = cmd != null });
                    }
                    catch { }
                    finally
                    {
                        mo.Dispose();
                    }
                }
            }
        }
        catch { }
        foreach (string name in new[] { "terminal64", "terminal" })
        {
            // Reading MainModule can throw for processes of other users or of another bitness.
            // Such processes are skipped, and each Process is disposed in finally.
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    string dir = Norm(Path.GetDirectoryName(p.MainModule.FileName));
                    if (!list.Any(x => Same(x.Dir, dir)))
                        list.Add(new RunningProc { Dir = dir, Portable = false, KnownCmd = false });
                }
                catch { }
                finally
                {
                    p.Dispose();
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Returns candidate program folders in two passes. The first reads uninstall entries whose
    /// display name mentions MetaTrader, MT5 or MT4 and whose InstallLocation holds a terminal
    /// executable, across the 64-bit and 32-bit machine views and the current-user hive. The second
    /// adds every direct subfolder of both Program Files folders that holds a terminal executable.
    /// Duplicates are not removed here; Scan's add merges them. Unreadable keys or folders are
    /// skipped silently.
    /// </summary>
    private static IEnumerable<string> RegistryInstallDirs()
    {
        var dirs = new List<string>();
        var roots = new[]
        {
            Tuple.Create(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            Tuple.Create(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            Tuple.Create(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall")
        };
        foreach (var root in roots)
        {
            try
            {
                using (RegistryKey uninstall = root.Item1.OpenSubKey(root.Item2, false))
                {
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey entry = uninstall.OpenSubKey(name, false))
                            {
                                if (entry == null) continue;
                                string display = Convert.ToString(entry.GetValue("DisplayName")) ?? "";
                                string location = Convert.ToString(entry.GetValue("InstallLocation")) ?? "";
                                if (display.IndexOf("MetaTrader", StringComparison.OrdinalIgnoreCase) >= 0
                                    || display.IndexOf("MT5", StringComparison.OrdinalIgnoreCase) >= 0
                                    || display.IndexOf("MT4", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    if (Directory.Exists(location) && HasTerminalExe(location)) dirs.Add(location);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
        foreach (string pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrEmpty(pf) || !Directory.Exists(pf)) continue;
            try
            {
                foreach (string dir in Directory.GetDirectories(pf))
                {
                    if (HasTerminalExe(dir)) dirs.Add(dir);
                }
            }
            catch { }
        }
        return dirs;
    }

    /// <summary>
    /// A data root is any folder with an MQL5 or MQL4 subfolder. This test decides whether a folder
    /// is treated as a terminal at all.
    /// </summary>
    private static bool HasMqlRoot(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return false;
        return Directory.Exists(Path.Combine(dir, "MQL5")) || Directory.Exists(Path.Combine(dir, "MQL4"));
    }

    /// <summary>
    /// MQL5 wins when both folders exist; only a folder without MQL5 is treated as MT4.
    /// </summary>
    private static string ExpertRelPath(string dataDir)
    {
        if (!Directory.Exists(Path.Combine(dataDir, "MQL5"))) return "MQL4\\Experts\\OrderCanvas.ex4";
        return "MQL5\\Experts\\OrderCanvas.ex5";
    }

    /// <summary>
    /// For MQL5, current means the panel file is byte-identical to the embedded ex5, and the
    /// service file exists when a service is embedded. For MQL4, it means the ex4 matches the
    /// embedded one. The folder must also have an MQL root. A check is skipped when its embedded
    /// binary is missing, and any read error returns false.
    /// </summary>
    private static bool FolderIsCurrent(string dataDir)
    {
        try
        {
            if (Directory.Exists(Path.Combine(dataDir, "MQL5")))
            {
                byte[] ex5 = Ex5;
                if (ex5 != null)
                {
                    string path = Path.Combine(dataDir, "MQL5\\Experts\\OrderCanvas.ex5");
                    if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(ex5)) return false;
                }
                byte[] svc = TruthSvcEx5;
                if (svc != null)
                {
                    string svcPath = Path.Combine(dataDir, "MQL5\\Services\\XS_RuntimeTruthSvc.ex5");
                    if (!File.Exists(svcPath)) return false;
                }
            }
            if (Directory.Exists(Path.Combine(dataDir, "MQL4")))
            {
                byte[] ex4 = Ex4;
                if (ex4 != null)
                {
                    string path = Path.Combine(dataDir, "MQL4\\Experts\\OrderCanvas.ex4");
                    if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(ex4)) return false;
                }
            }
            return HasMqlRoot(dataDir);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recomputes IsMt4, ExpertPath, Installed, Current and the account identity from disk. It is
    /// called after discovery, merging and installs so the flags follow the files. On MT5 any
    /// non-panel catalog expert also counts as installed. Current requires Installed, and any
    /// mirror with an MQL root that is not current clears it.
    /// </summary>
    private static void RefreshInstallState(Terminal t)
    {
        t.IsMt4 = !Directory.Exists(Path.Combine(t.Data, "MQL5")) && Directory.Exists(Path.Combine(t.Data, "MQL4"));
        string expert = Path.Combine(t.Data, ExpertRelPath(t.Data));
        t.ExpertPath = expert;
        t.ExpertError = null;
        t.Installed = File.Exists(expert);
        if (!t.Installed && !t.IsMt4)
        {
            foreach (StrategySpec spec in Catalog)
            {
                if (!spec.IsOrderCanvas && File.Exists(Path.Combine(t.Data, spec.RelPath)))
                {
                    t.Installed = true;
                    break;
                }
            }
        }
        t.Current = t.Installed && FolderIsCurrent(t.Data);
        if (t.Current && t.Mirrors.Count > 0)
        {
            foreach (string m in t.Mirrors)
            {
                if (HasMqlRoot(m) && !FolderIsCurrent(m))
                {
                    t.Current = false;
                    break;
                }
            }
        }
        ParseAccountIdentity(t);
    }

    /// <summary>
    /// Reads with FileShare.ReadWrite, so files a running terminal holds open can still be read.
    /// The encoding comes from a BOM (UTF-16 LE, UTF-16 BE or UTF-8, each stripped). Without a BOM,
    /// zero bytes at offsets 1 and 3 mean UTF-16 LE; anything else is read as UTF-8. A missing file
    /// or a read error gives an empty string.
    /// </summary>
    public static string ReadTextAutoEncoding(string path)
    {
        if (!File.Exists(path)) return "";
        try
        {
            byte[] buf;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                buf = new byte[fs.Length];
                int read = 0;
                // The loop handles short reads. If the file shrinks while it is read, the rest of
                // the buffer stays zero.
                while (read < buf.Length)
                {
                    int n = fs.Read(buf, read, buf.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }
            if (buf.Length >= 2 && buf[0] == 0xFF && buf[1] == 0xFE) return Encoding.Unicode.GetString(buf, 2, buf.Length - 2);
            if (buf.Length >= 2 && buf[0] == 0xFE && buf[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(buf, 2, buf.Length - 2);
            if (buf.Length >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF) return Encoding.UTF8.GetString(buf, 3, buf.Length - 3);
            // Example: ASCII text saved as UTF-16 LE without a BOM, such as the bytes for 'L', 0,
            // 'o', 0, has zeros at indices 1 and 3.
            if (buf.Length >= 4 && buf[1] == 0 && buf[3] == 0) return Encoding.Unicode.GetString(buf);
            return Encoding.UTF8.GetString(buf);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Fills Login and Server from three sources in priority order, each filling only fields that
    /// are still empty. First comes the runtime truth JSON. Next come the Login= and Server= keys
    /// of common.ini, in [Common] or before any section. Last comes the final 'authorized on' line
    /// of the newest log. Logins are reduced to digits and kept only at 4 to 14 digits. Errors from
    /// every source are ignored.
    /// </summary>
    private static void ParseAccountIdentity(Terminal t)
    {
        t.Login = "";
        t.Server = "";
        try
        {
            string truth = Path.Combine(t.Data, t.IsMt4 ? "MQL4\\Files\\xs_runtime_truth.json" : "MQL5\\Files\\xs_runtime_truth.json");
            if (File.Exists(truth))
            {
                Dictionary<string, object> dict = JsonUtil.ParseDict(ReadTextAutoEncoding(truth));
                if (dict != null)
                {
                    // Example: accountId "12-345 678" becomes 12345678 and is kept, while "123"
                    // has only three digits and is dropped.
                    string login = Regex.Replace(JsonUtil.Str(dict, "accountId", ""), "\\D+", "");
                    if (Regex.IsMatch(login, "^\\d{4,14}$")) t.Login = login;
                    string server = JsonUtil.Str(dict, "server", "");
                    if (!string.IsNullOrEmpty(server)) t.Server = server;
                }
            }
        }
        catch { }
        try
        {
            string ini = Path.Combine(t.Data, "config\\common.ini");
            if (File.Exists(ini))
            {
                string section = "";
                foreach (string raw in ReadTextAutoEncoding(ini).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line;
                    }
                    else if (section.Equals("[Common]", StringComparison.OrdinalIgnoreCase) || section == "")
                    {
                        // Values from the truth file win, so ini values fill Login or Server only
                        // when they are still empty. Substring(6) skips the six-character key.
                        if (line.StartsWith("Login=", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(t.Login))
                        {
                            string login = Regex.Replace(line.Substring(6), "\\D+", "");
                            if (Regex.IsMatch(login, "^\\d{4,14}$")) t.Login = login;
                        }
                        else if (line.StartsWith("Server=", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(t.Server))
                        {
                            t.Server = line.Substring(7).Trim();
                        }
                    }
                }
            }
        }
        catch { }
        // Runs only when no login was found yet. The newest .log by write time is scanned, and the
        // last match is taken so that a later authorization replaces earlier ones. A server from
        // the log fills only an empty server.
        if (string.IsNullOrEmpty(t.Login))
        {
            try
            {
                string logs = Path.Combine(t.Data, "logs");
                if (Directory.Exists(logs))
                {
                    string latest = Directory.GetFiles(logs, "*.log").OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
                    if (latest != null)
                    {
                        string text = ReadTextAutoEncoding(latest);
                        MatchCollection matches = Regex.Matches(text, "'(\\d{4,14})':\\s+authorized on\\s+([^\\r\\n]+)", RegexOptions.IgnoreCase);
                        if (matches.Count > 0)
                        {
                            Match last = matches[matches.Count - 1];
                            t.Login = last.Groups[1].Value;
                            if (string.IsNullOrEmpty(t.Server)) t.Server = last.Groups[2].Value.Trim();
                        }
                    }
                }
            }
            catch { }
        }
        // Example: Login 1234567 with Server Demo gives "1234567 · Demo"; a server alone gives "?
        // · Demo"; neither gives the sign-in prompt.
        t.AccountHint = !string.IsNullOrEmpty(t.Login)
            ? (string.IsNullOrEmpty(t.Server) ? t.Login : t.Login + " · " + t.Server)
            : (string.IsNullOrEmpty(t.Server) ? T("待登录 MT 后识别", "Sign in inside MT to detect") : "? · " + t.Server);
    }

    /// <summary>
    /// Turns a folder into a Terminal, or returns null when the folder is empty or has no MQL root.
    /// A path ending at MQL5 or MQL4 is lifted to its parent. Program starts equal to Data and is
    /// replaced by the normalised origin.txt contents when that file exists. Running is set only
    /// when a process list is given: AppData folders match a non-portable process in the program
    /// folder, and other folders match a portable or unknown-mode process in the data folder
    /// itself.
    /// </summary>
    public static Terminal FromFolder(string folder, List<RunningProc> running)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        string data = Norm(folder);
        if (string.Equals(Path.GetFileName(data), "MQL5", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(data), "MQL4", StringComparison.OrdinalIgnoreCase))
            data = Path.GetDirectoryName(data);
        if (string.IsNullOrEmpty(data) || !HasMqlRoot(data)) return null;
        string appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes\\Terminal");
        bool inAppData = Under(data, appRoot);
        Terminal t = new Terminal { Data = data, Program = data, AppData = inAppData };
        string origin = Path.Combine(data, "origin.txt");
        if (File.Exists(origin))
        {
            try
            {
                // Trimming U+FEFF removes a BOM character left at either end after decoding, so
                // the path normalises cleanly.
                string text = File.ReadAllText(origin).Trim().Trim('\uFEFF');
                if (text.Length > 0) t.Program = Norm(text);
            }
            catch { }
        }
        t.Name = FriendlyName(t.Program);
        if (running != null)
        {
            if (inAppData)
                t.Running = running.Any(r => Same(r.Dir, t.Program) && !r.Portable);
            else
                t.Running = running.Any(r => Same(r.Dir, t.Data) && (r.Portable || !r.KnownCmd));
        }
        RefreshInstallState(t);
        // Charts are looked up only under MQL5\Profiles, so a folder without MQL5 gets an empty
        // list.
        t.OtherCharts = OtherCharts(data);
        return t;
    }

    /// <summary>
    /// Lists charts in the last-used profile whose attached expert name starts with OrderCanvas but
    /// is not exactly OrderCanvas, formatted as "symbol (name)". The first symbol= line of each
    /// .chr file is used, and name= lines count only inside an expert block. Example: symbol=EURUSD
    /// with expert OrderCanvas-1.2 yields "EURUSD (OrderCanvas-1.2)". A missing ini, profile or
    /// folder gives an empty list.
    /// </summary>
    private static List<string> OtherCharts(string data)
    {
        var list = new List<string>();
        try
        {
            string ini = Path.Combine(data, "config\\common.ini");
            if (!File.Exists(ini)) return list;
            string[] lines = ReadTextAutoEncoding(ini).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            string profile = lines.Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("ProfileLast=", StringComparison.OrdinalIgnoreCase));
            if (profile == null) return list;
            // Substring(12) drops the twelve-character ProfileLast= key.
            profile = profile.Substring(12).Trim();
            if (profile.Length == 0) return list;
            string chartsDir = Path.Combine(data, "MQL5\\Profiles\\Charts", profile);
            if (!Directory.Exists(chartsDir)) return list;
            foreach (string chr in Directory.GetFiles(chartsDir, "*.chr"))
            {
                string text = ReadTextAutoEncoding(chr);
                string symbol = "";
                bool inExpert = false;
                foreach (string raw in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    string line = raw.Trim();
                    if (symbol.Length == 0 && line.StartsWith("symbol=", StringComparison.OrdinalIgnoreCase)) symbol = line.Substring(7);
                    if (line == "<expert>")
                    {
                        inExpert = true;
                    }
                    else if (line == "</expert>")
                    {
                        inExpert = false;
                    }
                    else if (inExpert && line.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = line.Substring(5).Trim();
                        if (name.StartsWith("OrderCanvas", StringComparison.OrdinalIgnoreCase) && !name.Equals("OrderCanvas", StringComparison.OrdinalIgnoreCase))
                            list.Add(symbol + " (" + name + ")");
                    }
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Explicit folders are first resolved without process data, only to learn their normalised
    /// data roots. The add helper builds a Terminal and merges it into any entry with the same data
    /// folder. Sources run in this order: Only, AppData origin folders and their program folders,
    /// registry installs, running processes, then explicit folders. Afterwards portable installs
    /// absorb or yield to their AppData copies, remaining duplicates merge, and clashing names get
    /// a suffix. The result is sorted running first, then installed, then by name.
    /// </summary>
    public static List<Terminal> Scan(IEnumerable<string> extra)
    {
        List<RunningProc> running = RunningProcesses();
        List<Terminal> found = new List<Terminal>();
        List<string> inactiveOrigins = new List<string>();
        List<string> explicitDirs = extra == null ? new List<string>() : extra.ToList();
        DiscoveryNotes = new List<string>();
        string appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes\\Terminal");
        List<string> explicitNorm = new List<string>();
        foreach (string dir in explicitDirs)
        {
            // Passing null for the process list skips running detection; only Data is needed here.
            Terminal t = FromFolder(dir, null);
            if (t != null) explicitNorm.Add(t.Data);
        }
        Action<string> add = f =>
        {
            Terminal t = FromFolder(f, running);
            if (t == null) return;
            Terminal existing = found.FirstOrDefault(x => Same(x.Data, t.Data));
            if (existing == null) found.Add(t);
            else Merge(existing, t);
        };
        if (Only != null)
        {
            foreach (string p in Only) add(p);
        }
        if (Only == null && Directory.Exists(appRoot))
        {
            foreach (string dir in Directory.GetDirectories(appRoot))
            {
                // AppData folders without origin.txt are skipped here even when explicit; explicit
                // folders are still added by the later explicit loop.
                string originFile = Path.Combine(dir, "origin.txt");
                if (!File.Exists(originFile)) continue;
                bool isExplicit = explicitNorm.Any(x => Same(x, dir));
                string prog = "";
                try { prog = Norm(File.ReadAllText(originFile).Trim().Trim('\uFEFF')); } catch { }
                // Non-explicit AppData folders are dropped when they or their program folder look
                // like scratch folders. They are also dropped when the program folder no longer
                // holds a terminal executable, which is recorded in DiscoveryNotes.
                if (!isExplicit)
                {
                    if (IsIgnoredAutoDiscovery(dir) || IsIgnoredAutoDiscovery(prog)) continue;
                    if (!HasTerminalExe(prog))
                    {
                        DiscoveryNotes.Add(dir + " (orphan AppData skipped; missing " + prog + ")");
                        continue;
                    }
                }
                if (HasMqlRoot(dir)) add(dir);
                try
                {
                    // A program folder with its own MQL root can hold experts too, so it is
                    // considered as a separate terminal.
                    if (prog.Length > 0 && HasMqlRoot(prog) && !IsIgnoredAutoDiscovery(prog))
                    {
                        Terminal origin = FromFolder(prog, running);
                        if (origin != null)
                        {
                            // The program folder keeps its running flag only if a portable process
                            // runs there. When the AppData folder is a real data root, a
                            // non-portable process belongs to that copy instead.
                            if (!running.Any(r => Same(r.Dir, prog) && r.Portable) && HasMqlRoot(dir)) origin.Running = false;
                            // Idle, uninstalled program folders under Program Files are not
                            // listed. They go to inactiveOrigins and are later reported as a note
                            // on their AppData copy or in DiscoveryNotes.
                            if (origin.Running || origin.Installed || !IsUnderProgramFiles(prog)) add(prog);
                            else inactiveOrigins.Add(prog);
                        }
                    }
                }
                catch { }
            }
        }
        if (Only == null)
        {
            foreach (string dir in RegistryInstallDirs())
            {
                // Registry entries are added only when they are outside Program Files. As a
                // result, the Program Files subfolders that RegistryInstallDirs returns are
                // filtered out here.
                if (!IsIgnoredAutoDiscovery(dir) && !IsUnderProgramFiles(dir) && HasMqlRoot(dir)) add(dir);
            }
            foreach (RunningProc r in running)
            {
                if (IsIgnoredAutoDiscovery(r.Dir)) continue;
                bool hasAppDataCopy = found.Any(t => t.AppData && Same(t.Program, r.Dir));
                // A non-portable process whose program folder already has an AppData entry is
                // represented by that entry. Otherwise its folder is tried as a data root, and
                // FromFolder drops it if it has no MQL root.
                if (r.Portable || !hasAppDataCopy) add(r.Dir);
            }
        }
        // Explicit folders are always added, after the automatic sources, and bypass the ignore
        // filters.
        foreach (string dir in explicitDirs) add(dir);
        foreach (string path in inactiveOrigins.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (found.Any(t => Same(t.Data, path))) continue;
            Terminal copy = found.FirstOrDefault(t => t.AppData && Same(t.Program, path));
            if (copy != null) copy.Also.Add(path + " (inactive portable copy)");
            else DiscoveryNotes.Add(path + " (inactive portable origin)");
        }
        if (Only == null)
        {
            // For each portable install (data equals program, outside AppData) that has AppData
            // copies pointing at it, one entry is kept. The choice is a single explicit copy; else
            // the portable one when explicit or running; else a running copy; else the installed,
            // then current, copy. The others become mirrors of the kept entry and are removed from
            // the list, so Install writes to all of them.
            foreach (Terminal portable in found.Where(t => !t.AppData && Same(t.Data, t.Program)).ToList())
            {
                List<Terminal> copies = found.Where(t => t.AppData && Same(t.Program, portable.Program)).ToList();
                if (copies.Count == 0) continue;
                // A running portable process belongs to the portable folder, so its copies lose
                // their running flag.
                if (portable.Running)
                {
                    foreach (Terminal c in copies) c.Running = false;
                }
                List<Terminal> explicitCopies = copies.Where(t => explicitNorm.Any(d => Same(d, t.Data))).ToList();
                bool portableExplicit = explicitNorm.Any(d => Same(d, portable.Data));
                Terminal keep;
                if (explicitCopies.Count == 1 && !portableExplicit)
                {
                    keep = explicitCopies[0];
                }
                else if (portableExplicit || portable.Running)
                {
                    keep = portable;
                }
                else
                {
                    Terminal runningCopy = copies.FirstOrDefault(c => c.Running);
                    // OrderByDescending on a bool puts true first. First cannot fail because
                    // copies is non-empty here.
                    keep = runningCopy ?? copies.OrderByDescending(t => t.Installed).ThenByDescending(t => t.Current).First();
                }
                foreach (Terminal copy in copies)
                {
                    if (ReferenceEquals(copy, keep)) continue;
                    if (!keep.Mirrors.Any(m => Same(m, copy.Data))) keep.Mirrors.Add(copy.Data);
                    keep.Also.Add(copy.Data + " (synced AppData)");
                    found.Remove(copy);
                }
                if (!ReferenceEquals(keep, portable))
                {
                    // A portable folder under Program Files is only noted on the kept entry. It is
                    // not mirrored, so installs do not write there.
                    bool synced = !IsUnderProgramFiles(portable.Data);
                    if (synced && !keep.Mirrors.Any(m => Same(m, portable.Data))) keep.Mirrors.Add(portable.Data);
                    keep.Also.Add(portable.Data + (synced ? " (synced portable)" : " (portable copy)"));
                    found.Remove(portable);
                }
                // The mirrors changed, so Current is recomputed with them included.
                RefreshInstallState(keep);
            }
        }
        // Merges any entries still sharing a data folder and concatenates their Also notes before
        // recomputing the flags.
        List<Terminal> result = new List<Terminal>();
        foreach (Terminal t in found)
        {
            Terminal existing = result.FirstOrDefault(u => Same(u.Data, t.Data));
            if (existing == null)
            {
                result.Add(t);
            }
            else
            {
                Merge(existing, t);
                existing.Also.AddRange(t.Also);
                RefreshInstallState(existing);
            }
        }
        // Display names that collide, ignoring case, get a suffix. It is the program folder's
        // parent name, or the data folder's leaf when the parent is missing or a Program Files
        // folder. A hint already contained in the name is not added again.
        foreach (var group in result.GroupBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1).ToList())
        {
            foreach (Terminal t in group)
            {
                string parent = Path.GetFileName(Path.GetDirectoryName(Norm(t.Program)));
                string hint = !string.IsNullOrEmpty(parent) && !parent.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase) ? parent : Path.GetFileName(Norm(t.Data));
                if (!string.IsNullOrEmpty(hint) && t.Name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) < 0)
                    t.Name = t.Name + " (" + hint + ")";
            }
        }
        return result.OrderByDescending(t => t.Running).ThenByDescending(t => t.Installed).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Example: an outdated, running terminal with a legacy chart reads "Installed · Update ·
    /// Legacy chart · Running" in English.
    /// </summary>
    public static string Status(Terminal t)
    {
        string s;
        if (t.Current) s = T("已安装最新", "Up to date");
        else if (t.Installed) s = T("已安装 · 可升级", "Installed · Update");
        else s = T("未安装", "Not installed");
        if (t.OtherCharts.Count > 0) s += T(" · 有旧程序图表", " · Legacy chart");
        if (!t.Running) return s;
        return s + T(" · 运行中", " · Running");
    }

    /// <summary>
    /// Writes to a .new file beside the target, creating the parent folder first. It then replaces
    /// the target, rereads it and compares every byte, throwing IOException on a mismatch. A .new
    /// file left by an earlier failure is overwritten.
    /// </summary>
    private static void WriteVerified(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".new";
        File.WriteAllBytes(tmp, bytes);
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
        if (!File.ReadAllBytes(path).SequenceEqual(bytes))
            throw new IOException(T("写入校验失败 ", "verification failed ") + path);
    }

    /// <summary>
    /// Appends a service block for XS_RuntimeTruthSvc to config\services.ini, unless that name
    /// already appears anywhere in the file. Existing content is kept, with trailing line breaks
    /// trimmed and one CRLF before the block. The file is written as UTF-16 LE with a BOM.
    /// </summary>
    private static void EnsureMt5ServiceIni(string dataDir)
    {
        string configDir = Path.Combine(dataDir, "config");
        Directory.CreateDirectory(configDir);
        string ini = Path.Combine(configDir, "services.ini");
        string existing = File.Exists(ini) ? ReadTextAutoEncoding(ini) : "";
        if (existing.IndexOf("XS_RuntimeTruthSvc", StringComparison.OrdinalIgnoreCase) >= 0) return;
        // The C# literal puts two backslash characters into the written path value.
        string block = string.Join("\r\n", new string[] { "<service>", "name=XS_RuntimeTruthSvc", "path=Services\\\\XS_RuntimeTruthSvc.ex5", "expertmode=1", "enabled=1", "<inputs>", "InpPollIntervalSec=5", "</inputs>", "</service>", "" });
        string trimmed = existing.TrimEnd('\r', '\n');
        string content = string.IsNullOrEmpty(trimmed) ? block : trimmed + "\r\n" + block;
        byte[] body = new UnicodeEncoding(false, true).GetBytes(content);
        WriteVerified(ini, Encoding.Unicode.GetPreamble().Concat(body).ToArray());
    }

    /// <summary>
    /// Backs up config\common.ini once to common.ini.xs.bak; an existing backup is never
    /// overwritten. It then sets Services under Common, enables Experts and WebRequest, and writes
    /// the site URL into WebRequestUrl only when that key is empty or missing. A missing ini starts
    /// from empty Common and Experts sections. The output is UTF-16 LE with a BOM and CRLF line
    /// endings.
    /// </summary>
    private static void EnsureCommonIniRuntime(string dataDir)
    {
        string configDir = Path.Combine(dataDir, "config");
        Directory.CreateDirectory(configDir);
        string ini = Path.Combine(configDir, "common.ini");
        string backup = ini + ".xs.bak";
        if (File.Exists(ini) && !File.Exists(backup))
        {
            try { File.Copy(ini, backup, false); } catch { }
        }
        string text = File.Exists(ini) ? ReadTextAutoEncoding(ini) : "[Common]\r\n[Experts]\r\n";
        List<string> lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // Finds the first matching section header, ignoring case, and ends the section at the next
        // header. A missing section is appended at the end, after a blank line. Inside a section,
        // the first key= line is replaced unless onlyIfEmpty is set and it already has a value. A
        // missing key is inserted just before the next header, or at the end of the file. Example:
        // with Experts followed by Charts, WebRequest=1 lands directly above the Charts header.
        Action<string, string, string, bool> setKey = (section, key, val, onlyIfEmpty) =>
        {
            int start = -1;
            int end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase))
                {
                    start = i;
                }
                else if (start >= 0 && line.StartsWith("[") && line.EndsWith("]"))
                {
                    end = i;
                    break;
                }
            }
            if (start < 0)
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + val);
                return;
            }
            for (int i = start + 1; i < end; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    string current = line.Substring(key.Length + 1).Trim();
                    if (!onlyIfEmpty || string.IsNullOrEmpty(current)) lines[i] = key + "=" + val;
                    return;
                }
            }
            lines.Insert(end, key + "=" + val);
        };
        setKey("Common", "Services", "4294967295", false);
        setKey("Experts", "Enabled", "1", false);
        setKey("Experts", "WebRequest", "1", false);
        setKey("Experts", "WebRequestUrl", OcSiteUrl, true);
        string content = string.Join("\r\n", lines.ToArray()).TrimEnd('\r', '\n') + "\r\n";
        var enc = new UnicodeEncoding(false, true);
        WriteVerified(ini, enc.GetPreamble().Concat(enc.GetBytes(content)).ToArray());
    }

    /// <summary>
    /// Writes the chosen specs into one data root; a null selection means the panel alone. For MQL5
    /// it writes every spec's binary, and the template when the panel is selected. It adds the
    /// service and its services.ini entry when an embedded service over 2048 bytes exists, then the
    /// common.ini settings. For MQL4 only the panel is written, and only when selected. Optional
    /// cleanup removes old panel builds and retired strategy files.
    /// </summary>
    private static void WriteIntoDataRoot(string dataDir, IEnumerable<StrategySpec> selected, bool cleanOld, string bearerToken, UnifiedProfileState profile)
    {
        List<StrategySpec> specs = selected != null ? selected.ToList() : Catalog.Where(x => x.IsOrderCanvas).ToList();
        bool withPanel = specs.Any(x => x.IsOrderCanvas);
        if (Directory.Exists(Path.Combine(dataDir, "MQL5")))
        {
            string mql = Path.Combine(dataDir, "MQL5");
            string experts = Path.Combine(mql, "Experts");
            string templates = Path.Combine(mql, "Profiles\\Templates");
            Directory.CreateDirectory(experts);
            Directory.CreateDirectory(templates);
            foreach (StrategySpec spec in specs)
            {
                byte[] bytes = ResolveAssetBytes(spec, bearerToken, profile, false);
                // A missing binary or one under 4096 bytes aborts with IOException before the
                // remaining specs and before common.ini, so earlier specs may already be written.
                if (bytes == null || bytes.Length < 4096)
                    throw new IOException(T("无法获取组件二进制: ", "Missing binary for ") + spec.FileName);
                WriteVerified(Path.Combine(experts, spec.FileName), bytes);
            }
            if (withPanel && Tpl != null) WriteVerified(Path.Combine(templates, "OrderCanvas.tpl"), Tpl);
            byte[] svc = TruthSvcEx5;
            if (svc != null && svc.Length > 2048)
            {
                string services = Path.Combine(mql, "Services");
                Directory.CreateDirectory(services);
                WriteVerified(Path.Combine(services, "XS_RuntimeTruthSvc.ex5"), svc);
                EnsureMt5ServiceIni(dataDir);
            }
            EnsureCommonIniRuntime(dataDir);
            if (cleanOld)
            {
                foreach (string f in Directory.GetFiles(experts, "OrderCanvas-*.ex5"))
                {
                    // Matches only names like OrderCanvas-1.x or OrderCanvas-v..., so other
                    // OrderCanvas-* files stay. Errors here propagate to Install, unlike in the
                    // retired-file loop.
                    if (Regex.IsMatch(Path.GetFileName(f), "^OrderCanvas-(1\\.\\d|v\\d)", RegexOptions.IgnoreCase)) File.Delete(f);
                }
                foreach (string name in RetiredXsFiles)
                {
                    string p = Path.Combine(experts, name);
                    if (File.Exists(p))
                    {
                        try { File.Delete(p); } catch { }
                    }
                }
            }
        }
        if (Directory.Exists(Path.Combine(dataDir, "MQL4")) && withPanel)
        {
            string mql = Path.Combine(dataDir, "MQL4");
            string experts = Path.Combine(mql, "Experts");
            // MT4 templates go into the data root's templates folder rather than under MQL4.
            string templates = Path.Combine(dataDir, "templates");
            Directory.CreateDirectory(experts);
            Directory.CreateDirectory(templates);
            byte[] ex4 = ResolveAssetBytes(specs.First(x => x.IsOrderCanvas), bearerToken, profile, true);
            // An MT4 binary that is missing or 4096 bytes or smaller is skipped without error,
            // unlike the MQL5 binaries.
            if (ex4 != null && ex4.Length > 4096) WriteVerified(Path.Combine(experts, "OrderCanvas.ex4"), ex4);
            if (Tpl != null) WriteVerified(Path.Combine(templates, "OrderCanvas.tpl"), Tpl);
            if (cleanOld)
            {
                foreach (string f in Directory.GetFiles(experts, "OrderCanvas-*.ex4"))
                {
                    if (Regex.IsMatch(Path.GetFileName(f), "^OrderCanvas-(1\\.\\d|v\\d)", RegexOptions.IgnoreCase)) File.Delete(f);
                }
            }
        }
    }

    /// <summary>
    /// Writes into the terminal's data root and then into every mirror outside Program Files, and
    /// refreshes the flags. Returns an empty string on success or a localised message on failure,
    /// and access denial also sets needsAdmin. The primary root is written first, so a failing
    /// mirror leaves it updated while the flags stay unrefreshed.
    /// </summary>
    public static string Install(Terminal t, IEnumerable<StrategySpec> selected, bool cleanOld, string bearerToken, UnifiedProfileState profile, out bool needsAdmin)
    {
        needsAdmin = false;
        try
        {
            WriteIntoDataRoot(t.Data, selected, cleanOld, bearerToken, profile);
            foreach (string m in t.Mirrors)
            {
                if (!IsUnderProgramFiles(m)) WriteIntoDataRoot(m, selected, cleanOld, bearerToken, profile);
            }
            RefreshInstallState(t);
            return "";
        }
        catch (UnauthorizedAccessException)
        {
            needsAdmin = true;
            return T("没有写入权限（需管理员授权）", "Permission denied (run as admin)");
        }
        catch (IOException ex)
        {
            return T("文件写入失败：", "File I/O error: ") + ex.Message;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Installs the catalog spec whose Code matches the preselect code, ignoring case. It falls
    /// back to the panel when no code is built in or the code matches nothing. This overload passes
    /// an empty bearer token and no profile.
    /// </summary>
    public static string Install(Terminal t, bool cleanOld, out bool needsAdmin)
    {
        string code = BuildPreselectCode();
        var specs = new List<StrategySpec>();
        if (!string.IsNullOrEmpty(code))
        {
            StrategySpec spec = Catalog.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
            if (spec != null) specs.Add(spec);
        }
        if (specs.Count == 0) specs.AddRange(Catalog.Where(x => x.IsOrderCanvas));
        return Install(t, specs, cleanOld, "", null, out needsAdmin);
    }

    /// <summary>
    /// True when the current Windows identity is in the built-in Administrators role; errors give
    /// false.
    /// </summary>
    public static bool IsAdmin()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a snapshot from the terminal's MQL Files folder. Each xs_ea_state_*.json file gives a
    /// slot record. The truth JSON overrides account and server and supplies balances, connection
    /// state and a chart list. Listed charts become LoadedEas, borrowing Magic from a matching
    /// slot; without any listed chart the slots are used directly. FreshLabel reflects the age of
    /// updatedAtEpoch.
    /// </summary>
    public static LocalRuntimeSnap ReadLocalRuntime(Terminal t)
    {
        LocalRuntimeSnap snap = new LocalRuntimeSnap { Platform = t.IsMt4 ? "MT4" : "MT5", AccountId = t.Login, Server = t.Server };
        string files = Path.Combine(t.Data, t.IsMt4 ? "MQL4\\Files" : "MQL5\\Files");
        if (!Directory.Exists(files)) return snap;
        var slots = new List<EaSlotStatus>();
        try
        {
            foreach (string f in Directory.GetFiles(files, "xs_ea_state_*.json"))
            {
                Dictionary<string, object> dict = JsonUtil.ParseDict(ReadTextAutoEncoding(f));
                if (dict != null)
                {
                    slots.Add(new EaSlotStatus
                    {
                        ChartId = JsonUtil.Long(dict, "chartId", 0L),
                        Symbol = JsonUtil.Str(dict, "symbol", ""),
                        Timeframe = JsonUtil.Str(dict, "timeframe", ""),
                        Expert = JsonUtil.Str(dict, "eaName", ""),
                        Magic = JsonUtil.Str(dict, "magic", "")
                    });
                }
            }
        }
        catch { }
        string truth = Path.Combine(files, "xs_runtime_truth.json");
        if (File.Exists(truth))
        {
            Dictionary<string, object> dict = JsonUtil.ParseDict(ReadTextAutoEncoding(truth));
            if (dict != null)
            {
                snap.HasTruthFile = true;
                string account = Regex.Replace(JsonUtil.Str(dict, "accountId", ""), "\\D+", "");
                if (!string.IsNullOrEmpty(account)) snap.AccountId = account;
                string server = JsonUtil.Str(dict, "server", "");
                if (!string.IsNullOrEmpty(server)) snap.Server = server;
                snap.Currency = JsonUtil.Str(dict, "currency", "USD");
                snap.Balance = JsonUtil.Double(dict, "balance", 0d);
                snap.Equity = JsonUtil.Double(dict, "equity", 0d);
                // When floatingPnl is missing it is derived: equity 1050.3 and balance 1000 give
                // 50.3.
                snap.FloatingPnl = dict.ContainsKey("floatingPnl") ? JsonUtil.Double(dict, "floatingPnl", 0d) : Math.Round(snap.Equity - snap.Balance, 2);
                snap.OpenPositionsCount = JsonUtil.Int(dict, "openPositionsCount", 0);
                // Connected defaults to whether the terminal process was seen running.
                snap.Connected = JsonUtil.Bool(dict, "connected", t.Running);
                snap.TradeAllowed = JsonUtil.Bool(dict, "tradeAllowed", true);
                snap.UpdatedAtEpoch = JsonUtil.Long(dict, "updatedAtEpoch", 0L);
                object[] charts = JsonUtil.AsArr(dict.ContainsKey("charts") ? dict["charts"] : null);
                if (charts != null)
                {
                    foreach (object item in charts)
                    {
                        Dictionary<string, object> chart = JsonUtil.AsDict(item);
                        if (chart == null) continue;
                        string expert = JsonUtil.Str(chart, "expert", "");
                        string sym = JsonUtil.Str(chart, "symbol", "");
                        string tf = JsonUtil.Str(chart, "timeframe", "");
                        long cid = JsonUtil.Long(chart, "chartId", 0L);
                        if (string.IsNullOrEmpty(expert)) continue;
                        // A positive chart id can match by id, but any slot with the same symbol
                        // and timeframe also matches, and FirstOrDefault takes the first slot in
                        // file order.
                        EaSlotStatus slot = slots.FirstOrDefault(x => (cid > 0L && x.ChartId == cid) || (x.Symbol == sym && x.Timeframe == tf));
                        snap.LoadedEas.Add(new EaSlotStatus { ChartId = cid, Symbol = sym, Timeframe = tf, Expert = expert, Magic = slot != null ? slot.Magic : "" });
                    }
                }
            }
        }
        if (snap.LoadedEas.Count == 0 && slots.Count > 0) snap.LoadedEas.AddRange(slots);
        // Current time in whole seconds since 1970-01-01 UTC.
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        if (snap.HasTruthFile && snap.UpdatedAtEpoch > 0L)
        {
            long age = Math.Max(0L, now - snap.UpdatedAtEpoch);
            // Example: 30 seconds old shows Live, 120 seconds shows "120s ago" and 301 seconds
            // shows Stale. A timestamp in the future counts as age 0.
            snap.FreshLabel = age <= 45L ? T("实时在线", "Live") : age <= 300L ? string.Format(T("{0}s 前", "{0}s ago"), age) : T("待MT刷新", "Stale");
        }
        else
        {
            // Without a usable truth file, a running terminal prompts for the service to be
            // started, and a stopped one shows Offline.
            snap.FreshLabel = t.Running ? T("待启 TruthSvc", "Start Service") : T("终端未运行", "Offline");
        }
        return snap;
    }

    /// <summary>
    /// Collects the data roots and mirrors of scanned terminals, plus folders listed in the shared
    /// marker file. For each MQL5 or MQL4 home it first moves a pending clipboard.txt to the
    /// clipboard. Then, if the local or shared marker exists, it copies the staged binary (local
    /// before shared, at least 65536 bytes) over the expert and any Market copy. It writes
    /// update-applied.txt and deletes the local marker. The shared marker is deleted only when
    /// something changed and nothing failed.
    /// </summary>
    public static void ApplyStagedOnce()
    {
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string marker = Path.Combine(appData, "MetaQuotes", "Terminal", "Common", "Files", "OrderCanvas", "update-staged.txt");
            var terminals = Scan(null);
            var dataRoots = new List<string>();
            foreach (var t in terminals)
            {
                dataRoots.Add(t.Data);
                foreach (string m in t.Mirrors) dataRoots.Add(m);
            }
            if (File.Exists(marker))
            {
                try
                {
                    foreach (string ln in File.ReadAllLines(marker))
                    {
                        string p = ln.Trim();
                        // Lines of three characters or fewer are skipped, which drops blanks and
                        // bare drive roots such as C:\.
                        if (p.Length <= 3 || !Directory.Exists(p)) continue;
                        if (dataRoots.Any(r => Same(r, p))) continue;
                        dataRoots.Add(p);
                    }
                }
                catch { }
            }
            bool changed = false, failed = false;
            // Distinct ignores case but no other spelling difference. Marker lines already
            // matching a known root by Same were skipped above.
            foreach (string data in dataRoots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string sub in new[] { "MQL5", "MQL4" })
                {
                    string home = Path.Combine(data, sub);
                    if (!Directory.Exists(home)) continue;
                    string clip = Path.Combine(home, "Files", "OrderCanvas", "clipboard.txt");
                    if (File.Exists(clip))
                    {
                        try
                        {
                            string text = File.ReadAllText(clip, Encoding.UTF8).Trim();
                            // Clipboard.SetText requires an STA thread. If it throws, the delete
                            // is skipped and the file stays for a later run.
                            if (text.Length > 0) Clipboard.SetText(text);
                            File.Delete(clip);
                        }
                        catch { }
                    }
                    string ext = sub == "MQL5" ? ".ex5" : ".ex4";
                    string stagedMark = Path.Combine(home, "Files", "OrderCanvas", "update-staged.txt");
                    string localStaged = Path.Combine(home, "Files", "OrderCanvas", "OrderCanvas" + ext);
                    string commonStaged = Path.Combine(appData, "MetaQuotes", "Terminal", "Common", "Files", "OrderCanvas", "OrderCanvas" + ext);
                    if (!File.Exists(stagedMark) && !File.Exists(marker)) continue;
                    string staged = File.Exists(localStaged) ? localStaged : (File.Exists(commonStaged) ? commonStaged : null);
                    if (staged == null) continue;
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(staged);
                        // A staged file under 65536 bytes is ignored without counting as a
                        // failure.
                        if (bytes.Length < 65536) continue;
                        string expert = Path.Combine(home, "Experts", "OrderCanvas" + ext);
                        WriteVerified(expert, bytes);
                        string marketCache = Path.Combine(home, sub == "MQL5" ? "Experts\\Market\\OrderCanvas Trade Panel.ex5" : "Experts\\Market\\OrderCanvas Trade Panel MT4.ex4");
                        if (File.Exists(marketCache)) { try { WriteVerified(marketCache, bytes); } catch { } }
                        string done = Path.Combine(home, "Files", "OrderCanvas", "update-applied.txt");
                        Directory.CreateDirectory(Path.GetDirectoryName(done));
                        File.WriteAllText(done, "ok\r\n", Encoding.ASCII);
                        if (File.Exists(stagedMark))
                        {
                            try { File.Delete(stagedMark); } catch { }
                        }
                        changed = true;
                    }
                    catch { failed = true; }
                }
            }
            if (changed && !failed)
            {
                if (File.Exists(marker))
                {
                    try { File.Delete(marker); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the running executable to OrderCanvas-Updater.exe under local AppData, unless it
    /// already runs from there. It then starts that copy hidden with --watch-updates, unless
    /// another process with that name is already running. When the copy fails, an existing older
    /// copy is still started. All errors are swallowed.
    /// </summary>
    public static void RegisterAutoUpdater()
    {
        try
        {
            string app = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string src = System.Windows.Forms.Application.ExecutablePath;
            string updaterDir = Path.Combine(app, "OrderCanvas");
            Directory.CreateDirectory(updaterDir);
            string exe = Path.Combine(updaterDir, "OrderCanvas-Updater.exe");
            if (!Same(src, exe))
            {
                try { File.Copy(src, exe, true); } catch { }
            }
            if (!File.Exists(exe)) return;
            foreach (Process p in Process.GetProcessesByName("OrderCanvas-Updater"))
            {
                try
                {
                    // Any other process with the updater name ends the method without starting a
                    // second instance; this process's own entry is ignored.
                    if (p.Id != Process.GetCurrentProcess().Id) return;
                }
                catch { }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }
            Process.Start(new ProcessStartInfo(exe, "--watch-updates") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch { }
    }

}
