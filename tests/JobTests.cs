/*
 * Each test runs WxdExeDownloadApp.exe with given arguments and an optional wxdbrowser.ini, with
 * both environment variables pointing at a PlatformHost on a free loopback port. Run returns the
 * temporary folder and the POST lines the host printed. Tests check those lines for the Notes and
 * Finish calls, then inspect files and the log left in the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WxdExeDownloadApp.Tests
{
    /// <summary>
    /// Runs WxdExeDownloadApp.exe under mono in a new empty folder against the stand-ins in stubs/,
    /// and reads what the platform stand-in recorded.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Four levels up from the test output folder is the folder holding src and stubs, which
        /// Mono resolves exe paths against.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Posted paths carry this prefix because WXD_REMOTE_API ends in /mall and the host echoes
        /// the full path.
        /// </summary>
        const string Api = "/mall/api/services/app/DistributionChannelsRecord/";

        static (string folder, List<string> posts) Run(string zipName, string ini, params string[] args)
        {
            // The "N" format gives 32 hex digits, so each run gets its own empty working folder.
            string folder = Path.Combine(Path.GetTempPath(), "wxdexe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            if (ini != null)
            {
                File.WriteAllText(Path.Combine(folder, "wxdbrowser.ini"), ini);
            }
            // Port 0 makes the OS pick a free port, and the listener stops at once so PlatformHost
            // can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            ProcessStartInfo hostInfo = Mono("stubs/PlatformHost/bin/Debug/net48/PlatformHost.exe", port.ToString(), Path.Combine(Root, "stubs/WxdBrowser/bin/Debug/net48/www"));
            hostInfo.RedirectStandardOutput = true;
            hostInfo.StandardOutputEncoding = Encoding.UTF8;
            using (Process host = Process.Start(hostInfo))
            {
                try
                {
                    // Waiting for the host's first line ensures it is listening before the app
                    // sends its first request.
                    Assert.StartsWith("listening", host.StandardOutput.ReadLine());
                    ProcessStartInfo appInfo = Mono("src/bin/Debug/net48/WxdExeDownloadApp.exe", args);
                    appInfo.WorkingDirectory = folder;
                    // zipName picks the file the host serves from www, and a name absent there
                    // gets a 404.
                    appInfo.EnvironmentVariables["WXD_DOWNLOAD_URL"] = "http://127.0.0.1:" + port + "/download/wxd/" + zipName;
                    appInfo.EnvironmentVariables["WXD_REMOTE_API"] = "http://127.0.0.1:" + port + "/mall";
                    using (Process app = Process.Start(appInfo))
                    {
                        // A run still going after 60 seconds fails the test.
                        Assert.True(app.WaitForExit(60000), "WxdExeDownloadApp did not end");
                    }
                }
                finally
                {
                    // The host loops forever, so it is killed here, even when an assertion failed.
                    host.Kill();
                }
                // Once the host is dead its output ends, so ReadToEnd returns every POST line not
                // yet read.
                string rest = host.StandardOutput.ReadToEnd();
                // Lines may end in CRLF, so the trailing '\r' is trimmed and empty entries are
                // dropped.
                return (folder, rest.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList());
            }
        }

        static ProcessStartInfo Mono(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces or "1001|1002"
            // reaches mono as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Root, exe) }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            // Setting LANG to C.UTF-8 gives mono UTF-8 text for the Chinese remarks and log lines.
            // MONO_IOMAP=all lets mono accept mixed-case and backslash paths.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return info;
        }

        static void AssertFinish(string post, int state, string remark)
        {
            // The batch number is 32 hex digits and the state is followed by a space, then the
            // body. The remark is matched anywhere in the line.
            Assert.Matches("^POST " + Regex.Escape(Api + "Finish?batchNumber=") + "[0-9a-f]{32}&state=" + state + " ", post);
            Assert.Contains(remark, post);
        }

        [Fact]
        public void Install_DownloadsUnpacksWritesIniAndStartsClient()
        {
            // For "ls" and "1001|1002", Notes carries channelsName=ls in the query and "1001,1002"
            // as its body.
            var run = Run("wxdbrowser_client.zip", null, "ls", "1001|1002");

            Assert.Equal(2, run.posts.Count);
            Match notes = Regex.Match(run.posts[0], "^POST " + Regex.Escape(Api + "Notes?batchNumber=") + "([0-9a-f]{32})&channelsName=ls 1001,1002$");
            Assert.True(notes.Success, run.posts[0]);
            AssertFinish(run.posts[1], 1, "所有操作已完成");
            // Both posts must share the batch number captured from the Notes line.
            Assert.Contains("batchNumber=" + notes.Groups[1].Value + "&", run.posts[1]);
            Assert.True(File.Exists(Path.Combine(run.folder, "wxdbrowser.exe")));
            Assert.True(File.Exists(Path.Combine(run.folder, "data/client.txt")));
            string ini = File.ReadAllText(Path.Combine(run.folder, "wxdbrowser.ini"));
            Assert.Contains("[WxdExe]", ini);
            Assert.Contains("FromWay=ls", ini);
            string started = Path.Combine(run.folder, "wxdbrowser_started.txt");
            // Polling for up to 100 × 200 ms = 20 s allows for the client starting after the app
            // has exited.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(File.Exists(started), "the wxdbrowser.exe stand-in did not start");
            string log = File.ReadAllText(Path.Combine(run.folder, "wxdexelog.txt"));
            foreach (string step in new[] { "3.下载完成", "4.解压完成！", "5. 首次写入成功！", "6.执行wxdbrowser.exe成功！" })
            {
                Assert.Contains(step, log);
            }
        }

        [Fact]
        public void NoArguments_FinishesWithMinusOneAndDownloadsNothing()
        {
            var run = Run("wxdbrowser_client.zip", null);

            AssertFinish(Assert.Single(run.posts), -1, "args无参数，程序将自动停止！");
            Assert.False(File.Exists(Path.Combine(run.folder, "wxdbrowser_client.zip")));
        }

        [Fact]
        public void ExistingIni_IsRepairedWhenItLacksTheSectionAndKeptWhenItHasIt()
        {
            // An ini without [WxdExe] has its Name value emptied and the section appended, and
            // nothing is downloaded.
            var repaired = Run("wxdbrowser_client.zip", "[Setting]\r\nName=老板助手分发\r\n", "trade");
            string ini = File.ReadAllText(Path.Combine(repaired.folder, "wxdbrowser.ini"));
            Assert.DoesNotContain("老板助手分发", ini);
            Assert.StartsWith("[Setting]\r\nName=\r\n", ini);
            Assert.Contains("\r\n[WxdExe]\r\nFromWay=trade\r\n", ini);
            AssertFinish(repaired.posts.Last(), 1, "修改完成");
            Assert.False(File.Exists(Path.Combine(repaired.folder, "wxdbrowser_client.zip")));

            string valid = "[WxdExe]\r\nFromWay=ls\r\n";
            // An ini that already has the section is left byte for byte.
            var kept = Run("wxdbrowser_client.zip", valid, "trade");
            Assert.Equal(valid, File.ReadAllText(Path.Combine(kept.folder, "wxdbrowser.ini")));
            AssertFinish(kept.posts.Last(), 1, "ini文件的内容正确！");
            Assert.False(File.Exists(Path.Combine(kept.folder, "wxdbrowser_client.zip")));
        }

        [Fact]
        public void DownloadFails_FinishesWithMinusOneAndTheError()
        {
            // missing.zip is absent from www, so the download gets a 404, which shows up in the
            // Finish remark.
            var run = Run("missing.zip", null, "ls");

            AssertFinish(run.posts.Last(), -1, "出现未知错误");
            Assert.Contains("404", run.posts.Last());
        }
    }
}
