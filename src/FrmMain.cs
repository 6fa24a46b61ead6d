/*
 * Checks whether the POS executable beside this updater is older than the version a server web
 * service reports. Depending on the result, it either relaunches POS or downloads POSUpdate.zip,
 * stops the running POS processes, extracts the archive over the startup folder and starts POS
 * again. FrmMain_Load chooses the path on the UI thread, while UpdatePOS runs on a worker thread
 * and reports progress through ShowMessageProg, which marshals to the form. The server URL comes
 * either from the constructor argument, which forces an update, or from Application.xml. A
 * posVersion key in eShop4POS.ini records the version installed by the last update so a later
 * start can spot a mismatch.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Diagnostics;
using iShopFsPOS.DAL;
using POSUpdate.WebServicePosInfo;
using System.Xml;
using System.Runtime.InteropServices;

namespace POSUpdate
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Worker thread running UpdatePOS; it is a default foreground thread, so the process stays
        /// alive until the update finishes.
        /// </summary>
        private Thread _thread;
        private string _startPath = Application.StartupPath;
        private string _appTitle = "思迅eShop商业管理系统4";
        /// <summary>
        /// Passed to UnZipClass.UnZip as the archive password; it is left empty here.
        /// </summary>
        private string _zipPassword = string.Empty;
        /// <summary>
        /// Built once when the form is constructed, so the yyyyMMdd part is the date of
        /// construction even if the run crosses midnight.
        /// </summary>
        string _logFile = Application.StartupPath + "\\log\\POSStart" + DateTime.Today.ToString("yyyyMMdd") + ".txt";
        DbHelper _dbHelper = new DbHelper();
        private delegate void MyThreadMessageProg(string message, int value);
        private string _startName = "POS.net.exe";
        private string _transferName = "eShop4Transfer.exe";
        /// <summary>
        /// Given without .exe because Process.GetProcessesByName matches process names without
        /// their extension.
        /// </summary>
        private string _startProcessName = "POS.net";
        /// <summary>
        /// Empty means check-then-ask mode in FrmMain_Load; non-empty means update at once.
        /// UpdatePOS also uses it as the download base.
        /// </summary>
        private string _httpParentUrl = string.Empty;

        private string _initFile = Application.StartupPath + "\\eShop4POS.ini";
        /// <summary>
        /// Default for the posVersion INI lookup, so getting it back means the key is absent;
        /// UpdatePOS overwrites it with the newly installed version before saving.
        /// </summary>
        private string _initVersion = "20120101";

        /// <summary>
        /// Win32 INI writer behind SetLocalSysParam; it creates the file, section or key as needed.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string strSection, string strKey, string strVal, string strFilePath);

        /// <summary>
        /// Win32 INI reader; copies the value, or strDef when the key is missing, into retVal,
        /// limited to intSize characters including the terminator.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string strSection, string strKey, string strDef, StringBuilder retVal, int intSize, string strfilePath);
                       
        public FrmMain(string httpParentUrl)
        {
            InitializeComponent();
            // Only stored here; FrmMain_Load decides the mode from it.
            _httpParentUrl = httpParentUrl;
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            try
            {
                // No URL argument: read the server from Application.xml and compare versions
                // before offering an update.
                if (_httpParentUrl == string.Empty)
                {
                    string serverUrl = GetServerName();
                    if (serverUrl == string.Empty)
                    {
                        throw new Exception("获取网址失败！网址不能为空！注：登录网址时或下载POS.net会检测本网址参数！");
                    }

                    // A web-service failure here propagates to the catch below and ends in the
                    // failure dialog.
                    string serverV = GetServerVersion(serverUrl, _startName);

                    if (serverV == string.Empty)
                    {
                        throw new Exception("获取服务器最新版号失败！");
                    }

                    // The local version is the Comments field of POS.net.exe, which may be empty;
                    // CheckVersion then treats it as zero and reports no update.
                    string localV = GetProductVersion();

                    // Saved so UpdatePOS downloads from the same server that reported the version.
                    _httpParentUrl = serverUrl;

                    if (CheckVersion(serverV, localV))
                    {
                        if (MessageBox.Show("检测到有新版本程序[" + serverV + "]，是否更新？", _appTitle, MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            _thread = new Thread(new ThreadStart(UpdatePOS));
                            _thread.Start();
                        }
                        else
                        {
                            //启动程序
                            throw new Exception("启动POS机");
                        }
                    }
                    else
                    {
                        //检查上一次是否异常失败
                        string localVOld = GetLocalSysParam("pos", "posVersion", _initVersion, _initFile);

                        // An unchanged default means no earlier update wrote the key, so there is
                        // nothing to recover and POS starts.
                        if (localVOld.Equals(_initVersion))
                        {
                            //启动程序
                            throw new Exception("启动POS机");
                        }
                        else
                        {
                            // The last update recorded a version other than the server's, e.g. the
                            // INI holds 105 while the server reports 106, so the user is offered a
                            // retry.
                            if (serverV.Trim() != localVOld.Trim())
                            {
                                if (MessageBox.Show("检测到未成功升级的程序，是否更新？", _appTitle, MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                                {
                                    _thread = new Thread(new ThreadStart(UpdatePOS));
                                    _thread.Start();
                                }
                                else
                                {
                                    //启动程序
                                    throw new Exception("启动POS机");
                                }
                            }
                            else
                            {
                                //启动程序
                                throw new Exception("启动POS机");
                            }
                        }
                    }
                }
                else
                {
                    //关闭POS.net进行升级
                    Process[] myProcesses = Process.GetProcessesByName(_startProcessName);
                    // Kills the first match and re-queries until none is left, so instances
                    // started in the meantime are also stopped before files are replaced.
                    while (myProcesses.Length > 0)
                    {
                        myProcesses[0].Kill();
                        myProcesses[0].WaitForExit();
                        myProcesses[0].Close();
                        myProcesses = Process.GetProcessesByName(_startProcessName);
                    }

                    // Forced mode skips the version checks and the prompt.
                    _thread = new Thread(new ThreadStart(UpdatePOS));
                    _thread.Start();
                }
                 
            }
            catch (Exception ex)
            {
                // The launch marker is thrown only to leave the try block and reach one shared
                // exit path; any other message is a real failure.
                if (ex.Message.Equals("启动POS机"))
                {
                    try
                    {
                        // StartPOS kills any running POS, starts it again and exits the
                        // application; its errors are only logged.
                        StartPOS();
                    }
                    catch (Exception err)
                    {
                        WriteLog(err.Message);
                    }
                }
                else
                {
                    WriteLog(ex.Message);
                    MessageBox.Show("升级失败，请检查失败原因后再升级!", "思迅eShop门店销售系统 4");
                }
                // Reached at the end of every catch, including after POS has been started.
                Close();
                Application.Exit();
            }
        }
        /// <summary>
        /// 进度
        /// </summary>
        /// <param name="message"></param>
        /// <param name="value"></param>
        private void ShowMessageProg(string message, int value)
        {
            // UpdatePOS calls this from its worker thread; BeginInvoke queues the same call on the
            // UI thread without waiting, and this call returns at once.
            if (prbPercent.InvokeRequired)
            {
                MyThreadMessageProg myThreadProg = new MyThreadMessageProg(ShowMessageProg);
                this.BeginInvoke(myThreadProg, new object[] { message, value });
                return;
            }
            lblTips.Text = message;
            // The value must stay in the bar's default 0 to 100 range; callers pass 5, 50, 75 and
            // 100.
            prbPercent.Value = value;
        }
        /// <summary>
        /// 获取服务器上的版本号
        /// </summary>
        /// <returns></returns>
        private static string GetServerVersion(string serverUrl,string fileName)
        {
            PosService service = new PosService();
            try
            {
                // The path is appended with no separator, so serverUrl must end with '/'.
                service.Url = serverUrl + @"ProCode/Rtm/PosService.asmx";
                return service.GetPosVersion(fileName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs whether the call succeeds or throws.
                service.Dispose();
            }
        }

        private bool CheckVersion(string serverV, string localV)
        {
            // A null on either side means no update.
            if (serverV == null || localV == null)
            {
                return false;
            }
            // Strips V4/V3 so only digits remain, e.g. "V4106" becomes "106".
            serverV = serverV.Replace("V4", string.Empty).Replace("V3", string.Empty).Trim();
            localV = localV.Replace("V4", string.Empty).Replace("V3", string.Empty).Trim();
            // A zero or unparsable number on either side means no update; TryInt also yields 0 for
            // values beyond the int range.
            if (this.TryInt(serverV, 0) == 0 || this.TryInt(localV, 0) == 0)
            {
                return false;
            }
            // Only a strictly greater server number triggers an update: 106 against 105 is true,
            // while 105 against 106 or equal values are false.
            if (this.TryInt(serverV, 0) > this.TryInt(localV, 0))
            {
                return true;
            }
            return false;
        }

        private string GetServerName()
        {
            string str = "";
            // A missing file yields an empty string, which FrmMain_Load turns into a failure.
            if (File.Exists(_startPath + "\\Application.xml"))
            {
                XmlDocument document = new XmlDocument();
                // With no resolver, DTDs and external entities named in the file are not fetched.
                document.XmlResolver = null;
                document.Load(_startPath + "\\Application.xml");
                XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
                // The namespace manager is empty, so the path matches only unprefixed elements;
                // the file must contain this element.
                XmlNode node = document.SelectSingleNode("applicationConfig/ServerUrl", ns);
                str = node.InnerText;
            }

            return str;
        }

        /// <summary>
        /// 取版号
        /// </summary>
        /// <returns></returns>
        private string GetProductVersion()
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(_startPath + "\\" + _startName);
            return version.Comments;
        }

        /// <summary>
        /// 启动POS主程序
        /// </summary>
        private void StartPOS()
        {
            Process[] myProcesses = Process.GetProcessesByName(_startProcessName);
            // Both branches end by starting POS.net.exe. Any running copies are killed first, so
            // only one instance runs after the launch.
            if (myProcesses.Length == 0)
            {
                //启动POS主程序
                WriteLog("POS机启动...");
                Process.Start(_startPath + "\\" + _startName);
            }
            else
            {
                foreach (Process p in myProcesses)
                {
                    p.Kill();
                    p.WaitForExit();
                    p.Close();
                }
                WriteLog("POS机启动...");
                Process.Start(_startPath + "\\" + _startName);
            }
            // Ends the updater once POS has been launched, whether this runs on the UI thread or
            // the worker.
            Application.Exit();
        }

        /// <summary>
        /// 升级POS主程序
        /// </summary>
        private void UpdatePOS()
        {
            // Invoking this delegate runs ShowMessageProg on the worker thread, which forwards the
            // update to the UI thread.
            MyThreadMessageProg myThreadProg = new MyThreadMessageProg(ShowMessageProg);

            try
            {
                string pathPos = _startPath + "\\";

                string serverUrl = this._httpParentUrl;
                if (serverUrl == string.Empty)
                {
                    throw new Exception("获取网址失败！网址不能为空！注：登录网址时或下载POS.net会检测本网址参数！");
                }
                myThreadProg.Invoke("正在下载更新文件...", 5);
                // Saves POSUpdate.zip into the startup folder; a non-empty path means the whole
                // response body was written.
                string fileNamePath = DownloadFile(serverUrl, "POSUpdate.zip", myThreadProg, pathPos);
                if (!string.IsNullOrEmpty(fileNamePath))
                {
                    Thread.Sleep(500);
                    myThreadProg.Invoke("正在关闭主程序...", 50);

                    // POS and the transfer program are stopped so the archive can overwrite their
                    // files without hitting locks.
                    Process[] myProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_startName));
                    foreach (Process p in myProcesses)
                    {
                        p.Kill();
                        p.WaitForExit();
                        p.Close();
                    }
                    myProcesses = null;

                    myProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_transferName));
                    foreach (Process p in myProcesses)
                    {
                        p.Kill();
                        p.WaitForExit();
                        p.Close();
                    }

                    myProcesses = null;

                    Thread.Sleep(500);
                    myThreadProg.Invoke("正在解压更新文件及覆盖原有文件...", 75);
                    // Per-entry failures are logged inside UnZip, not thrown, so the steps below
                    // still run.
                    UnZipClass.UnZip(fileNamePath, pathPos, _zipPassword);

                    Thread.Sleep(500);
                    myThreadProg.Invoke("更新完成，正在启动主程序...", 100);

                    // Reads the version of the just-extracted POS.net.exe and stores it as [pos]
                    // posVersion; FrmMain_Load later compares this with the server version.
                    _initVersion = this.GetProductVersion();
                    SetLocalSysParam("pos", "posVersion", _initVersion, _initFile);

                    // Starts POS and exits the application from this worker thread.
                    StartPOS();
                }
            }
            catch (Exception ex)
            {
                // Any failure logs the message, shows the dialog and exits without starting POS.
                WriteLog(ex.Message);
                MessageBox.Show("升级失败，请检查失败原因后再升级!", "思迅eShop门店销售系统 4");
                Application.Exit();
            }
        }

        private string DownloadFile(string serverName, string fileName, MyThreadMessageProg showMsgProg, string pathPos)
        {
            string fileSavePath = "";
            HttpWebResponse response = null;
            Stream instream = null;
            Stream outstream = null;
            try
            {
                //服务器压缩文件路径
                string serverFilePath = serverName;

                //压缩文件下载后存放地址
                string strFilePath = pathPos;
                // Trimming avoids a double slash: a base ending in "/" becomes base +
                // "/POS/POSUpdate.zip".
                serverFilePath = serverFilePath.TrimEnd(new char[] { '/' });
                serverFilePath = serverFilePath + @"/POS/" + fileName;
                strFilePath = strFilePath + fileName;

                // FileMode.Create below overwrites an existing archive of the same name.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverFilePath);
                //打开请求
                response = (HttpWebResponse)request.GetResponse();

                //获取流信息
                instream = response.GetResponseStream();
                //创建本地文件写入流
                outstream = new FileStream(strFilePath, FileMode.Create);

                //已下载的字节数
                long _countBytes = 0;
                // 1 KB buffer; the loop stops when Read returns 0 at the end of the stream.
                byte[] b = new byte[1024];
                int k = instream.Read(b, 0, b.Length);

                long tempMsg = 0;
                // ContentLength is -1 when the server sends no length, and -1 / 1024 is 0 in
                // integer division, so the clamp is skipped and the total shows as 0KB.
                long tempTotal = response.ContentLength / 1024;

                while (k > 0)
                {
                    _countBytes += k;

                    Application.DoEvents();

                    //写入文件
                    outstream.Write(b, 0, k);
                    k = instream.Read(b, 0, b.Length);

                    // Counts whole kilobytes, e.g. after 5000 bytes of a 5000-byte body the text
                    // reads 4KB/4KB.
                    tempMsg = _countBytes / 1024;

                    if (tempTotal > 0 && tempMsg > tempTotal)
                    {
                        tempMsg = tempTotal;
                    }

                    // Only the text changes here; the bar stays at 5 until UpdatePOS moves it to
                    // 50.
                    showMsgProg.Invoke("正在下载更新文件[" + tempMsg + "KB/" + tempTotal + "KB]....", 5);
                }

                //关闭写入流
                outstream.Close();

                //关闭读取流
                instream.Close();

                // Set only after the loop ends, so an exception never returns a path.
                fileSavePath = strFilePath;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closing again after the explicit closes is harmless for these streams, and it
                // covers the exception path.
                if (outstream != null)
                {
                    outstream.Close();
                }
                if (instream != null)
                {
                    instream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
            return fileSavePath;
        }

        /// <summary>
        /// 日志
        /// </summary>
        /// <param name="message"></param>
        private void WriteLog(string message)
        {
            try
            {
                // Appends in GB2312. StreamWriter does not create directories, so the log folder
                // must already exist; any error is swallowed so logging never stops the caller.
                using (StreamWriter sw = new StreamWriter(_logFile, true, Encoding.GetEncoding("GB2312")))
                {
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + message);
                    sw.Close();
                }
            }
            catch
            {
            }
        }

        public int TryInt(object obj, int decInt)
        {
            int _int = 0;
            // DBNull, null, an empty string or text int.TryParse rejects all return decInt.
            if (object.Equals(obj, DBNull.Value) || obj == null || object.Equals(obj, string.Empty))
            {
                return decInt;
            }
            return int.TryParse(obj.ToString(), out _int) ? _int : decInt;
        }


        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public string Encrypt(string source)
        {
            // Reverses the string, then shifts char i by (length - i - 3) * 2; e.g. "abc" becomes
            // "cba", offsets 0, -2, -4 give "c`]".
            if (source.Length == 0)
            {
                return "";
            }

            char[] chr = source.ToCharArray();
            // Swaps only while i is in the first half, so the middle char of an odd-length string
            // stays in place.
            for (int i = 0; i < chr.Length; ++i)
            {
                if (i <= chr.Length / 2 - 1)
                {
                    char ch = chr[i];
                    chr[i] = chr[chr.Length - 1 - i];
                    chr[chr.Length - 1 - i] = ch;
                }
            }
            StringBuilder returnStr = new StringBuilder();
            for (int i = 0; i < chr.Length; ++i)
            {
                // A resulting code below 0 makes Convert.ToChar throw OverflowException, e.g. a
                // char under code 4 at the last position of a three-char string.
                char t = Convert.ToChar(Convert.ToInt32(chr[i]) + (chr.Length - (i + 1) - 2) * 2);
                returnStr.Append(t);
            }

            return returnStr.ToString();
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public string Decrypt(string source)
        {
            // Undoes Encrypt by subtracting the same per-position offsets and then reversing:
            // "c`]" gives "cba", then "abc".
            if (source.Length == 0)
            {
                return "";
            }

            char[] sourceChar = source.ToCharArray();
            int len = sourceChar.Length;
            StringBuilder returnStr = new StringBuilder();

            for (int i = 0; i < len; ++i)
            {
                char ch = Convert.ToChar(Convert.ToInt32(sourceChar[i]) - (len - (i + 1) - 2) * 2);
                returnStr.Append(ch);
            }
            sourceChar = returnStr.ToString().ToCharArray();
            for (int i = 0; i < sourceChar.Length; ++i)
            {
                if (i <= sourceChar.Length / 2 - 1)
                {
                    char temp = sourceChar[i];
                    sourceChar[i] = sourceChar[sourceChar.Length - 1 - i];
                    sourceChar[sourceChar.Length - 1 - i] = temp;
                }
            }

            return new string(sourceChar);
        }

        /// <summary>
        /// Writes value under [section] key in the INI file at filePath; UpdatePOS uses it for
        /// posVersion.
        /// </summary>
        public static long SetLocalSysParam(string section, string key, string value, string filePath)
        {
            return WritePrivateProfileString(section, key, value, filePath);
        }

        public static string GetLocalSysParam(string section, string key, string def, string filePath)
        {
            // Values longer than 254 characters are cut to fit the 255-character buffer.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(section, key, def, temp, 255, filePath);
            return temp.ToString();
        }
    }
}
