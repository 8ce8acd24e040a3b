using System.Drawing;

namespace CyleNix.Properties
{
    /// <summary>
    /// 程式內嵌的資源: 系統匣圖示 (solvofen.ico is a blank placeholder for the missing art)
    /// </summary>
    internal class Resources
    {
        internal static Icon solvofen
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("CyleNix.Properties.solvofen.ico")); }
        }
    }
}
