/*
 * Relays tool listing and tool calls to a remote MCP server over streamable HTTP. ConnectAsync
 * validates the endpoint, builds a transport whose HttpClient sends every request through
 * OriginBoundHandler, and passes the connected client to the private constructor. Both relay
 * methods forward their request and run the result through the redactor built from the bearer. Any
 * failure other than cancellation sets the shared fault flag. ServerOptions plugs the same two
 * methods into local server handlers.
 */
using System.Net;
using System.Net.Http;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
namespace SydeTor.Mcp.Core;
public sealed class HttpMcpRelay:IAsyncDisposable{
readonly McpClient _client;readonly McpCredentialRedactor _credentials;
/// <summary>
/// This is an int so Interlocked and Volatile can act on it. It is only ever set to 1 and never
/// cleared, so one failure marks the relay faulted for good.
/// </summary>
int _transportFaulted;public bool TransportFaulted=>Volatile.Read(ref _transportFaulted)!=0;
private HttpMcpRelay(McpClient client,string bearer){_client=client;_credentials=new McpCredentialRedactor(new[]{bearer});}
public static async Task<HttpMcpRelay> ConnectAsync(Uri endpoint,string bearer,CancellationToken ct=default){
if(!endpoint.IsAbsoluteUri || endpoint.Scheme is not("http"or"https") || endpoint.UserInfo.Length>0 || endpoint.Fragment.Length>0)throw new ArgumentException("Invalid HTTP MCP endpoint.");
// A null bearer sends no Authorization header at all.
var options=new HttpClientTransportOptions{Name="host-http-relay",Endpoint=endpoint,TransportMode=HttpTransportMode.StreamableHttp,AdditionalHeaders=bearer==null?null:new Dictionary<string,string>{["Authorization"]="Bearer "+bearer}};
// With ownsHttpClient set to true, disposing the transport also disposes the HttpClient and its
// handler.
var transport=new HttpClientTransport(options,new HttpClient(new OriginBoundHandler(endpoint)),ownsHttpClient:true);
try{return new HttpMcpRelay(await McpClient.CreateAsync(transport,cancellationToken:ct).ConfigureAwait(false),bearer);}
catch(OperationCanceledException){await transport.DisposeAsync().ConfigureAwait(false);throw;}
catch(Exception ex){await transport.DisposeAsync().ConfigureAwait(false);var status=FindStatus(ex);throw new InvalidOperationException("HTTP MCP relay could not connect ("+(status is{}code?$"HTTP {(int)code} {code}":ex.GetType().Name)+").");}
}
/// <summary>
/// This returns the status of the first HttpRequestException in the inner-exception chain that
/// carries one.
/// </summary>
static HttpStatusCode?FindStatus(Exception ex){for(Exception? current=ex;current!=null;current=current.InnerException) if(current is HttpRequestException requestError&&requestError.StatusCode is not null)return requestError.StatusCode;return null;}
public async ValueTask<ListToolsResult>ListToolsAsync(ListToolsRequestParams request,CancellationToken ct=default){
try{return _credentials.Sanitize(await _client.SendRequestAsync<ListToolsRequestParams,ListToolsResult>(RequestMethods.ToolsList,request??new(),McpJsonUtilities.DefaultOptions,cancellationToken:ct).ConfigureAwait(false));}
catch(OperationCanceledException){throw;}
catch{Interlocked.Exchange(ref _transportFaulted,1);throw new McpException("HTTP MCP relay could not list tools.");}
}
public async ValueTask<CallToolResult>CallToolAsync(CallToolRequestParams request,CancellationToken ct=default){
if(request==null)throw new McpException("Missing tool request.");
try{return _credentials.Sanitize(await _client.SendRequestAsync<CallToolRequestParams,CallToolResult>(RequestMethods.ToolsCall,request,McpJsonUtilities.DefaultOptions,cancellationToken:ct).ConfigureAwait(false));}
catch(OperationCanceledException){throw;}
catch{Interlocked.Exchange(ref _transportFaulted,1);return new CallToolResult{IsError=true,Content=[new TextContentBlock{Text="HTTP MCP relay tool call failed."}]};}
}
public McpServerOptions ServerOptions(string name)=>new()
{
ServerInfo=new Implementation{Name=name,Version="1.0.0"},
Capabilities=new ServerCapabilities{Tools=new ToolsCapability()},
Handlers=new McpServerHandlers
{
ListToolsHandler=(request,ct)=>ListToolsAsync(request.Params!,ct),
CallToolHandler=(request,ct)=>CallToolAsync(request.Params!,ct)
}
};
public ValueTask DisposeAsync()=>_client.DisposeAsync();
sealed class OriginBoundHandler(Uri endpoint):DelegatingHandler(new SocketsHttpHandler{AllowAutoRedirect=false}){
protected override Task<HttpResponseMessage>SendAsync(HttpRequestMessage request,CancellationToken ct){
var target=request.RequestUri;
// The check runs on every request, so a redirect or any other URI with a different scheme, host or
// port is refused before it is sent.
if(target is not{}||target.Scheme!=endpoint.Scheme||target.Authority!=endpoint.Authority||target.UserInfo.Length>0)throw new HttpRequestException("HTTP MCP relay attempted to leave its configured origin.");
return base.SendAsync(request,ct);
}
}
}
