// Stand-in for the maker's uninstaller, which is not part of this code. It removes nothing; the
// setup's build embeds it as uninstall.exe.
using System.Windows.Forms;

static class Program
{
    static void Main() => MessageBox.Show("Заглушка деинсталлятора Velribex: ничего не удаляет.", "Velribex");
}
