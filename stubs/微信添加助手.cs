// Stand-in for the installed 微信添加助手, which is not part of this repository:
// a small window that shows its name and version, so that the installer has a program to install and open.
using System.Windows.Forms;

internal static class StandIn
{
    private static void Main()
    {
        Application.Run(new Form{ Text = "微信添加助手 2.1.9", Controls = { new Label{ Text = "微信添加助手 2.1.9（替身）", Dock = DockStyle.Fill } } });
    }
}
