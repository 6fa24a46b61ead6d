// Stand-in for the till's main POS program, POS.net.exe, which POSUpdate reads the version of,
// closes and starts: a plain window showing its version, the assembly's description.
using System.Diagnostics;
using System.Windows.Forms;

static class PosApp
{
    static void Main()
    {
        Application.Run(new Form { Text = "POS.net " + FileVersionInfo.GetVersionInfo(Application.ExecutablePath).Comments });
    }
}
