/*
 * Console entry point that shows the login window modally, passing the first argument as the
 * server address (empty when there is none) and the machine name. It then prints the window's four
 * result properties.
 */
using System;
using System.Windows;

namespace PDPSToolkit
{
    /// <summary>
    /// 程序入口：用命令行第一个参数作为订阅服务器地址打开微信扫码登录窗口，关闭后在控制台输出登录结果。
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF windows must run on a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new Application();
            string server = args.Length > 0 ? args[0] : "";
            var win = new LoginWindow(server, Environment.MachineName);
            win.ShowDialog();
            Console.WriteLine("Succeeded: " + win.Succeeded);
            Console.WriteLine("Nickname: " + win.Nickname);
            Console.WriteLine("Token: " + win.Token);
            Console.WriteLine("DeclinedPrivacy: " + win.DeclinedPrivacy);
        }
    }
}
