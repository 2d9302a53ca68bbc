/*
 * Runs a minimal HTTP server on a system-chosen loopback port to receive the Google return. The
 * constructor binds and starts listening, so Port is known before Start is called. Start arms a
 * one-shot timer that disposes the receiver and launches the accept loop, which hands each
 * connection to Serve on the thread pool. Serve reads the request head, checks the method and
 * Host, maps the callback path through GoogleLogin.ReturnQuery and answers with a small page. The
 * finished flag makes the callback run at most once across concurrent requests, and the disposed
 * flag ends the loop and silences errors after shutdown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorriFen {
    /// HTTP receiver for the Google return on a free loopback port. Each request
    /// must carry the Host 127.0.0.1 and this port, gets a bare page and is closed;
    /// the first result is handed on once.
    internal sealed class LoopbackReceiver:IDisposable {
        readonly TcpListener listener;
        readonly Action<string> done;
        /// <summary>
        /// 0/1 flags, changed only through Interlocked and read through Volatile, because Serve,
        /// the accept loop and the timer run on different threads.
        /// </summary>
        int finished,disposed;
        Timer expiry;
        public int Port {get;private set;}
        public LoopbackReceiver(Action<string> done){
            this.done=done;
            // Port 0 lets the system pick a free port; the real one is read back from
            // LocalEndpoint.
            listener=new TcpListener(IPAddress.Loopback,0);
            listener.Start();
            Port=((IPEndPoint)listener.LocalEndpoint).Port;
        }
        public void Start(TimeSpan lifetime){
            // A period of -1 ms makes the timer fire only once; Dispose then stops the listener,
            // which ends AcceptLoop.
            expiry=new Timer(delegate{Dispose();},null,lifetime,TimeSpan.FromMilliseconds(-1));
            System.Threading.Tasks.Task.Run(AcceptLoop);
        }
        async System.Threading.Tasks.Task AcceptLoop(){
            while(Volatile.Read(ref disposed)==0){
                TcpClient client;
                // A stopped listener makes the pending accept throw, which is the loop's normal
                // way out.
                try{client=await listener.AcceptTcpClientAsync().ConfigureAwait(false);}
                catch(Exception){break;}
                // Not awaited, so a slow client cannot hold up the next accept; Serve catches its
                // own faults.
                System.Threading.Tasks.Task.Run(delegate{Serve(client);});
            }
        }
        void Serve(TcpClient client){
            using(client){
                try{
                    // Five-second timeouts bound how long a silent client can hold a pool thread.
                    client.ReceiveTimeout=5000;
                    client.SendTimeout=5000;
                    var stream=client.GetStream();
                    var head=ReadHead(stream);
                    if(head==null)return;
                    var lines=head.Split(new[]{"\r\n"},StringSplitOptions.None);
                    var first=lines[0].Split(' ');
                    string host=null;
                    // The last Host header wins.
                    for(var i=1;i<lines.Length;i++)if(lines[i].StartsWith("Host:",StringComparison.OrdinalIgnoreCase))host=lines[i].Substring(5).Trim();
                    if(first.Length!=3||first[0]!="GET"||host!="127.0.0.1:"+Port){
                        Reply(stream,400,Page("Yêu cầu không hợp lệ.","")); return;
                    }
                    var target=first[1];
                    var q=target.IndexOf('?');
                    var path=q<0?target:target.Substring(0,q);
                    var query=q<0?"":target.Substring(q+1);
                    if(path!=GoogleLogin.CallbackPath){Reply(stream,404,Page("Không có trang này.","")); return;}
                    var result=GoogleLogin.ReturnQuery(query);
                    if(result==null){
                        // A fragment-shaped return would land here on the hosted page. Keep it client-side.
                        Reply(stream,200,Page("Chưa nhận được kết quả từ Google. Quay lại cửa sổ Hồn Việt Ký và bấm lại nút Google.","<script>var h=location.hash.slice(1);if(h&&!location.search)location.replace('/google-login?'+h);</script>"));
                        return;
                    }
                    var ok=result.StartsWith("google_code=",StringComparison.Ordinal);
                    Reply(stream,200,ok
                        ?Page("Đã chọn tài khoản Google. Quay lại cửa sổ Hồn Việt Ký để vào game, có thể đóng thẻ này.","")
                        :Page("Chưa đăng nhập Google. Quay lại cửa sổ Hồn Việt Ký để thử lại hoặc đăng nhập bằng email.",""));
                    // Only the first request to reach here swaps finished from 0 to 1; later
                    // results still get a page but are dropped. The page is sent before done runs.
                    if(Interlocked.CompareExchange(ref finished,1,0)==0){
                        // Callback exceptions are logged here, so they never reach the outer
                        // catch.
                        try{done(result);}catch(Exception ex){Log.Error("google result",ex);}
                    }
                }catch(Exception ex){if(Volatile.Read(ref disposed)==0)Log.Error("google receiver",ex);}
            }
        }
        /// <summary>
        /// Re-decodes the whole buffer after each read until the blank line that ends the headers.
        /// Returns null if the peer closes first or 8192 bytes fill without that line. The returned
        /// text excludes the terminator and any body bytes.
        /// </summary>
        static string ReadHead(Stream stream){
            var buffer=new byte[8192];
            var total=0;
            while(total<buffer.Length){
                var n=stream.Read(buffer,total,buffer.Length-total);
                if(n<=0)return null;
                total+=n;
                var text=Encoding.ASCII.GetString(buffer,0,total);
                var end=text.IndexOf("\r\n\r\n",StringComparison.Ordinal);
                if(end>=0)return text.Substring(0,end);
            }
            return null;
        }
        /// <summary>
        /// Message and script go in unescaped; every caller passes fixed text.
        /// </summary>
        static string Page(string message,string script){
            return "<!doctype html><html lang=\"vi\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Hồn Việt Ký</title></head><body style=\"margin:0;min-height:100vh;display:grid;place-items:center;background:#17143c;color:#fff;font:17px/1.5 'Segoe UI',system-ui,sans-serif;text-align:center\"><main style=\"max-width:30em;padding:24px\"><h1 style=\"font-size:22px\">Hồn Việt Ký</h1><p>"+message+"</p></main>"+script+"</body></html>";
        }
        static void Reply(Stream stream,int status,string html){
            var body=Encoding.UTF8.GetBytes(html);
            // Any status other than 200 or 404 is labelled Bad Request. Content-Length counts
            // UTF-8 bytes, not characters, since the pages hold non-ASCII text.
            var head="HTTP/1.1 "+status+(status==200?" OK":status==404?" Not Found":" Bad Request")
                +"\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "+body.Length
                +"\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
            var header=Encoding.ASCII.GetBytes(head);
            stream.Write(header,0,header.Length);
            stream.Write(body,0,body.Length);
            stream.Flush();
        }
        public void Dispose(){
            // Only the first call, from the timer or the owner, stops the listener and disposes
            // the timer.
            if(Interlocked.Exchange(ref disposed,1)!=0)return;
            try{listener.Stop();}catch(Exception){}
            if(expiry!=null)expiry.Dispose();
        }
    }
}
