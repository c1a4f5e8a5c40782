/*
 * A hidden WinForms window waits for three custom window messages. Each message maps to an issue
 * tag, and the program then runs a detect-and-fix procedure for that tag, driven by a JSON file.
 * Main calls Init, which does a single-instance check, confirms a BrilaLix process is running and
 * loads Troubleshooter.json, and then runs the form. A message goes through WndProc and AddToQueue
 * to a background poll that asks the local partner server whether the game manager is visible. A
 * MakeWork item is then queued on the shared SerialWorkQueue, picks a JSON version entry, checks
 * each combination's detections and applies solutions. Registry values hold the state that lasts
 * between runs: the executed-issue list, the attempt-throttling JSON and the log-reading
 * positions.
 */
#region includes
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.HTTP;
using CodeTitans.JSon;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
#endregion
namespace BrilaLix.renviNo.Troubleshooter
{
    /// <summary>
    /// The form only exists to give the process a window handle. WndProc needs it to receive the
    /// troubleshoot messages, and Invoke needs it to move message boxes onto the UI thread.
    /// SetVisibleCore keeps the form from ever appearing on screen.
    /// </summary>
    class Troubleshooter : System.Windows.Forms.Form
    {
        #region Private Member Variables
        /// <summary>
        /// These are the status strings sent through SendMiscTSStatsASync. ISSUE_DETECTED is sent
        /// when all detections of a combination pass while a fix is allowed. SOLUTION_APPLIED is
        /// sent after every solution succeeded. SOLVED is sent when a later check fails on the
        /// final combination after a fix. NOT_SOLVED is sent when the issue is detected again after
        /// a fix.
        /// </summary>
        private const string ISSUE_DETECTED = "detected";
        private const string SOLUTION_APPLIED = "solution_applied";
        private const string SOLVED = "solved";
        private const string NOT_SOLVED = "not_solved";
        /// <summary>
        /// Holds the tags already accepted during this process's lifetime, so repeated
        /// StuckAtLoading or BlackScreen messages are ignored. RPC tags are never added. A tag is
        /// removed only when the game manager never became visible, which lets a later message try
        /// again.
        /// </summary>
        private static List<string> IssueTags = new List<string>();
        #endregion

        #region Private Static Member Variables
        /// <summary>
        /// Written only by ShouldUpgradeTroubleshooterBeforeLaunch. It is 1 on a first run and 1
        /// minus the whole days since the stored check otherwise. That is still 1 when under a day
        /// has passed, and larger when the stored time lies in the future.
        /// </summary>
        public static int sDaysLeftAfterLastUpgradeCheck = 0;
        #endregion

        #region static Member Variables
        /// <summary>
        /// Every work item built by MakeWork is enqueued here. It is started in the constructor,
        /// before the message loop runs, so no message can enqueue work on a queue that has not
        /// been started.
        /// </summary>
        private static SerialWorkQueue tsQueue = new SerialWorkQueue();
        #endregion

        #region const Member Variables
        /// <summary>
        /// WndProc maps these window message numbers to the three tags below. Senders must use
        /// these exact values.
        /// </summary>
        private const int WM_USER_TROUBLESHOOT_STUCK_AT_LOADING = 1088;
        private const int WM_USER_TROUBLESHOOT_BLACK_SCREEN = 1089;
        private const int WM_USER_TROUBLESHOOT_RPC = 1090;
        /// <summary>
        /// The tags are matched against Issue.Value in the JSON. ValidateTroubleshooterJsonObj
        /// compares them exactly, while TroubleshootIssueBasedOnTagAndVersion uses a substring
        /// match.
        /// </summary>
        private static string STUCK_AT_LOADING_TAG = "StuckAtLoading";
        private static string BLACK_SCREEN_TAG = "BlackScreen";
        private static string RPC_ERROR_TAG = "GoogleRPC";
        /// <summary>
        /// These are the allowed values of the Dir, SourceDir, DestinationDir and ExecuteDir fields
        /// in the JSON. Each selects a registry-held base folder. Any other value makes the code
        /// use the relative path exactly as written.
        /// </summary>
        private static string DATA_DIR = "DataDir";
        private static string INSTALL_DIR = "InstallDir";
        private static string GMINSTALL_DIR = "GMInstallDir";
        /// <summary>
        /// Set once in Init. It stays null when the JSON file is missing or fails to parse, and
        /// then every work item stops at validation.
        /// </summary>
        private static TroubleshooterJson troubleshooterjsonObj;
        /// <summary>
        /// Evaluated once, when the type is first used. It is sent with every stats call.
        /// </summary>
        private static string userGUID = Utils.GetUserGUID();
        /// <summary>
        /// The file version of the running assembly, filled in by Init and sent with every stats
        /// call.
        /// </summary>
        private static string tsVersion;
        /// <summary>
        /// Receives the lock object from Utils.IsAlreadyRunning. Keeping it in a static field keeps
        /// it referenced for the whole life of the process.
        /// </summary>
        private static Mutex sTroubleshooterRunning;
        #endregion

        #region Protected Methods
        /// <summary>
        /// Application.Run shows the main form, which calls this. On the first call no handle
        /// exists yet, so the handle is created and visibility is forced to false. The form then
        /// has a working window handle but never appears. Later calls pass the requested value
        /// through unchanged.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!this.IsHandleCreated)
            {
                this.CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }
        #endregion

        #region Private Methods
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Troubleshooter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = Common.Strings.TroubleshooterTitle;
            this.Text = Common.Strings.TroubleshooterTitle;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Runs on the UI thread. Each known message only queues its tag, because AddToQueue moves
        /// the slow work to a BackgroundWorker. Every message, known or not, is still passed to
        /// base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_USER_TROUBLESHOOT_STUCK_AT_LOADING:
                    Logger.Info("Received message WM_USER_TROUBLESHOOT_STUCK_AT_LOADING");
                    AddToQueue(STUCK_AT_LOADING_TAG);
                    break;
                case WM_USER_TROUBLESHOOT_BLACK_SCREEN:
                    Logger.Info("Received message WM_USER_TROUBLESHOOT_BLACK_SCREEN");
                    AddToQueue(BLACK_SCREEN_TAG);
                    break;
                case WM_USER_TROUBLESHOOT_RPC:
                    Logger.Info("Received message WM_USER_TROUBLESHOOT_RPC");
                    AddToQueue(RPC_ERROR_TAG);
                    break;
            }
            base.WndProc(ref m);
        }
        #endregion

        #region Constructor
        public Troubleshooter()
        {
            InitializeComponent();
            RegistryManager.Instance.TroubleshooterLogsReadingJson = "";
            tsQueue.Start();
        }
        #endregion
        #region Private Static Methods
        /**
        * @fn      static void Main(string[] args)
        * @brief   The main entry point for this application
        * @param   args This parameter is not used
        * @return  None
        * @throw   None known
        * @details This is the entry point for your application. This method is
        * executed first when your application starts executing.
        */
        static void Main(string[] args)
        {
            // Init must run before the form is created, because it may end the process and it
            // loads the JSON that work items read later.
            Init();
            Troubleshooter ts = new Troubleshooter();
            Application.Run(ts);
        }


        private static void Init()
        {
            // Exit exception handler
            InitExceptionHandlers();

            Logger.InitLog(null, "Troubleshooter");
            Logger.Info("Starting Troubleshooter with PID {0}", Process.GetCurrentProcess().Id);
            try
            {
                // A second instance exits at once with code 0, which leaves the running instance
                // as the only message handler.
                if (Utils.IsAlreadyRunning(Common.Strings.TroubleshooterLockName, out sTroubleshooterRunning))
                {
                    Logger.Info("Troubleshooter already running.");
                    Environment.Exit(0);
                }

                // The troubleshooter only works alongside a running BrilaLix process. Without one
                // it exits with code 0 and never creates the form.
                if(!CheckBrilaLixRunning())
                {
                    Logger.Error("BrilaLix wasn't running, exiting Troubleshooter");
                    Environment.Exit(0);
                }

                // The JSON is read from a fixed subfolder of GMInstallDir. A deserialization
                // exception is caught below, and troubleshooterjsonObj then stays null.
                string filePath = Path.Combine(RegistryManager.Instance.GMInstallDir, "Troubleshooter\\Troubleshooter.json");
                if (File.Exists(filePath))
                {
                    var text = File.ReadAllText(filePath);
                    Logger.Info("Json Path: " + filePath);
                    troubleshooterjsonObj = JsonConvert.DeserializeObject<TroubleshooterJson>(text);
                }
                else
                {
                    Logger.Info("Troubleshooter json not found on Path: " + filePath);
                }

                Assembly asmbl = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asmbl.Location);
                tsVersion = fvi.FileVersion;
            }
            catch (Exception e)
            {
                Logger.Error("Error in converting troubleshooter json to object");
                Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Reports whether Utils.FindProcessByName finds a process called BrilaLix. Init uses this
        /// check once at startup, and TroubleshootIssueBasedOnTagAndVersion uses it again for
        /// issues that require it.
        /// </summary>
        private static bool CheckBrilaLixRunning()
        {
            Logger.Info("Checking if BrilaLix is running");
            if (Utils.FindProcessByName("BrilaLix"))
            {
                Logger.Info("BrilaLix running");
                return true;
            }
            return false;
        }

        /**
        * @fn    static void InitExceptionHandlers()
        * @brief Initialises handlers for all unhandled exceptions. Make sure this is called very early in Main
        */
        private static void InitExceptionHandlers()
        {
            // Any unhandled exception on any thread is logged and ends the process with exit code
            // 1. The form is therefore not kept alive after such a fault.
            AppDomain.CurrentDomain.UnhandledException += delegate(object obj, UnhandledExceptionEventArgs evt) { 
                Logger.Error("Unhandled Exception");
                Logger.Error(evt.ExceptionObject.ToString());
                Environment.Exit(1);
            };
        }


        #endregion Private Static Methods
        
        #region Private Methods
        /// <summary>
        /// Only StuckAtLoading and BlackScreen are deduplicated. GoogleRPC tags are processed on
        /// every message. The visibility polling runs on a BackgroundWorker so its sleeps do not
        /// block the message loop.
        /// </summary>
        private void AddToQueue(string tag)
        {
            try
            {
                Logger.Info("In method AddToQueue with tag: " + tag);
                if(tag == STUCK_AT_LOADING_TAG || tag == BLACK_SCREEN_TAG)
                {
                    if (IssueTags.Contains(tag))
                    {
                        Logger.Info("Troubleshooting already processed for: " + tag);
                        return;
                    }
                    Logger.Info("Troubleshooting first time for: " + tag);
                    IssueTags.Add(tag);
                }
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += delegate (object obj, DoWorkEventArgs e)
                {
                    bwCheckIfGameManagerVisibleDoWork(tag);
                };
                bw.RunWorkerAsync();
            }
            catch (Exception e)
            {
                Logger.Error("Error in AddToQueue");
                Logger.Error(e.ToString());
            }
        }

        private void bwCheckIfGameManagerVisibleDoWork(string tag)
        {
            // Polls game-manager visibility up to six times, with count running from 0 to 5 and a
            // one-second sleep after each failure. For example, if the third check succeeds, count
            // is 2 and work is enqueued. If all six fail, count ends at 6.
            int count = 0;
            while(count <= 5)
            {
                if (CheckIfGameManagerVisible())
                    break;
                else
                {
                    Thread.Sleep(1000);
                    count++;
                }
            }
            Logger.Info("Count: " + count);
            // count is 5 or less only when the loop ended on a successful visibility check.
            // Otherwise the tag is dropped from IssueTags so it can be tried again later.
            if (count <= 5)
            {
                SerialWorkQueue.Work w = MakeWork(tag);
                if (w != null)
                {
                    tsQueue.Enqueue(w);
                }
                Logger.Info("Enqued work: " + tag);
            }
            else
                IssueTags.Remove(tag);
        }

        /// <summary>
        /// Sends a GET request to the local partner server at PartnerServerPort and reads the
        /// boolean "success" field of the JSON reply. Any exception returns false, whether from the
        /// network, from parsing or from a missing field. The same check is used again before
        /// solutions are applied.
        /// </summary>
        private bool CheckIfGameManagerVisible()
        {
            try
            {
                int port = RegistryManager.Instance.PartnerServerPort;
                string url = string.Format("http://127.0.0.1:{0}/{1}", port, Common.Strings.IsGMVisible);
                Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
                string response = Client.Get(url, requestHeaders, false);
                Logger.Info("the response we get is {0}", response);
                JSonReader jreader = new JSonReader();
                IJSonObject jsonResp = jreader.ReadAsJSonObject(response);
                if (jsonResp["success"].BooleanValue)
                {
                    Logger.Info("GM is not in Hidden Mode");
                    return true;
                }
                else
                {
                    Logger.Info("GM in Hidden Mode, Not adding in Queue");
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error in CheckIfGameManagerVisible");
                Logger.Error(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// The delegate captures the tag and runs later on the queue. It finds the matching JSON
        /// version entry and then troubleshoots. Any exception is logged inside the delegate, so a
        /// failing item does not escape into the queue.
        /// </summary>
        private SerialWorkQueue.Work MakeWork(string tag)
        {
            Logger.Info("In MakeWork");
            SerialWorkQueue.Work ts = delegate
            {
                try
                {
                    Logger.Info("Running work: " + tag);

                    // Only a placeholder. ValidateTroubleshooterJsonObj overwrites it through ref
                    // and may set it to null, which is why the null check below exists.
                    Version version = new Version();

                    //making sure we were able to get right version corresponding to our 
                    //current brilalix version
                    if (!ValidateTroubleshooterJsonObj(ref version, tag) ||
                        version == null)
                    {
                        Logger.Info("ValidateTroubleshooterJsonObj returns false or version is null");
                        return;
                    }
                    //we detect and troubleshoot the issue now
                    TroubleshootIssueBasedOnTagAndVersion(version, tag);
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                }
            };
            return ts;
        }

        /// <summary>
        /// Keeps a comma-separated tag list in TroubleshooterExecutedIssues. Tags already listed
        /// are not added again. For example, adding StuckAtLoading to "BlackScreen" stores
        /// "BlackScreen,StuckAtLoading". A listed tag means a solution was applied and still needs
        /// to be verified.
        /// </summary>
        private static void AddExecutedIssueToRegistry(string issueTag)
        {
            Logger.Info("Adding {0} to TroubleshooterExecutedIssues Regsitry");
            string strTsExecIssues = RegistryManager.Instance.TroubleshooterExecutedIssues;
            List<string> lstExecIssues = new List<string>();
            if (!string.IsNullOrEmpty(strTsExecIssues))
                lstExecIssues = strTsExecIssues.Split(',').ToList<string>();
            if (lstExecIssues.Any(x => x == issueTag))
                return;
            lstExecIssues.Add(issueTag);
            strTsExecIssues = string.Join(",", lstExecIssues.ToArray());
            RegistryManager.Instance.TroubleshooterExecutedIssues = strTsExecIssues;
            Logger.Info("Added {0} to TroubleshooterExecutedIssues Regsitry");
        }


        /// <summary>
        /// Uses the same split-and-exact-match logic as AddExecutedIssueToRegistry. A true result
        /// puts TroubleshootIssueBasedOnTagAndVersion into verification mode, where no solution is
        /// applied.
        /// </summary>
        private bool CheckExecutedIssueExistsInRegistry(string issueTag)
        {
            string strTsExecIssues = RegistryManager.Instance.TroubleshooterExecutedIssues;
            List<string> lstExecIssues = new List<string>();
            if (!string.IsNullOrEmpty(strTsExecIssues))
                lstExecIssues = strTsExecIssues.Split(',').ToList<string>();
            if (lstExecIssues.Any(x => x == issueTag))
                return true;
            return false;
        }

        /// <summary>
        /// Removes the first matching tag. If the list becomes empty it stores an empty string,
        /// which returns the issue to apply mode. For example, removing BlackScreen from
        /// "BlackScreen,StuckAtLoading" leaves "StuckAtLoading".
        /// </summary>
        private static void RemoveExecutedIssueFromRegistry(string issueTag)
        {
            Logger.Info("Removing {0} from TroubleshooterExecutedIssues Regsitry", issueTag);
            string strTsExecIssues = RegistryManager.Instance.TroubleshooterExecutedIssues;
            List<string> lstExecIssues = new List<string>();
            if (!string.IsNullOrEmpty(strTsExecIssues))
                lstExecIssues = strTsExecIssues.Split(',').ToList<string>();
            else
                return;
            lstExecIssues.Remove(issueTag);
            if (lstExecIssues.Count == 0)
                RegistryManager.Instance.TroubleshooterExecutedIssues = "";
            else
            {
                strTsExecIssues = string.Join(",", lstExecIssues.ToArray());
                RegistryManager.Instance.TroubleshooterExecutedIssues = strTsExecIssues;
            }
            Logger.Info("Removed {0} from TroubleshooterExecutedIssues Regsitry");
        }

        /**
        * @brief This function will try to detect the issue 
        * corresponding to the issueTag based on 
        * the "Programming" detection method described in json
        * @param programming: Programming value customised for problem
        * @return bool
        */
        private bool DoProgrammingDetection(Programming programming)
        {
            // Looks up a private, parameterless instance method of this class by the name in the
            // JSON and calls it through reflection. The result's string form is compared with
            // ReturnValue, ignoring case, so a bool true ("True") matches "true". A missing
            // method, or a null result, means not detected. A missing Method means no condition,
            // which counts as detected. The call can block for minutes.
            Logger.Info("Inside DoProgrammingDetection method");
            bool isDetected = false;
            try
            {
                if (programming != null && !string.IsNullOrEmpty(programming.Method))
                {
                    BindingFlags fl = BindingFlags.NonPublic | BindingFlags.Instance;
                    MethodInfo mi = this.GetType().GetMethod(programming.Method, fl);
                    if (mi == null)
                        Logger.Info("Method: " + programming.Method + " does not exist");
                    else
                    {
                        Logger.Info("Invoking method: " + programming.Method);
                        object o = mi.Invoke(this, fl, null, null, null);
                        if (o != null)
                        {
                            if (o.ToString().Equals(programming.ReturnValue.ToString(),
                                    StringComparison.InvariantCultureIgnoreCase))
                            {
                                Logger.Info("Programming return matched");
                                isDetected = true;
                            }
                            else
                            {
                                Logger.Info("Programming return did not match");
                                Logger.Info("Expected (Json) /Actual Value: {0}/{1}",
                                                programming.ReturnValue.ToString(), o.ToString());
                                Logger.Info(programming.ReturnValue.ToString());
                                isDetected = false;
                            }
                        }
                    }
                }
                else
                {
                    Logger.Info("No Programming Tag detection");
                    isDetected = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                isDetected = false;
            }
            return isDetected;
        }

        /**
        * @brief This function will try to detect the issue 
        * corresponding to the issueTag based on 
        * FileExists detection method described in json
        * @param fileExists: List<FileExist> value customised for problem
        * @return bool
        */
        private bool DoFileExistsDetection(List<FileExist> fileExists)
        {
            // Each entry resolves its path and counts as detected when the file's presence differs
            // from ShouldExist. For example, ShouldExist false with the file present is detected.
            // Entries combine as OR, so the first detected one ends the loop. A null or empty list
            // counts as detected, and null entries are skipped.
            Logger.Info("Inside DoFileExistsDetection method");
            bool isDetected = false;
            try
            {
                //FileExists Null or 0 count means no file detection
                if (fileExists != null && fileExists.Count > 0)
                {
                    foreach (FileExist fileObj in fileExists)
                    {
                        //not null fileobj
                        if (fileObj != null)
                        {
                            //fileobj has a not null file path and dir string
                            if (!string.IsNullOrEmpty(fileObj.Dir) && !string.IsNullOrEmpty(fileObj.RelativePath))
                            {
                                string path = "";
                                //combines path string based on dir value with file path string
                                if (fileObj.Dir == DATA_DIR)
                                    path = Path.Combine(RegistryManager.Instance.DataDir, fileObj.RelativePath);
                                else if (fileObj.Dir == GMINSTALL_DIR)
                                    path = Path.Combine(RegistryManager.Instance.GMInstallDir, fileObj.RelativePath);
                                else if (fileObj.Dir == INSTALL_DIR)
                                    path = Path.Combine(RegistryManager.Instance.InstallDir, fileObj.RelativePath);
                                else
                                    path = fileObj.RelativePath;
                                Logger.Debug("Full File Path: " + path);
                                //the combined path is detected if file should not exist but the file actually exists
                                if (!fileObj.ShouldExist && File.Exists(path))
                                {
                                    isDetected = true;
                                }
                                //the combined path is detected if file should exist but the file actually doesnt exist
                                else if (fileObj.ShouldExist && !File.Exists(path))
                                {
                                    isDetected = true;
                                }
                                else
                                {
                                    Logger.Info("{0} got a false validation", path);
                                    Logger.Info("File Existence should be: " + fileObj.ShouldExist.ToString());
                                    isDetected = false;
                                }

                            }
                            else
                            {
                                //if file path not not found in json we return false
                                Logger.Info("No path defined in FileExists");
                                isDetected = false;
                            }
                        }
                        if (isDetected)
                            break;
                    }
                }
                else
                {
                    Logger.Info("No FileExists Detection");
                    isDetected = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                isDetected = false;
            }

            return isDetected;
        }


        /**
        * @brief This function will try to detect the issue 
        * corresponding to the issueTag based on 
        * RegValue detection method described in json
        * @param regValue: List<RegValue> value customised for problem
        * @return bool
        */
        private bool DoRegValueDetection(List<RegValue> regValue)
        {
            // Entries combine as OR through GoThroughRegistryValue. An entry with both Name and
            // Value empty ends the loop as detected. A null or empty list counts as detected, and
            // an exception counts as not detected.
            Logger.Info("Inside DoRegValueDetection method");
            bool isDetected = false;
            try
            {
                //registryValues Null or 0 count means no registry detection
                if (regValue != null && regValue.Count > 0)
                {
                    foreach (RegValue reg in regValue)
                    {
                        //Name and Value both not defined in registry value in json
                        if (string.IsNullOrEmpty(reg.Name) && string.IsNullOrEmpty(reg.Value))
                        {
                            Logger.Info("No RegValue Detection");
                            isDetected = true;
                            break;
                        }
                        isDetected = GoThroughRegistryValue(reg);
                        if (isDetected)
                            break;
                    }
                }
                else
                {
                    Logger.Info("No RegValue Detection");
                    isDetected = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                isDetected = false;
            }
            return isDetected;
        }

        /**
        * @brief This function will fetch registry with s particular regfirst value and second to the regvalue
        * in the json
        * @param regValue: RegValue value from json corresponding to issue
        */
        private bool GoThroughRegistryValue(RegValue reg)
        {
            // Opens BaseKeyPath, plus Key when given, under HKEY_LOCAL_MACHINE. When ShouldExist
            // is set and the value is not JSON, it is detected when (fetched equals Value) equals
            // ShouldMatch. For example, Value "1", fetched "0" and ShouldMatch false gives
            // detected. When ShouldExist is false, it is detected only when the value is missing.
            bool isDetected = false;
            string fullKeyPath = RegistryManager.Instance.BaseKeyPath;
            if (!string.IsNullOrEmpty(reg.Key))
            {
                fullKeyPath = fullKeyPath + "\\" + reg.Key;
            }
            Logger.Debug("fullKeyPath: " + fullKeyPath);

            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(fullKeyPath))
            {
                string missingValue = "regKeyNotExist";
                // A missing key and a missing value name both produce the sentinel string. A
                // stored value that equals the sentinel text therefore reads the same as missing.
                string regFetchedValue = regKey == null ? missingValue : Convert.ToString(regKey.GetValue(reg.Name, missingValue));
                Logger.Info("Expected Json Value/Actual Value: {0}/{1}", reg.Value, regFetchedValue);
                //if reg key should exist as per json
                if (reg.ShouldExist)
                {
                    //if the value fetched from reg key is not a json
                    if (!reg.IsJson)
                    {
                        //compare with direct value from json
                        if (regFetchedValue == reg.Value && reg.ShouldMatch)
                        {
                            Logger.Info("Boolean true for regFetchedValue check");
                            isDetected = true;
                        }
                        else if (regFetchedValue != reg.Value && !reg.ShouldMatch)
                        {
                            Logger.Info("Boolean true for regFetchedValue check");
                            isDetected = true;
                        }
                        else
                        {
                            Logger.Info("Boolean false for regFetchedValue check");
                            isDetected = false;
                        }
                    }
                    //in reg value is a json itself
                    else
                    {
                        try
                        {
                            // The registry value itself is parsed as a JSON object, and only the
                            // field named JsonName is compared, ignoring case. If the value is
                            // missing, the sentinel fails to parse, the exception is caught, and
                            // the result stays not detected.
                            JSonReader jReader = new JSonReader();
                            var iterator = jReader.ReadAsJSonObject(regFetchedValue);
                            var iList = iterator.ObjectItems;
                            foreach (var val in iList)
                            {
                                if (val.Key == reg.JsonName)
                                {
                                    if (val.Value.ToString().Equals(reg.Value, StringComparison.InvariantCultureIgnoreCase)
                                        && reg.ShouldMatch)
                                    {
                                        isDetected = true;
                                        break;
                                    }
                                    else if (!val.Value.ToString().Equals(reg.Value, StringComparison.InvariantCultureIgnoreCase)
                                        && !reg.ShouldMatch)
                                    {
                                        isDetected = true;
                                        break;
                                    }
                                    else
                                    {
                                        isDetected = false;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Some error while parsing json value fetched from registry");
                            Logger.Error(e.ToString());
                        }
                    }
                }
                else
                {
                    if (regFetchedValue == missingValue && !reg.ShouldExist)
                    {
                        Logger.Info("Boolean true for regFetchedValue check");
                        isDetected = true;
                    }
                    else
                    {
                        Logger.Info("Boolean false for regFetchedValue check");
                        isDetected = false;
                    }
                }
            }
            return isDetected;
        }

        /**
        * @brief This function will try to detect the issue 
        * corresponding to the issueTag based on 
        * LogCat detection method described in json
        * @param logcats: List<Log> value customised for problem
        * @return bool
        */
        private bool DoLogCatDetection(List<Log> logcats, string issueTag)
        {
            // An entry whose LogFile is "Logcat" is searched in the emulator's logcat through adb.
            // Any other LogFile names a file under DataDir. Entries combine as OR. An entry
            // missing Value or LogFile counts as detected, and so does a null or empty list.
            bool isDetected = false;
            try
            {
                if (logcats != null && logcats.Count > 0)
                {
                    Logger.Info("logcat not null and count > 0");
                    Logger.Info("count: " + logcats.Count.ToString());
                    foreach (Log log in logcats)
                    {
                        Logger.Info("Inside foreach");
                        string logValue = log.Value;
                        string logFile = log.LogFile;
                        int minOcc = log.Count;
                        if (!string.IsNullOrEmpty(logValue) && !string.IsNullOrEmpty(logFile))
                        {
                            if (logFile == "Logcat")
                            {
                                Logger.Info("Searching in logcat");
                                if (SearchKeywordInLogCat(logValue, minOcc))
                                    isDetected = true;
                                else
                                    isDetected = false;
                            }
                            else
                            {
                                isDetected = SearchKeywordInLogFile(log, logFile, minOcc, issueTag);
                            }
                        }
                        else
                        {
                            Logger.Info("Logcat value is null or an empty string");
                            isDetected = true;
                        }
                        if (isDetected)
                            break;
                    }
                }
                else
                {
                    Logger.Info("No LogCat Detection");
                    isDetected = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                isDetected = false;
            }
            Logger.Info("isdetected: " + isDetected.ToString());
            return isDetected;
        }

        /// <summary>
        /// Reads the log incrementally, with one saved line position per issue tag kept in a
        /// registry JSON. The method skips lastReadLine lines, searches only the rest, and saves
        /// the new position before giving its verdict. For example, a stored 100 plus 30 new lines
        /// searches 30 lines and stores 130. If the file is now shorter, nothing is searched and
        /// the position stays the same.
        /// </summary>
        private bool SearchKeywordInLogFile(Log log, string logFile, int minOccurence, string issueTag)
        {
            Logger.Info("Searching in Logs directory");
            string logsDir = Path.Combine(RegistryManager.Instance.DataDir, log.RelativePath);
            string filePath = Path.Combine(logsDir, logFile);
            if (File.Exists(filePath))
            {
                Logger.Info("{0} File found, searching text", filePath);
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream dataStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(dataStream))
                {
                    #region reading the file from last read value
                    int lastReadLine = 0;
                    string jsonString = RegistryManager.Instance.TroubleshooterLogsReadingJson;
                    Logger.Info("jsonString" + jsonString);
                    TroubleshooterLogsReadingJson tsLogObj = null;
                    LogsIssue issue = null;
                    if (!string.IsNullOrEmpty(jsonString))
                    {
                        tsLogObj = JsonConvert.DeserializeObject<TroubleshooterLogsReadingJson>(jsonString);
                        if (tsLogObj != null && tsLogObj.LogsIssues != null)
                            issue = tsLogObj.LogsIssues.FirstOrDefault(x => x.Value == issueTag);
                        if (issue != null)
                        {
                            lastReadLine = issue.LastReadLine;
                            Logger.Info("Total lines: " + lastReadLine);
                        }
                    }
                    int readCount = lastReadLine;
                    Logger.Info("lastReadLine: " + readCount);
                    for (int i = 0; i < readCount; i++)
                    {
                        sr.ReadLine();
                    }
                    string remainingLines = sr.ReadToEnd();
                    // Trailing newlines are trimmed so that a final line break does not count as
                    // an extra line. For example, "a\nb\n" counts as 2 lines.
                    int lineCount = string.IsNullOrEmpty(remainingLines) ? 0 : remainingLines.TrimEnd('\n').Split('\n').Count();
                    Logger.Info("Remaing lines: " + lineCount);
                    #endregion
                    // log.Value is used as a case-insensitive regular-expression pattern, so
                    // characters such as dots or brackets act as regex syntax.
                    int occurences = Regex.Matches(remainingLines, log.Value, RegexOptions.IgnoreCase).Count;
                    lastReadLine = readCount + lineCount;
                    #region inserting tag and lastreadline commands in registry
                    if (tsLogObj == null)
                        tsLogObj = new TroubleshooterLogsReadingJson();
                    //issueTag now has set value corresponding to this issue json tag
                    if (issue == null)
                        issue = new LogsIssue();
                    issue.Value = issueTag;
                    issue.LastReadLine = lastReadLine;
                    if (tsLogObj.LogsIssues == null)
                        tsLogObj.LogsIssues = new List<LogsIssue>();
                    // When the entry came from the stored list it has already been updated in
                    // place. Only a newly created entry is appended, which keeps one entry per
                    // tag.
                    if (tsLogObj.LogsIssues.FirstOrDefault(x => x.Value == issueTag) == null)
                    {
                        tsLogObj.LogsIssues.Add(issue);
                    }
                    RegistryManager.Instance.TroubleshooterLogsReadingJson = JsonConvert.SerializeObject(tsLogObj);
                    #endregion
                    if (occurences >= minOccurence)
                    {
                        Logger.Info("Log contains '{0}' phrase {1} times, min count {2}", log.Value, occurences, minOccurence);
                        return true;
                    }
                    else
                    {
                        Logger.Info("'{0}' Keyword not found in file", log.Value);
                        return false;
                    }
                }
            }
            else
            {
                Logger.Info("Log File not found, detection false");
                return false;
            }
        }


        #region Enqued Task
        /**
        * @fn      void TroubleshootIssueBasedOnTagAndVersion(Version version, string issueTag)
        * @brief   Detects and troubleshoots the issue corresponding to the issue tag
        * @param   version The json version entry holding the issues
        * @param   issueTag The tag of the issue to troubleshoot
        * @return  None
        * @details Goes through the combinations of the issue, checks each detection
        * and applies the solutions of the first detected combination.
        */
        private void TroubleshootIssueBasedOnTagAndVersion(Version version, string issueTag)
        {
            // Works in two modes. In apply mode, the first combination whose detections all pass
            // is reported, and its solutions run if the game manager is visible. In verification
            // mode (tag already recorded), failing detections move on to the next combination. A
            // failure on the final combination reports SOLVED. Passing again reports NOT_SOLVED.
            // Both clear the record.
            Logger.Info("In method TroubleshootIssueBasedOnTagAndVersion with version: {0} and tag: {1}", version.Value, issueTag);
            bool canApplySolution = true;
            if (CheckExecutedIssueExistsInRegistry(issueTag))
                canApplySolution = false;
            Logger.Info("Apply Solution?: {0}", canApplySolution.ToString());

            //then we fetch issue corresponding to tag from json
            Issue detectedIssue = version.Issues.Issue.Find(x => x.Value.Contains(issueTag));

            // An issue can ask for BrilaLix to be running. If BrilaLix has exited by then, the
            // whole process ends below instead of continuing.
            if (!detectedIssue.CheckIfBrilaLixRunning || CheckBrilaLixRunning())
            {
                //if we were able to retrieve issues corresponding to issue tag
                if (detectedIssue != null && detectedIssue.Combinations != null && detectedIssue.Combinations.Count > 0)
                {
                    //we get a list of all combinations (i.e. set of detection and solution methods) present in the json
                    List<Combination> combinations = detectedIssue.Combinations;

                    //we get the last detection mothod in the combination list
                    //to finally decide if we need to send detection or verification tes
                    Combination lastCombination = combinations.Last();
                    // The final combination's Detection object is kept so that verification mode
                    // can tell when a failed detection leaves no combinations to try. The check
                    // uses reference comparison.
                    Detection finalDetection = lastCombination.Detection;

                    //now we traverse through all combinations
                    foreach (Combination combination in combinations)
                    {                    
                        Detection detection = combination.Detection;
                        //if we find any detection node for this issue 
                        if (detection != null)
                        {
                            Logger.Info("Checking detection for combination value: " + combination.Value);
                            #region Programming method detection
                            if (!DoProgrammingDetection(detection.Programming))
                            {
                                Logger.Info("DoProgrammingDetection method returned a false value, moving to next combination if any");
                                // For example, in verification mode with three combinations, a
                                // failure in the second moves on to the third. A failure in the
                                // third reports SOLVED and clears the record. In apply mode, a
                                // failure always moves on to the next combination.
                                if (canApplySolution || detection != finalDetection)
                                    continue;
                                else
                                {
                                    SendMiscTSStatsASync(SOLVED, issueTag);
                                    RemoveExecutedIssueFromRegistry(issueTag);
                                    break;
                                }
                            }
                            #endregion

                            #region File Detection
                            if (!DoFileExistsDetection(detection.FileExists))
                            {
                                Logger.Info("DoFileExistsDetection method returned a false value, moving to next combination if any");
                                if (canApplySolution || detection != finalDetection)
                                    continue;
                                else
                                {
                                    SendMiscTSStatsASync(SOLVED, issueTag);
                                    RemoveExecutedIssueFromRegistry(issueTag);
                                    break;
                                }
                            }
                            #endregion

                            #region Registry Value Detection
                            if (!DoRegValueDetection(detection.RegValue))
                            {
                                Logger.Info("DoRegValueDetection method returned a false value, moving to next combination if any");
                                if (canApplySolution || detection != finalDetection)
                                    continue;
                                else
                                {
                                    SendMiscTSStatsASync(SOLVED, issueTag);
                                    RemoveExecutedIssueFromRegistry(issueTag);
                                    break;
                                }
                            }
                            #endregion

                            #region Logs Detection
                            if (!DoLogCatDetection(detection.Logs, issueTag))
                            {
                                Logger.Info("DoLogCatDetection method returned a false value, moving to next combination if any");
                                if (canApplySolution || detection != finalDetection)
                                    continue;
                                else
                                {
                                    SendMiscTSStatsASync(SOLVED, issueTag);
                                    RemoveExecutedIssueFromRegistry(issueTag);
                                    break;
                                }
                            }
                            #endregion

                            // Sent only in apply mode. Verification mode reports through SOLVED or
                            // NOT_SOLVED instead.
                            if (canApplySolution)
                            {
                                Logger.Info("Sending detected stats");
                                SendMiscTSStatsASync(ISSUE_DETECTED, issueTag);
                            }
                            // Visibility is checked again here because the detections, such as
                            // logcat polling or the three-minute stuck-at-loading check, may have
                            // taken a long time.
                            if (CheckIfGameManagerVisible())
                            {
                                if(canApplySolution)
                                {
                                    #region Solving/Troubleshooting
                                    // True means every solution succeeded, and only then is the
                                    // tag recorded and SOLUTION_APPLIED sent. On false, including
                                    // when the attempt limit is reached, nothing is recorded.
                                    // Either way the loop stops after this combination.
                                    bool shouldBreak = DoTroubleshooting(combination.Solutions, issueTag);
                                    if(!shouldBreak)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        AddExecutedIssueToRegistry(issueTag);
                                        SendMiscTSStatsASync(SOLUTION_APPLIED, issueTag);
                                    }
                                    break;
                                    #endregion
                                }
                            }

                            #region Post Execution
                            //solution was applied before, the issue still exists
                            if (CheckIfGameManagerVisible() && !canApplySolution)
                            {
                                SendMiscTSStatsASync(NOT_SOLVED, issueTag);
                                RemoveExecutedIssueFromRegistry(issueTag);
                                break;
                            }
                            #endregion
                            // Reached when the game manager was hidden at the visibility check. No
                            // solution is run and no status is changed.
                            Logger.Info("GameManager is hidden");
                            break;
                        }
                        else
                            return;
                    }
                }
                else
                {
                    Logger.Info("No issue or combinations found for: " + issueTag);
                    return;
                }
            }
            else
            {
                Logger.Info("BrilaLix not running, exiting Troubleshooter");
                Environment.Exit(0);
            }
        }
        #endregion
        #region Misc Stuff
        //starts another thread to send troubleshooter status stats
        private static void SendMiscTSStatsASync(string status, string issueTag)
        {
            // Sends stats in a fire-and-forget way. No completion handler is attached, so the
            // caller never sees whether the send succeeded or threw.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object obj, DoWorkEventArgs e)
            {
                bwSendStats(status, issueTag);
            };
            bw.RunWorkerAsync();
        }

        //sends troubleshooter status stats
        private static void bwSendStats(string status, string tag)
        {
            // Sends the "troubleshooter" category, the user GUID, the status and the tag, followed
            // by a fixed version string and the troubleshooter's own file version.
            Common.Stats.SendMiscellaneousStatsSync("troubleshooter", userGUID, status, tag,
                                        "2.5.83.6332", tsVersion);
        }

        /**
        * @brief This function will verify the troubleshooter json structure
        * and get us the required version entry depending on current 
        * brilalix version
        * @return bool value
        */
        private static bool ValidateTroubleshooterJsonObj(ref Version version, string issueTag)
        {
            // Picks the first version entry whose Value contains the BrilaLix version from the
            // registry. This is a substring match, so "4.1" would also match an entry "4.10". If
            // that entry is missing or lacks an issue with exactly this tag, the "AllVersion"
            // entry is used instead. True means the version passed back holds the tag.
            List<Version> versions;
            if (troubleshooterjsonObj != null && troubleshooterjsonObj.Versions != null)
            {
                versions = troubleshooterjsonObj.Versions.Version;
                if (versions == null || versions.Count() == 0)
                {
                    Logger.Info("No versions found in troubleshooter json");
                    return false;
                }
            }
            else
            {
                Logger.Info("troubleshooterjsonObj null");
                return false;
            }
            string brilaLixVersion = RegistryManager.Instance.Version;
            if (string.IsNullOrEmpty(brilaLixVersion))
            {
                Logger.Info("BrilaLix Version registry is null");
                return false;
            }
            version = versions.Find(x => x.Value.Contains(brilaLixVersion));
            if (version == null)
                Logger.Info(brilaLixVersion + " BrilaLix version not found in json");

            #region checking for issue on current and all device if issue is not found in specific version
            if (version == null || version.Issues == null || version.Issues.Issue == null ||
                            version.Issues.Issue.Count == 0 || !version.Issues.Issue.Exists(x => x.Value == issueTag))
            {
                //if the current bs version has no issue for this problem
                version = versions.Find(x => x.Value.Contains("AllVersion"));
                if (version == null)
                {
                    Logger.Info("AllVersions version not found in json");
                    return false;
                }
                if (version.Issues == null || version.Issues.Issue == null ||
                                version.Issues.Issue.Count == 0 || !version.Issues.Issue.Exists(x => x.Value == issueTag))
                {
                    Logger.Info("No issues matches with this category in AllVersions version, returning");
                    return false;
                }
            }
            #endregion
            return true;
        }


        /**
        * @brief This function will troubleshoot the issue 
        * @return bool value for success of solution
        */
        private bool DoTroubleshooting(List<Solution> listOfSolutions, string issueTag)
        {
            // Throttling comes before any solution runs. The stored JSON holds Time (a window in
            // minutes), Frequency (the maximum attempts in that window) and, per tag, LastExecTime
            // and NumAttempts. The solutions then run in order, and the first failure returns
            // false. An empty solution list also returns false.
            try
            {
                #region Frequency Handing
                Logger.Info("Inside DoTroubleshooting");
                bool isTroubleshootSuccess = false;
                string strTsFreq = RegistryManager.Instance.TroubleshooterFrequencyJson;
                if (!string.IsNullOrEmpty(strTsFreq))
                {
                    TroubleshooterExecutedJson tskObj = JsonConvert.DeserializeObject<TroubleshooterExecutedJson>(strTsFreq);
                    if (tskObj.RegIssues == null)
                    {
                        tskObj.RegIssues = new List<RegIssue>();
                        CreateIssueTagForJson(issueTag, tskObj);
                    }
                    else
                    {
                        RegIssue rIssue = tskObj.RegIssues.FirstOrDefault(x => x.Value == issueTag);
                        if (rIssue != null)
                        {
                            // LastExecTime is written with DateTime.ToString and parsed with
                            // Convert.ToDateTime, both using the current culture. It holds a UTC
                            // time that carries no kind marker.
                            DateTime execDate = Convert.ToDateTime(rIssue.LastExecTime);
                            TimeSpan diff = DateTime.UtcNow - execDate;
                            int diffMin = (int)diff.TotalMinutes;
                            // For example, with Time 60 and Frequency 3, attempts at 0, 10 and 20
                            // minutes raise the count to 3, and a fourth attempt at 30 minutes is
                            // refused. After 60 minutes the window restarts at now with count 1.
                            // The window is measured from the first attempt, not the latest.
                            if (diffMin <= tskObj.Time)
                            {
                                if (rIssue.NumAttempts >= tskObj.Frequency)
                                {
                                    Logger.Info("Problem detected again in {0} minutes before previous troubleshooting", diffMin);
                                    Logger.Info("Not troubleshooting");
                                    return false;
                                }
                                rIssue.NumAttempts += 1;
                            }
                            //diff is greater than tstime
                            else
                            {
                                rIssue.LastExecTime = DateTime.UtcNow.ToString();
                                rIssue.NumAttempts = 1;
                            }
                        }
                        else
                        {
                            CreateIssueTagForJson(issueTag, tskObj);
                        }
                    }
                    // The updated count is saved before the solutions run, so an attempt counts
                    // even when its solutions fail.
                    string regFreqJsonString = JsonConvert.SerializeObject(tskObj);
                    RegistryManager.Instance.TroubleshooterFrequencyJson = regFreqJsonString;
                }
                else if (!CreateTroubleshooterFrequencyRegistry(issueTag))
                {
                    Logger.Info("CreateTroubleshooterFrequencyRegistry returns false");
                }
                #endregion
                foreach (Solution solution in listOfSolutions) 
                {
                    //check for type of solution
                    switch (solution.Type)
                    {
                        case "CopyFile":
                            isTroubleshootSuccess = DoCopyFileTroubleshooting(solution);
                            break;
                        case "RunExe":
                            isTroubleshootSuccess = DoRunExeTroubleshooting(solution);
                            break;
                        case "ShowDialogBox":
                            isTroubleshootSuccess = DoShowDialogTroubleshooting(solution);
                            break;
                        case "Programming":
                            isTroubleshootSuccess = DoProgrammingTroubleshooting(solution);
                            break;
                        case "ContactSupportDialog":
                            isTroubleshootSuccess = DoContactSupportDialogTroubleshooting(solution);
                            break;
                        default:
                            Logger.Info("Some unknown type '{0}' found in Json for solution", solution.Type);
                            isTroubleshootSuccess = false;
                            break;
                    }
                    if (!isTroubleshootSuccess)
                    {
                        Logger.Error("Some solution returned a false");
                        return false;
                    }
                }
                return isTroubleshootSuccess;
            }
            catch (Exception e)
            {
                Logger.Error("Couldn't troubleshoot");
                Logger.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Adds a new throttle entry for the tag, starting a window at the current UTC time with
        /// one attempt. The caller must have already created RegIssues.
        /// </summary>
        private void CreateIssueTagForJson(string issueTag, TroubleshooterExecutedJson troubleshooterExecJsonObj)
        {
            RegIssue issue = new RegIssue();
            issue.LastExecTime = DateTime.UtcNow.ToString();
            issue.NumAttempts = 1;
            issue.Value = issueTag;
            troubleshooterExecJsonObj.RegIssues.Add(issue);
        }

        /// <summary>
        /// Runs only when no frequency JSON exists yet. Time and Frequency are seeded from the
        /// TroubleshooterDuration and TroubleshooterFrequency registry values, and the JSON is
        /// saved. After that, the copies inside the JSON are what count, so later changes to those
        /// two registry values have no effect.
        /// </summary>
        private bool CreateTroubleshooterFrequencyRegistry(string issueTag)
        {
            try
            {
                Logger.Info("In method CreateTroubleshooterFrequencyRegistry");
                TroubleshooterExecutedJson troubleshooterExecJsonObj = new TroubleshooterExecutedJson();
                string currentJsonString = RegistryManager.Instance.TroubleshooterFrequencyJson;
                if (string.IsNullOrEmpty(currentJsonString))
                {
                    Logger.Info("TroubleshooterFrequnecyJson does not exist");
                    //first time we are doing troubleshooting
                    int tsDuration = RegistryManager.Instance.TroubleshooterDuration;
                    int tsFrequency = RegistryManager.Instance.TroubleshooterFrequency;
                    troubleshooterExecJsonObj.Time = tsDuration;
                    troubleshooterExecJsonObj.Frequency = tsFrequency;
                    troubleshooterExecJsonObj.RegIssues = new List<RegIssue>();
                    CreateIssueTagForJson(issueTag, troubleshooterExecJsonObj);
                    string regFreqJsonString = JsonConvert.SerializeObject(troubleshooterExecJsonObj);
                    RegistryManager.Instance.TroubleshooterDuration = tsDuration;
                    RegistryManager.Instance.TroubleshooterFrequency = tsFrequency;
                    RegistryManager.Instance.TroubleshooterFrequencyJson = regFreqJsonString;
                }
                else
                {
                    //this case will not happen
                    Logger.Info("TroubleshooterFrequnecyJson already exists");
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Exception occured in CreateTroubleshooterFrequencyRegistry");
                Logger.Error(e.ToString());
            }
            return false;
        }


        private bool DoContactSupportDialogTroubleshooting(Solution solution)
        {
            // Shows an informational box with an OK button only. It blocks the queue's thread
            // until the box is dismissed and always reports success, so the next solution then
            // runs.
            Logger.Info("Inside DoContactSupportDialogTroubleshooting");
            string message = Locale.Strings.GetLocalizedString(solution.MessageTag);
            BackgroundThreadMessageBox(message, "BrilaLix");
            return true;
        }

        private bool DoProgrammingTroubleshooting(Solution solution)
        {
            // Value must be non-empty even though only Method and ReturnValue are used. The named
            // private method is called through reflection in the same way as in
            // DoProgrammingDetection. A missing method, a null result or a mismatch counts as
            // failure.
            try
            {
                string value = solution.Value;
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                BindingFlags fl = BindingFlags.NonPublic | BindingFlags.Instance;
                MethodInfo mi = this.GetType().GetMethod(solution.Method, fl);
                if (mi == null)
                {
                    Logger.Info("Method: " + solution.Method + " does not exist");
                    return false;
                }
                else
                {
                    Logger.Info("Invoking method: " + solution.Method);
                    object o = mi.Invoke(this, fl, null, null, null);
                    if (o != null)
                    {
                        if (o.ToString().Equals(solution.ReturnValue.ToString(),
                                StringComparison.InvariantCultureIgnoreCase))
                        {
                            Logger.Info("Programming return matched");
                            return true;
                        }
                        else
                        {
                            Logger.Info("Programming return did not match");
                            Logger.Info("Expected (Json) /Actual Value: {0}/{1}",
                                            solution.ReturnValue.ToString(), o.ToString());
                            Logger.Info(solution.ReturnValue.ToString());
                            return false;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Error("Exception occured in DoProgrammingTroubleshooting");
                Logger.Error(e.ToString());
            }
            return false;
        }

        /**
        * @brief This function will copy any file at some specified source to 
        * destination specifed in json file
        * @return bool value for success of copy file
        */
        private bool DoCopyFileTroubleshooting(Solution solution)
        {
            // Resolves the destination in the same way as the detection paths. An existing file is
            // first copied to the same name with ".bak" added, replacing any earlier backup. The
            // source is then copied from a local folder or downloaded.
            try
            {
                Logger.Info("Inside DoCopyFileTroubleshooting method");
                string sourcePath, destPath;
                if (solution.DestinationDir == DATA_DIR)
                    destPath = Path.Combine(RegistryManager.Instance.DataDir, solution.DestinationRelativePath);
                else if (solution.DestinationDir == GMINSTALL_DIR)
                    destPath = Path.Combine(RegistryManager.Instance.GMInstallDir, solution.DestinationRelativePath);
                else if (solution.DestinationDir == INSTALL_DIR)
                    destPath = Path.Combine(RegistryManager.Instance.InstallDir, solution.DestinationRelativePath);
                else
                    destPath = solution.DestinationRelativePath;

                if (!File.Exists(destPath))
                    Logger.Info("File does not exist in destination, copying");
                else
                {
                    Logger.Info("File exists, taking a backup (appending .bak)");
                    File.Copy(destPath, destPath + ".bak", true);
                }

                if (!solution.IsSourceCloud)
                {
                    Logger.Info("Source is not cloud");
                    return CopyFile(solution, out sourcePath, destPath);
                }
                else
                    return DownloadFile(solution, out sourcePath, destPath);

            }
            catch (Exception e)
            {
                Logger.Error("Couldn't copy file");
                Logger.Error(e.ToString());
                return false;
            }
        }

        private bool DownloadFile(Solution solution, out string sourcePath, string destPath)
        {
            // When IsSourceCloud is set, SourceRelativePath is used as the download URL. Download
            // errors reach the catch in DoCopyFileTroubleshooting, which returns false.
            Logger.Info("Downloading file from cloud");
            sourcePath = solution.SourceRelativePath;
            using (WebClient webClient = new WebClient())
            {
                Logger.Info("Downloading from: {0} to {1}", sourcePath, destPath);
                webClient.DownloadFile(sourcePath, destPath);
                Logger.Info("File downloaded");
            }
            return true;
        }

        private bool CopyFile(Solution solution, out string sourcePath, string destPath)
        {
            // The source folder is chosen by SourceDir in the same way as the destination.
            // File.Copy overwrites the destination, and any failure throws up to the caller's
            // catch.
            if (solution.SourceDir == DATA_DIR)
                sourcePath = Path.Combine(RegistryManager.Instance.DataDir, solution.SourceRelativePath);
            else if (solution.SourceDir == GMINSTALL_DIR)
                sourcePath = Path.Combine(RegistryManager.Instance.GMInstallDir, solution.SourceRelativePath);
            else if (solution.SourceDir == INSTALL_DIR)
                sourcePath = Path.Combine(RegistryManager.Instance.InstallDir, solution.SourceRelativePath);
            else
                sourcePath = solution.SourceRelativePath;

            Logger.Info("Copying file from {0} to {1}", sourcePath, destPath);
            File.Copy(sourcePath, destPath, true);
            return true;
        }

        /**
        * @brief This function will show a dialog box with a message and
        * an OK and Cancel button
        * @return bool value for the user clicking OK
        */
        private bool DoShowDialogTroubleshooting(Solution solution)
        {
            // OK lets the solution list continue. Cancel, closing the box, or an empty MessageTag
            // returns false, which stops the remaining solutions.
            try
            {
                Logger.Info("Inside DoShowDialogTroubleshooting method");
                if (!string.IsNullOrEmpty(solution.MessageTag))
                {
                    string message = Locale.Strings.GetLocalizedString(solution.MessageTag);
                    DialogResult res = BackgroundThreadMessageBox(message,
                                                        "BrilaLix",
                                                        MessageBoxButtons.OKCancel,
                                                        MessageBoxIcon.Exclamation);
                    if (res == DialogResult.OK)
                    {
                        Logger.Info("User clicked Ok");
                        return true;
                    }
                    else
                    {
                        Logger.Info("User clicked Cancel");
                        return false;
                    }
                }
                Logger.Info("Empty string in Message, returning false");
                return false;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
            return false;
        }

        private DialogResult BackgroundThreadMessageBox(string text, string caption,
                                                            MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon)
        {
            // Solutions run on a thread other than the form's UI thread. InvokeRequired then sends
            // the MessageBox call to the UI thread that owns the hidden form's handle. Invoke
            // blocks until the user closes the box and returns their choice.
            if (InvokeRequired)
                return (DialogResult)this.Invoke(new Func<DialogResult>(() => MessageBox.Show(text, caption, messageBoxButtons, messageBoxIcon)));
            return MessageBox.Show(text, caption, messageBoxButtons, messageBoxIcon);
        }

        private DialogResult BackgroundThreadMessageBox(string text, string caption)
        {
            if (InvokeRequired)
                return (DialogResult)this.Invoke(new Func<DialogResult>(() => MessageBox.Show(text, caption)));
            return MessageBox.Show(text, caption);
        }

        /**
        * @brief This function will run an exe on the end user's machine
        * exe will either be present on local machine itself or 
        * will be downloaded from cloud and run on local machine
        * @return bool value for success of solution
        */
        private bool DoRunExeTroubleshooting(Solution solution)
        {
            // Chooses between downloading and running a file, or running a local file. Either way,
            // success means the process exited with code 0.
            try
            {
                Logger.Info("Inside DoRunExeTroubleshooting method");
                if (solution.IsSourceCloud)
                {
                    //do cloud stuff here
                    return DownloadFromCloudAndRunExe(solution);
                }
                else
                {
                    //do exe stuff here
                    return RunExeFromLocalDir(solution);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Couldn't do DoRunExeTroubleshooting");
                Logger.Error(e.ToString());
                return false;
            }
        }

        private bool RunExeFromLocalDir(Solution solution)
        {
            // Both RelativePath and ExecuteDir must be set. With an ExecuteDir other than the
            // three known values, RelativePath is used as the full path.
            if (!string.IsNullOrEmpty(solution.RelativePath) && !string.IsNullOrEmpty(solution.ExecuteDir))
            {
                Logger.Info("Exe exists locally");
                string exePath;
                if (solution.ExecuteDir == DATA_DIR)
                    exePath = Path.Combine(RegistryManager.Instance.DataDir, solution.RelativePath);
                else if (solution.ExecuteDir == GMINSTALL_DIR)
                    exePath = Path.Combine(RegistryManager.Instance.GMInstallDir, solution.RelativePath);
                else if (solution.ExecuteDir == INSTALL_DIR)
                    exePath = Path.Combine(RegistryManager.Instance.InstallDir, solution.RelativePath);
                else
                    exePath = solution.RelativePath;
                if (!File.Exists(exePath))
                {
                    Logger.Info("File: " + exePath + "does not exist");
                    return false;
                }
                return StartProcess(solution, exePath);
            }
            else
            {
                Logger.Info("Source Dir not found in json");
                return false;
            }
        }

        private bool DownloadFromCloudAndRunExe(Solution solution)
        {
            Logger.Info("Exe to be run from cloud");
            // The file is saved in the user's temp folder under RelativePath. A download exception
            // is logged and returns false before any process starts.
            if (!string.IsNullOrEmpty(solution.CloudUrl))
            {
                //path in temp where we download
                string exePath = Path.Combine(System.IO.Path.GetTempPath(), solution.RelativePath);
                try
                {
                    string tsUrl = solution.CloudUrl;
                    using (WebClient myWebClient = new WebClient())
                    {
                        Logger.Info("Downloading from: {0} to {1}", tsUrl, exePath);
                        myWebClient.DownloadFile(tsUrl, exePath);
                        Logger.Info("File downloaded");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("File downloading failed");
                    Logger.Error(e.ToString());
                    return false;
                }
                if (!File.Exists(exePath))
                {
                    Logger.Info("File: " + exePath + "does not exist");
                    return false;
                }
                return StartProcess(solution, exePath);
            }
            else
            {
                Logger.Info("Cloud url not found in Json");
                return false;
            }
        }

        private bool StartProcess(Solution solution, string exePath)
        {
            // Blocks the queue's thread until the process exits. Only exit code 0 counts as
            // success, and an exception from Start reaches the caller's catch.
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = exePath;
                if (!string.IsNullOrEmpty(solution.Argument))
                {
                    proc.StartInfo.Arguments = solution.Argument;
                }
                proc.Start();
                proc.WaitForExit();
                int exitCode = proc.ExitCode;
                if (exitCode != 0)
                {
                    Logger.Error("Process returned a non-zero exit code");
                    return false;
                }
                Logger.Info("Process returned exit code: " + exitCode.ToString());
            }
            return true;
        }
        #endregion

        #region Logcat Methods
        /// <summary>
        /// Holds one command's exit code plus its collected standard output and standard error
        /// text.
        /// </summary>
        private class CmdRes
        {
            public int ExitCode;
            public string StdOut = "";
            public string StdErr = "";
        }

        /// <summary>
        /// Any exception is logged and an empty CmdRes is returned, with exit code 0 and no output.
        /// SearchKeywordInLogCat treats that as "no output yet".
        /// </summary>
        private CmdRes RunCmd(string prog, string args, string outPath)
        {
            try
            {
                return RunCmdInternal(prog, args, outPath, true);
            }
            catch(Exception e)
            {
                Logger.Error(e.ToString());
            }
            return new CmdRes();
        }


        private static CmdRes RunCmdInternal(string prog, string args, string outPath, bool enableLog)
        {
            // Reads stdout and stderr asynchronously through events so that a full pipe buffer
            // cannot stall the child. The parameterless WaitForExit also waits for both streams to
            // end. Stdout keeps only trimmed, non-blank lines ending in "\n", while stderr keeps
            // the raw lines. When outPath is given, both streams are also written to that file.
            StreamWriter writer = null;
            CmdRes res = new CmdRes();

            using (var proc = new Process())
            {
                Logger.Info("Running Command");
                Logger.Info("    prog: " + prog);
                Logger.Info("    args: " + args);
                proc.StartInfo.FileName = prog;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                if (outPath != null)
                {
                    writer = new StreamWriter(outPath);
                }
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.OutputDataReceived += (obj, line) =>
                {
                    if (outPath != null)
                    {
                        writer.WriteLine(line.Data);
                    }
                    string data = line.Data;
                    if (data != null && (data = data.Trim()) != string.Empty)
                    {
                        res.StdOut += data + "\n";
                    }
                };
                proc.ErrorDataReceived += (obj, line) =>
                {
                    if (outPath != null)
                    {
                        writer.WriteLine(line.Data);
                    }
                    if (enableLog)
                    {
                        Logger.Error(proc.Id + " ERR: " + line.Data);
                    }
                    res.StdErr += line.Data + "\n";
                };

                proc.Start();

                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                proc.WaitForExit();

                res.ExitCode = proc.ExitCode;
                if (enableLog)
                {
                    Logger.Info(proc.Id + " ExitCode: " + proc.ExitCode);
                }

            }
            if (outPath != null)
                writer.Close();
            Logger.Info("Troubleshooter Error: " + res.StdErr);
            return res;
        }


        /// <summary>
        /// Starts the bundled adb, connects to the emulator port and dumps the logcat up to five
        /// times, five seconds apart. It counts case-insensitive regex matches. A count below the
        /// minimum clears the device log so the next attempt only sees new lines. The dump file is
        /// always deleted, and the worst case takes about 28 seconds plus the command time.
        /// </summary>
        private bool SearchKeywordInLogCat(string valueToBeSearched, int minOccurence)
        {
            Logger.Info("In Method SearchKeywordInLogcat");
            string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Troubleshooter");
            if (!Directory.Exists(logFilePath))
                Directory.CreateDirectory(logFilePath);
            // The temp file name has one-second resolution and is removed in the finally block on
            // every path.
            string fileName = Path.Combine(logFilePath, DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss"));
            try
            {
                //ADB path
                string adbPath = Path.Combine(RegistryManager.Instance.InstallDir, "HD-Adb.exe");
                //ADB port to be used
                int adbPort = Utils.GetAdbPort();
                //device name
                string deviceName = string.Format("localhost:{0}", adbPort);
                Logger.Info("Starting HD-ADB");
                //start server
                Utils.RunCmdAsync(adbPath, "start-server");
                Thread.Sleep(3000);
                Logger.Info("Started HD-ADB");
                //connect server
                Utils.RunCmdAsync(adbPath, string.Format("connect {0}", deviceName));
                Thread.Sleep(250);
                for (int i = 0; i < 5; i++)
                {
                    //adb logcat commamd
                    string adbCommand = "-s " + deviceName + " shell logcat -d -v threadtime";

                    var res = RunCmd(adbPath, adbCommand, null);
                    string stdOut = res.StdOut;
                    //running the adb command using the above path
                    if (!string.IsNullOrEmpty(stdOut))
                    {
                        File.WriteAllText(fileName, stdOut);
                        string fileContents = File.ReadAllText(fileName);
                        int occurences = Regex.Matches(fileContents, valueToBeSearched, RegexOptions.IgnoreCase).Count;
                        // A non-empty TroubleshooterTestRPC registry value makes any non-empty
                        // logcat dump count as detected, whatever the match count.
                        if (!string.IsNullOrEmpty(RegistryManager.Instance.TroubleshooterTestRPC)) // Not null for test
                        {
                            Logger.Info("TroubleshooterTestRPC is not null");
                            return true;
                        }
                        else if (occurences >= minOccurence)
                        {
                            Logger.Info("logcat contains '{0}' phrase {1} times, min count {2}", valueToBeSearched, occurences, minOccurence);
                            return true;
                        }
                        else
                        {
                            string adbCmdReset = "-s " + deviceName + " shell logcat -c";
                            Utils.RunCmdAsync(adbPath, adbCmdReset);
                        }
                    }
                    Thread.Sleep(5000);
                }
                Logger.Info("Does not contain value, returning false");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(@"Error occured, Err: {0}", ex.ToString());
                return false;
            }
            finally
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }
        }
        #endregion

        #region Pre-exec Functions
        //used for cloud update
        public static bool ShouldUpgradeTroubleshooterBeforeLaunch()
        {
            //lets initialise with neutral value i.e "" timestamp registry will not be updated with this
            var lastUpgradeCheckTime = "";
            // Returns true on a first run or when a whole day or more has passed since the stored
            // UTC stamp, and then rewrites the stamp. Days are truncated, so 23 hours 59 minutes
            // gives 0 and returns false. A stamp that cannot be parsed throws, is caught, returns
            // false and stays unchanged.
            try
            {
                Logger.Info("In method ShouldUpgradeTroubleshooterBeforeLaunch");
                //we first retrieve the registry value for time
                lastUpgradeCheckTime = RegistryManager.Instance.TroubleshooterUpdateDateUTC;
                //if date/time is not found in the registry, this is the first time troubleshooter is being run or
                //is run after clearing complete registry
                if (string.IsNullOrEmpty(lastUpgradeCheckTime))
                {
                    Logger.Info("{0} was null", lastUpgradeCheckTime);
                    //we simply fetch the local datetime
                    DateTime timeStamp = DateTime.UtcNow;
                    Logger.Info("Setting new date in key");
                    //and update the same in registry
                    RegistryManager.Instance.TroubleshooterUpdateDateUTC = timeStamp.ToString("yyyy-MM-dd HH:mm");
                    sDaysLeftAfterLastUpgradeCheck = 1;
                    // First time, definitely check for update
                    return true;
                }
                else
                {
                    Logger.Info("Date not null");
                    Logger.Info("Date: " + lastUpgradeCheckTime);
                    DateTime dt = Convert.ToDateTime(lastUpgradeCheckTime);
                    var diff = DateTime.UtcNow - dt;
                    int daysAfterLastUpgradeCheck = diff.Days;
                    //cases where days are more than 1 or timestamp is corrupt
                    if (daysAfterLastUpgradeCheck >= 1)
                    {
                        Logger.Info("Updating new date in registry key");
                        DateTime timeStamp = DateTime.UtcNow;
                        RegistryManager.Instance.TroubleshooterUpdateDateUTC = timeStamp.ToString("yyyy-MM-dd HH:mm");
                        return true;
                    }
                    sDaysLeftAfterLastUpgradeCheck = 1 - daysAfterLastUpgradeCheck;
                }
            }
            catch(Exception e)
            {
                Logger.Error("Exception: {0}", e.ToString());
            }
            Logger.Info("Not checking cloud for update");
            return false;
        }
        #endregion

        #region Post-exec Functions
        /// <summary>
        /// Sends an empty POST to the local frontend server at FrontendServerPort. The reply is
        /// only logged, and failures are logged without being passed on.
        /// </summary>
        private void SendFrontendReadyStats()
        {
            Logger.Info("In method SendFrontendReadyStats");
            try
            {
                int port = RegistryManager.Instance.FrontendServerPort;
                string url = string.Format("http://127.0.0.1:{0}/{1}", port, Common.Strings.SendFrontendReadyStats);
                Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
                string response = Client.Post(url, requestHeaders, null, false);
                Logger.Info("the response we get is {0}", response);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in SendFrontendReadyStats: " +  e.ToString());
            }
        }
        #endregion

        #region Programming Functions
        /// <summary>
        /// Always returns true, so a Programming entry naming it matches whenever ReturnValue is
        /// true.
        /// </summary>
        private bool GoogleRPCProgrammingMethod()
        {
            return true;
        }

        /// <summary>
        /// Always returns false, so a Programming entry naming it matches only when ReturnValue is
        /// false.
        /// </summary>
        private bool FooMethod()
        {
            return false;
        }

        /**
        * @brief This function will check if TroubleshooterTestStuckAtLoading has some value 
        * inserted for testing purposes, then returns true so that we can test 
        * StuckAtLoading issue
        * @return bool value for success of detection
        */
        private bool StuckAtLoadingProgrammingMethod()
        {
            // Polls the partner server up to 36 times, five seconds apart, which is about three
            // minutes. It returns false as soon as the app is displayed, meaning not stuck, and
            // true when time runs out. A non-empty test registry value returns true at once, and
            // any exception returns false.
            try
            {
                Logger.Info("CheckForStuckAtInitialization");
                int counter = 0;
                /* If registry is empty then Loop for 3 mins to continue with troubleshooting */
                if (String.IsNullOrEmpty(RegistryManager.Instance.TroubleshooterTestStuckAtLoading))
                {
                    while (counter < 36)
                    {
                        int port = RegistryManager.Instance.PartnerServerPort;
                        string url = string.Format("http://127.0.0.1:{0}/{1}", port, Common.Strings.IsAppDisplayed);
                        Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
                        string response = Client.Post(url, requestHeaders, null, false);
                        Logger.Info("the response we get is {0}", response);
                        JSonReader jreader = new JSonReader();
                        IJSonObject jsonResp = jreader.ReadAsJSonObject(response);
                        if (jsonResp["success"].BooleanValue)
                        {
                            Logger.Info("Got App Displayed");
                            return false;
                        } 
                        else
                        {
                            counter++;
                            Thread.Sleep(5000);
                        }
                    }
                }
                else
                {
                    Logger.Info("TroubleshooterTestStuckAtLoading registry is not null");
                    return true;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in DetectStuckAtInitializing: " + e.ToString());
                return false;
            }
        }

        /**
        * @brief  Troubleshoots the stuck at initialization issue
        * by asking the user through message boxes
        */
        private void TroubleshootStuckAtInitialization()
        {
            // Asks the user through one OK/Cancel box and, on OK, shows a second box. It returns
            // nothing, so when named as a Programming detection or solution, the reflected result
            // is null and never matches.
            Logger.Info("Stuck at Initialization Error detected");

            DialogResult res = MessageBox.Show(Locale.Strings.TROUBLESHOOTER_TEXT,
                                               Locale.Strings.STUCK_AT_INITIALIZING_FORM_TEXT,
                                               MessageBoxButtons.OKCancel);
            if (res == DialogResult.OK)
            {
                Logger.Info("User clicked yes");
                MessageBox.Show(Locale.Strings.STUCK_AT_INITIALIZING_FORM_TEXT);
            }
            else
            {
                Logger.Info("User clicked No");
            }
        }
        #endregion
        #endregion Private Methods
    }
}
