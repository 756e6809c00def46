// Stand-in for the kiosk's other modules (Middleware, KioskUI, UI, KioskCommand, MonitorModule, KioskMonitor),
// host programs that are not in this repository. It plays the module named by its own file name:
// records its path and the status OK every second, answers ModuleStatus with OK, prints every message it
// receives, and, when started with an argument (the monitor starts it with none), sends each line of its
// standard input, "<target> <Command> [Parmas]", as a request.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DataLib.Common;
using DataLib.DataModel;
using Kiosk.Remoting;
using KMSEntityLib.SystemEnum;
using Newtonsoft.Json;

namespace KioskModule
{
    class Program
    {
        static void Main(string[] args)
        {
            var exe = System.Reflection.Assembly.GetEntryAssembly().Location;
            var module = (Module)Enum.Parse(typeof(Module), Path.GetFileNameWithoutExtension(exe));
            // Mono names a process after its runtime binary: run again under a copy of it named after the module,
            // so that the monitor finds this process by the module's name
            var runtime = Path.ChangeExtension(exe, null);
            var current = Process.GetCurrentProcess().MainModule.FileName;
            if (current != runtime)
            {
                if (!File.Exists(runtime))
                    File.Copy(current, runtime);
                Process.Start(new ProcessStartInfo(runtime, "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false });
                return;
            }
            var conn = KioskRemoting.GetRemotingInstance(module.ToString());
            conn.ReceiveMessage += (sender, e) =>
            {
                Console.WriteLine("[{0}] from {1}: {2}", module, e.SourceAppcliction, e.Message<string>());
                if (e.Message<ModuleRequestDataModel>().Command == ModuleRequestCommand.ModuleStatus)
                    e.Result = ModuleStatusEnum.OK;
            };
            var alive = new Timer(_ =>
            {
                RegistryHelper.SetModulPath(module);
                RegistryHelper.SetModulStatus(module, ModuleStatusEnum.OK);
            }, null, 0, 1000);

            string line;
            while (args.Length > 0 && (line = Console.ReadLine()) != null)
            {
                var parts = line.Split(new[] { ' ' }, 3);
                try
                {
                    var request = new ModuleRequestDataModel
                    {
                        Command = (ModuleRequestCommand)Enum.Parse(typeof(ModuleRequestCommand), parts[1]),
                        Parmas = parts.Length > 2 ? parts[2] : null
                    };
                    var reply = conn.SendMessage<ModuleRequestDataModel, object>(parts[0], request, 30);
                    Console.WriteLine("[{0}] reply from {1}: {2}", module, parts[0], JsonConvert.SerializeObject(reply));
                }
                catch (Exception e)
                {
                    Console.WriteLine("[{0}] {1}", module, e.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(alive);
        }
    }
}
