/*
 * Extracts a ZIP archive with SharpZipLib into one folder. Each entry's first path level is
 * dropped, POSUpdate.exe is skipped, and any entry that would land outside the target folder is
 * ignored. Entries are copied in 2 KB blocks. A failing entry is logged to the target folder's log
 * file and extraction goes on, while a failure to open or read the archive as a whole reaches the
 * caller.
 */
using System;
using System.IO; 
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace POSUpdate
{
    public class UnZipClass
    {
        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="FileToUnZip">要解压的文件</param>
        /// <param name="ZipedFolder">解压到指定的文件夹</param>
        /// <param name="Password">压缩密码</param>
        public static void UnZip(string FileToUnZip, string ZipedFolder, string Password)
        {
            // A missing archive returns silently without any log entry.
            if (!File.Exists(FileToUnZip))
            {
                return;
            }

            if (!Directory.Exists(ZipedFolder))
            {
                Directory.CreateDirectory(ZipedFolder);
            }
            
            ZipInputStream s = null;
            ZipEntry theEntry = null;
            string fileName;
            FileStream streamWriter = null;
            try
            {
                // The trailing separator makes the prefix check exact, so a target like C:\App
                // does not accept C:\App2\x.dll.
                string baseFolder = Path.GetFullPath(ZipedFolder);
                if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFolder += Path.DirectorySeparatorChar;
                }

                s = new ZipInputStream(File.OpenRead(FileToUnZip));
                s.Password = Password;

                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Per-entry try block, so one entry that can't be written is logged and the
                    // loop moves on.
                    try
                    {
                        if (theEntry.Name != string.Empty)
                        {

                            // Directory entries are skipped; files are written relative to the
                            // target folder itself.
                            if (theEntry.IsDirectory)
                            {
                                #region 目录
                                continue;
                                #endregion

                            }
                            if (theEntry.IsFile)
                            {
                                #region 过滤掉子目录的
                                //过滤掉子目录的
                                int indexOf = theEntry.Name.IndexOfAny(new char[] { '\\', '/' });
                                string name = theEntry.Name;
                                // Only the part up to the first separator is removed: "bin/x.dll"
                                // becomes "x.dll", but "a/b/c.dll" becomes "b/c.dll", which needs
                                // folder b to exist.
                                if (indexOf >= 0)
                                {
                                    name = theEntry.Name.Substring(indexOf + 1);
                                }
                                #endregion

                                #region 过滤POSU更新程序自身不覆盖

                                // This entry is never written, so the running updater executable
                                // is left in place.
                                if (name.Equals("POSUpdate.exe"))
                                {
                                    continue;
                                }

                                #endregion

                                #region

                                fileName = Path.GetFullPath(Path.Combine(ZipedFolder, name));
                                // Entries whose resolved path leaves the target folder, such as
                                // ones containing "..", are skipped.
                                if (!fileName.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                //设文件为可写可读
                                if (File.Exists(fileName))
                                {
                                    File.SetAttributes(fileName, System.IO.FileAttributes.Normal);
                                }

                                using (streamWriter = File.Create(fileName))
                                {
                                    int size = 2048;
                                    byte[] data = new byte[size];
                                    while (true)
                                    {
                                        // Read returns the decompressed bytes of the current entry
                                        // only, and 0 at its end.
                                        size = s.Read(data, 0, data.Length);
                                        if (size > 0)
                                        {
                                            streamWriter.Write(data, 0, size);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                #endregion

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged under the target folder's log directory, which must exist for the
                        // line to be written.
                        WriteLog(ex.Message, ZipedFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the caller receives a plain Exception.
                throw new Exception(ex.Message);
            }
            finally
            {
                if (streamWriter != null)
                {
                    streamWriter.Close();
                    streamWriter = null;
                }
                if (theEntry != null)
                {
                    theEntry = null;
                }
                if (s != null)
                {
                    s.Close();
                    s = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
        }

        /// <summary>
        /// 写升级日志
        /// </summary>
        /// <param name="message"></param>
        /// <param name="path"></param>
        private static void WriteLog(string message,string path)
        {
            string file =  path +"\\log\\POSStart" + DateTime.Today.ToString("yyyyMMdd") + ".txt";
            try
            {
                using (StreamWriter sw = new StreamWriter(file, true, Encoding.GetEncoding("GB2312")))
                {
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + message);
                    sw.Close();
                }
            }
            catch
            {
            }
        }

    }
}
