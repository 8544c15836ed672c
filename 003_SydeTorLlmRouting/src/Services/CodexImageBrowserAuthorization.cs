namespace SydeTor.LlmRouting.Services;

/// <summary>
/// One non-secret sign-in page from an official CLI login result.
///
/// The URI is handed exactly once to the supplied browser adapter.
/// </summary>
public sealed class CodexImageBrowserAuthorization
{
	Uri? _uri;
	internal CodexImageBrowserAuthorization(Uri uri)=>_uri=uri;
	public async Task OpenOnceAsync(
		Func<Uri,CancellationToken,Task> approvedBrowserAdapter,CancellationToken ct){
		ArgumentNullException.ThrowIfNull(approvedBrowserAdapter);ct.ThrowIfCancellationRequested();
		Uri uri=Interlocked.Exchange(ref _uri,null)??throw new InvalidOperationException(
			"This browser sign-in handoff was already used.");
		try{await approvedBrowserAdapter(uri,ct).ConfigureAwait(false);}
		catch(OperationCanceledException){
			throw new OperationCanceledException("Browser sign-in was interrupted.",ct);
		}catch{
			throw new InvalidOperationException("The browser sign-in page could not be opened.");
		}
	}
	public override string ToString()=>"Official CLI browser sign-in handoff";
}
