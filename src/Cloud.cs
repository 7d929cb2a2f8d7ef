/*
 * Talks to a backup server over HTTPS. It checks the configured endpoint, builds authenticated
 * requests under "v1/", and exchanges JSON for status, enrollment, profile and event calls. Upload
 * first asks the server how far a run already got, then resumes from that offset in 4 MiB chunks
 * with retries, and accepts only a receipt that matches the local length and hash. Download writes
 * to a temporary file, checks its length and hash, and only then moves it to the destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace FenroVik {
public sealed class CloudClient{
 readonly ClientSettings settings;
 /// <summary>
 /// Checking here makes bad settings fail at construction, and Request checks them again on every
 /// call.
 /// </summary>
 public CloudClient(ClientSettings settings){this.settings=settings;ValidateEndpoint(settings);}
 public static Uri ValidateEndpoint(ClientSettings settings){
  Uri endpoint;
  if(!Uri.TryCreate((settings.Endpoint??"").TrimEnd('/')+"/",UriKind.Absolute,out endpoint)||!string.IsNullOrEmpty(endpoint.UserInfo)||!string.IsNullOrEmpty(endpoint.Query)||!string.IsNullOrEmpty(endpoint.Fragment))throw new InvalidOperationException("Enter the HTTPS server address, such as https://backup.server.example:8443.");
  // Plain HTTP passes only when both the opt-in flag is set and the host is loopback.
  if(endpoint.Scheme!="https" && !(settings.AllowLoopbackHttp && endpoint.Scheme=="http" && endpoint.IsLoopback))throw new InvalidOperationException("Cloud connections require HTTPS. Plain HTTP is allowed only in explicit local tests.");
  // The fingerprint is optional. When set, it must be exactly 64 hex digits in either case,
  // because the check compares against its lowercased form.
  if(!string.IsNullOrEmpty(settings.CertificateSha256)&&(settings.CertificateSha256.Length!=64||Array.Exists(settings.CertificateSha256.ToCharArray(),c=>!Uri.IsHexDigit(c))))throw new InvalidOperationException("The certificate fingerprint must be a 64-character SHA-256 value.");
  return endpoint;
 }
 HttpWebRequest Request(string route,string method){
  // Routes are relative, so every request URI stays under the validated endpoint's "v1/" path.
  var request=(HttpWebRequest)WebRequest.Create(new Uri(ValidateEndpoint(settings),"v1/"+route));
  // Redirects are not followed, so a 3xx reply reaches ReadResponse and is treated as an error.
  request.Method=method;request.AllowAutoRedirect=false;request.Timeout=60000;request.ReadWriteTimeout=60000;
  request.Headers["Authorization"]="Bearer "+settings.AccessKey();request.UserAgent="FenroVik-Backup/1.0.4";request.AutomaticDecompression=DecompressionMethods.None;
  // When a fingerprint is set, this callback ignores the chain and policy errors. It accepts only
  // a certificate that is inside its validity window and whose raw bytes hash to the configured
  // SHA-256.
  if(!string.IsNullOrEmpty(settings.CertificateSha256))request.ServerCertificateValidationCallback=delegate(object sender,X509Certificate cert,X509Chain chain,SslPolicyErrors errors){
   if(cert==null)return false;using(var certificate=new X509Certificate2(cert))using(var sha=System.Security.Cryptography.SHA256.Create())return DateTime.UtcNow>=certificate.NotBefore.ToUniversalTime()&&DateTime.UtcNow<=certificate.NotAfter.ToUniversalTime()&&SafeIO.FixedEquals(SafeIO.Hex(sha.ComputeHash(certificate.RawData)),settings.CertificateSha256.ToLowerInvariant());};
  return request;
 }
 static string ReadResponse(HttpWebRequest request){
  try{
   using(var response=(HttpWebResponse)request.GetResponse()){
    if((int)response.StatusCode>=300)throw new IOException("Unexpected server response. Check the server address.");
    using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)){
     // ReadBlock fills the buffer unless the stream ends, so reading all 65537 characters means
     // the body is over the 65536 limit.
     var buffer=new char[65537];int count=reader.ReadBlock(buffer,0,buffer.Length);if(count>65536)throw new InvalidDataException("The server response is too large.");
     return new string(buffer,0,count);
    }
   }
  }catch(WebException ex){
   // 401 and 404 get their own exception types, and Upload relies on FileNotFoundException meaning
   // the server holds nothing for a run yet. Other statuses carry at most 300 characters of the
   // body's first line.
   using(var response=ex.Response as HttpWebResponse){if(response!=null){
    if(response.StatusCode==HttpStatusCode.Unauthorized)throw new InvalidOperationException("The server rejected this store's access key.");
    if(response.StatusCode==HttpStatusCode.NotFound)throw new FileNotFoundException("The requested cloud backup was not found.");
    string body="";try{using(var reader=new StreamReader(response.GetResponseStream()))body=reader.ReadLine();}catch{}
    if(body!=null&&body.Length>300)body=body.Substring(0,300);throw new IOException("Cloud server returned "+(int)response.StatusCode+". "+body);
   }}
   // This is reached when there is no HTTP response at all, such as a timeout or a failed
   // connection.
   throw new IOException("Cannot reach the backup server. The verified local backup will be kept. "+ex.Message,ex);
  }
 }
 /// <summary>
 /// A non-null authorization replaces the bearer header, which is how the enrollment calls send a
 /// "Setup" key instead.
 /// </summary>
 T Json<T>(string route,string method,object body,CancellationToken token,string authorization=null){
  token.ThrowIfCancellationRequested();var request=Request(route,method);if(authorization!=null)request.Headers["Authorization"]=authorization;
  // The registration aborts the in-flight request on cancellation. A null body sends nothing,
  // which is what the GET calls use.
  using(token.Register(request.Abort)){if(body!=null){var json=Encoding.UTF8.GetBytes(SafeIO.Json(body));request.ContentType="application/json";request.ContentLength=json.Length;using(var stream=request.GetRequestStream())stream.Write(json,0,json.Length);}return SafeIO.Parse<T>(ReadResponse(request));}
 }
 public CloudStatus Status(CancellationToken token){return Json<CloudStatus>("status","GET",null,token);}
 public SetupConnectionResult CheckEnrollment(string setupKey,CancellationToken token){
  return Json<SetupConnectionResult>("enrollment/check","POST",new object(),token,"Setup "+setupKey);
 }
 public Enrolment Enroll(string setupKey,EnrollmentRequest request,CancellationToken token){
  return Json<Enrolment>("enrollment/register","POST",request,token,"Setup "+setupKey);
 }
 public CloudStatus Configure(StoreProfile profile,int keep,CancellationToken token){profile.Validate();return Json<CloudStatus>("profile","PUT",new ProfileRequest{Profile=profile,KeepCount=keep},token);}
 public void SendEvent(RunEvent run,CancellationToken token){Json<Dictionary<string,object>>("events","POST",run,token);}
 public void TestEmail(CancellationToken token){Json<Dictionary<string,object>>("alerts/test","POST",new object(),token);}
 public List<CloudBackup> List(CancellationToken token){return Json<List<CloudBackup>>("backups","GET",null,token);}
 /// <summary>Uploads a verified local backup. A repeated run ID is accepted only for the same archive bytes.</summary>
 public CloudBackup Upload(BackupResult run,Action<string> progress,CancellationToken token){
   // A pending run is only retried against the endpoint and store it was created for.
   if(!string.Equals(run.CloudEndpoint,settings.Endpoint,StringComparison.OrdinalIgnoreCase)||run.CloudStoreId!=settings.StoreId)throw new InvalidOperationException("This pending backup belongs to a different server or store. Restore its original cloud settings to retry it.");
   BackupEngine.VerifyStoredArchive(run,token);
   if(progress!=null)progress("Calculating archive checksum...");
   string hash=SafeIO.Hash(run.ArchivePath,token);long length=new FileInfo(run.ArchivePath).Length;
   UploadState state=null;
   // A 404 means no upload record exists, so state stays null and the upload starts at offset 0.
   try{state=Json<UploadState>("backups/"+run.Id+"/offset","GET",null,token);}catch(FileNotFoundException){}
   // An existing record for this ID must describe the same length and hash. This is what limits
   // repeated run IDs to identical archive bytes.
   if(state!=null && (state.Length!=length||state.Sha256!=hash))throw new InvalidDataException("The server has conflicting data for this backup ID.");
   if(state!=null && state.Complete){ValidateReceipt(state.Receipt,run.Id,length,hash);return state.Receipt;}
   // For example, a 10 MiB archive sends chunks of 4, 4 and 2 MiB starting from offset 0.
   long offset=state==null?0:state.Offset;if(offset<0||offset>length)throw new InvalidDataException("The server returned an invalid upload position.");
   using(var input=new FileStream(run.ArchivePath,FileMode.Open,FileAccess.Read,FileShare.Read,4*1024*1024,FileOptions.SequentialScan))while(offset<length){token.ThrowIfCancellationRequested();long count=Math.Min(4*1024L*1024L,length-offset);bool sent=false;
    // Each chunk gets up to four attempts. The value of before stays fixed, so a retry resends the
    // same byte range.
    for(int attempt=0;attempt<4&&!sent;attempt++){token.ThrowIfCancellationRequested();long before=offset;try{
     var request=Request("backups/"+run.Id,"PUT");request.ContentType="application/zip";request.ContentLength=count;request.AllowWriteStreamBuffering=false;
     request.Headers["X-Offset"]=before.ToString(CultureInfo.InvariantCulture);request.Headers["X-Total-Length"]=length.ToString(CultureInfo.InvariantCulture);request.Headers["X-Content-SHA256"]=hash;request.Headers["X-Archive-Name"]=Uri.EscapeDataString(Path.GetFileName(run.ArchivePath));request.Headers["X-Run-Started-Utc"]=run.Started.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture);
     // The file position is reset on every attempt so a partly written earlier try cannot shift
     // the data. A file shorter than ContentLength ends in EndOfStreamException.
     using(token.Register(request.Abort)){input.Position=before;using(var output=request.GetRequestStream()){var buffer=new byte[128*1024];long remaining=count;while(remaining>0){token.ThrowIfCancellationRequested();int read=input.Read(buffer,0,(int)Math.Min(remaining,buffer.Length));if(read==0)throw new EndOfStreamException();output.Write(buffer,0,read);remaining-=read;}}
      state=SafeIO.Parse<UploadState>(ReadResponse(request));
     }
     // The acknowledgement must advance the offset by exactly this chunk, and must keep the same
     // length and hash.
     if(state.Offset!=before+count||state.Length!=length||state.Sha256!=hash)throw new InvalidDataException("The upload acknowledgement did not match this backup.");
     offset=state.Offset;sent=true;if(progress!=null)progress("Uploading to FenroVik Cloud  "+Math.Floor(offset*100.0/length).ToString("0")+"%  ·  "+SafeIO.Size(offset)+" / "+SafeIO.Size(length));
    }catch(Exception ex){
     // Cancellation, a data mismatch, a rejected key and the fourth failure all end the upload.
     // WebException derives from InvalidOperationException, so it is excluded here to keep network
     // errors retryable.
     if(token.IsCancellationRequested)throw new OperationCanceledException(token);if(attempt==3||ex is InvalidDataException||ex is InvalidOperationException&&!(ex is WebException))throw;
     // The backoff waits 2, 4 and then 8 seconds after attempts 0, 1 and 2, and wakes early if the
     // token is cancelled.
     if(token.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Pow(2,attempt+1))))token.ThrowIfCancellationRequested();
     try{
      // If the reply was lost but the server stored the chunk, the offset already equals
      // before+count and the chunk counts as sent. An offset still at before retries it, and any
      // other offset is a conflict. A server that is still unreachable leaves the chunk to the next
      // attempt.
      var confirmed=Json<UploadState>("backups/"+run.Id+"/offset","GET",null,token);if(confirmed.Length!=length||confirmed.Sha256!=hash)throw new InvalidDataException("Upload checksum changed.");
      if(confirmed.Offset==before+count){state=confirmed;offset=confirmed.Offset;sent=true;}else if(confirmed.Offset!=before)throw new InvalidDataException("The server reported an unexpected upload position.");
     }catch(IOException){}
    }
   }}
  // Completion has to come from the last acknowledgement or from the initial offset query. An
  // empty archive skips the loop, so it depends on the query alone.
  if(state==null||!state.Complete)throw new IOException("The server has not verified the uploaded ZIP.");
  ValidateReceipt(state.Receipt,run.Id,length,hash);return state.Receipt;
 }
 /// <summary>
 /// The hash comparison goes through the fixed-time helper, and the ID, length and hash must all
 /// match.
 /// </summary>
 static void ValidateReceipt(CloudBackup receipt,string id,long length,string hash){if(receipt==null||receipt.Id!=id||receipt.Length!=length||!SafeIO.FixedEquals(receipt.Sha256,hash))throw new InvalidDataException("Cloud verification failed. The server receipt does not match the local archive.");}
 public void Download(CloudBackup backup,string destination,Action<string> progress,CancellationToken token){
  // The temporary name gets a random suffix and uses FileMode.CreateNew, so it never overwrites an
  // existing file.
  SafeIO.RunId(backup.Id);SafeIO.NoLinks(destination);string temporary=destination+"."+Guid.NewGuid().ToString("N")+".partial";var request=Request("backups/"+backup.Id+"/download","GET");request.Timeout=60000;
  try{using(token.Register(request.Abort))using(var response=(HttpWebResponse)request.GetResponse())using(var input=response.GetResponseStream())using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
    // An unknown length is reported as -1, so a response without a Content-Length header is also
    // rejected.
    if(response.ContentLength!=backup.Length)throw new InvalidDataException("The download length does not match its receipt.");
    // Copying stops as soon as more bytes arrive than the receipt allows, so an oversized response
    // never fills the disk.
    var buffer=new byte[1024*1024];int count;long copied=0;while((count=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();copied+=count;if(copied>backup.Length)throw new InvalidDataException("Download exceeded its expected size.");output.Write(buffer,0,count);if(progress!=null)progress("Downloading recovery ZIP  "+SafeIO.Size(copied)+" / "+SafeIO.Size(backup.Length));}
    // Flush(true) pushes the data to disk before the file is closed, hashed and moved.
    if(copied!=backup.Length)throw new EndOfStreamException("The recovery download was interrupted.");output.Flush(true);}
   if(SafeIO.Hash(temporary,token)!=backup.Sha256)throw new InvalidDataException("The downloaded archive failed checksum verification.");
   // File.Move throws if the destination already exists. On any failure, the finally block deletes
   // the partial file, and after a successful move there is nothing left to delete.
   File.Move(temporary,destination);
  }finally{if(File.Exists(temporary))File.Delete(temporary);}  }
}
/// <summary>
/// This is the body of the profile PUT call, pairing the validated profile with the number of
/// backups to keep.
/// </summary>
public sealed class ProfileRequest{public StoreProfile Profile{get;set;}public int KeepCount{get;set;}}
/// <summary>
/// Pairs a run event with the endpoint and store ID it belongs to.
/// </summary>
public sealed class DeliveryEvent{public string Endpoint{get;set;}public string StoreId{get;set;}public RunEvent Event{get;set;}}
}
