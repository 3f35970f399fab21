/*
 * Persists the signed-in session and the hub's preferences in a per-user local application data
 * folder, and switches a per-user Run registry value for start at login. The session is stored as
 * JSON encrypted with Windows DPAPI for the current user plus a fixed entropy array, so
 * LoadSession can only read it back under the same Windows account with the same entropy bytes.
 * Preferences are plain UTF-8 JSON. Every method swallows exceptions: saves fail silently, loads
 * fall back to null or a default HubPrefs, and the registry probe reports false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

internal static class SessionVault
{
    /// <summary>
    /// Extra entropy mixed into both Protect and Unprotect; changing these bytes makes every
    /// existing session file unreadable, and LoadSession then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PrisaFenOrderCanvasHub.DPAPI.v1");

    /// <summary>
    /// Public base folder for both stored files, rebuilt on every access rather than cached.
    /// </summary>
    public static string StoreDir
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrderCanvasPrisaFenHub");
        }
    }

    private static string SessionFile { get { return Path.Combine(StoreDir, "session.dpapi"); } }
    private static string PrefsFile { get { return Path.Combine(StoreDir, "hub_prefs.json"); } }
    private const string RunRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "PrisaFenOrderCanvasHub";

    public static void SaveSession(SessionData s)
    {
        try
        {
            Directory.CreateDirectory(StoreDir);
            // A null session or an empty token means sign-out: the stored file is removed instead
            // of overwritten, so a later LoadSession returns null.
            if (s == null || string.IsNullOrEmpty(s.SessionToken))
            {
                if (File.Exists(SessionFile)) File.Delete(SessionFile);
                return;
            }
            // Missing optional fields are stored as empty strings; savedAtUtc is stamped here in
            // round-trip "o" format and is not taken from the SessionData passed in.
            Dictionary<string, object> d = new Dictionary<string, object> {
                { "sessionToken", s.SessionToken },
                { "userId", s.UserId ?? "" },
                { "email", s.Email ?? "" },
                { "tgId", s.TgId ?? "" },
                { "tgUsername", s.TgUsername ?? "" },
                { "savedAtUtc", DateTime.UtcNow.ToString("o") }
            };
            string plain = JsonUtil.Stringify(d);
            byte[] raw = Encoding.UTF8.GetBytes(plain);
            byte[] prot = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            // The bytes go to a side file first, so a failure while writing them leaves the
            // previous session file untouched.
            string tmp = SessionFile + ".tmp";
            File.WriteAllBytes(tmp, prot);
            if (File.Exists(SessionFile)) File.Delete(SessionFile);
            File.Move(tmp, SessionFile);
        }
        catch { }
    }

    public static SessionData LoadSession()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            byte[] prot = File.ReadAllBytes(SessionFile);
            // Throws when the file was protected under another Windows user or with other entropy;
            // the catch turns that into null, the same result as a missing file.
            byte[] raw = ProtectedData.Unprotect(prot, Entropy, DataProtectionScope.CurrentUser);
            string txt = Encoding.UTF8.GetString(raw);
            Dictionary<string, object> d = JsonUtil.ParseDict(txt);
            if (d == null) return null;
            string token = JsonUtil.Str(d, "sessionToken", "");
            // A stored record without a token counts as no session at all.
            if (string.IsNullOrEmpty(token)) return null;
            return new SessionData {
                SessionToken = token,
                UserId = JsonUtil.Str(d, "userId", ""),
                Email = JsonUtil.Str(d, "email", ""),
                TgId = JsonUtil.Str(d, "tgId", ""),
                TgUsername = JsonUtil.Str(d, "tgUsername", ""),
                SavedAtUtc = JsonUtil.Str(d, "savedAtUtc", "")
            };
        }
        catch { return null; }
    }

    public static HubPrefs LoadPrefs()
    {
        // Starts from HubPrefs defaults; if anything below throws, the object is still returned
        // with whatever fields were already read.
        HubPrefs p = new HubPrefs();
        try
        {
            if (!File.Exists(PrefsFile)) return p;
            string txt = File.ReadAllText(PrefsFile, Encoding.UTF8);
            Dictionary<string, object> d = JsonUtil.ParseDict(txt);
            if (d == null) return p;
            p.Lang = JsonUtil.Str(d, "lang", "");
            // Booleans are only assigned when the key is present, so absent keys keep the HubPrefs
            // defaults.
            if (d.ContainsKey("monitorEnabled")) p.MonitorEnabled = JsonUtil.Bool(d, "monitorEnabled", true);
            if (d.ContainsKey("cleanOld")) p.CleanOld = JsonUtil.Bool(d, "cleanOld", false);
            object[] dirs = JsonUtil.AsArr(d.ContainsKey("monitoredDirs") ? d["monitoredDirs"] : null);
            if (dirs != null) {
                // Each entry is converted to a string and empty ones are dropped; entries are
                // appended to the list HubPrefs already holds.
                foreach (object o in dirs) { string s = Convert.ToString(o); if (!string.IsNullOrEmpty(s)) p.MonitoredDirs.Add(s); }
            }
            object[] mf = JsonUtil.AsArr(d.ContainsKey("manualFolders") ? d["manualFolders"] : null);
            if (mf != null) {
                foreach (object o in mf) { string s = Convert.ToString(o); if (!string.IsNullOrEmpty(s)) p.ManualFolders.Add(s); }
            }
            object[] sel = JsonUtil.AsArr(d.ContainsKey("selectedProducts") ? d["selectedProducts"] : null);
            if (sel != null) {
                foreach (object o in sel) { string s = Convert.ToString(o); if (!string.IsNullOrEmpty(s)) p.SelectedProducts.Add(s); }
            }
        }
        catch { }
        return p;
    }

    public static void SavePrefs(HubPrefs p)
    {
        try
        {
            Directory.CreateDirectory(StoreDir);
            Dictionary<string, object> d = new Dictionary<string, object> {
                { "lang", p.Lang ?? "" },
                { "monitorEnabled", p.MonitorEnabled },
                { "cleanOld", p.CleanOld },
                { "monitoredDirs", p.MonitoredDirs.ToArray() },
                { "manualFolders", p.ManualFolders.ToArray() },
                { "selectedProducts", p.SelectedProducts.ToArray() }
            };
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(PrefsFile, JsonUtil.Stringify(d), new UTF8Encoding(false));
        }
        catch { }
    }

    public static bool IsAutoStartEnabled()
    {
        try
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunRegPath, false)) {
                if (rk == null) return false;
                // Only the presence of the value is checked, not whether it points at the current
                // executable.
                return rk.GetValue(RunValueName) != null;
            }
        }
        catch { return false; }
    }

    public static void SetAutoStart(bool enable)
    {
        try
        {
            // Opens the Run key writable, creating it when absent. Enabling stores the quoted
            // executable path plus a --tray argument, the quotes keeping a path with spaces as one
            // argument; disabling deletes the value only when it exists.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunRegPath, true) ?? Registry.CurrentUser.CreateSubKey(RunRegPath)) {
                if (rk == null) return;
                if (enable) rk.SetValue(RunValueName, "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --tray");
                else if (rk.GetValue(RunValueName) != null) rk.DeleteValue(RunValueName, false);
            }
        }
        catch { }
    }
}
