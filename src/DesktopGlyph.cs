#pragma warning disable 0618
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

internal enum DesktopGlyph
{
    None,
    Folder,
    Download,
    Settings,
    Gauge,
    Key
}
