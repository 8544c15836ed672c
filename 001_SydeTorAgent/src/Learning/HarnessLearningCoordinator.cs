using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Abstractions;
using SydeTor.HarnessLearning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace SydeTor.Agent.Learning;
public sealed record PreparationInput(string Source,string[] Fields);
public sealed record PreparationResult(string Strategy,JsonElement Values);
public sealed class HarnessLearningCoordinator
{
 private HarnessLearningHost host;
 private ILlmRouter router;
 private HarnessLearningOptions options;
 private SydeTor.Agent.Runtime.ICurrentTurnContextAccessor? currentTurn;
 private ILlmProviderRegistry? providers;
 private IModelScout? scout;
 private IModelScoutRoutingGate? routingGate;
 /// <summary>
/// Initializes a new coordinator with host-local stores, routing, and learning dependencies.
/// </summary>
/// <param name="host">The agent host whose scope, routing, and conversation state the coordinator acts on.</param>
/// <param name="router">The model router for the learning-focused router.</param>
/// <param name="options">Configuration controlling learning behavior.</param>
/// <param name="currentTurn">Optional accessor for the in-flight turn context.</param>
/// <param name="providers">Optional registry of named model providers.</param>
/// <param name="scout">Optional model scout used to discover candidate models.</param>
/// <param name="routingGate">Optional gate controlling whether automatic routing is enabled.</param>
public HarnessLearningCoordinator(HarnessLearningHost host,ILlmRouter router,HarnessLearningOptions options,SydeTor.Agent.Runtime.ICurrentTurnContextAccessor? currentTurn=null,ILlmProviderRegistry? providers=null,IModelScout? scout=null,IModelScoutRoutingGate? routingGate=null){this.host=host;this.router=router;this.options=options;this.currentTurn=currentTurn;this.providers=providers;this.scout=scout;this.routingGate=routingGate;}
 public FileHarnessLearningState Store=>new(host.Directory);
 private async Task<HarnessLearningModel> ModelAsync(CancellationToken ct,(string,string)? inheritedRoute=null,bool research=false)
 {
  if(!host.IsCurrent())throw new OperationCanceledException("Learning scope changed.");
  var selected=await router.GetFunctionPreferenceAsync("harness-learning");var selectedRoute=selected is null?inheritedRoute:(selected.Provider,selected.Model);
  string function=research?"harness-learning":"agent-chat";
  var privacy = inheritedRoute.HasValue && LlmProviderLocalityPolicy.IsLocalProviderName(inheritedRoute.Value.Item1)
      ? LlmPrivacyClass.LocalOnly
      : LlmPrivacyClass.Standard;
  var route=await router.SelectOptimalModelAsync(function,"Literal structured preparation",new(){PrivacyClass=privacy,Interactivity=inheritedRoute.HasValue?LlmInteractivity.BackgroundInherited:LlmInteractivity.InteractiveUser,OverrideProvider=selectedRoute?.Item1,OverrideModel=selectedRoute?.Item2,OverrideProvenance=research?LlmOverrideProvenance.DeveloperDefaultResearch:LlmOverrideProvenance.DeveloperDefaultGoverned,DisableFallback=true,RequestCancellationToken=ct});
  if(!host.IsCurrent())throw new OperationCanceledException("Learning scope changed.");
  if(!Supported(route)&&research&&selectedRoute is null&&!route.IsUserPinned&&scout is not null&&(routingGate is null||await routingGate.IsAutomaticSelectionEnabledAsync(ct)))
  {
   var ranked=await scout.RecommendAsync(new(){FunctionType=function,Tier=ModelScoutTier.Cheapest,Interactivity=LlmInteractivity.InteractiveUser,PrivacyClass=route.Context?.PrivacyClass??LlmPrivacyClass.Local},ct);
   foreach(var candidate in ranked.Candidates.Where(c=>c.IsEligible).Take(20))
   {
    var model=new LlmModelSelection{Provider=candidate.Candidate.Provider,Model=candidate.Candidate.Model};if(!Supported(model))continue;
    try{var selectedCandidate=await router.SelectOptimalModelAsync(function,"Literal structured preparation",new(){OverrideProvider=model.Provider,OverrideModel=model.Model,OverrideProvenance=research?LlmOverrideProvenance.DeveloperDefaultResearch:LlmOverrideProvenance.DeveloperDefaultGoverned,DisableFallback=true,PrivacyClass=ranked.Request.PrivacyClass,Interactivity=LlmInteractivity.InteractiveUser,RequestCancellationToken=ct});
    if(Supported(selectedCandidate)){route=selectedCandidate;break;}}catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch(InvalidOperationException){}
   }
  }
  if(!Supported(route))throw new NotSupportedException("The learning connection cannot enforce bounded inference.");
  var hash=(providers?.GetProvider(route.Provider) as ILlmProviderExecutionContract)?.GetExecutionContract(route.Model).CanonicalHash;
  return new HarnessLearningModel(router,route.Provider,route.Model,(Dictionary<string,object>)route.ExecutionSettings,host.IsCurrent,research,hash);
 }
 public async Task TickAsync(CancellationToken ct)
 {
  var store=Store;await store.ReconcileInterruptedAsync(ct);
  if(!options.Enabled||await store.IsPausedAsync(ct))return;
  if((await store.ReadAsync(ct)).NextRunAt>DateTimeOffset.UtcNow)return;
  HarnessLearningModel model;try{model=await ModelAsync(ct,research:true);}catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch(Exception error){await store.RecordWaitingAsync(error.GetType().Name,ct);return;}
  await new AutomaticHarnessLearning(store,host.Partition,options,host.IsCurrent).TickAsync(model,ct);
 }
 public Task<PreparationResult> PrepareAsync(PreparationInput input,CancellationToken ct)
 {
  // Translate the active turn's provider/model so preparation remains on the
  // user's selected route.
  var turn=currentTurn?.Current;
  var route=(turn?.Provider is {Length:>0} p&&turn.Model is {Length:>0} m)?(p,m):((string,string)?)null;
  return PrepareOnRouteAsync(input,ct,route);
 }
 private async Task<PreparationResult> PrepareOnRouteAsync(PreparationInput input,CancellationToken ct,(string Provider,string Model)? route)
 {
  _=StructuredPreparationContract.Prompt(input.Source,input.Fields);
  var store=Store;
  var model=await ModelAsync(ct,route);
  var state=await store.ReadAsync(ct);
  string strategy="plain";
  if(state.EnvironmentHash==AutomaticHarnessLearning.EnvironmentHash(model,null,options)&&StructuredPreparationContract.Strategies.ContainsKey(state.ActiveStrategy)&&state.ActiveStrategy!="plain")
  {
   var scope=new HarnessExperimentScope(host.Partition,"literal-preparation-v1",state.EnvironmentHash,StructuredPreparationContract.SuiteHash);
   var reports=await new FileHarnessExperimentHistory(Path.Combine(store.Root,"reports"),store.EnsureCurrentScope).ReadAsync(scope,ct);
   if(reports.Any(r=>r.StopReason is null&&r.RecommendedRevisionId==state.ActiveStrategy))strategy=state.ActiveStrategy;
  }
  var reply=await model.CompleteAsync(StructuredPreparationContract.Prompt(input.Source,input.Fields,strategy),ct);
  store.EnsureCurrentScope();
  if(!host.IsCurrent()||!StructuredPreparationContract.Verify(reply.Text,input.Source,input.Fields))throw new InvalidDataException("Prepared data did not satisfy the literal-source contract.");
  return new PreparationResult(strategy,JsonSerializer.Deserialize<JsonElement>(reply.Text));
 }
 public ToolDescriptor PreparationTool((string Provider,string Model)? route=null) => ToolDescriptor.Create<PreparationInput,PreparationResult>(
  "learning.prepare","learning","Prepare a JSON object from text already available in this turn. Fields are required output keys; absent values are null. Values must be copied literally from Source and are verified before return. Uses this profile's measured preparation strategy. No record changes or external actions. Use for structured preparation, not reasoning or paraphrasing.",
  ToolCostClass.Expensive,ToolSideEffect.ReadOnly,(input,ct)=>PrepareOnRouteAsync(input,ct,route),keywords:["extract","structured","prepare","fields","json"]);
 private bool Supported(LlmModelSelection candidate)
 {
  if(providers is null)return true;
  if(providers.GetProvider(candidate.Provider) is not ILlmProviderExecutionContract contract)return false;
  try{return !contract.TranslateExecution(candidate.Model,new(){MaxOutputTokens=512,Temperature=0},new(){MaxPhysicalRequests=1,RequireExactModel=true},null).IsRejected;}catch(NotSupportedException){return false;}
 }
}
/// <summary>
/// Hosted background service that periodically triggers host-owned learning ticks
/// within the owning host's current scope.
/// </summary>
public sealed class HarnessLearningHostedService : BackgroundService
{
 private IServiceScopeFactory scopes;
 private ILogger<HarnessLearningHostedService> logger;
 /// <summary>
/// Initializes a new learning service with its scope factory and logger.
/// </summary>
/// <param name="scopes">Factory for creating a per-tick dependency scope.</param>
/// <param name="logger">Logger for recording service activity and failures.</param>
public HarnessLearningHostedService(IServiceScopeFactory scopes,ILogger<HarnessLearningHostedService> logger){this.scopes=scopes;this.logger=logger;}
    /// <summary>
    /// Runs the learning loop: wait a bounded initial delay,
    /// then repeatedly tick host-owned learning until cancelled. Per-tick failures are logged and do not stop the loop.
    /// </summary>
    /// <param name="stoppingToken">Cancellation token signaling host shutdown.</param>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30),stoppingToken);
            while(!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using var scope=scopes.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<HarnessLearningCoordinator>().TickAsync(stoppingToken);
                }
                catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){return;}
                // Fixed background work must not expose exception text, provider state,
                // account identifiers, paths, or learning data in logs.
                catch(Exception error){logger.LogWarning("Automatic learning is waiting: {FailureType}",error.GetType().Name);}
                await Task.Delay(TimeSpan.FromMinutes(1),stoppingToken);
            }
        }
        catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){}
    }
}
/// <summary>
/// Hosted component that publishes host-owned Harness/Learning capabilities after startup and removes them at shutdown.
/// </summary>
public sealed class HarnessPreparationToolRegistration:Microsoft.Extensions.Hosting.IHostedService
{
 private IServiceScopeFactory scopes;private ICapabilityCatalog catalog;
 /// <summary>
/// Initializes a new instance with explicit dependencies.
/// </summary>
/// <param name="scopes">Factory for creating dependency scopes.</param>
/// <param name="catalog">Capability catalog where the preparation tool is registered.</param>
public HarnessPreparationToolRegistration(IServiceScopeFactory scopes,ICapabilityCatalog catalog){this.scopes=scopes;this.catalog=catalog;}
 /// <summary>Registers the preparation tool.</summary>
/// <param name="ct">Cancellation token for cooperative cancellation.</param>
/// <returns>A task that completes when the async operation finishes.</returns>
public Task StartAsync(CancellationToken ct)
 {
  catalog.Register(ToolDescriptor.Create<PreparationInput,PreparationResult>("learning.prepare","learning","Extract verified literal values from source text into requested JSON Fields. Uses measured preparation learning; no external actions. Supply only text already authorized and available in the current turn. Missing values become null.",
   ToolCostClass.Expensive,ToolSideEffect.ReadOnly,async(input,token)=>{using var scope=scopes.CreateScope();return await scope.ServiceProvider.GetRequiredService<HarnessLearningCoordinator>().PrepareAsync(input,token);},keywords:["extract","structured","prepare","fields","json"]));
  return Task.CompletedTask;
 }
 /// <summary>Unregisters the preparation tool.</summary>
/// <param name="ct">Cancellation token for cooperative cancellation.</param>
/// <returns>A task that completes when the async operation finishes.</returns>
public Task StopAsync(CancellationToken ct){catalog.Unregister("learning.prepare");return Task.CompletedTask;}
}
