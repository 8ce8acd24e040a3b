using System;
using System.Text;
using System.Windows.Forms;

namespace CyleNix
{
    public class Registry
    {
        private Microsoft.Win32.RegistryKey Reg;
        private static string _reg_forder = "SOLVOFEN Auto ID";
        public static readonly string _reg_name = "CyleNix"; 
        public static readonly string _reg_Port ="Port";
        //前置作業需判斷Key是否存在
        public Registry()
        {
            //判斷Forder是否存在
            Reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true);
            if (Array.FindIndex(Reg.GetSubKeyNames(), (s => s.Equals(_reg_forder))) == -1)
            {
                Reg.CreateSubKey(_reg_forder);
            }
            //判斷Key是否存在
            Reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\" + _reg_forder, true);
            if (Array.FindIndex(Reg.GetSubKeyNames(), (s => s.Equals(_reg_name))) == -1)
            {
                Reg.CreateSubKey(_reg_name);
            }
            // All later reads and writes go to Software\SOLVOFEN Auto ID\CyleNix under the
            // current user, opened for writing.
            Reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\" + _reg_forder + "\\" + _reg_name, true);
        }
        /// <summary>
        /// 尋找 regedit Subname是否存在
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool find_registry(string name)
        {
            // This is an exact, case-sensitive match against the value names.
            return (Array.FindIndex(Reg.GetValueNames(), (s => s.Equals(name))) > -1) ? true : false;
        }
        /// <summary>
        /// regedit set value
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void set_registry(string name,string value)
        {
            // Values are stored as Base64 of their UTF-8 bytes, so "AB" is written as "QUI=". Read
            // them back through get_registry, not raw.
            Reg.SetValue(name,Convert.ToBase64String(Encoding.UTF8.GetBytes(value)), Microsoft.Win32.RegistryValueKind.String);
        }

        /// <summary>
        /// Get regedit value
        /// </summary>
        /// <param name="name">regedit name</param>
        /// <returns></returns>
        public string get_registry(string name)
        {
            try
            {
                // A missing value, a non-string value or text that is not valid Base64 lands in
                // the catch and comes back as an empty string.
                return Encoding.UTF8.GetString(Convert.FromBase64String((String)Reg.GetValue(name)));
            }
            catch
            {
                return string.Empty;
            }
            
        }

    }
}
