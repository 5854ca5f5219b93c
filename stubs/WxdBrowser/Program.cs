// Stand-in for the wxdbrowser client that wxdbrowser_client.zip holds: when started, it appends a line to
// wxdbrowser_started.txt in its working folder, so a run shows that WxdExeDownloadApp started it.
using System;
using System.IO;

namespace WxdBrowser
{
    class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(Directory.GetCurrentDirectory(), "wxdbrowser_started.txt"), "started" + Environment.NewLine);
        }
    }
}
