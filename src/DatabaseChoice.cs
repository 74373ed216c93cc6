using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;

namespace GalmeNix
{
    internal enum DatabaseChoice
    {
        Local,
        Server,
        Embedded,
        Later
    }
}
