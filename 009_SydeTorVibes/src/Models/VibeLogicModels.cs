/*
 * Fixed vocabulary for app logic: string constants for agent events, history actors, host action
 * kinds and extension points, plus enums for field types, filters, aggregates, triggers, views and
 * more. Many enums declare extra names that alias an earlier member, so an alias shares its
 * target's number and compares equal to it. Code that switches on these values sees one case per
 * number, not per name. The messaging capabilities enum is a bit-flag set meant to be combined.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

/// <summary>
/// Event-subscription vocabulary an app's agents can react to.
/// </summary>
public static class VibeAgentEvents
{
    public const string RecordCreated = "record-created";
    public const string PageOpen = "page-open";
}

/// <summary>
/// Manual, Auto and EventTriggered are the same constants as Interactive, Autonomous and Event, so
/// a switch cannot list both names of one pair as separate cases.
/// </summary>
public enum VibeAgentLoopType
{
    Interactive = 0,
    Autonomous = 1,
    Scheduled = 2,
    Event = 3,
    Manual = Interactive,
    Auto = Autonomous,
    EventTriggered = Event,
}

public enum VibeAggregate
{
    Sum = 0,
    /// <summary>
    /// Total is Sum (0), so a report asking for either computes the same aggregate.
    /// </summary>
    Total = Sum,
    Count = 1,
    Average = 2,
    Min = 3,
    Max = 4,
}

public enum VibeAppKind
{
    Records = 0,
    ArcadeGame = 1,
    AppLauncher = 2,
    CalendarWeather = 3,
    SystemTroubleshooter = 4,
    /// <summary>
    /// Each name below aliases a member above, so Game and ArcadeGame are both 1, and a stored 1
    /// does not record which name was used.
    /// </summary>
    RecordWorkflow = Records,
    Game = ArcadeGame,
    Launcher = AppLauncher,
    WeatherTool = CalendarWeather,
    TroubleshootingTool = SystemTroubleshooter,
}

public enum VibeAppType
{
    Application = 0,
    Automation = 1,
    Connector = 2,
    Game = 3,
    Utility = 4,
    /// <summary>
    /// GraphPanel is Application (0), while Launcher is set to 5 explicitly, so values 5 to 7
    /// follow Utility's 4 with no gap or clash.
    /// </summary>
    GraphPanel = Application,
    Launcher = 5,
    CalendarWeather = 6,
    SystemTroubleshooter = 7,
}

public enum VibeAutomationActionKind
{
    Notify = 0,
    SetField = 1,
}

public enum VibeAutomationTrigger
{
    RecordChange = 0,
    Schedule = 1,
    /// <summary>
    /// OnChange is RecordChange (0), while Scheduled and Daily both alias Schedule (1), so a daily
    /// trigger is stored as a plain schedule.
    /// </summary>
    OnChange = RecordChange,
    Scheduled = Schedule,
    Daily = Schedule,
}

public enum VibeComputeKind
{
    Formula = 0,
    Rollup = 1,
}

public enum VibeDeletePolicy
{
    Restrict = 0,
    Cascade = 1,
    ClearReference = 2,
}

public enum VibeFieldType
{
    Text = 0,
    LongText = 1,
    Number = 2,
    Integer = 3,
    Boolean = 4,
    Date = 5,
    DateTime = 6,
    Select = 7,
    MultiSelect = 8,
    Url = 9,
    Email = 10,
    Phone = 11,
    Currency = 12,
    Rating = 13,
    Reference = 14,
    Attachment = 15,
    Computed = 16,
    AutoNumber = 17,
    Percent = 18,
}

public enum VibeFieldWidth
{
    Full = 0,
    Half = 1,
}

public enum VibeFilterOp
{
    Equals = 0,
    NotEquals = 1,
    Contains = 2,
    GreaterThan = 3,
    LessThan = 4,
    IsTrue = 5,
    IsFalse = 6,
    IsEmpty = 7,
    IsNotEmpty = 8,
    EqualsCaseInsensitive = 9,
    GreaterOrEqual = 10,
    LessOrEqual = 11,
    /// <summary>
    /// Before and After are LessThan (4) and GreaterThan (3); OnOrBefore and LessThanOrEqual are
    /// 11, and OnOrAfter and GreaterThanOrEqual are 10.
    /// </summary>
    Before = LessThan,
    After = GreaterThan,
    OnOrBefore = LessOrEqual,
    OnOrAfter = GreaterOrEqual,
    GreaterThanOrEqual = GreaterOrEqual,
    LessThanOrEqual = LessOrEqual,
}

public static class VibeHistoryActors
{
    public const string User = "user";
    public const string Agent = "agent";
    public const string Automation = "automation";
}

public enum VibeHistoryKind
{
    Created = 0,
    Updated = 1,
}

public static class VibeHostActionKinds
{
    public const string BuiltIn = "builtin";
    public const string Host = "host";
}

public static class VibeHostExtensionPoints
{
    public const string MessageViewActions = "messageView.actions";
    public const string TodayPanel = "today.panel";
}

public enum VibeHumanRequestKind
{
    Question = 0,
    Permission = 1,
    Secret = 2,
    Choice = 3,
    Approval = 4,
}

public enum VibeHumanRequestStatus
{
    Pending = 0,
    Resolved = 1,
    Cancelled = 2,
    /// <summary>
    /// Answered is Resolved (1).
    /// </summary>
    Answered = Resolved,
}

/// <summary>
/// Every member is a distinct power of two, so capabilities combine with bitwise OR; SendMessages |
/// Attachments is 2 + 8 = 10, and None (0) means no capability.
/// </summary>
[Flags]
public enum VibeMessagingConnectorCapabilities
{
    None = 0,
    ReceiveMessages = 1,
    SendMessages = 2,
    SyncHistory = 4,
    Attachments = 8,
    Images = 16,
    Audio = 32,
    GroupConversations = 64,
    ReadState = 128,
    SlashCommands = 256,
    AllowLists = 512,
    AdminTiers = 1024,
    LocalBridge = 2048,
    CloudApi = 4096,
    Webhook = 8192,
}

public enum VibeMessagingConnectorSetupKind
{
    HostedApi = 0,
    Webhook = 1,
    LocalBridge = 2,
    DevicePairing = 3,
    Manual = 4,
}

public enum VibeMigrationOpKind
{
    AddField = 0,
    DropField = 1,
    RenameField = 2,
    RetypeField = 3,
}

public enum VibeRecordRuleKind
{
    Compare = 0,
    RequireWhen = 1,
    Comparison = Compare,
}

public enum VibeToolParamType
{
    Text = 0,
    Number = 1,
    Integer = 2,
    Boolean = 3,
    Json = 4,
}

public enum VibeViewKind
{
    Table = 0,
    List = 1,
    Board = 2,
    Dashboard = 3,
    Report = 4,
}
