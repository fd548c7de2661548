/*
 * Wraps the Windows INI profile functions from kernel32 to read one value as text or write one
 * value, and parses a block of key=value text into a dictionary. GetValueString and SetValue pass
 * the section, key and file path straight to the native calls, while GetKeyValues only works on
 * text the caller already holds.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace FaceCooperation
{
    class IniOperation
    {

        

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, uint nSize, string lpFileName);

        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL")]
        static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL")]
        static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// Binds the ANSI entry point, so the result arrives as raw bytes rather than a string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA")]
        static extern uint GetPrivateProfileStringByByteArray(string lpAppName, string lpkeydName, string lpDefault, byte[] lpReturnedString, uint nSize, string lpFileName);

        public string GetValueString(string section, string key, string fileName)
        {
            // The 1024-character capacity caps the result, and the API truncates longer values; a
            // missing key yields "" because that is the default passed.
            System.Text.StringBuilder SB = new System.Text.StringBuilder(1024);
            GetPrivateProfileString(section, key, "", SB, (uint)SB.Capacity, fileName);
            return SB.ToString();
        }


        /// <summary>
        /// ini文件格式解析器
        /// 1.\r\n分割文本
        /// 2.以1字符\=\分割字符
        /// 
        /// </summary>
        public Dictionary<string, string> GetKeyValues(string data)
        {

            // Splitting on NUL as well as CR and LF lets NUL-separated pair lists parse the same
            // as line-based text.
            char[] delimiter = { '\0', '\r', '\n', '\b' };
            string[] sArray = data.Trim('\0').Split(delimiter);
            var result = new Dictionary<string, string>();
            foreach (string item in sArray)
            {
                int pos = item.IndexOf("=");
                // Lines with no '=' or a leading '=' are skipped; "a=b=c" gives key "a" and value
                // "b=c".
                if (pos > 0)
                {
                    string key = item.Substring(0, pos);
                    string value = item.Substring(pos+ 1);
                    // A repeated key keeps its last value.
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// 向INI文件中写入内容
        ///  string section = "UserSetting";
        /// </summary>
        /// <param name="section">段落</param>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        /// <param name="fileName">如果是绝对路径，则不改变；如果只有文件名，则是WinForm应用程序所在目录；如果写空，则是当前目录。</param>
        /// <returns></returns>
        public int SetValue(string section, string key, string value, string fileName)
        {
            // Returns nonzero on success and zero on failure.
            return WritePrivateProfileString(section, key, value, fileName);
        }
    }
}
