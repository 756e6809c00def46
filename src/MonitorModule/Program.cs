using DataLib.Common;
using KMSEntityLib;
using KMSEntityLib.SystemEnum;
using Kiosk.Remoting;
using log4net;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using DataLib.DataModel;

namespace MonitorModule
{
    class Program
    {
        /// <summary>
        /// Keys are the lower-cased Module names; "reboot" and "startup" look the argument up in
        /// lower case, so "Middleware" and "middleware" name the same module.
        /// </summary>
        private static Dictionary<string, Module> ModuleMap = Enum.GetValues(typeof(Module)).Cast<Module>().ToDictionary(d => d.ToString().ToLower(), d => d);
        private static MonitorManager wm { get; set; }
        static void Main(string[] args)
        {
            var mConnection = KioskRemoting.GetRemotingInstance(Module.Monitor.ToString());
            var logger = LogHelper.GeneruteLogger(typeof(MonitorManager), "MonitorManager");

            MonitorManager.WatchMode mode = MonitorManager.WatchMode.Both;
            // A missing or unparsable first argument leaves mode at Both, because TryParse only
            // assigns a value on success.
            if (args.Length > 0) Enum.TryParse(args[0], out mode);
            // The manager is built on a worker thread so the console loop starts at once; a
            // command typed before construction finishes waits for it.
            var init = Task.Factory.StartNew(() => { wm = new MonitorManager(mConnection, logger, mode); });
            string cmd = string.Empty;
            string[] cmds;
            while (true)
            {
                Console.Write("command >");
                cmd = Console.ReadLine();
                // Once the input has ended no more commands come; the watchers go on running.
                if (cmd == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                // "module-reboot-monitor" splits into three parts; an empty line yields one empty
                // part and is ignored below.
                cmds = cmd.Split('-');
                if (CmdMap.ContainsKey(cmds[0].ToLower()))
                {
                    // The handler gets the whole split array, with the command word still at index
                    // 0.
                    init.Wait();
                    CmdMap[cmds[0].ToLower()](cmds);
                }
                else if (!string.IsNullOrWhiteSpace(cmds[0]))
                {
                    Console.WriteLine("[{0}] is invalid Command ", cmds[0]);
                }
            }
        }

        /// <summary>
        /// Each action takes the text after the second dash, or null when none was typed;
        /// "startmonitor" and "stopmonitor" ignore it.
        /// </summary>
        static Dictionary<string, Action<string>> ModuleCmd = new Dictionary<string, Action<string>>()
        {
            {
                "startmonitor",(string m)=>{
                    wm.ModuleManager.StartupMonitor();
                }},
             {
                "stopmonitor",(string m)=>{
                     wm.ModuleManager.StopMonitor();
                }},
             {
                "reboot",(string m)=>{
                   if(m != null && ModuleMap.ContainsKey(m.ToLower()))
                   {
                        Console.Write("Start Reboot Module [{0}]",m);
                        // The job id is 0 because a console reboot has no job to report back to.
                        wm.ModuleManager.RebootModule(new ModuleModel(ModuleMap[m.ToLower()]),0);
                   }
                   else
                   {
                        Console.Write("[{0}] is invalid Module", m);
                   }

                }},
                  {
                "startup",(string m)=>{
                    if(m != null && ModuleMap.ContainsKey(m.ToLower()))
                   {
                        Console.Write("Start Reboot Module [{0}]",m);
                        wm.ModuleManager.StartupModule(new ModuleModel(ModuleMap[m.ToLower()]));
                   }
                   else
                   {
                        Console.Write("[{0}] is invalid Module", m);
                   }
                }},
        };

        /// <summary>
        /// Each action takes the device name after the second dash and runs it through DeviceManager.
        /// </summary>
        static Dictionary<string, Action<string>> DeviceCmd = new Dictionary<string, Action<string>>()
        {
            {
                "startmonitor",(string m)=>{
                    wm.DeviceManager.StartupMonitor();
                }},
             {
                "stopmonitor",(string m)=>{
                    wm.DeviceManager.StopMonitor();
                }},
             {
                "reboot",(string m)=>{
                    lock (wm.DeviceManager.DeviceMap) wm.DeviceManager.DeviceMap.Remove(m);
                    wm.DeviceManager.GetDevice(m);
                }},
                  {
                "startup",(string m)=>{
                    wm.DeviceManager.GetDevice(m);
                }},
        };

        static Dictionary<string, Action<string[]>> CmdMap = new Dictionary<string, Action<string[]>>()
        {
            {
                "help",(string[] a)=>{

                    // The help text is read from the executable's folder, wherever it was started from.
                    File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MonitorCmd.txt")).ToList().ForEach(l=>{
                        Console.WriteLine(l);
                    });
                }
            },
            {
                "module",
                (string[] cmd)=>{

                    Dispatch(ModuleCmd, cmd);

                }
            },
            {
                "device",
                (string[] cmd)=>{

                    // A device that cannot be loaded has been reported by GetDevice when it throws,
                    // and the console goes on.
                    try { Dispatch(DeviceCmd, cmd); }
                    catch (Exception e) { Console.WriteLine(e.Message); }

                }
            }
        };

        /// <summary>
        /// The sub-command matches a key of map in any letter case; the command word alone or an
        /// unknown sub-command is reported as invalid.
        /// </summary>
        static void Dispatch(Dictionary<string, Action<string>> map, string[] cmd)
        {
            if (cmd.Length > 1 && map.ContainsKey(cmd[1].ToLower()))
                map[cmd[1].ToLower()](cmd.Length > 2 ? cmd[2] : null);
            else
                Console.WriteLine("[{0}] is invalid Command ", string.Join("-", cmd));
        }

    }
}
