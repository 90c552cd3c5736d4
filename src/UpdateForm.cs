/*
 * Runs a Windows Forms updater that waits for a given process to exit, then gathers settings from
 * the command line, the app config and a per-user registry key. A background thread asks a web
 * service which files an application needs and replaces each one whose MD5 hash differs. The Load
 * handler sets the fields the worker reads (target folder, application GUID, executable name,
 * proxy), and a named mutex keyed by the GUID lets only the first updater start the worker. The
 * worker downloads files, backs them up to .bak, writes the decompressed gzip data, verifies it,
 * registers marked files, deletes the backups and launches the program, restoring backups if a
 * later step throws. Progress and closing are marshalled to the UI thread, and the Cancel button
 * sets a shared abort flag and joins the worker.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Configuration;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.GZip;

namespace Renvizo.Updater {
    public class UpdateForm : System.Windows.Forms.Form {
        /// <summary>
        /// Set when staging.txt exists and passed as the third argument of the service query.
        /// </summary>
        private bool bStaging = false;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btnCancel;
        private System.Guid applicationGUID;
        private string exeName;
        /// <summary>
        /// The folder that %TARGETDIR% expands to and where the program is launched; it comes from
        /// the registry, is trimmed back to an existing folder, and otherwise defaults to the
        /// updater's own folder.
        /// </summary>
        private string TargetDir;
        private string pathRegistryKey;
        private System.Windows.Forms.Label lblMessage;
        private Thread thread;
        /// <summary>
        /// Held for the form's lifetime, so a second updater for the same GUID gets createdNew
        /// false and starts no worker.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Written by the UI thread in btnCancel_Click and polled by the worker before each phase
        /// and each file.
        /// </summary>
        private bool abort;
        private System.ComponentModel.Container components = null;
        private System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(UpdateForm));

        public UpdateForm() {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Settings and the worker start run in Load, once the form exists, so the worker's
            // later BeginInvoke calls have a form to target.
            Load += new EventHandler(UpdateForm_Load);
        }
		
        /// <summary>
        /// args[0] is the executable path, args[1] a process id to wait for, args[2] an optional
        /// GUID and args[3] an optional exe name; missing values fall back to appSettings. A
        /// non-numeric pid shows the usage text and returns before any field is set, so no worker
        /// starts.
        /// </summary>
        private void UpdateForm_Load(object sender, EventArgs e) {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1) {
                int pid = 0;
                if (int.TryParse(args[1], out pid) == false) {
                    MessageBox.Show("Invalid parameter. Usage: Renvizo Updater.exe pid ApplicationGUID");
                    return;
                }
                try {
                    // If the process is already gone, GetProcessById throws, the empty catch
                    // swallows it, and the update proceeds.
                    Process p = Process.GetProcessById(pid);
                    if (p != null) {
                        while (!p.HasExited) Thread.Sleep(100);
                    }
                } catch { }
            }

            Focus();
            BringToFront();

            string runningFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string guid;
            if (args.Length > 2) {
                guid = args[2];
            }
            else {
                guid = ConfigurationManager.AppSettings["GUID"];
            }

            // new Guid throws on null or malformed text, for example when neither args[2] nor the
            // GUID setting is present, and the exception leaves this handler.
            applicationGUID = new Guid(guid);

            if (args.Length > 3) {
                exeName = args[3];
            }
            else {
                exeName = ConfigurationManager.AppSettings["exe"];
            }

            // The path is relative, so it resolves against the current working directory, not
            // runningFolder.
            bStaging = File.Exists("staging.txt");

            string ico = Path.Combine(runningFolder, ConfigurationManager.AppSettings["ico"]);
            if (File.Exists(ico)) {
                Icon = new Icon(ico);
            }

            Text = ConfigurationManager.AppSettings["Title"];
                        
            pathRegistryKey = ConfigurationManager.AppSettings["PathRegistryKey"];
            if( pathRegistryKey != null ) {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(pathRegistryKey);
                if( key != null ) {
                    TargetDir = (string)key.GetValue(ConfigurationManager.AppSettings["PathRegistryName"]);
                    // Strips trailing characters one at a time until the value names an existing
                    // folder: "C:\App\prog.exe" shrinks to "C:\App\". If nothing matches, the
                    // value ends as "", which is not null, so the runningFolder fallback below
                    // does not apply.
                    if( string.IsNullOrEmpty(TargetDir) == false ) {
                        TargetDir = TargetDir.Trim();
                        while (TargetDir.Length > 0 && Directory.Exists(TargetDir) == false) {
                            TargetDir = TargetDir.Remove(TargetDir.Length - 1);
                        }
                    }
                    key.Close();
                }
            }

            // Proxy settings come from the same registry key through GetField. An empty value or
            // "[System]" keeps the default proxy, "[Direct]" uses a WebProxy with no address, and
            // any other text is taken as the proxy address.
            string proxyURL = (string)GetField("ProxyURL");
            if (proxyURL == null || proxyURL.Length == 0 || proxyURL == "[System]") {
                WebRequest.DefaultWebProxy = WebRequest.DefaultWebProxy;
            }
            else if (proxyURL == null || proxyURL.Length == 0 || proxyURL == "[Direct]") {
                WebRequest.DefaultWebProxy = new WebProxy();
            }
            else {
                WebRequest.DefaultWebProxy = new WebProxy(proxyURL);
            }

            // With no user name, the proxy uses the logged-on user's default credentials;
            // otherwise the stored password, possibly null, is paired with that name.
            string userName = (string)GetField("ProxyUserName");
            string password = (string)GetField("ProxyPassword");
            if (userName == null || userName.Length == 0) {
                WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else {
                WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(userName, password);
            }

            if (TargetDir == null)
                TargetDir = runningFolder;

            // The mutex is requested with initial ownership. createdNew is false when another
            // process already holds "Updater {guid}", and then the form stays open with no worker.
            if( guid.Length > 0 && exeName.Length > 0 ) {
                bool createdNew = false;
                mutex = new Mutex(true, "Updater " + applicationGUID.ToString(), out createdNew);
                try {
                    if( createdNew ) {
                        thread = new Thread(new ThreadStart(CheckAndUpdate));
                        thread.Start();
                    }
                } catch( Exception ex ) {
                    MessageBox.Show(ex.Message);
                }
            }
		}
		
        /// <summary>
        /// A null on either side counts as unequal, so a null hash from the service marks the file
        /// for download and later makes verification throw.
        /// </summary>
        static bool IsEqual(byte[] src, byte[] dest) {
            if( src == null || dest == null )
                return false;

            if( src.Length != dest.Length )
                return false;

            for( int i = 0; i < src.Length; i++ ) {
                if( src[i] != dest[i] )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Upper-cases the location before substituting, so the placeholders match in any case. For
        /// example, "%targetdir%/bin" with TargetDir "C:\App" becomes "C:\App\BIN", which is then
        /// combined with the file name.
        /// </summary>
        private string GetPath(string location, string fileName) {
            string tmp = location.ToUpper();
            tmp = tmp.Replace("%TARGETDIR%", TargetDir);
            tmp = tmp.Replace("%COMMON FILES%", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
            tmp = tmp.Replace("/", "\\");

            return Path.Combine(tmp, fileName);
        }

        /// <summary>
        /// Hashes the whole file; FileShare.Read lets other readers keep it open, and a missing
        /// file throws.
        /// </summary>
        private byte[] GetHash(string fileName) {
            Stream s = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            MD5 hash = new MD5CryptoServiceProvider();

            byte[] retval = hash.ComputeHash(s);

            s.Close();

            return retval;
        }

        public delegate void SetMessageAndValueHandler(string message, int value);

        /// <summary>
        /// Off the UI thread it queues itself with BeginInvoke and does not wait, so updates apply
        /// in call order. value must stay within the bar's 0 to 100 range, or the setter throws on
        /// the UI thread.
        /// </summary>
        private void SetMessageAndValue(string message, int value) {
            if( InvokeRequired ) {
                BeginInvoke(new SetMessageAndValueHandler(SetMessageAndValue),
                    new object[] { message, value });
            }
            else {
                lblMessage.Text = message;
                progressBar1.Value = value;
            }
        }

        private delegate void MyCloseDelegate();
        /// <summary>
        /// Uses the same marshalling for Close, so the worker can end the form when it finishes.
        /// </summary>
        private void MyClose() {
            if( InvokeRequired )
                BeginInvoke(new MyCloseDelegate(MyClose));
            else
                Close();
        }

        /// <summary>
        /// Work item carried through every phase: target path, expected hash, downloaded gzip bytes
        /// and a register flag. BackedUp tells the rollback which files to restore. Inside this
        /// form the name hides System.IO.FileInfo.
        /// </summary>
        class FileInfo {
            public Guid Guid;
            public string FileName;
            public byte[] Data;
            public byte[] Hash;
            public bool Register;
            public bool BackedUp;

            public FileInfo(Guid guid, string fileName, byte[] hash, bool register) {
                Guid = guid;
                FileName = fileName;
                Hash = hash;
                Data = null;
                Register = register;
            }
        }

        /// <summary>
        /// Phases run in order over one shared list: check, download, back up, extract, verify,
        /// register, clean up, launch. Each phase finishes for every file before the next begins.
        /// Failures before the backup only report; failures after it roll back.
        /// </summary>
        private void CheckAndUpdate() {
            if (abort)
                return;

            try {
                SetMessageAndValue("Initializing", 0);

                UpdaterWS.UpdaterAssembly[] updaterAssemblies;
                UpdaterWS.UpdaterService updaterService = new Renvizo.Updater.UpdaterWS.UpdaterService();
                try {
                    updaterService.PreAuthenticate = false;
                    updaterService.Credentials = CredentialCache.DefaultCredentials;

                    try {
                        updaterAssemblies = updaterService.GetUpdaterAssembliesExt(applicationGUID, DateTime.Now, bStaging);
                    } catch (Exception ex) {
                        // Service errors are shown in the label, and the return skips MyClose, so
                        // the form stays open with the message.
                        SetMessageAndValue(ex.Message, 0);
                        return;
                    }
                } catch (Exception ex) {
                    SetMessageAndValue(string.Format("Error trying to use service: {0}", ex.Message), 0);
                    return;
                }

                if (abort)
                    return;

                ArrayList fileNames = new ArrayList();
                
                int count = 1;
                foreach (UpdaterWS.UpdaterAssembly assembly in updaterAssemblies) {
                    if (abort)
                        return;
                    // Progress is the 1-based index over the total; the 3rd of 4 files gives
                    // 3*100/4 = 75.
                    SetMessageAndValue(string.Format("Checking {0}", assembly.FileName), (count++ * 100) / updaterAssemblies.Length);

                    string fileName = assembly.FileName;
                    string fileFullName = GetPath(assembly.Location, fileName);

                    Assembly thisExe = Assembly.GetExecutingAssembly();
                    // A running executable can't be overwritten, so the updater's own entry is
                    // written beside it with a ".new" suffix.
                    if (fileFullName.Replace("/", "\\").ToUpper() == thisExe.Location.Replace("/", "\\").ToUpper())
                        fileFullName += ".new";

                    // Queues a file when it is missing or its MD5 differs from the service's hash;
                    // matching files are skipped.
                    if (File.Exists(fileFullName) == false || IsEqual(GetHash(fileFullName), assembly.Hash) == false) {
                        fileNames.Add(new FileInfo(assembly.AssemblyVersionGuid, fileFullName, assembly.Hash, assembly.Register));
                    }
                }

                count = 1;
                SetMessageAndValue("Downloading files", 0);
                foreach (FileInfo fi in fileNames) {
                    if (abort)
                        return;

                    SetMessageAndValue("Downloading files", (count++ * 100) / fileNames.Count);
                    // Each file gets up to five attempts at the service URL, then five more after
                    // one host substring in the URL is replaced. Errors from individual attempts
                    // are discarded, and after ten failures a WebException ends the update before
                    // any file is touched.
                    string url = updaterService.GetAssemblyVersionUrl(fi.Guid);
                    int tries;
                    for( tries = 0; tries < 5; tries++ ) {
                        try {
                            fi.Data = new WebClient().DownloadData(url);
                            break;
                        } catch {
                        }
                    }

                    if( tries == 5 ) {
                        url = url.Replace("cdn.downloads.example", "downloads.example");
                        for( tries = 0; tries < 5; tries++ ) {
                            try {
                                fi.Data = new WebClient().DownloadData(url);
                                break;
                            } catch {
                            }
                        }
                        if( tries == 5 )
                            throw new WebException("Unable to download file. Please try again later");
                    }
                }

                // Files on disk change from here on, so the catch below restores backups.
                try {
                    count = 1;
                    SetMessageAndValue("Backing up files", 0);
                    foreach (FileInfo fi in fileNames) {
                        if (abort)
                            throw new OperationCanceledException();
                        SetMessageAndValue("Backing up files", (count++ * 100) / fileNames.Count);
                        // An existing original moves to .bak, replacing any earlier .bak. BackedUp
                        // is set even when no original existed, so a rollback deletes the newly
                        // written file.
                        if (File.Exists(fi.FileName)) {
                            if (File.Exists(fi.FileName + ".bak"))
                                File.Delete(fi.FileName + ".bak");
                            File.Move(fi.FileName, fi.FileName + ".bak");
                        }
                        fi.BackedUp = true;
                    }
                            
                    // One 100 KB buffer is reused for every file.
                    byte[] buffer = new byte[102400];
                    count = 1;
                    SetMessageAndValue("Extracting files", 0);
                    foreach (FileInfo fi in fileNames) {
                        if (abort)
                            throw new OperationCanceledException();

                        SetMessageAndValue("Extracting files", (count++ * 100) / fileNames.Count);

                        MemoryStream ms = new MemoryStream(fi.Data);
                        GZipInputStream gzip = new GZipInputStream(ms);
                        try {
                            // CreateNew throws if the path exists; the backup step has just moved
                            // originals away. Write errors are rethrown with the path and advice,
                            // and the rollback handles them.
                            using (Stream s = new FileStream(fi.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                                int res = 0;
                                while ((res = gzip.Read(buffer, 0, buffer.Length)) > 0) {
                                    s.Write(buffer, 0, res);
                                }
                            }
                        } catch (Exception e) {
                            throw new Exception(
                                string.Format("Unable to write to {0}\nError is {1}\nPlease make sure all programs are closed, including Internet Explorer and try again", fi.FileName, e.Message));
                        }
                        gzip.Close();
                    }

                    count = 1;
                    SetMessageAndValue("Verifying files", 0);
                    foreach (FileInfo fi in fileNames) {
                        if (abort)
                            throw new OperationCanceledException();
                        SetMessageAndValue("Verifying files", (count++ * 100) / fileNames.Count);
                        // Re-hashing the written file means truncated or corrupt data throws here
                        // and triggers the rollback.
                        byte[] hash = GetHash(fi.FileName);

                        if (IsEqual(hash, fi.Hash) == false) {
                            throw new Exception("Verification failed");
                        }
                    }

                    count = 1;
                    SetMessageAndValue("Registering files", 0);
                    foreach (FileInfo fi in fileNames) {
                        if (abort)
                            throw new OperationCanceledException();

                        SetMessageAndValue("Registering files", (count++ * 100) / fileNames.Count);
                        // regsvr32 runs silently first. A non-zero exit code falls back to
                        // registering the file as a .NET assembly with its code base; LoadFile
                        // throws on a non-managed file, which also rolls back.
                        if (fi.Register) {
                            Process p = new Process();
                            p.StartInfo.FileName = "regsvr32.exe";
                            p.StartInfo.Arguments = string.Format("/s \"{0}\"", fi.FileName);
                            p.Start();
                            p.WaitForExit();
                            if (p.ExitCode != 0) {
                                RegistrationServices registrationServices = new RegistrationServices();
                                bool success = registrationServices.RegisterAssembly(Assembly.LoadFile(fi.FileName),
                                    AssemblyRegistrationFlags.SetCodeBase);
                                if (success == false) {
                                    throw new Exception(string.Format("Registration of {0} failed", fi.FileName));
                                }
                            }
                        }
                    }

                    SetMessageAndValue("Cleaning Up", 0);
                    foreach (FileInfo fi in fileNames) {
                        // BackedUp is cleared before the .bak is deleted, so an error between here
                        // and launch won't try to restore a backup that no longer exists. The
                        // read-only bit is removed because File.Delete fails on read-only files,
                        // and delete errors are ignored.
                        fi.BackedUp = false;
                        try {
                            string tmp = fi.FileName + ".bak";
                            if (File.Exists(tmp)) {
                                FileAttributes attr = File.GetAttributes(tmp);
                                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
                                    attr &= ~FileAttributes.ReadOnly;
                                    File.SetAttributes(tmp, attr);
                                }
                                File.Delete(tmp);
                            }
                        } catch { }
                    }

                    SetMessageAndValue("Launching Program", 0);
                    new Mutex(false, applicationGUID.ToString());
                    Process p2 = new Process();

                    // exeName resolves against TargetDir, which is also the working directory.
                    p2.StartInfo.FileName = Path.Combine(TargetDir, exeName);
                    p2.StartInfo.WorkingDirectory = TargetDir;

                    // A cancel this late leaves the updated files in place but skips the launch.
                    if( abort )
                        return;
                    
                    p2.Start();
                } catch( Exception e ) {
                    // Rollback: each backed-up file's new copy is deleted and its .bak moved back.
                    // Errors are ignored per file so the rest still get restored, and the message
                    // is suppressed when the user cancelled.
                    foreach (FileInfo fi in fileNames) {
                        try {
                            if (fi.BackedUp == false)
                                continue;
                            if (File.Exists(fi.FileName))
                                File.Delete(fi.FileName);
                            if (File.Exists(fi.FileName + ".bak"))
                                File.Move(fi.FileName + ".bak", fi.FileName);
                        } catch { }
                    }
                    if (abort == false)
                        MessageBox.Show(e.Message, "Renvizo Updater");
                }

            } catch(Exception e) {
                // Catches errors outside the rollback region, such as a download that exhausted
                // its retries.
                MessageBox.Show(e.Message, "Renvizo Updater Error");
            }

            // Reached after success or a handled failure; the early returns above skip it.
            MyClose();
        }

        /// <summary>
        /// Returns null when PathRegistryKey is unset, the HKCU key is missing, or the named value
        /// doesn't exist.
        /// </summary>
        private object GetField(string Name) {
            object retval = null;
            if( pathRegistryKey == null )
                return retval;
            RegistryKey key = Registry.CurrentUser.OpenSubKey(pathRegistryKey);
            if( key != null ) {
                retval = key.GetValue(Name);
                key.Close();
            }

            return retval;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing && components != null ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(UpdateForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblMessage = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(8, 48);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(480, 23);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 0;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(408, 88);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblMessage
            // 
            this.lblMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lblMessage.Location = new System.Drawing.Point(8, 8);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(480, 23);
            this.lblMessage.TabIndex = 2;
            // 
            // UpdateForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(496, 126);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "UpdateForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Renvizo Updater";
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Sets abort and blocks the UI thread until the worker reaches its next check, which can
        /// take a whole download or regsvr32 run. The worker reaches the UI only through
        /// BeginInvoke, so it doesn't wait on this blocked thread.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e) {
            if (thread != null && thread.IsAlive) {
                abort = true;
                thread.Join();
            }
            Close();
        }
    }
}
