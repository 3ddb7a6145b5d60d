/*
 * Tests run the updater end to end. The constructor zips three files and starts a background loop
 * that serves the archive and each server's status text on a free loopback port, recording every
 * path requested. Server() makes a server folder holding an old log and registers that server's
 * status answer. Run() copies the build output into an app folder, writes a config that points at
 * the listener, feeds scripted input and returns all printed output. Dispose closes the listener,
 * which ends the serving loop, and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace serverUpdater.Tests
{
    // Each test runs the built program under dotnet from a folder of its own, answers its questions on
    // standard input, and serves the update archive and the servers' status answers from an HttpListener.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own temporary root,
        /// listener, answers and request log.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("serverUpdater").FullName;
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> answers = new Dictionary<string, string>();
        readonly List<string> requested = new List<string>();
        readonly string url;

        public ProgramTests()
        {
            string update = Path.Combine(root, "update");
            Directory.CreateDirectory(Path.Combine(update, "sub"));
            File.WriteAllText(Path.Combine(update, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(update, "sub", "b.txt"), "new b");
            // The archive carries its own hts-log.txt so that a test can check the server's
            // existing log survives the copy.
            File.WriteAllText(Path.Combine(update, "hts-log.txt"), "new log");
            ZipFile.CreateFromDirectory(update, Path.Combine(root, "update.zip"));

            // Binding to port 0 makes the system pick an unused port; it is released again so the
            // HttpListener can take it under a localhost prefix.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives and throws once Dispose closes the
                    // listener, which is how this thread stops.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                // Requests are added here on the serving thread, while the test thread reads the
                // list after Run returns.
                lock (requested)
                {
                    requested.Add(path);
                }

                // A known path is answered with status 200 by default; an unknown one, such as
                // /missing.zip, gets 404 with an empty body.
                byte[] body = new byte[0];
                if (path == "/update.zip")
                {
                    body = File.ReadAllBytes(Path.Combine(root, "update.zip"));
                }
                else if (answers.ContainsKey(path))
                {
                    body = Encoding.UTF8.GetBytes(answers[path]);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        ServerValue Server(string name, string answer)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "hts-log.txt"), "old log");
            // The key is "/" plus the name because url already ends in a slash, so Url below
            // yields exactly this AbsolutePath.
            answers["/" + name] = answer;
            return new ServerValue { Name = name, Url = url + name, Path = path };
        }

        string Run(string updateUrl, string timeout, string input, params ServerValue[] servers)
        {
            string app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            // Running from a fresh copy keeps the config file and the buffer folder separate for
            // each test.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }

            // The config is named after the dll so the program's appSettings load from it. Escape
            // turns the JSON's quotes into entities so the array fits inside an XML attribute.
            File.WriteAllText(Path.Combine(app, "serverUpdater.dll.config"),
                "<configuration><appSettings>"
                + "<add key=\"updateUrl\" value=\"" + url + updateUrl + "\" />"
                + "<add key=\"serverWaitTimeout\" value=\"" + timeout + "\" />"
                + "<add key=\"servers\" value=\"" + SecurityElement.Escape(JsonConvert.SerializeObject(servers)) + "\" />"
                + "</appSettings></configuration>");

            ProcessStartInfo start = new ProcessStartInfo("dotnet", "serverUpdater.dll");
            start.WorkingDirectory = app;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;

            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing stdin after the script means any further read by the program sees end of
                // stream instead of waiting.
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void DeclinedStartDownloadsNothing()
        {
            // An unparsable timeout is reported as 0, and declining at the first question must not
            // fetch the archive.
            string output = Run("update.zip", "not a number", "n\n\n");

            Assert.Contains("WaitTimeOut: 0", output);
            Assert.Contains("process canceled", output);
            Assert.DoesNotContain("/update.zip", requested);
        }

        [Fact]
        public void UpdateLandsInServerFolderAndKeepsItsLog()
        {
            ServerValue server1 = Server("server1", "service started");
            // This server has no Url and its folder is never created, so it should be skipped.
            ServerValue missing = new ServerValue { Name = "server2", Path = Path.Combine(root, "missing") };

            string output = Run("update.zip", "5000", "y\n\n", server1, missing);

            Assert.Contains("download complite", output);
            Assert.Contains("copy complite", output);
            Assert.Contains("server response: OK", output);
            Assert.Contains("SKIP: directory no found", output);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(server1.Path, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(server1.Path, "sub", "b.txt")));
            Assert.Equal("old log", File.ReadAllText(Path.Combine(server1.Path, "hts-log.txt")));
            // Exactly one file, the downloaded archive, is expected in the app's buffer folder.
            Assert.Single(Directory.GetFiles(Path.Combine(root, "app", "buffer")));
        }

        [Fact]
        public void ServerNotBackRetriesSkipsAndCancels()
        {
            ServerValue server2 = Server("server2", "service starting");
            ServerValue server3 = Server("server3", "service started");

            // Server1 never reports started, so it is queried twice; server2 is still updated, and
            // the run is cancelled before server3 gets any files.
            string output = Run("update.zip", "5000", "y\nr\ny\nx\n\n", Server("server1", "service starting"), server2, server3);

            Assert.Contains("ERROR: server not OK", output);
            Assert.Equal(2, requested.FindAll(path => path == "/server1").Count);
            Assert.True(File.Exists(Path.Combine(server2.Path, "a.txt")));
            Assert.Contains("process canceled", output);
            Assert.False(File.Exists(Path.Combine(server3.Path, "a.txt")));
        }

        [Fact]
        public void FailedDownloadLeavesServersUntouched()
        {
            ServerValue server1 = Server("server1", "service started");

            string output = Run("missing.zip", "5000", "y\n\n", server1);

            Assert.Contains("ERROR: The remote server returned an error: (404) Not Found.", output);
            // Only the old log remains, so nothing from the failed download reached the folder.
            Assert.Single(Directory.GetFileSystemEntries(server1.Path));
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(root, true);
        }
    }
}
