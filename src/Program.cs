/*
 * Downloads a zip archive from a configurable address, extracts it into the current directory,
 * records the distribution channel in wxdbrowser.ini and starts wxdbrowser.exe minimized,
 * reporting to a remote platform at the start and at the end. Main runs these steps in order. It
 * first posts a start notice through RemoteNotes, and it stops early whenever IsWxdbrowser finds
 * an existing ini. In its finally block it tries to post the final status and remark through
 * RemoteFinish. LogerHelper keeps one shared FileStream and StreamWriter for the whole run, which
 * Main closes last, and ZipUtility streams each archive entry to disk under the target folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using System.Net;
using System.Text;
using System.Net.Http;

namespace WxdExeDownloadApp
{
    /// <summary>
    /// 用于记录Log日志的类
    /// </summary>
    public static class LogerHelper
    {
        /// <summary>
        /// Shared log stream, created lazily by the first WriteLog call and closed only in Main's
        /// finally block.
        /// </summary>
        public static FileStream Fs { get; set; }

        public static StreamWriter Sw { get; set; }

        /// <summary>
        /// Any exception is swallowed, so logging can never interrupt the caller. The StreamWriter
        /// buffers its output, so entries reach the disk only when Main flushes it at the end.
        /// </summary>
        public static void WriteLog(string text)
        {
            try
            {
                string logpath = Directory.GetCurrentDirectory() + "\\wxdexelog.txt";
                if (Fs == null)
                {
                    // OpenOrCreate keeps earlier log content; moving Position to Length makes each
                    // run append instead of overwriting from the start.
                    Fs = new FileStream(logpath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    Fs.Position = Fs.Length;
                }
                // The writer is built once over the shared stream and reused for every later
                // entry.
                if (Fs != null && Sw == null)
                {
                    Sw = new StreamWriter(Fs);
                }
                Sw.WriteLine("-------------------------------------------------------");
                Sw.WriteLine("[" + DateTime.Now.ToString() + "] : " + text);
                Sw.WriteLine("-------------------------------------------------------");


            }
            catch (Exception) { }
        }
    }


    class Program
    {
        static void Main(string[] args)
        {
            // The environment variables WXD_DOWNLOAD_URL and WXD_REMOTE_API override the built-in
            // defaults.
            string WxdbrowserUrl = Environment.GetEnvironmentVariable("WXD_DOWNLOAD_URL") ?? "http://files.example/download/wxd/wxdbrowser_client.zip";
            string remoteBaseApi = Environment.GetEnvironmentVariable("WXD_REMOTE_API") ?? "https://platform.example/mall";

            string inipath = "wxdbrowser.ini";//ini文件路径
            string exePath = "wxdbrowser.exe";//可执行文件路径
            //下载目录: fileDir + filename
            string saveFilePath = Directory.GetCurrentDirectory() + "\\" + Path.GetFileName(WxdbrowserUrl);
            string wxdbrowserIniPath = Directory.GetCurrentDirectory() + "\\" + inipath; //wxdbrowser浏览器的ini文件
            // The "N" format gives 32 hex digits without hyphens; this one value links the Notes
            // call and the Finish call of the same run.
            string batchNumber = Guid.NewGuid().ToString("N");//批次编号
            string channelsName = "";//从api.php传过来的渠道名称，例如ls=“零售店铺分发”，wxd=""，trade="交易市场分发"
            string lockNumber = "";//参数
            StringBuilder remark = new StringBuilder();
            // Becomes -1 on failure or early stop, 1 on full success, or the code returned by
            // IsWxdbrowser; it is sent to RemoteFinish as state.
            int status = 0;


            try
            {
                LogerHelper.WriteLog("开始进入下载程序！");
                LogerHelper.WriteLog(string.Format("下载地址为:{0},api接口为：{1},,传入参数：agrs:{2}", WxdbrowserUrl, remoteBaseApi, string.Join(" ", args)));
                //从参数表中获取渠道名称


                if (args.Length == 0)
                {
                    // Returning inside the try still runs the finally block, so the platform still
                    // receives state -1 with this remark.
                    status = -1;
                    remark.Clear().Append("args无参数，程序将自动停止！");
                    return;
                }

                if (args.Length != 0)
                {
                    // args[0] is the channel name and args[1] is an optional lock number; extra
                    // arguments are ignored.
                    channelsName = args[0];
                    if (args.Length > 1)
                    {
                        lockNumber = args[1];
                    }
                }


                RemoteNotes(remoteBaseApi, batchNumber, channelsName, lockNumber);//first 监控程序启动

                LogerHelper.WriteLog(string.Format("2.检查wxdbrowser.ini,是否存在,地址是:{0}，是否存在{1}", wxdbrowserIniPath, File.Exists(wxdbrowserIniPath)));
                if (File.Exists(wxdbrowserIniPath))
                {
                    // IsWxdbrowser returns 1 when the ini is already correct or was repaired, and
                    // -1 on error, so both end the run here without a download. For example, an
                    // ini that already contains "[WxdExe]" yields status 1. Only a 0 result, which
                    // comes when the file is gone by the time IsWxdbrowser checks, lets the
                    // download continue.
                    status = -1;
                    var res = IsWxdbrowser(wxdbrowserIniPath, channelsName);
                    if (res.Item1 != 0)//中途异常退出
                    {
                        status = res.Item1;
                        remark.Clear().Append(res.Item2);
                        return;
                    }
                }



                LogerHelper.WriteLog("3.开始下载远程压缩包,地址是:" + WxdbrowserUrl);
                remark.Clear().Append("开始下载！");
                //下载压缩包
                using (var client = new WebClient())
                {
                    // Exceptions from the download go to the catch below, and the remark then
                    // still reads "开始下载！".
                    client.DownloadFile(WxdbrowserUrl, saveFilePath);
                }
                remark.Clear().Append("下载完成！");
                LogerHelper.WriteLog("3.下载完成");

                LogerHelper.WriteLog("4.开始解压！");
                remark.Clear().Append("开始解压！");
                //解压
                //---SharpZiplib新方法：ICSharpCode.SharpZipLib.dll
                ZipUtility zipUtility = new ZipUtility();
                // Extracts into the working directory, next to the downloaded archive and the ini
                // file.
                zipUtility.UnZip(saveFilePath, Directory.GetCurrentDirectory());//SharpZipLib是适用于.net的压缩、解压缩开源库
                remark.Clear().Append("解压完成！");
                LogerHelper.WriteLog("4.解压完成！");


                if (args.Length != 0)
                {
                    remark.Clear().Append("开始记录分发参数，到wxdbrowser.ini文件中。参数为：channelsName :" + channelsName + ",lockNumber" + lockNumber);
                    
                }

                LogerHelper.WriteLog("5.开始进行ini文件的首次写入！");
                // Reached only when no ini existed, so the file gets a minimal [WxdExe] section
                // holding the channel name as FromWay.
                using (FileStream fsini = new FileStream(wxdbrowserIniPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    using (StreamWriter swini = new StreamWriter(fsini))
                    {
                        swini.WriteLine("[WxdExe]");
                        swini.WriteLine("FromWay="+channelsName);

                    }
                }
                LogerHelper.WriteLog("5. 首次写入成功！");

                LogerHelper.WriteLog("6.开始执行" + exePath + "！");
                remark.Clear().Append("开始执行" + exePath + "！");
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName =
                Directory.GetCurrentDirectory() + "\\" + exePath;
                startInfo.Arguments = "";
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
                // Process.Start does not wait for the browser to exit, so success is recorded as
                // soon as the process is launched.
                System.Diagnostics.Process.Start(startInfo);
                remark.Clear().Append("执行" + exePath + "程序成功！");
                LogerHelper.WriteLog("6.执行" + exePath + "成功！");


                LogerHelper.WriteLog("所有操作已完成，退出本程序！");
                status = 1;
                remark.Clear().Append("所有操作已完成，退出本程序！");
            }
            catch (Exception e)
            {
                status = -1;
                // Append rather than Clear keeps the last step's remark, so the platform sees
                // which step failed, e.g. "开始解压！" followed by the error message.
                remark.Append("出现未知错误，追加错误原因：" + e.Message);
            }
            finally
            {
                try
                {
                    // Wrapped separately so a failing network call still lets the log be flushed
                    // and closed below.
                    RemoteFinish(remoteBaseApi, batchNumber, status, remark.ToString());//last 所有程序执行完毕，向平台返回 拱应用商店wxdex分发程序调用wxdex.exe完成
                }
                catch (Exception) { }
                // The flush here is where all buffered log entries of the run are written to the
                // file.
                if (LogerHelper.Sw != null)
                {
                    LogerHelper.Sw.Flush();
                    LogerHelper.Sw.Close();
                }
                if (LogerHelper.Fs != null) { LogerHelper.Fs.Close(); }
            }

        }


        /// <summary>
        /// 是否是合法的wxdbrowser.ini，不是则修复，表示拱应用商店分发程序的获取
        /// </summary>
        /// <param name="wxdbrowserIniPath"></param>
        public static Tuple<int, StringBuilder> IsWxdbrowser(string wxdbrowserIniPath, string channelsName)
        {
            // Returns a code and a remark. The code is 1 if the ini already contains "WxdExe" or
            // "FromWay", or once the section has been appended. It is -1 on any exception and 0 if
            // the file does not exist. Either keyword alone counts as correct.
            LogerHelper.WriteLog("判断是否需要修改ini文件，方法：IsWxdbrowser，channelsName:" + channelsName + ",wxdbrowserUrl:" + wxdbrowserIniPath);
            StringBuilder remark = new StringBuilder();

            bool bopenSaveInfo = false;
            string ini_text = "";
            try
            {
                if (File.Exists(wxdbrowserIniPath))
                {
                    remark.Clear().Append("地址：wxdbrowserUrl文件ini存在！");
                    LogerHelper.WriteLog("ini文件存在！");
                    using (FileStream fsini = new FileStream(wxdbrowserIniPath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        // Reading and rewriting both use Encoding.Default, so the existing text
                        // keeps the same encoding.
                        using (StreamReader sr = new StreamReader(fsini, Encoding.Default))
                        {
                            string textToRemove = "老板助手分发";
                            ini_text = sr.ReadToEnd();

                            LogerHelper.WriteLog("ini文件内容变更前内容为：" + ini_text);
                            if (!ini_text.Contains("WxdExe") && !ini_text.Contains("FromWay"))
                            {
                                // For example, a file "a=1" with channel "ls" becomes "a=1"
                                // followed by "\r\n[WxdExe]\r\nFromWay=ls\r\n", after the fixed
                                // text has been removed wherever it appears.
                                ini_text = ini_text.Replace(textToRemove, "");  //首先替换掉文件中的特定字符
                                string newChannelText = "\r\n[WxdExe]\r\nFromWay=" + channelsName + "\r\n";
                                ini_text += newChannelText;//增加字符的写入

                                // The reader and its stream are released before the file is
                                // reopened for writing below.
                                sr.Close();
                                bopenSaveInfo = true;//标示就是重新修正
                            }
                            else
                            {
                                remark.Clear().Append("ini文件的内容正确！");
                                return Tuple.Create(1, remark);
                            }

                        }
                    }
                    LogerHelper.WriteLog("ini文件内容变更后的内容为：" + ini_text);

                    //文件内容进行了变更
                    if (bopenSaveInfo)
                    {
                        // FileMode.Create truncates the file, so the whole modified text replaces
                        // the old content.
                        using (FileStream fsini = new FileStream(wxdbrowserIniPath, FileMode.Create, FileAccess.ReadWrite))
                        {
                            using (StreamWriter swini = new StreamWriter(fsini, Encoding.Default))
                            {
                                swini.WriteLine(ini_text);
                                swini.Close();
                            }
                        }
                    }

                    //其他情况，都表示已经重新修复了ini文件
                    remark.Clear().Append("地址：wxdbrowserUrl文件存在，" + (bopenSaveInfo ? "修改完成" : "无需修改"));
                    return Tuple.Create(1, remark);
                }


            }
            catch (Exception e)
            {
                remark.Clear().Append(string.Format("修复ini文件的时候报错，bopenSaveInfo：{0},错误信息如下：{1}", bopenSaveInfo, e.Message));
                return Tuple.Create(-1, remark);
            }
         
            //表示地址：wxdbrowserIniPath文件不存在
            remark.Clear().Append("地址：wxdbrowserUrl文件不存在，但是有下载记录！");
            // Reached only when the file was not found at the check above.
            return Tuple.Create(0, remark);
        }

        /// <summary>
        /// 最开始，调用平台接口，告诉平台已经启动（只修改软件分发安装状态：random_wxdex_status=0、installWxdStatus=2 启动微信登滩拱安装程序）
        /// </summary>
        /// <param name="api"></param>
        /// <param name="batchNumber"></param>
        /// <param name="channelsName"></param>
        public static void RemoteNotes(string api, string batchNumber, string channelsName, string lockNumber)
        {
            // Posts to the Notes endpoint with batchNumber and channelsName concatenated into the
            // query string as given. Blocking on .Result means a network error propagates to
            // Main's catch.
            LogerHelper.WriteLog("初次请求调用远程服务接口RemoteNotes，api:" + api + ",batchNumber:" + batchNumber + ",channelsName:" + channelsName + ",lockNumber:" + lockNumber);
            //first 监控程序启动
            HttpClient client = new HttpClient();
            string url = api + "/api/services/app/DistributionChannelsRecord/Notes";
            url += "?batchNumber=" + batchNumber + "&channelsName=" + channelsName;
            if (lockNumber != null)
            {
                // For example, a lock number "A|B" is sent as the body "A,B".
                var lockNumbers = lockNumber.Replace('|', ',');//传入的分隔符不规范，这里需要先替换
                HttpResponseMessage result = client.PostAsync(url, new StringContent(lockNumbers)).Result;
                LogerHelper.WriteLog(string.Format("远程服务接口返回结果RemoteNotes,result信息:{0}", result));
            }
            else
            {
                HttpResponseMessage result = client.PostAsync(url, new StringContent("")).Result;
                LogerHelper.WriteLog(string.Format("远程服务接口返回结果RemoteNotes,result2信息:{0}", result));
            }


        }

        /// <summary>
        /// 最后，调用平台接口，告诉平台已经完成（只修改软件分发安装状态：random_wxdex_status=1|-1、installWxdStatus=3|-3 通知界面启动）
        /// </summary>
        /// <param name="api"></param>
        /// <param name="batchNumber"></param>
        /// <param name="state"></param>
        /// <param name="errorLogs"></param>
        public static void RemoteFinish(string api, string batchNumber, int state, string errorLogs)
        {
            // Posts the final state and batch number in the query string, with the remark text as
            // the request body; Main's finally block calls it once per run.
            LogerHelper.WriteLog(string.Format("最终，调用远程服务接口RemoteFinish，api:{0},batchNumber:{1},state:{2},errorLogs:{3}", api, batchNumber, state, errorLogs));
            //last 所有程序执行完毕，向平台返回 拱应用商店wxdex分发程序调用wxdex.exe完成
            HttpClient client = new HttpClient();
            string url = api + "/api/services/app/DistributionChannelsRecord/Finish";
            url += string.Format("?batchNumber={0}&state={1}", batchNumber, state);
            HttpResponseMessage result = client.PostAsync(url, new StringContent(errorLogs)).Result;
            LogerHelper.WriteLog(string.Format("最终，远程服务接口返回结果RemoteFinish,result:{0}", result));
        }
    }


    /// <summary>
    /// Extracts a zip archive entry by entry with SharpZipLib's ZipInputStream and returns the full
    /// paths of the files written.
    /// </summary>
    public class ZipUtility
    {
        /// <summary>
        /// 解压文件(SharpZipLib库)
        /// </summary>
        public List<string> UnZip(string zipfilepath, string unzippath)
        {
            List<string> unzippedFiles = new List<string>();

            // A trailing backslash is needed because entry names are appended directly to this
            // path; e.g. "C:\app" becomes "C:\app\".
            if (!unzippath.EndsWith("\\") && !unzippath.EndsWith(":\\"))
            {
                unzippath += "\\";
            }
            ZipInputStream s = new ZipInputStream(File.OpenRead(zipfilepath));
            ZipEntry entry;
            while ((entry = s.GetNextEntry()) != null)
            {
                // With the trailing backslash, GetDirectoryName yields the target folder itself,
                // which is created if it does not exist.
                var directory = Path.GetDirectoryName(unzippath);
                var fileName = Path.GetFileName(entry.Name);

                if (!String.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Skips directory entries, which have an empty file name, and entries whose
                // CompressedSize is 0.
                if (fileName != String.Empty && entry.CompressedSize != 0)
                {
                    // Rejects any entry that resolves outside the target folder, e.g. "..\x.exe";
                    // the exception ends the extraction and reaches Main's catch.
                    if (!Path.GetFullPath(unzippath + entry.Name).StartsWith(Path.GetFullPath(unzippath), StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("压缩包中的文件路径超出了解压目录：" + entry.Name);
                    }
                    directory = Path.GetDirectoryName(unzippath + entry.Name);
                    Directory.CreateDirectory(directory);
                    unzippedFiles.Add(unzippath + entry.Name);
                    FileStream fileStream = File.Create(unzippath + entry.Name);
                    int size = 2048;
                    byte[] data = new byte[2048];
                    while (true)
                    {
                        // Copies in 2048-byte chunks until Read returns 0 at the end of the
                        // current entry.
                        size = s.Read(data, 0, data.Length);
                        if (size > 0)
                        {
                            fileStream.Write(data, 0, size);
                        }
                        else
                        {
                            break;
                        }
                    }
                    fileStream.Close();
                }
            }
            s.Close();
            GC.Collect();
            return unzippedFiles;
        }
    }


}
