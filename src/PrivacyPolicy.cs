/*
 * Puts a one-time privacy consent in front of the QR login. EnsureConsent returns true at once if
 * a marker file exists under the user's local application data folder. Otherwise it asks with a
 * Yes/No message box, and on Yes it writes the current local time into that file. Only whether the
 * file exists is ever checked, never what it contains.
 */
using System;
using System.IO;
using System.Windows;

namespace PDPSToolkit
{
    /// <summary>
    /// 隐私条款确认：首次登录前询问用户是否同意，同意后记录在 %LocalAppData%\PDPSToolkit 下，以后不再询问。
    /// </summary>
    public static class PrivacyPolicy
    {
        private static string ConsentFile
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "PDPSToolkit", "privacy_consent");
            }
        }

        /// <summary>
        /// 已同意过返回 true；否则弹窗询问，同意返回 true 并记录，不同意或直接关闭返回 false。
        /// </summary>
        public static bool EnsureConsent(Window owner)
        {
            try
            {
                // An exception while checking is swallowed, so the code falls through to asking
                // again and login is never blocked.
                if (File.Exists(ConsentFile)) return true;
            }
            catch { }

            var answer = MessageBox.Show(owner,
                "使用微信扫码登录时，您的微信账号标识和昵称将发送到订阅服务器，用于把订阅绑定到该微信账号。\n\n是否同意并继续登录？",
                "隐私条款", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return false;

            try
            {
                // Creates the PDPSToolkit folder on first run so WriteAllText has a directory to
                // write into. It does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(ConsentFile)!);
                File.WriteAllText(ConsentFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { /* 记录失败只会下次再问一次，不能因此挡住登录 */ }
            return true;
        }
    }
}
