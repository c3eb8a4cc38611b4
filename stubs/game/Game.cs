// Stand-in for the game client (Multi Theft Auto.exe), a host program that is not rebuilt here:
// it shows one window until that window is closed. Served as CDN content for the launcher to start.
using System.Windows.Forms;

static class Game
{
    static void Main()
    {
        Application.Run(new Form { Text = "Multi Theft Auto" });
    }
}
