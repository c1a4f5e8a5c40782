/*
 * Sets up end-to-end troubleshooter tests on top of Sandbox. It creates data, install and GM
 * folders, writes their paths, a version, ports and troubleshooter timing into the registry
 * through RegistryManager, starts an HttpListener on loopback at HostUrl, and launches the
 * BrilaLix program from the stubs folder. Tests then write a manifest, start
 * HD-Troubleshooter.exe, ask the product over HTTP to post a message, and poll with WaitFor for
 * log text, stats or files. The listener callback runs on another thread, so Stats is guarded by a
 * lock on itself. Dispose stops both processes and the listener before Sandbox removes the
 * registry key and folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrilaLix.renviNo.Common;

namespace BrilaLix.Tests
{
    /* The real HD-Troubleshooter.exe beside the BrilaLix stand-in, with a manifest in
     * GMInstallDir, and a cloud host on loopback that records the stats posted to it
     * and serves the files in Served. */
    public class TroubleshooterRun : Sandbox
    {
        /// <summary>
        /// Resolved five folders above the build output directory.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(BinDir, "../../../../../stubs/brilalix"));
        public readonly string DataDir, InstallDir, GMDir;
        /// <summary>
        /// The same port goes to the registry, to the product's command line and to every Product()
        /// request.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Each request to the host adds one "arg1 arg2" entry. The callback thread writes it and
        /// tests read it, both under lock (Stats).
        /// </summary>
        public readonly List<string> Stats = new List<string>();
        /// <summary>
        /// Keyed by the request's absolute URL path, such as "/gl.cfg". It must be filled before
        /// the troubleshooter asks for the file.
        /// </summary>
        public readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        public readonly string HostUrl;
        private readonly HttpListener mStatsHost = new HttpListener();
        private readonly Process mProduct;
        private Process mTroubleshooter;

        public TroubleshooterRun()
        {
            // FullName gives absolute paths, which are what the registry values receive.
            DataDir = Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName;
            InstallDir = Directory.CreateDirectory(Path.Combine(Dir, "install")).FullName;
            GMDir = Directory.CreateDirectory(Path.Combine(Dir, "gm")).FullName;
            File.Copy(Path.Combine(Stubs, "HD-Adb.exe"), Path.Combine(InstallDir, "HD-Adb.exe"));
            RegistryManager.Instance.GMInstallDir = GMDir;
            RegistryManager.Instance.DataDir = DataDir;
            RegistryManager.Instance.InstallDir = InstallDir;
            RegistryManager.Instance.Version = "2.5.83.6332";
            RegistryManager.Instance.PartnerServerPort = Port;
            RegistryManager.Instance.TroubleshooterDuration = 10;
            RegistryManager.Instance.TroubleshooterFrequency = 2;
            // A separate FreePort call, so the cloud host has its own port apart from Port.
            HostUrl = "http://127.0.0.1:" + FreePort();
            RegistryManager.Instance.Host = HostUrl;
            // HttpListener prefixes must end with a slash.
            mStatsHost.Prefixes.Add(HostUrl + "/");
            mStatsHost.Start();
            // Each BeginGetContext accepts only one request, so RecordStat re-arms it after every
            // request.
            mStatsHost.BeginGetContext(RecordStat, null);
            // Started last, after all registry values above are written.
            mProduct = Process.Start(Path.Combine(Stubs, "BrilaLix"), Port.ToString());
        }

        public void WriteManifest(string manifest)
        {
            File.WriteAllText(Path.Combine(GMDir, "Troubleshooter\\Troubleshooter.json"), manifest);
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(Temp, "Troubleshooter.log");
                // FileShare.ReadWrite lets the log be read while the troubleshooter still holds it
                // open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(stream).ReadToEnd();
            }
        }

        /* (Re)starts the troubleshooter and waits until its window takes messages */
        public void StartTroubleshooter()
        {
            StopTroubleshooter();
            mTroubleshooter = Start("HD-Troubleshooter.exe");
            WaitFor(() => File.Exists(Path.Combine(Temp, "Troubleshooter.log")) && Log.Contains("Json Path"));
        }

        public void StopTroubleshooter()
        {
            // mTroubleshooter is null before the first start, and a process that already exited is
            // left alone.
            if (mTroubleshooter != null && !mTroubleshooter.HasExited)
            {
                mTroubleshooter.Kill();
                mTroubleshooter.WaitForExit();
            }
        }

        /* Asks the product to post a window message, as its frontend does */
        public void Post(int msg)
        {
            // Repeats the request every 200 ms until the product's reply contains "true", up to
            // WaitFor's 60 s.
            WaitFor(() => Product("post?msg=" + msg).Contains("true"));
        }

        public string Product(string query)
        {
            using (WebClient client = new WebClient())
                return client.DownloadString(string.Format("http://127.0.0.1:{0}/{1}", Port, query));
        }

        public void WaitForStat(string stat)
        {
            WaitFor(() => { lock (Stats) return Stats.Contains(stat); });
        }

        /* Answers the message box captioned BrilaLix with a key: Return is OK, Escape is Cancel */
        public static void AnswerDialog(string key)
        {
            // Exact-title search. Only the first line of the output is used, so the result is
            // empty when no such window exists.
            Func<string> dialog = () => Run("xdotool", "search --name ^BrilaLix$").Split('\n')[0].Trim();
            WaitFor(() => dialog().Length > 0);
            // Keeps sending the key until no window with that title remains, so a key that is lost
            // is simply sent again.
            WaitFor(() =>
            {
                string id = dialog();
                if (id.Length > 0)
                    Run("xdotool", "windowfocus --sync " + id + " key " + key);
                return id.Length == 0;
            });
        }

        public static string Run(string prog, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(prog, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process proc = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full pipe.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            // The condition is checked before the deadline, so it always runs at least once.
            // Polling is every 200 ms, and TimeoutException is thrown after the time has passed.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not met in time");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// For a body "arg1=solution_applied&amp;arg2=StuckAtLoading", Stats gains
        /// "solution_applied StuckAtLoading". A request without those fields, such as a file
        /// download, adds " " because null concatenates as empty.
        /// </summary>
        private void RecordStat(IAsyncResult ar)
        {
            try
            {
                HttpListenerContext context = mStatsHost.EndGetContext(ar);
                byte[] file;
                if (Served.TryGetValue(context.Request.Url.AbsolutePath, out file))
                    context.Response.OutputStream.Write(file, 0, file.Length);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var form = System.Web.HttpUtility.ParseQueryString(body);
                lock (Stats)
                    Stats.Add(form["arg1"] + " " + form["arg2"]);
                context.Response.Close();
                // Once Close has run, EndGetContext or BeginGetContext throws one of the caught
                // exceptions, which ends this loop quietly.
                mStatsHost.BeginGetContext(RecordStat, null);
            }
            catch (ObjectDisposedException) { }
            catch (HttpListenerException) { }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once, so the port is
            // free for its later user.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Processes are stopped and the listener closed before Sandbox deletes the folders they
        /// use.
        /// </summary>
        public override void Dispose()
        {
            StopTroubleshooter();
            if (!mProduct.HasExited)
                mProduct.Kill();
            mStatsHost.Close();
            base.Dispose();
        }
    }
}
