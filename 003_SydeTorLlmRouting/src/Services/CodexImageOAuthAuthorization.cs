/*
 * Validates an authorization URL string from the CLI login result and wraps it in a
 * CodexImageBrowserAuthorization only if every part matches a fixed shape. Require checks the
 * outer HTTPS URI and decodes the query into a dictionary of allowed, unrepeated names. It then
 * checks exact values, token formats and the loopback redirect. Every failure throws the same
 * UnauthorizedAccessException built by Invalid.
 */
namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Accepts one HTTPS authorization URL and its loopback callback
/// from the official CLI's login result.
/// </summary>
internal static class CodexImageOAuthAuthorization
{
	internal const string ClientId="app_CLIENT_ID_PLACEHOLDER";
	internal const string Scope="openid profile email offline_access api.connectors.read api.connectors.invoke";
	internal static CodexImageBrowserAuthorization Require(string? value){
		if(value==null || value.Length is 0 or > 8192 || !Uri.TryCreate(value,UriKind.Absolute,out var uri)
			|| uri.Scheme!="https" || uri.Host!="auth.openai.com" || !uri.IsDefaultPort
			|| uri.AbsolutePath!="/oauth/authorize" || uri.UserInfo.Length!=0 || uri.Fragment.Length!=0)throw Invalid();
		var parameters=new Dictionary<string,string>(StringComparer.Ordinal);
		// Pairs are split by hand, and '+' becomes a space before percent-decoding; a pair without
		// '=', a name outside the list, or a repeated name rejects the URL.
		foreach(string pair in uri.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){
			string[] pieces=pair.Split('=',2);if(pieces.Length!=2)throw Invalid();
			string name,parameterValue;
			try{
				name=Uri.UnescapeDataString(pieces[0].Replace('+',' '));
				parameterValue=Uri.UnescapeDataString(pieces[1].Replace('+',' '));
			}catch(UriFormatException){throw Invalid();}
			if(name is not("response_type" or "client_id" or "redirect_uri" or "code_challenge"
				or "code_challenge_method" or "state" or "scope" or "id_token_add_organizations"
				or "codex_cli_simplified_flow" or "originator" or "allowed_workspace_id")
				|| !parameters.TryAdd(name,parameterValue))throw Invalid();
		}
		if(!Exact("response_type","code",parameters) || !Exact("client_id",ClientId,parameters)
			|| !Exact("code_challenge_method","S256",parameters) || !Exact("scope",Scope,parameters)
			|| !Exact("id_token_add_organizations","true",parameters)
			|| !Exact("codex_cli_simplified_flow","true",parameters)
			|| !Text("state",43,43,false,parameters) || !Text("code_challenge",43,43,false,parameters)
			|| !Text("originator",1,160,true,parameters)
			|| !parameters.TryGetValue("redirect_uri",out var callbackValue)
			|| !Uri.TryCreate(callbackValue,UriKind.Absolute,out var callback) || callback.Scheme!="http"
			|| callback.Host!="127.0.0.1" || callback.Port is < 1 or > 65535
			|| callback.AbsolutePath!="/auth/callback" || callback.Query.Length!=0 || callback.Fragment.Length!=0
			|| callback.UserInfo.Length!=0)throw Invalid();
		// allowed_workspace_id is optional, but when present it must be 1 to 200 letters, digits,
		// '-' or '_'.
		if(parameters.TryGetValue("allowed_workspace_id",out string? workspace) && (workspace.Length is < 1 or > 200
			|| workspace.Any(c=>!char.IsAsciiLetterOrDigit(c) && c!='-' && c!='_')))throw Invalid();
		return new CodexImageBrowserAuthorization(uri);
	}
	static UnauthorizedAccessException Invalid()=>new(
		"The official CLI browser sign-in request could not be validated.");
	static bool Exact(string name,string expected,
		Dictionary<string,string> parameters)=>parameters.TryGetValue(name,out string? vv) && vv==expected;
	/// <summary>
	/// A missing name fails, and allowDot adds '.' to the accepted characters.
	/// </summary>
	static bool Text(string name,int minimum,int maximum,bool allowDot,
		Dictionary<string,string> parameters)=>parameters.TryGetValue(name,out string? value)
	&& value.Length>=minimum && value.Length<=maximum
	&& value.All(c=>char.IsAsciiLetterOrDigit(c) || c is '-' or '_' || allowDot && c=='.');
}
