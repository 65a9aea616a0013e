// Stand-in for the update server behind updates.example, which can't be had.
// Started with a version and a release folder, it serves on port 80, for any host name:
//   GET /app/latest_version.txt            the version;
//   GET /app/assets/download/<version>.zip the release folder's files, zipped at the request.
// Any other path answers 404. It prints a line for each request.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace ccupdater
{
    class Program
    {
        static void Main(String[] args)
        {
            String version = args[0];
            String releasefolder = args[1];

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:80/");
            listener.Start();
            Console.WriteLine("version {0} from {1}, listening on port 80", version, releasefolder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                String path = context.Request.Url.AbsolutePath;
                byte[] body = new byte[0];

                if (path == "/app/latest_version.txt")
                {
                    body = Encoding.UTF8.GetBytes(version);
                }
                else if (path == "/app/assets/download/" + version + ".zip")
                {
                    using (MemoryStream zip = new MemoryStream())
                    {
                        ZipFile.CreateFromDirectory(releasefolder, zip);
                        body = zip.ToArray();
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                Console.WriteLine("{0} {1}", context.Response.StatusCode, path);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
