/*
 * Talks to the cloud research service over HTTPS. Three public calls (read plan settings, submit a
 * call for a project, read a call's result) all go through Send. Send attaches the session's
 * bearer token, applies a per-request deadline, turns HTTP failures into exceptions with Slovak
 * messages, and caps the response body before deserializing it. DescribeError builds the generic
 * failure text from response headers. Each instance owns one HttpClient, which Dispose releases.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torveto.Local;

namespace Torveto.Local.Online;

public sealed record CloudResearchPolicy(
    string PolicyId,string Model,decimal InputPricePerMillion,decimal OutputPricePerMillion,string Currency,
    int SecondsPerCallMin,int SecondsPerCallMax,int MaxOutputTokens,int WholeMaxInputTokens=0,string? PromptVersion=null,bool StoreResponses=true);
public sealed record CloudResearchCall(Guid RequestId,string PolicyId,string Stage,string Input);
public sealed record CloudResearchReply(Guid RequestId,string State,JsonElement? Output,string Outcome,int InputTokens=0,int OutputTokens=0,string? ResponseId=null);

public sealed class CloudResearchClient:IDisposable
{
 /// <summary>
 /// Web defaults give camelCase property names and case-insensitive reading; relaxed escaping
 /// leaves non-ASCII text unescaped in request bodies.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping};
 readonly HttpClient http;
 /// <summary>
 /// Redirects are off, so a request and its bearer token never follow to another location; cookies
 /// are not kept.
 /// </summary>
 public CloudResearchClient(Uri origin):this(origin,new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false}){}
 internal CloudResearchClient(Uri origin,HttpMessageHandler handler)
 {
  if(!origin.IsAbsoluteUri||origin.Scheme!="https"||origin.UserInfo.Length!=0||origin.AbsolutePath!="/"||origin.Query.Length!=0||origin.Fragment.Length!=0)
   throw new ArgumentException("Je potrebný dôveryhodný HTTPS origin.");
  // The client-wide timeout is disabled because Send sets its own deadline for each request.
  http=new HttpClient(handler){BaseAddress=origin,Timeout=Timeout.InfiniteTimeSpan};
 }
 public Task<CloudResearchPolicy> PolicyAsync(LocalCloudSession session,CancellationToken ct)=>Send<CloudResearchPolicy>(session,HttpMethod.Get,"/api/local/v3/research",null,ct);
 public Task<CloudResearchReply> RunAsync(LocalCloudSession session,Guid project,CloudResearchCall call,CancellationToken ct)=>Send<CloudResearchReply>(session,HttpMethod.Post,$"/api/local/v3/research/{project:D}",call,ct);
 public Task<CloudResearchReply> ReadAsync(LocalCloudSession session,Guid project,Guid request,CancellationToken ct)=>Send<CloudResearchReply>(session,HttpMethod.Get,$"/api/local/v3/research/{project:D}/{request:D}",null,ct);
 async Task<T> Send<T>(LocalCloudSession session,HttpMethod method,string path,object? body,CancellationToken ct)
 {
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
  // A call whose Stage is "whole_profile" gets 630 seconds; every other request, including
  // bodiless GETs, gets 150. The linked source still honours the caller's token.
  deadline.CancelAfter(TimeSpan.FromSeconds(body is CloudResearchCall c&&c.Stage=="whole_profile"?630:150));
  ct=deadline.Token;
  using var request=new HttpRequestMessage(method,path);
  request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",session.AccessToken);
  if(body!=null)request.Content=JsonContent.Create(body,options:Json);
  // ResponseHeadersRead returns once headers arrive, so the status is checked before the body, and
  // the body read below stays under the same deadline.
  using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
  if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized)throw new CloudAccessException();
  if(response.StatusCode==System.Net.HttpStatusCode.Forbidden)throw new CloudPermissionException();
  // A conflict is surfaced, not retried; the message warns that the sent call must not be repeated
  // under a new identity.
  if(response.StatusCode==System.Net.HttpStatusCode.Conflict)throw new InvalidOperationException("Cloudový plán alebo identita volania sa zmenili. Obnov odhad; odoslané volanie sa nesmie opakovať s novou identitou.");
  if(response.StatusCode==System.Net.HttpStatusCode.RequestEntityTooLarge)throw new HttpRequestException("Celé dokumenty v tomto volaní prekračujú limit vstupu cloudového rešeršu.",null,response.StatusCode);
  if(!response.IsSuccessStatusCode)throw new HttpRequestException(DescribeError(response),null,response.StatusCode);
  await using var stream=await response.Content.ReadAsStreamAsync(ct);
  using var buffer=new MemoryStream();
  var chunk=new byte[8192];
  // Copies in 8 KB chunks and throws as soon as the total would pass 262,144 bytes; e.g. 260,000
  // buffered plus 8,192 fails before the rest is read.
  while(true){var n=await stream.ReadAsync(chunk,ct);if(n==0)break;if(buffer.Length+n>256*1024)throw new InvalidDataException("Neplatná veľkosť cloudovej odpovede.");buffer.Write(chunk,0,n);}
  // A JSON null body deserializes to null and becomes an exception, so callers never receive null.
  return JsonSerializer.Deserialize<T>(buffer.ToArray(),Json)??throw new InvalidDataException("Chýba výsledok cloudového rešeršu.");
 }
 static string DescribeError(HttpResponseMessage response)
 {
  string? header(string name)=>response.Headers.TryGetValues(name,out var values)?values.FirstOrDefault():null;
  // A missing or unknown phase header falls back to the generic phrase.
  var phase=header("X-Torveto-Research-Phase")switch
  {
   "configuration"=>"pri kontrole konfigurácie rešeršu",
   "access"=>"pri overení prístupu",
   "policy"=>"pri načítaní nastavení rešeršu pre plán",
   "validation"=>"pri overení požiadavky",
   "accounting"=>"pri kontrole účtovania",
   "input-tokens"=>"pri počítaní vstupných tokenov",
   "quota"=>"pri overení kvóty",
   "provider"=>"pri volaní OpenAI Responses",
   "receipt"=>"pri spracovaní uloženého volania",
   "settlement"=>"pri zápise spotreby",
   _=>"pri cloudovom rešerši",
  };
  var message=$"Server Torveto vrátil HTTP {(int)response.StatusCode} {phase}.";
  // The upstream status is appended only when it parses as an integer from 400 to 599.
  if(int.TryParse(header("X-Torveto-Upstream-Status"),out var upstream)&&upstream>=400&&upstream<=599)
   message+=$" OpenAI vrátilo HTTP {upstream}.";
  var trace=header("X-Torveto-Trace");
  // The trace reference is echoed only if it is 1 to 128 characters of ASCII letters, digits or -
  // _ . :, otherwise it is dropped.
  if(trace!=null&&trace.Length is>0 and<=128&&trace.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'_'or'.'or':'))
   message+=$" Referencia {trace}.";
  return message;
 }
 public void Dispose()=>http.Dispose();
}
