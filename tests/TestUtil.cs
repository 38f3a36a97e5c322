/*
 * These are helpers shared by the test classes. Flat reduces XML text to a single comparable line.
 * Xml and Run load markup and return flattened output, Run also calling Perform, and TempDir makes
 * a unique folder for callers to delete. FileServer serves the strings in its Files dictionary
 * over local HTTP for include tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using beltevik.core;

namespace beltevik.Tests
{
    static class TestUtil
    {
        /// <summary>
        /// The XML of a document without its declaration, tabs and line ends.
        /// </summary>
        public static string Flat(string xml)
        {
            // Every CR, LF and tab is removed, including inside text content, so expected strings
            // carry no layout. The XML declaration is cut off just past its "?>".
            xml = xml.Replace("\r", "").Replace("\n", "").Replace("\t", "");
            return xml.StartsWith("<?xml") ? xml.Substring(xml.IndexOf("?>") + 2) : xml;
        }

        public static string Xml(string markup)
        {
            Document doc = new Document();
            doc.Load(markup);
            return Flat(doc.GetXml());
        }

        public static string Run(string markup)
        {
            Document doc = new Document();
            doc.Load(markup);
            return Flat(doc.Perform().GetXml());
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "beltevik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Serves the texts in Files over HTTP on 127.0.0.1, by path.
    /// </summary>
    sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public Dictionary<string, string> Files { get; } = new Dictionary<string, string>();
        public string Url { get; }

        public FileServer()
        {
            // Port 0 makes the system choose a free port, which is read back and released so the
            // HttpListener can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // Serve runs in the background and reads Files on each request, so entries may be
            // added after construction.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning here ends
                // the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string body;
                // The key is the request path without its leading slash, so "/remote.bvk" looks up
                // "remote.bvk". Unknown paths get a 404 with an empty body.
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
