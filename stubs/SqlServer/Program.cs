// SQL Server 替身(stand-in)，仅供测试与示例使用：命令行入口。
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        /// <summary>
        /// 参数：端口 [SQLite文件(默认临时目录中的新文件)]
        /// </summary>
        private static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string file = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "sqlserver-stand-in-" + Guid.NewGuid().ToString("N") + ".db");
            new TdsServer(file).Start(port);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1,{0} (SQLite file {1})", port, file);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
