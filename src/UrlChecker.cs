/*
 * Checks whether one HTTP or HTTPS address answers, and sorts the outcome into a UrlCheckResult
 * with a state and a user-facing message. CheckAsync rejects addresses it cannot check, takes one
 * of four shared concurrency slots, and starts one deadline that covers the whole check. It then
 * sends HEAD and, for some status codes, GET through SendAsync, which follows redirects by hand.
 * FromStatus turns the final status code into the state and message. Network exceptions and
 * timeouts become Unreachable or Uncertain results, and only the caller's own cancellation is
 * rethrown.
 */
using System;
using System.Linq;
using System.Net; using System.Net.Http; using System.Text;
using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
namespace FavoForge.Core{internal sealed class UrlChecker:IDisposable{private const int MaxRedirects=10;private readonly HttpClient client;private readonly TimeSpan timeout;public UrlChecker():this(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false},TimeSpan.FromSeconds(12)){}private readonly SemaphoreSlim slots=new SemaphoreSlim(4);internal UrlChecker(HttpMessageHandler handler,TimeSpan timeout){client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};client.DefaultRequestHeaders.UserAgent.ParseAdd("FavoForge/"+FavoriteRules.ApplicationVersion);this.timeout=timeout;}public async Task<UrlCheckResult> CheckAsync(string address,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();
 // These cheap rejections happen before a slot is taken, so invalid, non-HTTP or
 // credential-bearing addresses never wait behind running checks.
 Uri uri;if(!Uri.TryCreate(address,UriKind.Absolute,out uri))return new UrlCheckResult(UrlCheckState.Unreachable,"Invalid absolute URL.");if(uri.Scheme!=Uri.UriSchemeHttp&&uri.Scheme!=Uri.UriSchemeHttps)return new UrlCheckResult(UrlCheckState.Skipped,"Not checked: only HTTP and HTTPS addresses can be checked.");if(uri.UserInfo.Length>0)return new UrlCheckResult(UrlCheckState.Skipped,"Not checked: the URL contains credentials.");
// The deadline is linked to the caller's token. When a cancellation exception comes from an
// expired deadline, ThrowIfCancellationRequested does nothing and the check is reported as timed
// out. Only a real caller cancellation propagates. A null status means SendAsync refused a
// redirect. Name-resolution and connect failures inside WebException count as Unreachable, and
// every other request failure counts as Uncertain.
await slots.WaitAsync(cancellationToken).ConfigureAwait(false);try{using(CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)){deadline.CancelAfter(timeout);try{var status=await SendAsync(uri,HttpMethod.Head,deadline.Token).ConfigureAwait(false);if(status.HasValue&&ShouldTryGet(status.Value))status=await SendAsync(uri,HttpMethod.Get,deadline.Token).ConfigureAwait(false);return status.HasValue?FromStatus(status.Value):new UrlCheckResult(UrlCheckState.Uncertain,"The redirect could not be followed. Check the address in a browser.");}catch(OperationCanceledException){cancellationToken.ThrowIfCancellationRequested();return new UrlCheckResult(UrlCheckState.Uncertain,"Check timed out. Try again or open the URL in a browser.");}catch(HttpRequestException exception){var web=exception.InnerException as WebException;bool offline=web!=null&&(web.Status==WebExceptionStatus.NameResolutionFailure||web.Status==WebExceptionStatus.ConnectFailure);return new UrlCheckResult(offline?UrlCheckState.Unreachable:UrlCheckState.Uncertain,offline?"Host could not be resolved or reached from this computer. Check the network or VPN as well.":"Connection could not be verified. Check the network, proxy, certificate or browser access.");}}}finally{slots.Release();}}
 /// <summary>
 /// These are the HEAD results that are retried with GET: 501, and 300–499 except 407 and 429. For
 /// example, a HEAD answered with 405 is sent again as GET. A 407 or 429 would not change with
 /// another method.
 /// </summary>
 private static bool ShouldTryGet(HttpStatusCode code){int value=(int)code;return value==501||(value>=300&&value<500&&value!=407&&value!=429);}
 /// <summary>
 /// ResponseHeadersRead lets only the status and headers matter, so response bodies are not
 /// buffered. Each loop pass sends the same method to the current hop.
 /// </summary>
 private async Task<HttpStatusCode?> SendAsync(Uri uri,HttpMethod method,CancellationToken cancellationToken){int redirects=0;while(true){cancellationToken.ThrowIfCancellationRequested();using(var request=new HttpRequestMessage(method,uri))using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken).ConfigureAwait(false)){
 // Only these redirect codes are followed. A relative Location is resolved against the current
 // hop. The method returns null, not a status, after ten redirects, for a Location that cannot be
 // parsed, for a non-HTTP scheme, for an HTTPS-to-HTTP step, or for credentials in the target.
 int code=(int)response.StatusCode;if(code!=300&&code!=301&&code!=302&&code!=303&&code!=307&&code!=308)return response.StatusCode;var location=response.Headers.Location;if(location==null)return response.StatusCode;Uri next;if(redirects==MaxRedirects||!Uri.TryCreate(uri,location,out next)||(next.Scheme!=Uri.UriSchemeHttp&&next.Scheme!=Uri.UriSchemeHttps)||(uri.Scheme==Uri.UriSchemeHttps&&next.Scheme==Uri.UriSchemeHttp)||next.UserInfo.Length>0)
 return null;uri=next;redirects++;}}}
 private static UrlCheckResult FromStatus(HttpStatusCode code){
 // The prefix joins the number with the enum name. For example, 404 gives "HTTP 404 (NotFound). "
 // followed by the not-found text. Any code not matched below, such as a 3xx left without a usable
 // Location, falls through to the generic Uncertain message.
 int value=(int)code;string status=string.Concat("HTTP ",value,
 " (",code,
 "). ");if(value>=200&&value<300)return new UrlCheckResult(UrlCheckState.Reachable,status+"Reachable. A login page may still require browser sign-in.");if(value==404||value==410)return new UrlCheckResult(UrlCheckState.Unreachable,status+"Page not found or removed.");if(value==401||value==407)return new UrlCheckResult(UrlCheckState.Uncertain,status+"The site or proxy requires authentication.");if(value==403)return new UrlCheckResult(UrlCheckState.Uncertain,status+"Access was denied. The site or network policy may block automated checks.");if(value==429)return new UrlCheckResult(UrlCheckState.Uncertain,status+"The site is limiting requests. Try again later.");if(value>=500&&value<=599)return new UrlCheckResult(UrlCheckState.Uncertain,status+"The server or gateway reported an error. Try again later.");return new UrlCheckResult(UrlCheckState.Uncertain,status+"Could not verify this page. Open it in a browser to check access.");}
 public void Dispose(){client.Dispose();}}}
