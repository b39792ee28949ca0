using System.Net.Sockets;
using System.Windows.Forms;
using MessageBox=System.Windows.Forms.MessageBox;

namespace Fendavia
{
    /// <summary>
    /// Pairs a device's AET with the alias title used in its place.
    /// </summary>
    class AETNode
    {
        public string AET { get; set; }
        public string AliasAET { get; set; }
    }
}
