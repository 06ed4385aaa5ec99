// Stand-in for the game client (elementclient.exe): not the game. It writes its arguments and
// working folder to <name>.args beside itself, waits a few seconds and exits.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace GameClient
{
    static class Program
    {
        static void Main(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + ".args"),
                string.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
            Thread.Sleep(3000);
        }
    }
}
