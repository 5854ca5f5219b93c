// Stand-in for the download host and the platform API that WxdExeDownloadApp calls; neither can be reached here.
// PlatformHost.exe <port> <folder>: listens on 127.0.0.1:<port>. GET serves the file of that name from <folder>,
// 404 when there is none; POST answers 200 and writes "POST <path>?<query> <body>" as one line to standard output.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PlatformHost
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                if (request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        Console.WriteLine("POST " + request.Url.PathAndQuery + " " + reader.ReadToEnd());
                    }
                }
                else
                {
                    string file = Path.Combine(args[1], Path.GetFileName(request.Url.AbsolutePath));
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                response.Close();
            }
        }
    }
}
