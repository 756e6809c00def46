/*
 * Supervises the kiosk's other module processes and reports machine resource use to the
 * KioskMonitor module. Constructing it calls StartupMonitor, which first starts the MonitorResoure
 * loop that posts per-module CPU and memory plus total CPU, memory, disk and network details, and
 * then starts a watchdog loop over ModuleList. The watchdog probes running modules with IsAlive,
 * launches modules still Unknow through StartupModule, and hands unresponsive or failed ones to
 * RebootModule, which kills their processes and starts them again. StartReboot, set at each
 * launch, lets RebootModule skip a crashed module launched under three minutes ago and lets
 * StartupModule restart one still Rebooting after three minutes. ModuleList, the counters and the
 * one-loop flag are static, so every instance shares them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataLib.Common;
using DataLib.DataModel;
using Kiosk.Remoting;
using KMSEntityLib.SystemEnum;
using LogHelper = DataLib.Common.LogHelper;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;

namespace MonitorModule
{
    public class ModuleManager
    {

        /// <summary>
        /// Cancellation source for the watchdog loop; replaced by each StartupMonitor call and
        /// cleared by StopMonitor.
        /// </summary>
        private CancellationTokenSource monitorToken;
        private CancellationToken canneclToken;
        /// <summary>
        /// Per-module "% Processor Time" counters keyed by Module, rebuilt each time MonitorResoure
        /// starts a loop.
        /// </summary>
        private static Hashtable CPUUsage;
        /// <summary>
        /// 當元件有錯誤發生
        /// </summary>
        private Action<string, string> PostToMiddleWare { get; set; }


        /// <summary>
        ///     遠端連線
        /// </summary>
        private KioskRemoting mConnection;


        /// <summary>
        /// 用Log紀錄下Debug Log
        /// </summary>
        private log4net.ILog logger = LogHelper.GeneruteLogger(typeof(ModuleManager), "");

        /// <summary>
        /// Both arguments are stored before StartupMonitor runs, since the loops it starts post
        /// through the connection and RebootModule reports crashes through the callback.
        /// </summary>
        public ModuleManager(KioskRemoting moduleConn, Action<string, string> postErr)
        {

            mConnection = moduleConn;
            PostToMiddleWare = postErr;
            StartupMonitor();


        }

        /// <summary>
        /// StartupMonitor
        /// </summary>
        public void StartupMonitor()
        {

            logger.Info("Module StartupMonitor Now");
            // If a resource loop is already running this returns at once, so a second
            // StartupMonitor call only adds a watchdog.
            MonitorResoure();

            monitorToken = new CancellationTokenSource();
            canneclToken = monitorToken.Token;
            //watchdog
            Task.Factory.StartNew(() =>
            {


                // One round checks every module in ModuleList in order and then sleeps
                // MonitorManager.MonitorTimer; a round already started finishes even after
                // StopMonitor.
                while (!canneclToken.IsCancellationRequested)
                {
                    foreach (var module in ModuleList)
                    {

                        // A module that is OK or Rebooting is probed; Unknow means not started,
                        // and any other status is logged remotely and rebooted.
                        if (module.Status == ModuleStatusEnum.OK || module.Status == ModuleStatusEnum.Rebooting)
                        {

                            // IsAlive is retried at once with no pause, at most three times:
                            // false, false, true leaves failedCount at 2 and no reboot, while
                            // three falses reach 3 and reboot the module.
                            int failedCount = 0;
                            //IsNotAlive3次重
                            while (!IsAlive(module.Module) && failedCount < 3)
                            {
                                failedCount++;

                            }
                            if (failedCount >= 3)
                            {
                                logger.Error("[" +
                                             module.Module.GetDisplayName() +
                                             "] is Not Reponse 3 times,RebootModule[" +
                                             module.Module.GetDisplayName() +
                                             "] now  ");
                                RebootModule(module);

                            }
                        }
                        else if (module.Status == ModuleStatusEnum.Unknow)
                        {
                            string info = string.Format("Start Module[{0}] ", module.Module);
                            logger.Warn(info);
                            Console.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "] " + info);
                            StartupModule(module);

                        }
                        else
                        {

                            string info = string.Format("Restart Module[{0}] ", module.Module);
                            logger.Error(info);
                            Console.WriteLine("[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + info + "]");
                            LogHelper.LogToRemoteByCommandModule(
                                mConnection,
                                module.Module,
                                LogCategory.Kiosk,
                                "{errorMsg:" + info + "}",
                                logLevel: LogLevel.System, type: ModuleRequestCommand.RemoteLogAdd);
                            RebootModule(module);
                        }


                    }

                    System.Threading.Thread.Sleep(MonitorManager.MonitorTimer);

                }
            }, canneclToken);
        }

        /// <summary>
        /// IsAlive
        /// </summary>
        /// <param name="md"></param>
        /// <returns></returns>
        private bool IsAlive(Module md)
        {

            //預設ModuleRequestDataModel: ModuleStatus
            var o = new ModuleRequestDataModel();
            // Probes one module and returns whether it answered. KioskUI and UI are not messaged;
            // their answer comes only from the Status of a new ModuleModel, and an OK status is
            // changed to Rebooting through RegistryHelper as it is accepted.
            o.Command = ModuleRequestCommand.ModuleStatus;

            if (md == Module.KioskUI || md == Module.UI)
            {
                var m = new ModuleModel(md);

                if (m.Status == ModuleStatusEnum.OK)
                {
                    RegistryHelper.SetModulStatus(md, ModuleStatusEnum.Rebooting);


                    return true;
                }

                else
                {

                    return false;

                }
            }



            else
            {
                try
                {

                    // KioskCommand counts as alive without any message; every other module gets a
                    // ModuleStatus request and is alive when SendMessage, given
                    // MonitorManager.IsAliveWaitTime, returns without throwing, after which its
                    // status is set to OK.
                    if (md != Module.KioskCommand)
                    {
                        var result = mConnection.SendMessage<ModuleRequestDataModel, ModuleStatusEnum>(md.ToString(), o, MonitorManager.IsAliveWaitTime);
                        Console.WriteLine(string.Format("[{0}] is Alive", md));
                        RegistryHelper.SetModulStatus(md, ModuleStatusEnum.OK);
                    }
                    return true;
                }

                catch (Exception exp)
                {
                    // Any exception from the request is logged and counts as not alive.
                    logger.Error(string.Format("[{0}] is not IsAlive, Exception is[{1}]", md.GetDisplayName(), exp));
                    return false;
                }
            }

        }

        /// <summary>
        /// RebootModule
        /// </summary>
        /// <param name="md"></param>

        public void RebootModule(ModuleModel md, int jobId = 0)
        {


            Console.WriteLine(string.Format("Reboot {0}", md.Module));

            // 0, the default every call in this class uses, skips the job handling below.
            bool fromJob = jobId > 0;

            // A crashed module whose last launch was three minutes ago or less is left alone: a
            // launch two minutes ago is skipped, one four minutes ago goes ahead. A status other
            // than Crash, or no StartReboot, always proceeds.
            if (md.Status == ModuleStatusEnum.Crash && md.StartReboot != null && md.StartReboot.Value.AddMinutes(3) >= DateTime.Now)
            {

            }
            else
            {
                logger.Warn(string.Format("Restart {0}", md));
                if (fromJob)
                {
                    string job_orgMsg = null;

                    // For a job reboot, the job, if found, is moved to Exception and the module's
                    // status set to Unknow before the restart.
                    var job = RegistryHelper.JobRegistry.GetJobRegistry(jobId);
                    if (job != null)
                        job.ChagneStatus(WorkItemStatus.Exception, ref  job_orgMsg);
                    RegistryHelper.SetModulStatus(md.Module, ModuleStatusEnum.Unknow);

                }
                // KioskUI is not killed here; RebootUI asks it to reboot itself or falls back to
                // restarting the UI module.
                if (md.Module == Module.KioskUI)
                {

                    RebootUI();
                }
                else
                {
                    // The middleware hears of a crash only for a module thought to have been
                    // started; a module still Unknow is restarted without a report.
                    if (md.Status != ModuleStatusEnum.Unknow)
                    {
                        PostToMiddleWare(string.Format("{0} is Crash,Restart Now", md), md.ToString());


                    }

                    // Every process with the module's process name is stopped, each on its own
                    // task so the 5 s waits overlap; Task.WaitAll holds this thread until every
                    // task has finished.
                    var allProcess = Process.GetProcessesByName(md.ProcessName).ToList();

                    logger.Info(string.Format("Start Kill {0} Process[{1}]", md.Module, md.ProcessName));

                    if (allProcess != null && allProcess.Count() > 0)
                    {
                        RegistryHelper.SetModulStatus(md.Module, ModuleStatusEnum.Crash);
                        var tasks = new List<Task>();

                        allProcess.ForEach(p =>
                        {
                            tasks.Add(Task.Factory.StartNew(() =>
                            {
                                // One that exits by itself within the 5 s is not killed.
                                if (!p.WaitForExit(5000))
                                    p.Kill();
                                p.Close();
                                p.Dispose();
                            }));


                        });
                        Task.WaitAll(tasks.ToArray());
                        logger.Info(string.Format(" Kill {0} Process[{1}] Done", md, md.ProcessName));

                    }


                    // Set whether or not any process was found; StartupModule below launches a
                    // process only when md.Status reads Unknow.
                    RegistryHelper.SetModulStatus(md.Module, ModuleStatusEnum.Unknow);
                    //再Startup
                    StartupModule(md);
                }



            }
        }

        /// <summary>
        /// 重啟KioskUI
        /// </summary>
        private void RebootUI(int jobId = 0)
        {

            // If KioskUI passes IsAlive, it is sent a Reboot command as JSON carrying this jobId,
            // which every caller here leaves at 0; otherwise the UI module, not KioskUI, goes
            // through RebootModule, so the two methods do not call each other again.
            var o = new ModuleRequestDataModel();

            if (IsAlive(Module.KioskUI))
            {
                o.Command = ModuleRequestCommand.Reboot;
                o.JoBId = jobId;
                mConnection.PostMessage(Module.KioskUI.ToString(), JsonConvert.SerializeObject(o));

            }
            else
            {

                RebootModule(new ModuleModel(Module.UI));

            }




        }

        /// <summary>
        /// StartupModule
        /// </summary>
        /// <param name="md"></param>
        public void StartupModule(ModuleModel md)
        {
            // KioskUI is never launched here; another module is launched only when its status is
            // Unknow, and one still Rebooting more than three minutes after StartReboot, for
            // example launched four minutes ago, goes to RebootModule. Any other status does
            // nothing.
            if (md.Module == Module.KioskUI)
            {

            }

            else
            {
                logger.Info(string.Format("Reboot {0}", md.Module));

                if (md.Status == ModuleStatusEnum.Unknow)
                {

                    logger.Info(string.Format("Start {0} Begin", md.Module));
                    // Recorded before the launch so the three-minute checks here and in
                    // RebootModule have a start time even if Process.Start fails.
                    md.StartReboot = DateTime.Now;
                    RegistryHelper.SetModulStatus(md.Module, ModuleStatusEnum.Rebooting);
                    // UI opens maximized and every other module hidden; the executable path comes
                    // from RegistryHelper.
                    var startInfo = new ProcessStartInfo
                    {
                        WindowStyle = (md.Module == Module.UI ? ProcessWindowStyle.Maximized : ProcessWindowStyle.Hidden),
                        FileName = RegistryHelper.GetModulPath(md.Module)
                    };
                    // A module with no recorded path, or whose program is gone, is logged and tried
                    // again by the watchdog; the watchdog itself goes on.
                    try { System.Diagnostics.Process.Start(startInfo); }
                    catch (Exception exp) { logger.Error(string.Format("Start {0} Exception : {1}", md.Module, exp)); }



                }
                else if (md.Status == ModuleStatusEnum.Rebooting && md.StartReboot != null && md.StartReboot.Value.AddMinutes(3) < DateTime.Now)
                {

                    logger.Warn(string.Format("Resstart {0} Timeout,NowRestart Again", md.Module));
                    RebootModule(md);
                }
            }
        }

        /// <summary>
        /// 中斷監控
        /// </summary>
        public void StopMonitor()
        {
            // Cancels only the watchdog loop and returns without waiting for it; the resource loop
            // keeps running because it watches StillWatchResource, not this token.
            if (monitorToken != null && canneclToken.CanBeCanceled)
            {
                monitorToken.Cancel();
                monitorToken.Dispose();
                // a second stop finds nothing to cancel
                monitorToken = null;
            }

        }



        /// <summary>
        /// Wraps a resource table, serialized to JSON, as a RemoteLogAdd entry in the Kiosk
        /// category.
        /// </summary>
        private ModuleRequestDataModel PrepareStatusData(Hashtable result)
        {
            return LogHelper.PrepareRemoteLog(
              Module.MonitorModule,
                LogCategory.Kiosk,
              JsonConvert.SerializeObject(result),
              ModuleRequestCommand.RemoteLogAdd);
        }

        private void GeneruteCPUUsageTable()
        {
            // One counter per module on the Process instance named after its process name; the
            // first NextValue of such a counter returns 0, so the first report after each
            // (re)start shows 0% for every module.
            CPUUsage = new Hashtable();
            ModuleList.ForEach(m =>
             {

                 var pc = new System.Diagnostics.PerformanceCounter("Process", "% Processor Time", m.ProcessName);
                 CPUUsage.Add(m.Module, pc);
             });

        }

        /// <summary>
        /// Starts the resource-report loop unless one is already running; the loop leaves only by
        /// an exception, after which its finally clears the flag and calls this method again, so
        /// reporting restarts at once with new counters and no sleep.
        /// </summary>
        public void MonitorResoure()
        {
            //只能執行一個
            if (StillWatchResource)
                return;


            StillWatchResource = true;
            GeneruteCPUUsageTable();


            var t = Task.Factory.StartNew(() =>
               {
                   int wait = LifeCycleTimer * 1000;
                   try
                   {
                       while (StillWatchResource)
                       {
                           // A new status object and table each round, so a value that fails to
                           // read is simply missing from that round's report.
                           KioskStatus kiosk = new KioskStatus();
                           Hashtable reourceTable = new Hashtable();
                           var processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;

                           var pc = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", processName);

                           ModuleList.ForEach((m) =>
                           {


                               var mAll = new Hashtable();
                               var allModuleProcess = Process.GetProcessesByName(m.ProcessName).ToList();
                               // Modules with no running process are left out of the table.
                               if (allModuleProcess != null && allModuleProcess.Count > 0)
                               {
                                   // With several same-named processes, UI takes the one whose
                                   // main window title is "KioskMain" and any other module takes
                                   // the first without that title; if none matches, p is null and
                                   // the module is left out.
                                   Process p;
                                   //如果有兩個
                                   if (allModuleProcess.Count > 1)
                                   {
                                       if (m.Module == Module.UI)
                                       {

                                           p = allModuleProcess.Where(pp => pp.MainWindowTitle == "KioskMain").FirstOrDefault();

                                       }
                                       else
                                       {
                                           p = allModuleProcess.Where(pp => pp.MainWindowTitle != "KioskMain").FirstOrDefault();
                                       }
                                   }
                                   else
                                   {
                                       p = allModuleProcess.First();
                                   }

                                   if (p != null)
                                   {
                                       // The CPU value comes from the module's counter, which
                                       // follows the process name rather than the process chosen
                                       // above.
                                       mAll.Add("CPU", string.Format("{0}%", ((PerformanceCounter)CPUUsage[m.Module]).NextValue()));

                                       // Working set floored to whole megabytes: 157,286,400 bytes
                                       // / 1,048,576 = 150 MB.
                                       mAll.Add("Memory", string.Format("{0} MB", Math.Floor(Convert.ToDecimal(p.WorkingSet64) / 1048576)));

                                       reourceTable.Add(m.Module, mAll);
                                   }


                               }
                           });

                           UInt64 totalsize = 0;
                           UInt64 freesize = 0;
                           // Any ready drive whose name contains "C:" sets both sizes in whole
                           // gigabytes by integer division, so 500,000,000,000 bytes gives 465 GB;
                           // with no such drive both stay 0.
                           foreach (DriveInfo d in DriveInfo.GetDrives())
                           {
                               if (d.IsReady && d.Name.ToUpper().IndexOf("C:") >= 0)
                               {
                                   totalsize = (UInt64)d.TotalSize / (1024 * 1024 * 1024);
                                   freesize = (UInt64)d.TotalFreeSpace / (1024 * 1024 * 1024);
                               }
                           }

                           try
                           {
                               // A failure in any of these reads, such as no interface being up
                               // for First, is logged; fields after the failing one stay unset and
                               // the report is still posted.
                               kiosk.cpu = Convert.ToString(cpuTotal.NextValue());
                               kiosk.memory = Convert.ToString(Math.Floor(Convert.ToDecimal(memoryTotal.NextValue())));
                               kiosk.totalDiskSize = Convert.ToString(totalsize);
                               kiosk.freeDiskSize = Convert.ToString(freesize);
                               kiosk.macAddress = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                               .Where(m => m.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up).First().GetPhysicalAddress().ToString();
                               // Rebuilt from the numeric Address of the first address the host
                               // name resolves to, which yields an IPv4 address; an IPv6 first
                               // address throws and lands in the catch.
                               kiosk.ipAddress = new System.Net.IPAddress(System.Net.Dns.GetHostByName(System.Net.Dns.GetHostName()).AddressList[0].Address).ToString();

                           }
                           catch (Exception exp)
                           {

                               logger.Error("KIOSK STATUS Exception : " + exp.Message);
                           }
                           // The Total entry reads cpuTotal and memoryTotal again, so its values
                           // can differ from those just stored in kiosk.
                           reourceTable.Add("Total",
                                new Hashtable
                            {
                            {
                                "CPU",
                                string.Format("{0} %", cpuTotal.NextValue())
                                },
                                 {
                                "Memory",
                                string.Format("{0} %", Math.Floor(Convert.ToDecimal(memoryTotal.NextValue())))
                                },
                                 {
                                    "TotalSize",
                                    string.Format("{0} GB", totalsize)
                                },
                                {
                                            "FreeSpace",
                                            string.Format("{0} GB", freesize)
                                        }
                            });
                           if (reourceTable.Count > 0)
                           {
                               // The posted model carries the table as log content plus the
                               // KioskStatus fields.
                               var prepareData = PrepareStatusData(reourceTable);
                               prepareData.kioskStatus = kiosk;
                               mConnection.PostMessage(Module.KioskMonitor.ToString(),
                                   prepareData);
                           }

                           System.Threading.Thread.Sleep(MonitorManager.MonitorTimer);
                       }
                   }
                   catch (Exception e)
                   {


                       logger.Error(e);



                   }
                   finally
                   {
                       // Any exception from a round ends up here; clearing the flag first lets the
                       // MonitorResoure call below start a fresh loop.
                       StillWatchResource = false;
                       MonitorResoure();

                   }

               });



        }


        /// <summary>
        /// Seconds from the TimeSpace app setting, turned into milliseconds: "20" gives 20000, and
        /// a blank value gives 30000.
        /// </summary>
        private static int LifeCycleTimer =
                string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["TimeSpace"].ToString()) ?
                30000 :
                int.Parse(ConfigurationManager.AppSettings["TimeSpace"].ToString()) * 1000;

        /// <summary>
        /// Machine-wide counters shared by every instance: processor time over all processors, and
        /// the percentage of committed memory in use.
        /// </summary>
        private static PerformanceCounter cpuTotal = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        private static PerformanceCounter memoryTotal = new PerformanceCounter("Memory", "% Committed Bytes in Use");
        private static ComputerInfo ComputerInfo = new ComputerInfo();

        /// <summary>
        /// Every Module value except Monitor, built once when the class is first used and shared by
        /// the watchdog, the counter table and the resource loop.
        /// </summary>
        private static List<ModuleModel> ModuleList = Enum.GetValues(typeof(Module)).Cast<Module>()
          .Where(m => m != Module.Monitor).Select(m => new ModuleModel(m)).ToList();

        /// <summary>
        /// Guards MonitorResoure so a call made while a loop runs returns at once; only the loop's
        /// finally sets it back to false.
        /// </summary>
        static bool StillWatchResource = false;
    }
}
