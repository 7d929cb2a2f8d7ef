/*
 * Runs the backup HTTP API on HttpListener, with a background maintenance timer, around one
 * ServerEngine. Start opens the listener, runs Listen on a pool thread and schedules the timer.
 * Listen hands each request to Handle on its own task, with at most eight running at once. Handle
 * enforces HTTPS, rate-limits the two enrollment endpoints per remote address, and authenticates
 * the other routes from the Authorization header before routing them by path and verb to the
 * engine. Errors become JSON replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenroVik.Server
{
    public sealed class ServerHost:IDisposable
    {
        private readonly ServerEngine engine;
        private readonly string root;
        private readonly HttpListener listener=new HttpListener();
        private readonly SemaphoreSlim connections=new SemaphoreSlim(8,8);
        private readonly object enrollmentSync=new object();
        /// <summary>
        /// Per remote address: the start of its current one-minute window and the number of
        /// requests counted in it. Guarded by enrollmentSync.
        /// </summary>
        private readonly Dictionary<string,Tuple<DateTime,int>> enrollmentAttempts=new Dictionary<string,Tuple<DateTime,int>>();
        private Timer monitor;
        /// <summary>
        /// Set to 1 while a timer tick runs, so a tick that overlaps a slow one is skipped instead
        /// of stacking up.
        /// </summary>
        private int monitoring;
        private bool stopping;
        public ServerHost(string root,ServerConfig config,IMailTransport mail)
        {
            this.root=root;engine=new ServerEngine(root,config,mail);
            listener.Prefixes.Add(config.ListenUrl);
        }
        public void Start()
        {
            listener.Start();Task.Run(Listen);
            // The first tick comes after 5 seconds, then one each minute. Reconcile runs before
            // monitoring and email delivery, and a failure is logged so the timer keeps firing.
            monitor=new Timer(_ =>
            {
                if(Interlocked.CompareExchange(ref monitoring,1,0)!=0)return;
                try{engine.Reconcile();engine.Monitor(DateTime.UtcNow);engine.DeliverEmails(DateTime.UtcNow);}
                catch(Exception ex){SafeIO.Log(root,"Server monitor: "+ex.Message);}
                finally{Interlocked.Exchange(ref monitoring,0);}
            },null,TimeSpan.FromSeconds(5),TimeSpan.FromMinutes(1));
            SafeIO.Log(root,"Backup server started.");
        }
        private void Listen()
        {
            while(!stopping)
            {
                HttpListenerContext context;
                try{context=listener.GetContext();}
                catch{if(stopping)break;continue;}
                // Non-blocking: with all eight slots taken, the request gets 503 here on the
                // accept thread instead of waiting.
                if(!connections.Wait(0))
                {
                    try{Reply(context,503,new{error="Server busy. Retry shortly."});}catch{}
                    continue;
                }
                Task.Run(()=>{try{Handle(context);}finally{connections.Release();}});
            }
        }
        /// <summary>
        /// A declared length above 65536 bytes, or -1 when no length was sent, gets 413. Reading up
        /// to 65537 chars lets the spare slot tell an overlong body from one exactly at the limit.
        /// </summary>
        private static string Body(HttpListenerRequest request)
        {
            if(request.ContentLength64<0||request.ContentLength64>65536)throw new ApiException(413,"JSON body must be at most 64 KB.");
            using(StreamReader reader=new StreamReader(request.InputStream,Encoding.UTF8))
            {
                char[] buffer=new char[65537];int count=reader.ReadBlock(buffer,0,buffer.Length);
                if(count>65536)throw new ApiException(413,"Request too large.");
                return new string(buffer,0,count);
            }
        }
        /// <summary>
        /// Writes the JSON with an exact Content-Length, no-store caching and nosniff, then closes
        /// the response, so nothing more can be sent on this context.
        /// </summary>
        private static void Reply(HttpListenerContext context,int code,object value)
        {
            byte[] data=Encoding.UTF8.GetBytes(SafeIO.Json(value));
            context.Response.StatusCode=code;context.Response.ContentType="application/json; charset=utf-8";
            context.Response.Headers["Cache-Control"]="no-store";context.Response.Headers["X-Content-Type-Options"]="nosniff";
            context.Response.ContentLength64=data.Length;context.Response.OutputStream.Write(data,0,data.Length);context.Response.Close();
        }
        private void Handle(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request=context.Request;
                // Plain HTTP is accepted only when the config allows loopback HTTP and the request
                // is local; otherwise the answer is 403 before any token is read.
                if(!request.IsSecureConnection&&(!engine.Config.AllowLoopbackHttp||!request.IsLocal))throw new ApiException(403,"HTTPS is required.");
                string path=request.Url.AbsolutePath.Trim('/');
                if(path=="v1/enrollment/check"||path=="v1/enrollment/register")
                {
                    if(request.HttpMethod!="POST")throw new ApiException(405,"Use POST for client setup.");
                    // Counting happens before the body is read or the header is checked, so failed
                    // attempts count too. An entry older than one minute restarts at zero, and the
                    // 31st request in a window gets 429. Example: 30 posts at 10:00:10 fill the
                    // window, and the next one succeeds only after 10:01:10.
                    lock(enrollmentSync)
                    {
                        string address=request.RemoteEndPoint.Address.ToString();Tuple<DateTime,int> item;
                        if(!enrollmentAttempts.TryGetValue(address,out item)||item.Item1<DateTime.UtcNow.AddMinutes(-1))item=Tuple.Create(DateTime.UtcNow,0);
                        if(item.Item2>=30)throw new ApiException(429,"Too many setup requests. Wait one minute.");
                        enrollmentAttempts[address]=Tuple.Create(item.Item1,item.Item2+1);
                    }
                    string setupText=Body(request);
                    if(path.EndsWith("/check",StringComparison.Ordinal))Reply(context,200,engine.CheckEnrollment(request.Headers["Authorization"]));
                    else Reply(context,200,engine.Enroll(request.Headers["Authorization"],SafeIO.Parse<EnrollmentRequest>(setupText)));
                    return;
                }
                // Each route below is scoped by the id of the store that this header
                // authenticates.
                StoreState client=engine.AuthenticateToken(request.Headers["Authorization"]);
                string method=request.HttpMethod;
                if(path=="v1/status"&&method=="GET")Reply(context,200,engine.Status(client.Id));
                else if(path=="v1/profile"&&method=="PUT")Reply(context,200,engine.Configure(client.Id,SafeIO.Parse<ProfileRequest>(Body(request)),DateTime.UtcNow));
                else if(path=="v1/events"&&method=="POST"){engine.Event(client.Id,SafeIO.Parse<RunEvent>(Body(request)),DateTime.UtcNow);Reply(context,200,new{queued=true});}
                else if(path=="v1/alerts/test"&&method=="POST"){engine.TestEmails(client.Id,DateTime.UtcNow);Reply(context,200,new{queued=true});}
                else if(path=="v1/backups"&&method=="GET")Reply(context,200,engine.Backups(client.Id));
                else
                {
                    // The remaining shapes are v1/backups/{runId} (PUT upload), .../offset (GET)
                    // and .../download (GET); anything else is 404.
                    string[] parts=path.Split('/');
                    if(parts.Length>=3&&parts[0]=="v1"&&parts[1]=="backups")
                    {
                        string runId=SafeIO.RunId(parts[2]);
                        if(parts.Length==4&&parts[3]=="offset"&&method=="GET")Reply(context,200,engine.Offset(client.Id,runId));
                        else if(parts.Length==3&&method=="PUT")
                        {
                            long offset,total;DateTime started;
                            // NumberStyles.None accepts digits only, so a sign, spaces or
                            // separators make the value invalid. The start time is read round-trip
                            // and later converted to UTC. Any bad header gives 400.
                            if(!long.TryParse(request.Headers["X-Offset"],NumberStyles.None,CultureInfo.InvariantCulture,out offset)||!long.TryParse(request.Headers["X-Total-Length"],NumberStyles.None,CultureInfo.InvariantCulture,out total)||!DateTime.TryParse(request.Headers["X-Run-Started-Utc"],CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out started))throw new ApiException(400,"Invalid upload metadata.");
                            // The archive name arrives percent-encoded; a missing header becomes
                            // an empty name.
                            Reply(context,200,engine.Upload(client.Id,runId,offset,total,request.Headers["X-Content-SHA256"],Uri.UnescapeDataString(request.Headers["X-Archive-Name"]??""),started.ToUniversalTime(),request.InputStream,request.ContentLength64));
                        }
                        else if(parts.Length==4&&parts[3]=="download"&&method=="GET")
                        {
                            CloudBackup backup=engine.Receipt(client.Id,runId);
                            using(FileStream stream=engine.OpenArchive(client.Id,runId))
                            {
                                context.Response.ContentType="application/zip";context.Response.ContentLength64=stream.Length;
                                context.Response.Headers["Cache-Control"]="no-store";
                                context.Response.Headers["X-Content-SHA256"]=backup.Sha256;
                                // Copies in 1 MiB chunks. Once the headers are sent, a later
                                // failure can only be logged, and the attempt to send an error
                                // reply is ignored.
                                stream.CopyTo(context.Response.OutputStream,1048576);
                            }
                            context.Response.Close();
                        }
                        else throw new ApiException(404,"Endpoint not found.");
                        return;
                    }
                    throw new ApiException(404,"Endpoint not found.");
                }
            }
            catch(ApiException ex){try{Reply(context,ex.Status,new{error=ex.Message});}catch{}}
            catch(Exception ex)
            {
                // Only the exception type and message go to the log. The client gets a fixed text,
                // with 400 for argument or invalid-data errors and 500 for anything else.
                SafeIO.Log(root,"Request failed: "+ex.GetType().Name+" "+ex.Message);
                try{Reply(context,ex is ArgumentException||ex is InvalidDataException?400:500,new{error="The request could not be completed. Existing verified backups have been kept."});}catch{}
            }
        }
        public void Dispose()
        {
            // The flag is set before Close so that Listen treats the resulting GetContext failure
            // as shutdown.
            stopping=true;if(monitor!=null)monitor.Dispose();listener.Close();SafeIO.Log(root,"Backup server stopped.");
        }
    }
}
