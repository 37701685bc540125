// Stand-in del setup.exe del sistema de gestión (el instalador real no se consigue acá):
// deja escrito en setup.log, al lado de sí mismo, que se ejecutó, y termina con código 0.
using System;
using System.IO;

namespace DalraRio.Stubs
{
    internal static class Setup
    {
        static void Main()
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.log");
            File.AppendAllText(log, "setup.exe ejecutado " + DateTime.Now.ToString("s") + Environment.NewLine);
        }
    }
}
