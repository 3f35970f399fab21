/*
 * Wraps the HTTP calls the hub makes to two web hosts: email-code sign-in, generic JSON requests,
 * file downloads and a combined profile fetch. Request is the common path: it sends an optional
 * bearer token and JSON body and returns an ApiResp whose StatusCode is the HTTP status, or 0 when
 * no response arrived, with error fields taken from the error body. Sign-in is two steps,
 * SendEmailCode then VerifyEmailCode, both tagged with HostHash. FetchFullProfile merges the first
 * host's account data with the second host's buyer session into one UnifiedProfileState, and
 * FriendlyApiError turns an ApiResp into bilingual text via Core.T.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class UnifiedApi
{
    /// <summary>
    /// OcBase serves sign-in and the account endpoint; XsBase serves the buyer endpoints and
    /// prefixes relative download paths.
    /// </summary>
    public const string OcBase = "https://portal.example";
    public const string XsBase = "https://store.portal.example";

    /// <summary>
    /// Runs once before the class is first used and sets the protocols process-wide, since
    /// ServicePointManager is global to HttpWebRequest; a failure to set them is ignored.
    /// </summary>
    static UnifiedApi() { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { } }

    public static string NormalizeEmailInput(string raw)
    {
        string t = (raw ?? "").Trim();
        // Input of 5 to 12 digits only gets a fixed mail domain appended, so a trimmed "12345"
        // becomes "12345" followed by that domain; lowercasing comes after, making mixed-case
        // input compare equal.
        if (Regex.IsMatch(t, "^\\d{5,12}$")) t += "@qq.com";
        return t.ToLowerInvariant();
    }

    /// <summary>
    /// SHA-256 of machine name, OS version string and user name joined by "|", cut to the first 8
    /// bytes as 16 lowercase hex characters; it changes when any of the three changes.
    /// </summary>
    public static string HostHash()
    {
        try
        {
            string seed = (Environment.MachineName ?? "") + "|" + Environment.OSVersion.VersionString + "|" + (Environment.UserName ?? "");
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
        catch { return "win-host-00000000"; }
    }

    /// <summary>
    /// Asks the portal to mail a 6-digit code to the address. A 200 response carries the
    /// "challengeId" that VerifyEmailCode needs; a bad address gives a 400 "invalid_email".
    /// </summary>
    public static ApiResp SendEmailCode(string email)
    {
        // The address is normalized here, so callers may pass raw user input.
        return Request("POST", OcBase + "/api/unified/v1/auth/email/send", null, new Dictionary<string, object> {
            { "email", NormalizeEmailInput(email) }, { "hostHash", HostHash() } });
    }

    /// <summary>
    /// Trades the challenge and the mailed code for a session. session stays null unless the
    /// portal answered 200 with a token; otherwise the response carries the error code.
    /// </summary>
    public static ApiResp VerifyEmailCode(string challengeId, string code, out SessionData session)
    {
        ApiResp r = Request("POST", OcBase + "/api/unified/v1/auth/email/verify", null, new Dictionary<string, object> {
            { "challengeId", challengeId ?? "" }, { "code", (code ?? "").Trim() }, { "hostHash", HostHash() } });
        session = null;
        string token = JsonUtil.Str(r.Dict, "sessionToken", "");
        // A 200 without a token is returned just like a failure, leaving session null.
        if (r.StatusCode != 200 || string.IsNullOrEmpty(token)) return r;
        // Identity fields come from the nested "user" object; SavedAtUtc stays unset here and is
        // stamped later by SaveSession.
        Dictionary<string, object> u = JsonUtil.AsDict(r.Dict.ContainsKey("user") ? r.Dict["user"] : null);
        session = new SessionData {
            SessionToken = token,
            UserId = JsonUtil.Str(u, "userId", ""),
            Email = JsonUtil.Str(u, "email", ""),
            TgId = JsonUtil.Str(u, "tgId", ""),
            TgUsername = JsonUtil.Str(u, "tgUsername", "")
        };
        return r;
    }

    /// <summary>
    /// Never throws: transport failures and HTTP error statuses both come back as an ApiResp.
    /// timeoutMs bounds both the connection and each read or write.
    /// </summary>
    public static ApiResp Request(string method, string url, string bearerToken, object jsonBody, int timeoutMs = 15000)
    {
        ApiResp result = new ApiResp();
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Accept = "application/json";
            req.UserAgent = "PrisaFen-OrderCanvas-Hub/4.0";
            if (!string.IsNullOrEmpty(bearerToken))
                req.Headers["Authorization"] = "Bearer " + bearerToken;
            // A body is sent only for non-GET methods; a POST without a body sends an explicit
            // Content-Length of 0.
            if (jsonBody != null && method != "GET")
            {
                string js = JsonUtil.Stringify(jsonBody);
                byte[] b = Encoding.UTF8.GetBytes(js);
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = b.Length;
                using (Stream st = req.GetRequestStream()) { st.Write(b, 0, b.Length); }
            }
            else if (method == "POST")
                req.ContentLength = 0;

            // HttpWebRequest throws WebException for 4xx and 5xx statuses, so this path only sees
            // successful statuses and leaves the error fields empty.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream st = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(st, Encoding.UTF8))
            {
                result.StatusCode = (int)resp.StatusCode;
                result.RawBody = sr.ReadToEnd();
                result.Dict = JsonUtil.ParseDict(result.RawBody);
            }
        }
        catch (WebException wex)
        {
            // Error statuses arrive with the response attached; its body is read so the server's
            // JSON error details are kept.
            HttpWebResponse errResp = wex.Response as HttpWebResponse;
            if (errResp != null)
            {
                result.StatusCode = (int)errResp.StatusCode;
                try {
                    using (StreamReader sr = new StreamReader(errResp.GetResponseStream(), Encoding.UTF8))
                        result.RawBody = sr.ReadToEnd();
                    result.Dict = JsonUtil.ParseDict(result.RawBody);
                } catch { }
                // ErrorCode prefers "error" then "code"; ErrorMessage prefers "message" and falls
                // back to the code, so a body {"error":"seats_full"} sets both fields to
                // "seats_full".
                result.ErrorCode = JsonUtil.Str(result.Dict, "error", "");
                if (string.IsNullOrEmpty(result.ErrorCode)) result.ErrorCode = JsonUtil.Str(result.Dict, "code", "");
                result.ErrorMessage = JsonUtil.Str(result.Dict, "message", "");
                if (string.IsNullOrEmpty(result.ErrorMessage)) result.ErrorMessage = result.ErrorCode;
            }
            else { result.StatusCode = 0; result.ErrorMessage = wex.Message; }
        }
        catch (Exception ex) { result.StatusCode = 0; result.ErrorMessage = ex.Message; }
        return result;
    }

    /// <summary>
    /// Loads the whole body into memory with 45-second timeouts. A non-200 status, a missing stream
    /// and any exception all return the same null, so callers cannot tell them apart.
    /// </summary>
    public static byte[] DownloadBytes(string url, string bearerToken = "")
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 45000;
            req.ReadWriteTimeout = 45000;
            req.UserAgent = "PrisaFen-OrderCanvas-Hub/4.0";
            if (!string.IsNullOrEmpty(bearerToken)) req.Headers["Authorization"] = "Bearer " + bearerToken;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream st = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream()) {
                if (resp.StatusCode != HttpStatusCode.OK || st == null) return null;
                st.CopyTo(ms);
                return ms.ToArray();
            }
        }
        catch { return null; }
    }

    public static string FriendlyApiError(ApiResp r)
    {
        // A null response gets the generic network text.
        if (r == null) return Core.T("网络请求失败", "Network error");
        // Known error codes are matched case-insensitively and checked before the status.
        string code = (r.ErrorCode ?? "").ToLowerInvariant();
        if (code == "invalid_code") return Core.T("验证码错误，请检查 6 位数字", "Invalid 6-digit verification code");
        if (code == "invalid_challenge" || code == "challenge_expired" || code == "expired") return Core.T("验证码或会话已过期，请重新获取", "Verification code expired, please resend");
        if (code == "seats_full") return Core.T("该授权席位已满，请在网页端释放旧席位或升级套餐", "Seat limit reached; unbind a seat or upgrade on web");
        if (code == "login_bound_to_other_account") return Core.T("该 MT 账号已被其他通行证占用", "MT account already bound to another user");
        if (code == "protected_internal_account_forbidden") return Core.T("安全拦截：不可上报内部受保护自营账号", "Blocked: internal protected account");
        // A 401 maps to the sign-in-again text even when the body carried no code.
        if (code == "unauthorized" || r.StatusCode == 401) return Core.T("登录已过期，请重新登录通行证", "Session expired; please sign in again");
        // Otherwise the server message is shown, and "HTTP <status>" only when no message is set.
        if (!string.IsNullOrEmpty(r.ErrorMessage)) return r.ErrorMessage;
        return string.Format("HTTP {0}", r.StatusCode);
    }

    /// <summary>
    /// Makes up to three requests, and each source fills fields on its own, so Authenticated is
    /// true if either host accepts the token. A null or empty token returns an empty state without
    /// any network call.
    /// </summary>
    public static UnifiedProfileState FetchFullProfile(string token, ref SessionData session)
    {
        UnifiedProfileState st = new UnifiedProfileState();
        if (string.IsNullOrEmpty(token)) return st;

        ApiResp me = Request("GET", OcBase + "/api/unified/v1/me", token, null, 12000);
        // "ok" defaults to true, so a 200 body that lacks the field still counts as success.
        if (me.StatusCode == 200 && me.Dict != null && JsonUtil.Bool(me.Dict, "ok", true))
        {
            st.Authenticated = true;
            Dictionary<string, object> u = JsonUtil.AsDict(me.Dict.ContainsKey("user") ? me.Dict["user"] : null);
            if (u != null)
            {
                st.UserId = JsonUtil.Str(u, "userId", "");
                st.Email = JsonUtil.Str(u, "email", "");
                st.TgId = JsonUtil.Str(u, "tgId", "");
                st.TgUsername = JsonUtil.Str(u, "tgUsername", "");
            }
            // The top-level balance wins, with the user object's value as the fallback.
            st.WalletCents = JsonUtil.Long(me.Dict, "walletBalanceCents", u != null ? JsonUtil.Long(u, "walletBalanceCents", 0) : 0);
            st.WalletUsd = JsonUtil.Str(me.Dict, "walletBalanceUsd", u != null ? JsonUtil.Str(u, "walletBalanceUsd", "0.00") : "0.00");
            // When the dollar string is empty it is derived from cents in invariant culture: 1234
            // cents gives "12.34".
            if (string.IsNullOrEmpty(st.WalletUsd)) st.WalletUsd = (st.WalletCents / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

            object[] mt = JsonUtil.AsArr(me.Dict.ContainsKey("mtAccounts") ? me.Dict["mtAccounts"] : null);
            if (mt != null)
            {
                foreach (object o in mt)
                {
                    Dictionary<string, object> m = JsonUtil.AsDict(o);
                    if (m == null) continue;
                    st.OcMtAccounts.Add(new MtAccountSeat {
                        Login = JsonUtil.Str(m, "login", ""),
                        DisplayName = JsonUtil.Str(m, "displayName", ""),
                        Plan = JsonUtil.Str(m, "plan", ""),
                        Expiry = JsonUtil.Str(m, "expiry", ""),
                        Status = JsonUtil.Str(m, "status", "")
                    });
                }
            }
            object[] txs = JsonUtil.AsArr(me.Dict.ContainsKey("transactions") ? me.Dict["transactions"] : null);
            if (txs != null)
            {
                foreach (object o in txs)
                {
                    Dictionary<string, object> t = JsonUtil.AsDict(o);
                    if (t == null) continue;
                    st.Transactions.Add(new WalletTxItem {
                        Type = JsonUtil.Str(t, "type", ""),
                        AmountUsd = JsonUtil.Str(t, "amountUsd", "0.00"),
                        Note = JsonUtil.Str(t, "note", ""),
                        CreatedAt = JsonUtil.Str(t, "createdAt", "")
                    });
                }
            }
            // Updates the caller's session in place: UserId is overwritten even with an empty
            // value, while email and Telegram fields are only replaced by non-empty ones.
            if (session != null)
            {
                session.UserId = st.UserId;
                if (!string.IsNullOrEmpty(st.Email)) session.Email = st.Email;
                if (!string.IsNullOrEmpty(st.TgId)) session.TgId = st.TgId;
                if (!string.IsNullOrEmpty(st.TgUsername)) session.TgUsername = st.TgUsername;
            }
        }

        // The buyer session endpoint is tried first and any non-200 falls back to the entitlements
        // endpoint; only the response finally held is parsed.
        ApiResp sessR = Request("GET", XsBase + "/api/public/buyer/session", token, null, 12000);
        if (sessR.StatusCode != 200)
            sessR = Request("GET", XsBase + "/api/v1/buyer/entitlements", token, null, 12000);
        if (sessR.StatusCode == 200 && sessR.Dict != null)
        {
            // The payload may sit inside a "data" object or be the top-level object itself.
            Dictionary<string, object> data = JsonUtil.AsDict(sessR.Dict.ContainsKey("data") ? sessR.Dict["data"] : null) ?? sessR.Dict;
            // Store data is used only when it reports authenticated as true.
            if (JsonUtil.Bool(data, "authenticated", false))
            {
                st.Authenticated = true;
                Dictionary<string, object> u2 = JsonUtil.AsDict(data.ContainsKey("user") ? data["user"] : null);
                if (u2 != null)
                {
                    // Store values only fill gaps left by the account endpoint; the user id
                    // prefers "unifiedUserId" over "id".
                    if (string.IsNullOrEmpty(st.UserId)) st.UserId = JsonUtil.Str(u2, "unifiedUserId", JsonUtil.Str(u2, "id", ""));
                    if (string.IsNullOrEmpty(st.Email)) st.Email = JsonUtil.Str(u2, "email", "");
                    if (string.IsNullOrEmpty(st.TgId)) st.TgId = JsonUtil.Str(u2, "telegramId", "");
                }
                // The store wallet replaces the balance only while it still reads exactly "0.00".
                if (st.WalletUsd == "0.00" && data.ContainsKey("wallet"))
                {
                    Dictionary<string, object> w = JsonUtil.AsDict(data["wallet"]);
                    if (w != null) { string x = JsonUtil.Str(w, "balanceUsd", ""); if (!string.IsNullOrEmpty(x)) st.WalletUsd = x; }
                }
                object[] lics = JsonUtil.AsArr(data.ContainsKey("licenses") ? data["licenses"] : null);
                if (lics != null)
                {
                    foreach (object o in lics)
                    {
                        Dictionary<string, object> l = JsonUtil.AsDict(o);
                        if (l == null) continue;
                        UserLicenseItem it = new UserLicenseItem {
                            Id = JsonUtil.Str(l, "id", ""),
                            PlanLabel = JsonUtil.Str(l, "planLabel", ""),
                            State = JsonUtil.Str(l, "state", ""),
                            ExpiryDisplay = JsonUtil.Str(l, "expiryDisplay", ""),
                            DaysLeft = JsonUtil.Int(l, "daysLeft", 0),
                            MaxSeats = JsonUtil.Int(l, "maxSeats", 0),
                            UsedSeats = JsonUtil.Int(l, "usedSeats", 0)
                        };
                        object[] codes = JsonUtil.AsArr(l.ContainsKey("strategyCodes") ? l["strategyCodes"] : null);
                        if (codes != null) foreach (object c in codes) { string cs = Convert.ToString(c); if (!string.IsNullOrEmpty(cs)) it.StrategyCodes.Add(cs); }
                        object[] bind = JsonUtil.AsArr(l.ContainsKey("bindings") ? l["bindings"] : null);
                        if (bind != null) foreach (object b in bind) {
                            Dictionary<string, object> bd = JsonUtil.AsDict(b); if (bd == null) continue;
                            string ln = JsonUtil.Str(bd, "login", ""); if (!string.IsNullOrEmpty(ln)) it.BoundLogins.Add(ln);
                        }
                        Dictionary<string, object> dl = JsonUtil.AsDict(l.ContainsKey("downloads") ? l["downloads"] : null);
                        if (dl != null) {
                            object[] fl = JsonUtil.AsArr(dl.ContainsKey("files") ? dl["files"] : null);
                            if (fl != null) foreach (object f in fl) {
                                Dictionary<string, object> fd = JsonUtil.AsDict(f); if (fd == null) continue;
                                string code = JsonUtil.Str(fd, "code", "");
                                string abs = JsonUtil.Str(fd, "ex5Url", "");
                                // A relative URL starting with "/" is made absolute against
                                // XsBase, so "/files/a.ex5" becomes XsBase followed by that path.
                                if (!string.IsNullOrEmpty(abs) && abs.StartsWith("/")) abs = XsBase + abs;
                                // An entry needs both a code and a URL. Both maps are keyed by
                                // code, so when two licenses list the same code, the later
                                // license's URL wins in DynamicEx5Urls.
                                if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(abs)) {
                                    it.RemoteEx5ByCode[code] = abs;
                                    st.DynamicEx5Urls[code] = abs;
                                }
                            }
                        }
                        st.XsLicenses.Add(it);
                    }
                }
            }
        }
        return st;
    }
}
