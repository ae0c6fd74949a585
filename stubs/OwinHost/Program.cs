// Stand-in for the OWIN host that serves the web application: it takes "-u <url>", listens
// there and answers every request with a short plain-text page, until it is stopped.
using System;
using System.Net;
using System.Text;

namespace OwinHost
{
    internal class Program
    {
        static void Main(string[] args)
        {
            string url = args[1]; // the launcher passes "-u <url>"
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Console.WriteLine("OWIN host stand-in listening on " + url + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] page = Encoding.UTF8.GetBytes("OWIN host stand-in at " + url + ", asked for " + context.Request.Url.AbsolutePath);
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        }
    }
}
