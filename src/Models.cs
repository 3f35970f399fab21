using System.Collections.Generic;

/// <summary>
/// One product of the catalogue: the panel or a strategy expert, with its file name, its place
/// under the data folder and where to download it.
/// </summary>
internal class StrategySpec
{
    public string Code { get; set; }
    public string TitleZh { get; set; }
    public string TitleEn { get; set; }
    public string ResourceId { get; set; }
    public string FileName { get; set; }
    public string RelPath { get; set; }
    public string RemoteUrl { get; set; }
    public string BadgeZh { get; set; }
    public string BadgeEn { get; set; }
    public bool IsOrderCanvas { get; set; }
    public bool DefaultSelected { get; set; }
}

/// <summary>
/// A terminal found on the machine: its data folder, its program folder, the mirrors that get the
/// same install, and what was read from its files.
/// </summary>
internal class Terminal
{
    public string Name { get; set; }
    public string Data { get; set; }
    public string Program { get; set; }
    public bool AppData { get; set; }
    public bool Running { get; set; }
    public bool Installed { get; set; }
    public bool Current { get; set; }
    public bool IsMt4 { get; set; }
    public string ExpertPath { get; set; }
    public string ExpertError { get; set; }
    public string Login { get; set; }
    public string Server { get; set; }
    public string AccountHint { get; set; }
    public List<string> Mirrors { get; set; } = new List<string>();
    public List<string> Also { get; set; } = new List<string>();
    public List<string> OtherCharts { get; set; } = new List<string>();
}

/// <summary>A running terminal process: its folder and whether it was started with /portable.</summary>
internal class RunningProc
{
    public string Dir { get; set; }
    public bool Portable { get; set; }
    public bool KnownCmd { get; set; }
}

/// <summary>What a terminal's runtime files say about its account and its loaded experts.</summary>
internal class LocalRuntimeSnap
{
    public string Platform { get; set; }
    public string AccountId { get; set; }
    public string Server { get; set; }
    public bool HasTruthFile { get; set; }
    public string Currency { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public double FloatingPnl { get; set; }
    public int OpenPositionsCount { get; set; }
    public bool Connected { get; set; }
    public bool TradeAllowed { get; set; }
    public long UpdatedAtEpoch { get; set; }
    public string FreshLabel { get; set; }
    public List<EaSlotStatus> LoadedEas { get; set; } = new List<EaSlotStatus>();
}

/// <summary>An expert loaded on a chart.</summary>
internal class EaSlotStatus
{
    public long ChartId { get; set; }
    public string Symbol { get; set; }
    public string Timeframe { get; set; }
    public string Expert { get; set; }
    public string Magic { get; set; }
}

/// <summary>The signed-in portal session that SessionVault keeps.</summary>
internal class SessionData
{
    public string SessionToken { get; set; }
    public string UserId { get; set; }
    public string Email { get; set; }
    public string TgId { get; set; }
    public string TgUsername { get; set; }
    public string SavedAtUtc { get; set; }
}

/// <summary>The user's choices, saved as JSON by SessionVault.</summary>
internal class HubPrefs
{
    public string Lang { get; set; } = "";
    public bool MonitorEnabled { get; set; } = true;
    public bool CleanOld { get; set; } = true;
    public List<string> MonitoredDirs { get; set; } = new List<string>();
    public List<string> ManualFolders { get; set; } = new List<string>();
    public List<string> SelectedProducts { get; set; } = new List<string>();
}

/// <summary>The outcome of UnifiedApi.Request.</summary>
internal class ApiResp
{
    public int StatusCode { get; set; }
    public string RawBody { get; set; }
    public Dictionary<string, object> Dict { get; set; }
    public string ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
}

/// <summary>The account as the portal and the store report it.</summary>
internal class UnifiedProfileState
{
    public bool Authenticated { get; set; }
    public string UserId { get; set; }
    public string Email { get; set; }
    public string TgId { get; set; }
    public string TgUsername { get; set; }
    public long WalletCents { get; set; }
    public string WalletUsd { get; set; } = "0.00";
    public List<MtAccountSeat> OcMtAccounts { get; set; } = new List<MtAccountSeat>();
    public List<WalletTxItem> Transactions { get; set; } = new List<WalletTxItem>();
    public List<UserLicenseItem> XsLicenses { get; set; } = new List<UserLicenseItem>();
    public Dictionary<string, string> DynamicEx5Urls { get; set; } = new Dictionary<string, string>();
}

/// <summary>An MT account seat on the portal.</summary>
internal class MtAccountSeat
{
    public string Login { get; set; }
    public string DisplayName { get; set; }
    public string Plan { get; set; }
    public string Expiry { get; set; }
    public string Status { get; set; }
}

/// <summary>A wallet transaction.</summary>
internal class WalletTxItem
{
    public string Type { get; set; }
    public string AmountUsd { get; set; }
    public string Note { get; set; }
    public string CreatedAt { get; set; }
}

/// <summary>A licence from the store, with the strategy codes it covers and the logins bound to it.</summary>
internal class UserLicenseItem
{
    public string Id { get; set; }
    public string PlanLabel { get; set; }
    public string State { get; set; }
    public string ExpiryDisplay { get; set; }
    public int DaysLeft { get; set; }
    public int MaxSeats { get; set; }
    public int UsedSeats { get; set; }
    public List<string> StrategyCodes { get; set; } = new List<string>();
    public List<string> BoundLogins { get; set; } = new List<string>();
    public Dictionary<string, string> RemoteEx5ByCode { get; set; } = new Dictionary<string, string>();
}
