/*
 * Downloads an update archive from the configured URL into a "buffer" folder beside the
 * executable, extracts it into a folder named after the archive, and then copies that tree into
 * each server directory listed in the "servers" JSON app setting. After each copy, the program
 * polls that server's URL until the reply contains "service started", and the operator chooses to
 * retry, skip the server, or cancel the remaining servers. Settings are read through static
 * properties on every access. Exceptions thrown after the operator confirms are caught by one
 * handler that prints the message, and the program then waits for Enter before exiting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Ionic.Zip;
using Newtonsoft.Json;

namespace serverUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.Title = "Server update v0.1";
            // The base folder is the directory holding the executing assembly, not the process's
            // current directory.
            var workDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var bufferDirectotyPath = Path.Combine(workDirectory, "buffer");

            if (!Directory.Exists(bufferDirectotyPath))
            {
                Directory.CreateDirectory(bufferDirectotyPath);
            }

            Console.WriteLine("URL: " + UpdateUrl);
            Console.WriteLine("WaitTimeOut: " + ServerWaitTimeout);
            Console.WriteLine("start process: Y / N");

            // Only "y", in either case, starts the update; any other input goes straight to the
            // exit prompt.
            if (Console.ReadLine().ToLower() == "y")
            {
                try
                {
                    // A fresh GUID name gives each run its own archive path, so an earlier
                    // download in the buffer folder is never overwritten.
                    String rndTmpFileName = Guid.NewGuid().ToString() + ".zip";
                    string saveTo = Path.Combine(bufferDirectotyPath, rndTmpFileName);

                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(UpdateUrl, saveTo);
                        Console.WriteLine("download complite");
                    }

                    if (File.Exists(saveTo))
                    {
                        // A directory with no parent, such as a drive root, yields null and stops
                        // the update before extraction.
                        var parent = Directory.GetParent(workDirectory);

                        if (parent != null)
                        {
                            // The extraction folder is the archive path with ".zip" removed, so
                            // buffer\<guid>.zip becomes buffer\<guid>; Replace removes every
                            // ".zip" in the full path, not just the extension.
                            DirectoryInfo di = new DirectoryInfo(saveTo.Replace(".zip", string.Empty));
                            Console.WriteLine("extracting to: " + di.FullName);

                            using (ZipFile archive = ZipFile.Read(saveTo))
                            {
                                foreach (ZipEntry e in archive)
                                {
                                    e.Extract(di.FullName, ExtractExistingFileAction.OverwriteSilently);
                                }
                            }

                            Console.WriteLine("exract complite");
                            Console.WriteLine("");

                            // The setting must be a JSON array of objects with Name, Url and Path;
                            // servers are updated one at a time in array order.
                            foreach (var serverData in JsonConvert.DeserializeObject<List<ServerValue>>(ConfigurationManager.AppSettings["servers"]))
                            {
                                // skipped only suppresses the blank separator line after a server,
                                // while canceled ends the loop over all servers.
                                bool skipped = false;
                                bool canceled = false;

                                Console.WriteLine("ready to update: " + serverData.Name + " (" + serverData.Path + ")");

                                DirectoryInfo updateServerDirectory = new DirectoryInfo(serverData.Path);

                                // When the target directory is missing, nothing is copied or
                                // polled for that server and the loop moves on.
                                if (updateServerDirectory.Exists)
                                {
                                    DirectoryCopy(di.FullName, updateServerDirectory.FullName, true);
                                    Console.WriteLine("copy complite");

                                    // A one-second pause comes before the first status request; a
                                    // retry sends the next request with no pause.
                                    Thread.Sleep(1000);

                                    while (true)
                                    {
                                        Console.WriteLine("get data from server: " + serverData.Url);
                                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverData.Url);
                                        request.Method = "GET";

                                        // A timeout of 0, which also results from a missing or
                                        // non-numeric setting, leaves the request's default
                                        // timeout in place.
                                        if (ServerWaitTimeout > 0)
                                        {
                                            request.Timeout = ServerWaitTimeout;
                                        }

                                        string responseFromServer = string.Empty;

                                        try
                                        {
                                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                                            {
                                                Stream dataStream = response.GetResponseStream();
                                                StreamReader reader = new StreamReader(dataStream);
                                                responseFromServer = reader.ReadToEnd();
                                                reader.Close();
                                                dataStream.Close();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any failure, including a timeout, an unreachable
                                            // host or an error status (GetResponse throws for
                                            // these), puts the exception message into the response
                                            // text, so it is printed and normally fails the check
                                            // below.
                                            responseFromServer = ex.Message;
                                        }

                                        // Success is a case-sensitive substring match anywhere in
                                        // the body.
                                        if (responseFromServer.Contains("service started"))
                                        {
                                            Console.WriteLine("server response: OK");
                                            break;
                                        }
                                        else
                                        {
                                            Console.WriteLine("ERROR: server not OK");
                                            Console.WriteLine(responseFromServer);
                                            Console.WriteLine("enter Y to SKIP and R to RETRY");

                                            string endVar = Console.ReadLine();

                                            // "y" skips this server, "r" sends the request again,
                                            // and any other input, including an empty line,
                                            // cancels all remaining servers.
                                            if (endVar.ToLower() == "y")
                                            {
                                                skipped = true;
                                                break;
                                            }
                                            else if (endVar.ToLower() == "r")
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                Console.Write("process canceled");
                                                canceled = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (canceled)
                                    {
                                        // This leaves the foreach, so later servers are not
                                        // updated and control falls through to the exit prompt.
                                        break;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("SKIP: directory no found");
                                }

                                if (!skipped)
                                {
                                    Console.WriteLine("");
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("ERROR: parent directory is null");
                        }
                    }
                    else
                    {
                        Console.WriteLine("ERROR: zip file not found");
                    }
                    
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR: " + ex.Message);

                }
            }
            else
            {
                Console.WriteLine("process canceled");
            }

            Console.WriteLine("ready to exit, press any key");
            Console.ReadLine();
        }

        /// <summary>
        /// Recursively copies a directory, overwriting existing files. A source path of 200
        /// characters or more is skipped with its whole subtree. A file is not copied when its
        /// destination path reaches 248 characters, its name reaches 150 characters, or it is named
        /// hts-log.txt.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            if (sourceDirName.Length < 200)
            {
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);

                // Get the subdirectories for the specified directory.
                DirectoryInfo[] dirs = dir.GetDirectories();

                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException(
                        "Source directory does not exist or could not be found: "
                        + sourceDirName);
                }

                // If the destination directory doesn't exist, create it.
                if (destDirName.Length < 248)
                {
                    // The destination is created only when its path is under 248 characters; if it
                    // is not created, each file's own length check still applies.
                    if (!Directory.Exists(destDirName))
                    {
                        Directory.CreateDirectory(destDirName);
                    }
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    string temppath = Path.Combine(destDirName, file.Name);

                    if (temppath.Length < 248)
                    {
                        // hts-log.txt is never copied, so that file in the target directory is
                        // left as it was.
                        if (file.Name != "hts-log.txt")
                        {
                            if (file.Name.Length < 150)
                            {
                                file.CopyTo(temppath, true);
                            }
                        }
                    }
                }

                // If copying subdirectories, copy them and their contents to new location.
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        string temppath = Path.Combine(destDirName, subdir.Name);
                        // copySubDirs is passed down and every level applies the same length
                        // limits, so copying stops at any subdirectory whose source path reaches
                        // 200 characters.
                        DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                    }
                }
            }
        }

        /// <summary>
        /// Read from configuration on each access. HttpWebRequest.Timeout takes milliseconds, so
        /// "30000" means 30 seconds, and a missing or non-integer value gives 0.
        /// </summary>
        public static int ServerWaitTimeout
        {
            get
            {
                string serverWaitTimeoutStr = ConfigurationManager.AppSettings["serverWaitTimeout"];
                int result = 0;
                if (!int.TryParse(serverWaitTimeoutStr, out result))
                {
                    return 0;
                }

                return result;
            }
        }

        public static string UpdateUrl
        {
            // Read from configuration on each access; a missing key yields null.
            get { return ConfigurationManager.AppSettings["updateUrl"]; }
        }
    }

    /// <summary>
    /// One entry of the "servers" JSON array: the display name, the status URL to poll, and the
    /// directory to copy into. Properties absent from the JSON keep their empty-string initial
    /// values.
    /// </summary>
    public class ServerValue
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public string Path { get; set; } = "";
    }
}
