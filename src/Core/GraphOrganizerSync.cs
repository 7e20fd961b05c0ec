/*
 * Wraps Microsoft Graph HTTP calls: each path is rewritten for a shared mailbox when one is
 * configured, checked against the Graph v1.0 host, sent with a cached bearer token, and retried on
 * throttling or gateway errors for GET only. Unsuccessful responses surface as GraphException
 * carrying the HTTP status and Graph error code. JsonAsync builds on RequestAsync, serializing
 * bodies and returning a detached JSON root.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopMail.Core;
public sealed record GraphOrganizerResult(int Items,IReadOnlyList<string> Warnings);
/// <summary>
/// ItemMissing holds only for a 404 whose Graph code is ErrorItemNotFound; other 404 codes are not
/// treated as a missing item.
/// </summary>
public sealed class GraphException(System.Net.HttpStatusCode status,string code):IOException($"Microsoft Graph request failed: HTTP {(int)status} {code}"){public System.Net.HttpStatusCode Status{get;}=status;public string Code{get;}=code;public bool ItemMissing=>Status==System.Net.HttpStatusCode.NotFound&&Code=="ErrorItemNotFound";}
public sealed class GraphSession:IDisposable
{
 readonly HttpClient _http;readonly Func<CancellationToken,Task<string>> _token;string? _cachedToken;DateTimeOffset _tokenAt;readonly SemaphoreSlim _tokenGate=new(1,1);readonly string? _sharedUser;
 /// <summary>
 /// The semaphore serializes refreshes so concurrent requests share one acquisition; a token older
 /// than four minutes is fetched again through the delegate.
 /// </summary>
 async Task<string> Token(CancellationToken ct){await _tokenGate.WaitAsync(ct).ConfigureAwait(false);try{if(_cachedToken==null||DateTimeOffset.UtcNow-_tokenAt>TimeSpan.FromMinutes(4)){var t=await _token(ct).ConfigureAwait(false);_cachedToken=t;_tokenAt=DateTimeOffset.UtcNow;}return _cachedToken;}finally{_tokenGate.Release();}}
 /// <summary>
 /// Rewrites me-relative paths onto the escaped shared mailbox, e.g. shared "a@b" turns
 /// "me/messages" into "users/a%40b/messages"; with no shared mailbox the path is returned
 /// unchanged.
 /// </summary>
 internal static string Target(string path,string? sharedUser)
 {if(sharedUser==null)return path;var prefix="users/"+Uri.EscapeDataString(sharedUser)+"/";
  if(path.StartsWith("me/",StringComparison.Ordinal))return prefix+path[3..];
  if(path.StartsWith("/me/",StringComparison.Ordinal))return prefix+path[4..];
  // A bare "me" maps to "users/{mailbox}" without the trailing slash.
  if(path=="me"||path=="/me")return prefix.TrimEnd('/');
  // Absolute URLs change only where they contain the full v1.0/me/ prefix; any other path passes
  // through as given.
  return path.Replace("https://graph.microsoft.com/v1.0/me/","https://graph.microsoft.com/v1.0/"+prefix,StringComparison.Ordinal);}
 public GraphSession(AccountSettings account,HttpMessageHandler? handler=null,Func<CancellationToken,Task<string>>? token=null)
 {_sharedUser = account.IsShared ? account.SharedMailbox.Trim() : null;
  // Redirects are not followed, so a 3xx response is not a success and ends in a GraphException.
  _http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(120)};
   _token=token??(async ct=>(await Microsoft365Auth.AcquireAsync(account,false,ct).ConfigureAwait(false)).AccessToken);}
 /// <summary>
 /// Relative paths get the v1.0 base after leading slashes are stripped; anything not https on
 /// graph.microsoft.com's default port, with user info, or outside /v1.0/ throws.
 /// </summary>
 public static Uri Endpoint(string path){var absolute=Uri.TryCreate(path,UriKind.Absolute,out var u)?u:new Uri("https://graph.microsoft.com/v1.0/"+path.TrimStart('/'));
   if(absolute.Scheme!="https" || absolute.Host!="graph.microsoft.com" || !absolute.IsDefaultPort || absolute.UserInfo.Length!=0 || !absolute.AbsolutePath.StartsWith("/v1.0/",StringComparison.Ordinal))
    throw new InvalidDataException("Untrusted Microsoft Graph URL was rejected.");return absolute;}
 public static string Id(string value)=>Uri.EscapeDataString(value);
 public async Task<HttpResponseMessage> RequestAsync(HttpMethod method,string path,CancellationToken ct,string? body=null,string contentType="application/json")
 {var uri=Endpoint(Target(path,_sharedUser));for(int attempt=0;;attempt++)
 {using var request=new HttpRequestMessage(method,uri);request.Headers.Authorization=new("Bearer",await Token(ct).ConfigureAwait(false));request.Headers.TryAddWithoutValidation("Prefer","IdType=\"ImmutableId\"");
   if(body!=null)request.Content=new StringContent(body,Encoding.UTF8,contentType);
  var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);
  // Only GET is retried, on attempts 0 to 2, so at most four sends; other methods fail on the
  // first error.
  bool transientGetFailure=method==HttpMethod.Get && attempt<3 && (response.StatusCode==System.Net.HttpStatusCode.TooManyRequests || response.StatusCode is System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout);
  if(transientGetFailure)
  {var delay=response.Headers.RetryAfter?.Delta??TimeSpan.FromSeconds(Math.Pow(2,attempt+1));if(delay>TimeSpan.FromSeconds(60)){var status=response.StatusCode;response.Dispose();throw new GraphException(status,"RetryLater");}response.Dispose();await Task.Delay(delay<TimeSpan.Zero?TimeSpan.Zero:delay,ct).ConfigureAwait(false);continue;}
   if(response.IsSuccessStatusCode)return response;
   // The code comes from error.code in the JSON body; an unparsable body or missing property keeps
   // RequestFailed.
   string code="RequestFailed";try{using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));code=doc.RootElement.GetProperty("error").GetProperty("code").GetString()??code;}catch(JsonException){}catch(KeyNotFoundException){}
   var failedStatus=response.StatusCode;response.Dispose();throw new GraphException(failedStatus,code);}
 }
 public async Task<JsonElement> JsonAsync(HttpMethod method,string path,CancellationToken ct,object? body=null)
 {using var response=await RequestAsync(method,path,ct,body==null?null:JsonSerializer.Serialize(body),"application/json").ConfigureAwait(false);
  // A 204 or declared zero length returns a default JsonElement with Undefined kind, which callers
  // must check.
  if(response.StatusCode==System.Net.HttpStatusCode.NoContent||response.Content.Headers.ContentLength==0)return default;
  // Clone detaches the root from the document disposed when the method returns.
  await using var stream=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);using var doc=await JsonDocument.ParseAsync(stream,cancellationToken:ct).ConfigureAwait(false);return doc.RootElement.Clone();}
 public void Dispose(){_http.Dispose();_tokenGate.Dispose();}
}
public sealed record GroupwareEdit(string Title,string Email,string Phone,string Location,string Notes,DateTime Start,DateTime End,bool AllDay,bool Completed=false,int Priority=0,int? ReminderMinutes=null,bool UpdateReminder=false,string[]? RequiredAttendees=null,string[]? OptionalAttendees=null,string? ShowAs=null,ContactCard? Contact=null,bool TeamsMeeting=false);
