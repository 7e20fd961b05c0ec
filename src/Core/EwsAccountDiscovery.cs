/*
 * Discovers an Exchange Web Services account. DiscoverAsync posts the Autodiscover XML built by
 * Request to the server, and Parse turns the reply into an email, display name, EWS URL and
 * fallback flag. A session built from those settings then lists folders, and the folder count goes
 * into the result. If the Autodiscover path answers 404, 405 or 501, the login becomes the email
 * and the server's /EWS/Exchange.asmx is used. Errors, redirects and endpoints on another
 * authority throw instead of being followed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MimeKit;

namespace DesktopMail.Core;

public static class EwsAccountDiscovery
{
  private static readonly XNamespace RequestNs = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
  private static readonly XNamespace ResponseNs = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";
  public static string Request(string login) => new XElement(RequestNs + "Autodiscover", new XElement(RequestNs + "Request", new XElement(RequestNs + "EMailAddress", login), new XElement(RequestNs + "AcceptableResponseSchema", ResponseNs.NamespaceName))).ToString();
  public static (string Email,string Name,string EwsUrl,bool Fallback) Parse(string xml, Uri server, string login)
  {
    // DTDs are refused, no resolver is set, and input is capped at 256,000 characters, the same
    // limit as the HTTP response buffer.
    using var reader = System.Xml.XmlReader.Create(new StringReader(xml), new System.Xml.XmlReaderSettings{DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument=256_000});
    var doc = XElement.Load(reader);
    var response = doc.Element(ResponseNs+"Response") ?? throw new InvalidDataException("Server did not return EWS account information. Use Advanced account details if Autodiscover is unavailable.");
    // The match is on local name in any namespace. A missing Account or Action casts to null and
    // fails the "settings" test too.
    if(response.Descendants().Any(e=>e.Name.LocalName is "Error" or "RedirectAddr" or "RedirectUrl")||(string)response.Element(ResponseNs+"Account")?.Element(ResponseNs+"Action")!="settings") throw new InvalidDataException("Autodiscover returned an error or redirect. Enter the correct server explicitly; credentials were not forwarded.");
    var user = response.Element(ResponseNs+"User");
    // Takes the first User child whose local name matches one of the four names, ignoring case. A
    // missing User or match leaves an empty string.
    var email=(user?.Elements().FirstOrDefault(e=>new[]{"SMTPAddress","AutoDiscoverSMTPAddress","EMailAddress","EmailAddress"}.Contains(e.Name.LocalName,StringComparer.OrdinalIgnoreCase)))?.Value.Trim() ?? "";
    // An empty email makes the login the email and marks the result as a fallback.
    var fallback=email.Length==0;
    email=ValidateEmail(fallback?login:email);
    var url=(response.Element(ResponseNs+"Account")?.Elements(ResponseNs+"Protocol").Elements(ResponseNs+"EwsUrl")?.Select(e=>e.Value.Trim())?.Where(e=>e.Length>0)??[]).ToArray();
    // Preference order is: first https URL on the server's own authority, then the first listed
    // URL, then the standard path on the server.
    var selected=url.FirstOrDefault(e=>Uri.TryCreate(e,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.Authority.Equals(server.Authority,StringComparison.OrdinalIgnoreCase))??url.FirstOrDefault()??new Uri(server,"/EWS/Exchange.asmx").AbsoluteUri;
    var endpoint=EwsSession.Endpoint(new AccountSettings{EwsUrl=selected});
    // Because the first-listed URL may point elsewhere, the endpoint's authority is checked again
    // here, and any foreign host throws.
    if(!endpoint.Authority.Equals(server.Authority,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Autodiscover advertises EWS on another server. Enter that server explicitly to retrieve its account information.");
    return (email,user?.Element(ResponseNs+"DisplayName")?.Value.Trim() ?? "",endpoint.AbsoluteUri,fallback);
  }
  private static string ValidateEmail(string email)
  {
    email=email.Trim();
    // The address must parse to exactly the trimmed input, so a form like a display name with the
    // address in angle brackets is rejected.
    if(!MailboxAddress.TryParse(email,out var a)||a.Address!=email||!email.Contains('@')) throw new InvalidDataException("The server did not identify your email address. Try your full email address as Login ID, or enter the email address under Advanced account details.");
    return email;
  }
  public static async Task<DiscoveredEwsAccount> DiscoverAsync(string serverName,string login,string password,IProgress<string>? progress,CancellationToken ct, HttpMessageHandler? discoveryHandler=null,Func<AccountSettings,string,EwsSession>? sessionFactory=null)
  {
    var server=EasAccountDiscovery.Server(serverName);
    if(string.IsNullOrWhiteSpace(login)||string.IsNullOrEmpty(password)) throw new ArgumentException("Enter the login ID and password.");
    login=login.Trim();
    // One 90-second deadline, linked to the caller's token, covers both the Autodiscover request
    // and the folder listing.
    using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
    deadline.CancelAfter(TimeSpan.FromSeconds(90));
    ct=deadline.Token;
    progress?.Report("Retrieving account name, email address and EWS connection…");
    // Redirects are off so credentials stay with this server. A supplied handler replaces this
    // one, including its credentials.
    using var http=new HttpClient(discoveryHandler ?? new HttpClientHandler{AllowAutoRedirect=false,Credentials=new NetworkCredential(login,password)}){Timeout=TimeSpan.FromSeconds(30),MaxResponseContentBufferSize=256_000};
    using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(server,"/autodiscover/autodiscover.xml")){Content=new StringContent(Request(login),Encoding.UTF8,"text/xml")};
    using var response=await http.SendAsync(request,ct).ConfigureAwait(false);
    (string Email,string Name,string EwsUrl,bool Fallback) account;
    // These statuses mean Autodiscover is absent, so the login must itself be a valid email.
    if(response.StatusCode==HttpStatusCode.NotFound||response.StatusCode==HttpStatusCode.MethodNotAllowed||response.StatusCode==HttpStatusCode.NotImplemented)
      account=(ValidateEmail(login),"",new Uri(server,"/EWS/Exchange.asmx").AbsoluteUri,true);
    else
    {
      if(!response.IsSuccessStatusCode) throw new IOException($"Account retrieval returned HTTP {(int)response.StatusCode}. Check the server, login and password; redirects are not followed.");
      account=Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false),server,login);
    }
    progress?.Report("Verifying EWS access and retrieving mail folders…");
    var settings=new AccountSettings{IncomingProtocol="EWS",EwsUrl=account.EwsUrl,ImapHost=server.Host,EmailAddress=account.Email,UserName=login};
    // The session is disposed when discovery returns, whether it came from the factory or was
    // built here.
    using var ews=sessionFactory?.Invoke(settings,password)??new EwsSession(settings,null,password);
    var folders=await EwsFolders.DiscoverAsync(ews,ct).ConfigureAwait(false);
    return new DiscoveredEwsAccount(account.Email,account.Name,account.EwsUrl,folders.Length,account.Fallback);
  }
}
