/*
 * Settings for one controlled app: required identity values plus optional hooks whose defaults
 * offer every tool, skip authority checks and discard receipts.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
namespace SydeTor.Agent.AppControl;

public sealed class AppControlOptions{
 public required string App{get;init;}
 public required string DisplayName{get;init;}
 public required Guid ProfileId{get;init;}
 public required Guid GrantId{get;init;}
 public string Authority{get;init;}="local-app-control";
 public Func<string,string,CancellationToken,Task<string>>? Ask{get;init;}
 public string? Instructions{get;init;}
 /// <summary>
 /// Filters tools; the default admits all of them.
 /// </summary>
 public Func<ToolDescriptor,bool> IsOffered{get;init;}=_=>true;
 public Func<CancellationToken,Task> ValidateAuthority{get;init;}=static _=>Task.CompletedTask;
 public Func<RemoteProfileOperationReceipt,CancellationToken,Task> RecordReceipt{get;init;}=static(_,_)=>Task.CompletedTask;
}
