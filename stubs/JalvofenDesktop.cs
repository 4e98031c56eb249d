// Stand-in for the installed Jalvofen Desktop program, whose real files are no part of this
// repository. It is a plain window and nothing more, so that Setup has an app to extract and open.
using System.Windows.Forms;

static class JalvofenDesktop
{
    static void Main()
    {
        Application.Run(new Form { Text = "Jalvofen Desktop" });
    }
}
