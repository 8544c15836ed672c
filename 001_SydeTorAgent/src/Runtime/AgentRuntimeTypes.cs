using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.Context;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Запрос на внедрение контекста.
/// </summary>
/// <param name="ConversationId">Идентификатор диалога.</param>
/// <param name="UserMessage">Сообщение пользователя.</param>
/// <param name="ProfileId">Идентификатор профиля агента.</param>
/// <param name="AllowedSourceAccountIds">Разрешённые аккаунты источников контекста.</param>
/// <param name="CurrentView">Текущее представление рабочего пространства.</param>
/// <param name="CommunicationScopeExplicitlyWidened">Расширена ли область коммуникации явно.</param>
/// <param name="TurnId">Идентификатор хода диалога из каталога runtime, если доступен.</param>
/// <param name="CommunicationScopeKind">Нормализованный тип области коммуникации.</param>
/// <param name="CommunicationScopeAuthority">Авторитет, разрешивший область коммуникации.</param>
/// <param name="CommunicationScopeUserInitiated">Запрошена ли область пользователем явно.</param>
/// <param name="ToolAccessState">Снимок разрешённых инструментов для текущего хода, если вызывающий код уже загрузил состояние.</param>
/// <param name="CaptureWorkingContextSource">Служебная функция для фиксации источника рабочего контекста.</param>
/// <param name="MarkWorkingContextSourceIncomplete">Служебная функция для пометки источника рабочего контекста как неполного.</param>
/// <param name="CaptureWorkingContextAuthority">Служебная функция для фиксации авторитета рабочего контекста.</param>
/// <param name="RegisterWorkingContextAuthorityRefresh">Функция для регистрации обновления авторитета рабочего контекста.</param>
/// <param name="WorkspaceRoot">Корень рабочего пространства для инженерного контекста.</param>
/// <param name="ObserveSource">
/// Опциональный callback, вызываемый для источников, встроенных в результирующий <see cref="ContextPack"/>.
/// </param>
/// <param name="CaptureEphemeralTurnContext">
/// Опциональный callback для фиксации производного текста текущего подготовленного хода.
/// </param>
/// <param name="ToolsWithheldByUser">
/// Опциональное решение хоста о доступе к инструментам на текущем ходе. <c>true</c> означает, что
/// инструменты скрыты; <c>false</c> означает, что они явно разрешены; <c>null</c> означает,
/// что решение не передано. Не сериализуется.
/// </param>
/// <param name="AuthenticatedOriginalUserMessage">
/// Опциональное исходное сообщение пользователя, переданное аутентифицированным хостом. Не сериализуется.
/// </param>
/// <param name="UnattendedAgentTurn">
/// Признак того, что текущий ход агента выполняется без присмотра пользователя. Не сериализуется.
/// </param>
/// <param name="MissionObjectiveId">
/// Опциональный идентификатор цели, связанной с этим ходом. Не сериализуется.
/// </param>
public sealed record ContextInjectionRequest(
    string ConversationId,
    string UserMessage,
    Guid ProfileId,
    IReadOnlySet<Guid>? AllowedSourceAccountIds = null,
    CurrentViewSnapshot? CurrentView = null,
    bool CommunicationScopeExplicitlyWidened = false,
    Guid? TurnId = null,
    AgentCommunicationScopeKind CommunicationScopeKind = AgentCommunicationScopeKind.None,
    string CommunicationScopeAuthority = "legacy-unspecified",
    bool CommunicationScopeUserInitiated = false,
    CurrentTurnToolAccessState? ToolAccessState = null,
    Action<ContextPack>? CaptureWorkingContextSource = null,
    Action? MarkWorkingContextSourceIncomplete = null,
    Action<string>? CaptureWorkingContextAuthority = null,
    Action<Func<CancellationToken, Task<string>>>? RegisterWorkingContextAuthorityRefresh = null,
    string? WorkspaceRoot = null)
{
    /// <summary>
    /// Delegates can't be written to JSON, so this and the members below sit outside the positional
    /// constructor. They are set with an object initializer, are carried over by a with-expression,
    /// and are left out of JSON.
    /// </summary>
    [JsonIgnore]
    public Action<ContextSourceView>? ObserveSource { get; init; }
    /// <summary>
    /// Record equality compares delegate members by reference, so two requests that differ only in
    /// these callbacks are not equal.
    /// </summary>
    [JsonIgnore]
    public Action<string>? CaptureEphemeralTurnContext { get; init; }
    /// <summary>
    /// Keep this nullable. False (tools explicitly allowed) and null (no decision passed) must stay
    /// distinct, so it can't be collapsed to a plain bool.
    /// </summary>
    [JsonIgnore]
    public bool? ToolsWithheldByUser { get; init; }
    /// <summary>
    /// A request read back from JSON always has null here, even if the sender set it, because the
    /// member is ignored on both write and read.
    /// </summary>
    [JsonIgnore]
    public string? AuthenticatedOriginalUserMessage { get; init; }
    /// <summary>
    /// After a JSON round trip this resets to false, so an unattended turn looks attended unless
    /// the host sets the flag again.
    /// </summary>
    [JsonIgnore]
    public bool UnattendedAgentTurn { get; init; }
    [JsonIgnore]
    public Guid? MissionObjectiveId { get; init; }
}

/// <summary>
/// Ограничения пошагового выполнения для одного хода агента.
/// </summary>
/// <param name="MaxIterations">Maximum number of LLM/tool iterations for the turn.</param>
/// <param name="HardTimeout">Hard watchdog: the turn is cancelled after this duration regardless of stalls.</param>
/// <param name="MaxCumulativeTokens">Cap on cumulative tokens for the turn.</param>
public sealed record AgentTurnExecutionLimits(
    int MaxIterations,
    TimeSpan HardTimeout,
    int MaxCumulativeTokens);
/// <summary>
/// Описание вложения изображения, предоставляемое агентскому, дружелюбному для моделей
/// контексту.
/// </summary>
/// <param name="FileName">Имя файла вложения.</param>
/// <param name="Description">Описание, созданное моделью по содержимому изображения.</param>
/// <param name="Status">Статус анализа изображения.</param>
public sealed record TurnImageDescription(
    string FileName,
    string Description,
    TurnImageAnalysisStatus Status = TurnImageAnalysisStatus.Analyzed);
