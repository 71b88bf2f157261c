// Stand-in for the Velribex app, which is not part of this code: the installer unpacks and starts
// this empty window. The setup's build zips its output into payload.zip.
using System.Windows.Forms;

static class Program
{
    static void Main() => Application.Run(new Form { Text = "Velribex" });
}
