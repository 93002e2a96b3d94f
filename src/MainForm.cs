/*
 * Finds an installed game client, brings it up to the server's published version, or installs the
 * full client archive, and then launches the game. At startup, detection runs on a pool thread and
 * fills installDir, which enables the update and start buttons. The update path compares an
 * integer in version.txt with the local version.ini and then checks every file in the server's
 * list by SHA-256, fetching a per-file zip only when a file is missing or its hash differs. The
 * fresh-install path downloads and extracts the whole archive and then runs the same update.
 * Worker threads change controls only through Ui, and the busy flag allows only one update or
 * install at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace GarriTia
{
    // Self-contained installer/updater.
    //
    // What it does:
    //   1. find an existing Lineage 2 install (registry -> common folders -> drives)
    //   2. compare the live version.txt with the local version.ini
    //   3. download only the files whose sha256 changed (per-file zips on the server)
    //   4. update version.ini and launch the game against the game server
    public class MainForm : Form
    {
        /// <summary>
        /// Read from the app config, with a fallback. It must end in a slash, because "version.txt"
        /// is appended by plain concatenation and the zip URLs are resolved with it as a Uri base.
        /// </summary>
        static readonly string BASE_URL = System.Configuration.ConfigurationManager.AppSettings["BaseUrl"] ?? "https://dl.gameserver.example/update/";
        // Full client archive (~15GB).
        static readonly string FULL_CLIENT_URL = System.Configuration.ConfigurationManager.AppSettings["FullClientUrl"] ?? "https://dl.gameserver.example/L2_HF5_KR_Hunter.zip";
        /// <summary>
        /// Local name of the full archive inside installDir; DownloadFull uses an existing file of
        /// this name to resume.
        /// </summary>
        const string FULL_CLIENT_NAME = "L2_HF5_KR_Hunter.zip";
        /// <summary>
        /// Sent on every request the form makes.
        /// </summary>
        const string USER_AGENT = "GarriTia/1.0";

        Label lblTitle = new Label();
        Label lblStatus = new Label();
        Label lblPath = new Label();
        ProgressBar bar = new ProgressBar();
        Button btnAuto = new Button();
        Button btnPick = new Button();
        Button btnFresh = new Button();
        Button btnStart = new Button();
        TextBox txtPath = new TextBox();

        /// <summary>
        /// Empty means no folder is chosen yet. AutoDetect writes it on a pool thread, and
        /// PickFolder writes it on the UI thread.
        /// </summary>
        string installDir = "";
        /// <summary>
        /// Checked and set in the click handlers before a worker is queued, and cleared in the
        /// worker's finally block.
        /// </summary>
        bool busy = false;

        public MainForm()
        {
            Text = "번개 서버 설치";
            ClientSize = new Size(560, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(28, 30, 34);
            ForeColor = Color.White;

            lblTitle.Text = "번개 서버 (QUATALOR SERVER)";
            lblTitle.ForeColor = Color.White;
            lblTitle.Font = new Font("Malgun Gothic", 14, FontStyle.Bold);
            lblTitle.SetBounds(20, 18, 500, 30);
            Controls.Add(lblTitle);

            lblStatus.Text = "리니지2 설치 폴더를 찾는 중...";
            lblStatus.ForeColor = Color.Gainsboro;
            lblStatus.SetBounds(20, 55, 510, 24);
            Controls.Add(lblStatus);

            lblPath.Text = "설치 경로";
            lblPath.ForeColor = Color.Gray;
            lblPath.SetBounds(20, 95, 120, 22);
            Controls.Add(lblPath);

            txtPath.ReadOnly = true;
            txtPath.SetBounds(20, 118, 430, 24);
            Controls.Add(txtPath);

            btnPick.Text = "폴더 선택";
            btnPick.SetBounds(458, 117, 82, 26);
            btnPick.Click += delegate { PickFolder(); };
            Controls.Add(btnPick);

            bar.Minimum = 0; bar.Maximum = 100;
            bar.SetBounds(20, 155, 520, 20);
            Controls.Add(bar);

            btnAuto.Text = "자동 찾기 + 업데이트";
            // Stays disabled until a folder holding the client has been found or picked.
            btnAuto.Enabled = false;
            btnAuto.SetBounds(20, 195, 165, 36);
            btnAuto.Click += delegate { if (installDir.Length > 0) UpdateExisting(); };
            Controls.Add(btnAuto);

            btnFresh.Text = "새로 설치 (전체)";
            btnFresh.SetBounds(195, 195, 165, 36);
            btnFresh.Click += delegate { FreshInstall(); };
            Controls.Add(btnFresh);

            btnStart.Text = "게임 시작";
            btnStart.Enabled = false;
            btnStart.SetBounds(370, 195, 170, 36);
            btnStart.Click += delegate { StartGame(); };
            Controls.Add(btnStart);

            Label note = new Label();
            note.Text = "기존 리니지2가 설치되어 있으면 필요한 파일만 받습니다. 없으면 전체(약 15GB)를 받습니다.";
            note.ForeColor = Color.DimGray;
            note.Font = new Font("Malgun Gothic", 8f);
            note.SetBounds(20, 245, 520, 40);
            Controls.Add(note);

            // Detection runs off the UI thread so the window can paint while drives are probed.
            Shown += delegate(object s, EventArgs e) { ThreadPool.QueueUserWorkItem(delegate { AutoDetect(); }); };
        }

        /// <summary>
        /// BeginInvoke queues the delegate without waiting, so a worker never blocks on the UI
        /// thread. When called from the UI thread, the delegate runs at once.
        /// </summary>
        void Ui(Action a)
        {
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        void Status(string s)
        {
            Ui(delegate { lblStatus.Text = s; });
            Ui(delegate { bar.Value = Math.Min(bar.Maximum, bar.Value); });
        }

        void SetBar(int value, int max)
        {
            // Max(max, 1) keeps the maximum positive, and the value is clamped so ProgressBar
            // never sees a value above its maximum.
            Ui(delegate { bar.Maximum = Math.Max(max, 1); bar.Value = Math.Min(value, bar.Maximum); });
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the same form RunUpdate builds by lowercasing the
        /// hash from the file list.
        /// </summary>
        static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ---------- detection ----------

        List<string> CandidatePaths()
        {
            // Registry values come first, then fixed folder guesses. Entries may repeat or not
            // exist, because each is only tested later by IsClient.
            List<string> list = new List<string>();
            string[] keys = {
                @"SOFTWARE\NCSoft\Lineage2",
                @"SOFTWARE\WOW6432Node\NCSoft\Lineage2",
                @"SOFTWARE\NCSoft\Lineage2_Classic",
                @"SOFTWARE\WOW6432Node\NCSoft\Lineage2_Classic"
            };
            foreach (string k in keys)
            {
                // A missing or unreadable key is skipped, and the other keys are still tried.
                try
                {
                    using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(k))
                    {
                        if (rk == null) continue;
                        foreach (string v in new[] { "InstallPath", "Path", "Folder" })
                        {
                            object o = rk.GetValue(v);
                            if (o != null) list.Add(o.ToString());
                        }
                    }
                }
                catch { }
            }
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Roots that come back empty from GetFolderPath are skipped below.
            foreach (string root in new[] { pf86, pf, "C:\\", "D:\\", "E:\\" })
            {
                if (string.IsNullOrEmpty(root)) continue;
                foreach (string sub in new[] { "NCSoft\\Lineage2", "NCSoft\\Lineage2_Classic", "Lineage2", "리니지2", "L2", "Lineage2HF" })
                    list.Add(Path.Combine(root, sub));
            }
            return list;
        }

        static bool IsUnder(string baseDir, string path)
        {
            // Appending a separator stops a sibling from matching: with base "C:\L2", the path
            // "C:\L2x\a" fails, and GetFullPath turns "C:\L2\..\a" into "C:\a", which fails too.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsClient(string dir)
        {
            // A folder counts as a client only if system\l2.exe exists; bad path characters count
            // as no client.
            try { return File.Exists(Path.Combine(dir, "system\\l2.exe")); }
            catch { return false; }
        }

        /// <summary>
        /// WinForms, and the folder dialog in particular, need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Ask for TLS 1.2 | 1.3, falling back to TLS 1.2 alone.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
            // Requests go out without waiting for a 100-Continue reply first.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 16;

            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Runs on a pool thread, and the first folder that passes IsClient wins.
        /// </summary>
        void AutoDetect()
        {
            Status("리니지2 설치 폴더를 찾는 중...");
            foreach (string c in CandidatePaths())
            {
                if (string.IsNullOrEmpty(c)) continue;
                if (IsClient(c))
                {
                    // Set before the UI update is queued, so the update button's handler sees the
                    // path once it is enabled.
                    installDir = c;
                    Ui(delegate
                    {
                        txtPath.Text = c;
                        btnAuto.Enabled = true;
                        btnStart.Enabled = true;
                        lblStatus.Text = "기존 설치를 찾았습니다. 필요한 파일만 업데이트합니다.";
                    });
                    return;
                }
            }
            // as a last resort scan drive roots one level deep
            foreach (string root in Directory.GetLogicalDrives())
            {
                try
                {
                    // A drive that is not ready throws here, and the catch below moves on to the
                    // next drive.
                    foreach (string d in Directory.GetDirectories(root))
                    {
                        // Matching is on the lowercased folder name, so "Lineage2HF" matches
                        // through "lineage".
                        string n = Path.GetFileName(d).ToLower();
                        if (n.Contains("lineage") || n.Contains("리니지") || n == "l2")
                        {
                            if (IsClient(d))
                            {
                                installDir = d;
                                Ui(delegate
                                {
                                    txtPath.Text = d;
                                    btnAuto.Enabled = true;
                                    btnStart.Enabled = true;
                                    lblStatus.Text = "기존 설치를 찾았습니다.";
                                });
                                return;
                            }
                        }
                    }
                }
                catch { }
            }
            // Reached only when no candidate and no drive folder held the client.
            Ui(delegate
            {
                lblStatus.Text = "설치된 리니지2를 찾지 못했습니다. '폴더 선택' 또는 '새로 설치'를 눌러주세요.";
                btnAuto.Enabled = false;
            });
        }

        /// <summary>
        /// Runs on the UI thread. Any folder is accepted as the target of a fresh install, but
        /// update and start are enabled only if the client is already there.
        /// </summary>
        void PickFolder()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "리니지2가 설치된 폴더(또는 설치할 폴더)를 선택하세요";
                if (d.ShowDialog() != DialogResult.OK) return;
                installDir = d.SelectedPath;
                txtPath.Text = installDir;
                bool present = IsClient(installDir);
                btnAuto.Enabled = present;
                btnStart.Enabled = present;
                lblStatus.Text = present
                    ? "기존 설치 확인됨. 업데이트할 수 있습니다."
                    : "빈 폴더입니다. '새로 설치'로 전체 설치하세요.";
            }
        }

        // ---------- update ----------

        void UpdateExisting()
        {
            if (busy) return;
            busy = true;
            Ui(delegate { btnAuto.Enabled = btnFresh.Enabled = btnPick.Enabled = false; });
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Any failure, including a non-numeric version.txt, ends up in the status line.
                // The finally block re-enables every button, start included.
                try { RunUpdate(installDir); }
                catch (Exception e) { Status("업데이트 오류: " + e.Message); }
                finally { busy = false; Ui(delegate { btnAuto.Enabled = btnFresh.Enabled = btnPick.Enabled = true; btnStart.Enabled = true; }); }
            });
        }

        string Get(string url)
        {
            using (WebClient c = new WebClient())
            {
                c.Headers.Add("User-Agent", USER_AGENT);
                return c.DownloadString(url);
            }
        }

        /// <summary>
        /// The steps are: read the local version, fetch the remote version, fetch the file list,
        /// check each entry by hash, and fetch changed files as zips. Only then is version.ini
        /// rewritten.
        /// </summary>
        void RunUpdate(string dir)
        {
            // load local version
            int localv = 0;
            string verfile = Path.Combine(dir, "version.ini");
            if (File.Exists(verfile))
            {
                // version.ini is read as UTF-16. A missing or unparsable file leaves 0, so any
                // positive remote version starts an update.
                try { int.TryParse(File.ReadAllText(verfile, System.Text.Encoding.Unicode).Trim(), out localv); } catch { }
            }

            int remote = int.Parse(Get(BASE_URL + "version.txt").Trim());
            // An equal or newer local version skips the file list entirely.
            if (localv >= remote) { Status("이미 최신 상태입니다."); return; }

            Status("파일 목록 확인 중...");
            // Line endings are normalised so CRLF, CR and LF lists all split the same way, and
            // blank lines are dropped below.
            string txt = Get(BASE_URL + "filelist.txt").Replace("\r\n", "\n").Replace('\r', '\n');
            List<string> lines = new List<string>();
            foreach (string l in txt.Split('\n'))
            {
                if (l.Trim().Length > 0) lines.Add(l);
            }

            // Scratch folder inside the install folder, cleared of leftovers before each run.
            string tmp = Path.Combine(dir, "_quatalor_tmp");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);

            int total = lines.Count, done = 0, changed = 0, failed = 0;

            foreach (string raw in lines)
            {
                // Each line is "hash<TAB>relative path". Lines with fewer fields count toward
                // progress but are not checked.
                string[] f = raw.Split('\t');
                if (f.Length < 2) { done++; continue; }
                string want = f[0].Trim().ToLower();
                string rel = f[1].Trim().Replace('/', '\\');
                string dest = Path.Combine(dir, rel);
                // An entry such as "..\x.dll" resolves outside dir, so it is counted as failed and
                // never fetched.
                if (!IsUnder(dir, dest))
                {
                    failed++;
                    done++;
                    Status("실패: " + rel);
                    continue;
                }

                bool need = !File.Exists(dest);
                if (!need)
                {
                    // An unreadable file is fetched again rather than trusted.
                    try { need = Sha256(dest) != want; } catch { need = true; }
                }

                if (need)
                {
                    // For example, rel "system\l2.ini" becomes BASE_URL +
                    // "zips/system/l2.ini.zip".
                    string url = new Uri(new Uri(BASE_URL), "zips/" + rel.Replace('\\', '/') + ".zip").AbsoluteUri;
                    // Only the file name is used, which is enough because each temp zip is deleted
                    // before the next entry starts.
                    string zip = Path.Combine(tmp, Path.GetFileName(rel) + ".tmp");
                    Status("다운로드: " + rel);
                    try
                    {
                        using (WebClient c = new WebClient())
                        {
                            c.Headers.Add("User-Agent", USER_AGENT);
                            c.DownloadFile(url, zip);
                        }
                        string subdir = Path.GetDirectoryName(dest);
                        if (!Directory.Exists(subdir)) Directory.CreateDirectory(subdir);
                        // ExtractToDirectory with no overwrite flag throws if the target exists,
                        // so the old file goes first. The zip is extracted at dir, so its entry
                        // must carry the relative path.
                        if (File.Exists(dest)) File.Delete(dest);
                        ZipFile.ExtractToDirectory(zip, dir);
                        File.Delete(zip);
                        changed++;
                    }
                    catch (Exception ex)
                    {
                        // One bad file does not stop the loop, but it keeps version.ini unchanged.
                        failed++;
                        Status("실패: " + rel + " (" + ex.Message + ")");
                    }
                }
                done++;
                // Integer percent: 3 done of 8 gives 37.
                SetBar(done * 100 / Math.Max(total, 1), 100);
            }

            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            // Writing the version only after a clean run means the next run re-checks everything
            // if any file failed.
            if (failed == 0) File.WriteAllText(verfile, remote.ToString(), System.Text.Encoding.Unicode);

            SetBar(100, 100);
            Status("업데이트 완료 (" + changed + "개 갱신)");
        }

        // ---------- fresh install ----------

        void FreshInstall()
        {
            if (busy) return;
            // A folder must be chosen first, even an empty one.
            if (installDir.Length == 0)
            {
                MessageBox.Show("설치할 폴더를 먼저 선택하세요.", "번개 서버 설치");
                return;
            }
            busy = true;
            Ui(delegate { btnAuto.Enabled = btnFresh.Enabled = btnPick.Enabled = false; });
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Directory.CreateDirectory(installDir);
                    string zip = Path.Combine(installDir, FULL_CLIENT_NAME);
                    DownloadFull(zip);
                    Status("압축 해제 중... (시간이 걸립니다)");
                    // Each entry is checked against installDir before it is written. Folder
                    // entries have an empty Name and only create directories.
                    using (ZipArchive za = ZipFile.OpenRead(zip))
                        foreach (ZipArchiveEntry en in za.Entries)
                        {
                            string p = Path.Combine(installDir, en.FullName);
                            if (!IsUnder(installDir, p)) throw new IOException("압축 밖 경로: " + en.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(p));
                            if (en.Name.Length > 0) en.ExtractToFile(p, true);
                        }
                    // The archive is deleted only after a full extraction. If anything fails
                    // earlier, it stays on disk for DownloadFull to resume.
                    File.Delete(zip);
                    Status("설치 완료. 최신 파일 확인 중...");
                    // The archive may lag behind the server, so the normal update pass follows.
                    RunUpdate(installDir);
                    Ui(delegate { btnStart.Enabled = true; lblStatus.Text = "설치가 끝났습니다. 게임 시작을 누르세요."; });
                }
                catch (Exception ex)
                {
                    Status("설치 오류: " + ex.Message);
                }
                finally { busy = false; Ui(delegate { btnAuto.Enabled = btnFresh.Enabled = btnPick.Enabled = true; }); }
            });
        }

        /// <summary>
        /// Resumes from the size of an existing partial file by sending a Range request starting at
        /// that byte.
        /// </summary>
        void DownloadFull(string dest)
        {
            // resume support: skip / resume from existing partial file
            long offset = File.Exists(dest) ? new FileInfo(dest).Length : 0;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(FULL_CLIENT_URL);
            req.UserAgent = USER_AGENT;
            if (offset > 0) req.AddRange(offset);
            HttpWebResponse resp;
            // A 416 reply to a range starting at the file's end means nothing is left to fetch.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                ex.Response.Close();
                return; // the partial file is already whole
            }
            // Any reply other than 206 carries the whole body, so the file is truncated and
            // rewritten from the start.
            if (resp.StatusCode != HttpStatusCode.PartialContent) offset = 0; // the server sent the whole file again
            using (resp)
            using (FileStream fs = new FileStream(dest, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                // For example, with 100 MB on disk and a 206 reply of 50 MB, the total shown is
                // 150 MB.
                long total = resp.ContentLength + offset;
                byte[] buf = new byte[80 * 1024];
                long got = offset;
                int n;
                using (Stream rs = resp.GetResponseStream())
                {
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        got += n;
                        // Sizes shown are whole megabytes, from integer division.
                        Status("클라이언트 다운로드 " + (got / 1024 / 1024) + "MB / " + (total / 1024 / 1024) + "MB");
                        SetBar((int)(got * 100 / Math.Max(total, 1)), 100);
                    }
                }
            }
        }

        // ---------- launch ----------

        void StartGame()
        {
            // Uses the same marker file as IsClient and starts the game in its system folder.
            string exe = Path.Combine(installDir, "system\\l2.exe");
            if (!File.Exists(exe)) { MessageBox.Show("system\\l2.exe 를 찾을 수 없습니다."); return; }
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            // Passes the server host to the client through the IP= argument.
            psi.Arguments = "IP=l2.gameserver.example";
            psi.WorkingDirectory = Path.Combine(installDir, "system");
            psi.UseShellExecute = true;
            Process.Start(psi);
            // Closing the form makes Application.Run return, so the launcher exits once the game
            // has started.
            Close();
        }
    }
}
