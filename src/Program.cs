/*
 * Turns the current user's Internet Settings proxy on or off from the command line: a first
 * argument of 1 with an address and port opens it, and any other value closes it. Opening writes
 * ProxyEnable and ProxyServer, asks WinInet to pick up the change, and reads the values back into
 * thisIP. If they don't match, it turns off further WinInet calls and writes the values again.
 * Both paths then rewrite each binary blob under Connections, except the two named ones, and
 * notify WinInet once more.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SetProxy
{
    class Program
    {
        /// <summary>
        /// Set only by ReadIEProxy, to the address part of ProxyServer, or to empty when the proxy
        /// is off, the value can't be split, or reading fails; OpenIEProxy compares it with the
        /// address it just wrote.
        /// </summary>
        private static String thisIP = "";
        /// <summary>
        /// Starts true and is cleared only by OpenIEProxy when the read-back check fails; once
        /// false, UseInternetSetOption does nothing for the rest of the run.
        /// </summary>
        private static Boolean CanUseInternetSetOption = true;
        [DllImport("wininet", EntryPoint = "InternetSetOption", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]

        public static extern Boolean InternetSetOption(Int32 hInternet, Int32 dwOption, IntPtr lpBuffer, Int32 dwBufferLength);
        private static void UseInternetSetOption()
        {
            if (CanUseInternetSetOption)
            {
                // Both calls pass a null handle and no buffer, so only the option code differs;
                // their results are ignored.
                InternetSetOption(0, 39, IntPtr.Zero, 0);
                InternetSetOption(0, 37, IntPtr.Zero, 0);
            }
        }

        /// <summary>
        /// The caller's byte cast keeps only the low byte: for '1' (49), 49 - 65536 is -65487,
        /// whose low byte is again 49, so characters below 256 come through unchanged.
        /// </summary>
        public static int Asc(string s)
        {
            return Convert.ToInt32(s[0]) - 65536;
        }

        private static void OpenIEProxy(String ip, String port)
        {
            try
            {
                String ip_port = ip + ":" + port;

                RegistryKey registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                registry.SetValue("ProxyEnable", 1);
                registry.SetValue("ProxyServer", ip_port, RegistryValueKind.String);
                registry.Close();
                // Called before the read-back, so the check below sees the settings after WinInet
                // has been told of the change.
                UseInternetSetOption();

                //如果WinInet组件可用
                if (CanUseInternetSetOption)
                {
                    //读取注册表中的代理信息
                    ReadIEProxy();

                    //判断当前代理是否等于刚更改的代理
                    if (thisIP != ip)
                    {
                        // Clearing the flag here also makes the notification at the end of this
                        // method a no-op.
                        CanUseInternetSetOption = false;   //WinInet组件不可用
                        //尝试用更改注册表的方式设置代理
                        registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                        registry.SetValue("ProxyEnable", 1);
                        registry.SetValue("ProxyServer", ip_port, RegistryValueKind.String);
                        registry.Close();
                    }
                }

                registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);

                String[] valName = registry.GetValueNames();   //获取Connections下的所有键名
                foreach (String keyName in valName)
                {
                    if (keyName != "DefaultConnectionSettings" && keyName != "SavedLegacySettings")
                    {
                        byte[] old_value = (byte[])registry.GetValue(keyName);

                        // In each connection blob, offset 8 holds the flags, offset 12 the proxy
                        // string length, and the proxy characters start at offset 16. new_value is
                        // resized to the new string, and what follows the old string is kept.
                        int old_length = BitConverter.ToInt32(old_value, 12);
                        byte[] new_value = new byte[old_value.Length - old_length + ip_port.Length];       //新的设置
                        Array.Copy(old_value, new_value, 16);
                        Array.Copy(old_value, 16 + old_length, new_value, 16 + ip_port.Length, old_value.Length - 16 - old_length);
                        new_value[8] = 3;                   //3 为直连或者代理
                        BitConverter.GetBytes(ip_port.Length).CopyTo(new_value, 12);   //长度
                        for (int i = 0; i < ip_port.Length; i++)
                        {
                            // One byte per character, which is why the length written at offset 12
                            // equals the string's character count.
                            new_value[16 + i] = (byte)Asc(ip_port.Substring(i, 1));
                        }

                        //写入注册表
                        registry.SetValue(keyName, new_value, RegistryValueKind.Binary);

                    }
                }
                registry.Close();
                UseInternetSetOption();
            }
            catch (Exception e)
            {
                // The message goes to stderr and the exit code is set, but Main still returns
                // normally.
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }

        public static void CloseIEProxy()
        {
            try
            {
                //关闭
                RegistryKey registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                registry.SetValue("ProxyEnable", 0);
                // Leaves ProxyServer as a lone separator rather than deleting it.
                registry.SetValue("ProxyServer", ":");
                registry.Close();


                registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);

                //获取Connections下的所有键名
                String[] valName = registry.GetValueNames();
                foreach (String keyName in valName)
                {
                    if (keyName != "DefaultConnectionSettings" && keyName != "SavedLegacySettings")
                    {
                        byte[] bytes = (byte[])registry.GetValue(keyName);
                        // Only the flags byte changes, and the stored proxy string stays in the
                        // blob; 1 replaces the 3 that OpenIEProxy writes.
                        bytes[8] = 1;
                        registry.SetValue(keyName, bytes, RegistryValueKind.Binary);
                    }
                }
                registry.Close();
                UseInternetSetOption();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }

        private static void ReadIEProxy()
        {
            try
            {
                RegistryKey registry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                // If ProxyEnable is missing, ToString throws, and the catch turns that into an
                // empty thisIP.
                if (registry.GetValue("ProxyEnable").ToString().Trim() == "1")
                {
                    String ip_port = registry.GetValue("ProxyServer").ToString().Trim();
                    //分离地址和端口
                    char[] sepaStr = { ':' };
                    String[] strs = ip_port.Split(sepaStr);

                    String ip = strs[0].Trim();
                    // A ProxyServer value without ':' has no second part, so this index throws and
                    // the catch clears thisIP.
                    String port = strs[1].Trim();
                    if (ip != "" && port != "")
                    {
                        thisIP = ip;
                    }
                    else
                    {
                        thisIP = "";
                    }
                }
                else
                {
                    thisIP = "";
                }
                registry.Close();

            }
            catch (Exception)
            {
                thisIP = "";
                return;
            }
        }

        static void Main(string[] args)
        {
            // args[0] must parse as an integer; only 1 opens the proxy, and then args[1] and
            // args[2] are also read.
            Int32 closeStatus = Int32.Parse(args[0].Trim());

            if (closeStatus == 1)
            {
                String ip = args[1].Trim();
                String port = args[2].Trim();
                OpenIEProxy(ip, port);
            }
            else
            {
                CloseIEProxy();
            }
        }
    }
}
