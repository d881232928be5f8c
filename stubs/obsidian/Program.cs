// Stand-in for the panel's bin\obsidian.exe, its service tool, written only from what
// MainWindow.xaml.cs calls: "obsidian.exe -t os_service --command=status|start|stop", answered
// in one line "<action> <message>". No Windows service: the state is kept in a file beside the exe.
using System;
using System.IO;

namespace obsidian_stub
{
    static class Program
    {
        static int Main(string[] args)
        {
            string command = "";
            foreach (string arg in args)
            {
                if (arg.StartsWith("--command="))
                {
                    command = arg.Substring("--command=".Length);
                }
            }
            string state_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.state");
            string state = File.Exists(state_file) ? File.ReadAllText(state_file).Trim() : "not_installed";
            if (command == "status")
            {
                Console.WriteLine("status " + state);
                return 0;
            }
            if ((command == "start" && state != "running") || (command == "stop" && state == "running"))
            {
                File.WriteAllText(state_file, command == "start" ? "running" : "stopped");
                Console.WriteLine(command + " 0");
                return 0;
            }
            Console.WriteLine(command + " 1");
            return 1;
        }
    }
}
