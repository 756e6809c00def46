/*
 * Runs the Monitor module's device and module watchers over a KioskRemoting connection. The
 * constructor routes unhandled exceptions to Middleware as critical logs, marks the module Started
 * in the registry, then builds a DeviceManager and a ModuleManager and stops whichever one the
 * WatchMode leaves out. Incoming remoting messages arrive in OnModuleRevice. IsAlive reports
 * whether devices are initialised, Reboot goes to ModuleManager, and WorkItemStateChange carries a
 * WorkManagerDataModel that is routed by Worktype. It goes to synchronous SendRequest, to
 * asynchronous PostRequest (which answers through UICallback), or to status reporting. Both
 * managers report their errors back through the two Post...ErrToMiddleWare delegates handed to
 * their constructors.
 */
using DataLib;
using DataLib.Common;
using DataLib.DataModel;
using Kiosk.Remoting;
using KMSEntityLib;
using KMSEntityLib.SystemEnum;
using log4net;
using MonitorModuleLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MonitorModule
{
    public class MonitorManager : BaseModule
    {
        /// <summary>
        /// Directory of this assembly, set in the constructor before StartupMonitor runs, because
        /// DeviceManager receives it when it is built.
        /// </summary>
        private string RootPath;
        #region 參數

        /// <summary>
        /// Milliseconds derived from the TimeSpace setting in monitorTimer.
        /// </summary>
        public static int MonitorTimer
        {
            get
            {
                return monitorTimer;
            }
        }

        /// <summary>
        /// Backing store for DeviceManager; StartupMonitor assigns it directly, so the lazy getter
        /// normally finds it already set.
        /// </summary>
        private DeviceManager deviceManager
        {
            get;
            set;
        }
        /// <summary>
        /// Backing store for ModuleManager; StartupMonitor assigns it directly, and the Reboot
        /// command reads this field rather than the lazy property.
        /// </summary>
        private ModuleManager moduleManager
        {
            get;
            set;
        }

        /// <summary>
        /// Creates the manager on first access if StartupMonitor has not yet filled the field,
        /// wiring its errors to PostModuleErrToMiddleWare.
        /// </summary>
        public ModuleManager ModuleManager
        {
            get
            {
                if (moduleManager == null)
                {
                    moduleManager = new ModuleManager(mConnection, PostModuleErrToMiddleWare);
                }
                return moduleManager;
            }
        }

        /// <summary>
        /// Same lazy creation as ModuleManager, but device errors go to PostDeviceErrToMiddleWare
        /// and RootPath is passed, so RootPath must already be set.
        /// </summary>
        public DeviceManager DeviceManager
        {
            get
            {
                if (deviceManager == null)
                {
                    deviceManager = new DeviceManager(mConnection, RootPath, PostDeviceErrToMiddleWare);

                }
                return deviceManager;
            }
        }
        #endregion
        #region Property
        /// <summary>
        /// Monitor is used as the remoting instance name, the registry key and the log source
        /// throughout this class.
        /// </summary>
        protected override Module CurrentModule
        {
            get { return Module.Monitor; }
        }

        public static int KioskRemotingTimeOut
        {
            get
            {
                return 30;
            }
        }

        public static int IsAliveWaitTime
        {
            get
            {
                return 5;
            }
        }
        #endregion
        #region 架構
        public MonitorManager(KioskRemoting conn, ILog loggger, WatchMode mode = WatchMode.Both)
            : base(conn, loggger)
        {
            // Attached first so that a failure anywhere in the remaining startup steps is still
            // posted to Middleware.
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
            RootPath = Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(GetType()).Location);
            // mConnection is replaced by the instance named after CurrentModule; every later post
            // in this class goes through it.
            mConnection = KioskRemoting.GetRemotingInstance(CurrentModule.ToString());
            RegistryHelper.SetModulPath(CurrentModule);
            // The registry shows Started before the watchers are built, so it does not wait for
            // StartupMonitor to finish.
            RegistryHelper.SetModulStatus(CurrentModule, ModuleStatusEnum.Started);
            // Blocks until both managers exist, so the object is fully wired when the constructor
            // returns.
            StartupMonitor(mode);
        }


        /// <summary>
        /// Wraps the exception text in a Critical KioskEntityLog, serialises it into the Parmas of
        /// a PostLog request, logs it locally and sends it to Middleware.
        /// </summary>
        private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ModuleRequestDataModel m = new ModuleRequestDataModel();
            m.Command = ModuleRequestCommand.PostLog;
            var kel = new KioskEntityLog();
            kel.LogContent = e.ExceptionObject.ToString();
            kel.LogLevel = LogLevel.Critical;
            m.Parmas = JsonConvert.SerializeObject(kel);
            LogError(e.ExceptionObject);
            mConnection.PostMessage(Module.Middleware.ToString(), m);
        }
        #endregion

        /// <summary>
        /// Synchronous path for ExeCommand: returns the device's SendAction result, or an error
        /// text when the device is unknown or throws, so the caller always gets a string to put in
        /// args.Result.
        /// </summary>
        protected string SendRequest(WorkManagerDataModel command)
        {

            IDeviceComponent device = null;
            if (!DeviceManager.DeviceMap.ContainsKey(command.DeviceName))
            {
                // The command is round-tripped through JSON into a JObject so an errorMsg field
                // can be added to the logged payload alongside the original fields.
                JObject jo = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(command));
                jo.Add("errorMsg", command.DeviceName + " is Not Exist");
                LogHelper.LogToRemoteByCommandModule(mConnection, Module.Monitor, LogCategory.Module, JsonConvert.SerializeObject(jo), ModuleRequestCommand.PostLog, LogLevel.Critical);
                // Unknown devices are not loaded here; the caller just receives "<name> is Not
                // Exist".
                return command.DeviceName + " is Not Exist";
            }
            else
                device = DeviceManager.DeviceMap[command.DeviceName];
            LogInfo("SendAction Device=[" + command.DeviceName + "] ");
            try
            {
                return device.SendAction(command.Paremater);
            }
            catch (Exception ex)
            {
                JObject jo = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(command));
                jo.Add("errorMsg", command.DeviceName + " is Has Excetipion [" + ex.ToString() + "]");
                LogHelper.LogToRemoteByCommandModule(mConnection, Module.Monitor, LogCategory.Module, JsonConvert.SerializeObject(jo), ModuleRequestCommand.PostLog, LogLevel.Critical);
                return command.DeviceName + " is Has Excetipion [" + ex.ToString() + "]";
            }

        }

        /// <summary>
        /// Runs on a pool task so OnModuleRevice returns at once. A missing device gets a false
        /// result only when a callback is named. Without a callback the action is fire-and-forget
        /// and failures are only logged. With a callback the device result, or a false result on
        /// exception, is sent back through UICallback.
        /// </summary>
        private void PostRequest(WorkManagerDataModel command)
        {
            Task.Factory.StartNew(() =>
            {
                if (!DeviceManager.DeviceMap.ContainsKey(command.DeviceName))
                {
                    if (!string.IsNullOrEmpty(command.Callback))
                        UICallback(JsonConvert.SerializeObject(new { result = false, info = command.DeviceName + " 裝置未連線" }), command);
                }
                else
                {
                    IDeviceComponent device = DeviceManager.DeviceMap[command.DeviceName];
                    if (string.IsNullOrWhiteSpace(command.Callback))
                    {
                        try
                        {
                            device.PostAction(command.Paremater);
                        }
                        catch (Exception ex)
                        {
                            JObject jo = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(command));
                            jo.Add("errorMsg", command.DeviceName + " is Has Excetipion [" + ex.ToString() + "]");
                            LogHelper.LogToRemoteByCommandModule(mConnection, Module.Monitor, LogCategory.Module, JsonConvert.SerializeObject(jo), ModuleRequestCommand.PostLog, LogLevel.Critical);
                        }
                    }
                    else
                    {
                        try
                        {
                            // The device calls this delegate when it finishes, possibly on another
                            // thread; the reply is routed with the same command so its Callback
                            // and CallbackId are kept.
                            device.PostActionWithCallback(command.Paremater, res =>
                            {
                                UICallback(res, command);
                            }
                            );
                        }
                        catch (Exception ex)
                        {
                            JObject jo = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(command));
                            jo.Add("errorMsg", command.DeviceName + " is Has Excetipion [" + ex.ToString() + "]");
                            LogHelper.LogToRemoteByCommandModule(mConnection, Module.Monitor, LogCategory.Module, JsonConvert.SerializeObject(jo), ModuleRequestCommand.PostLog, LogLevel.Critical);

                            UICallback(JsonConvert.SerializeObject(new { result = false, info = command.DeviceName + " 發生異常" }), command);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Posts a UICallback request to command.ReponseModule, which ExeResponseCommand fills from
        /// the sender. Parmas is a JSON array [res, CallbackId], and the receiver's method name is
        /// command.Callback.
        /// </summary>
        private void UICallback(string res, WorkManagerDataModel command)
        {
            ModuleRequestDataModel m = new ModuleRequestDataModel();
            m.Command = ModuleRequestCommand.UICallback;
            m.IsCallback = true;
            m.Parmas = JsonConvert.SerializeObject(new string[] { res, command.CallbackId });
            m.ReviceMethordName = command.Callback;
            mConnection.PostMessage(command.ReponseModule.ToString(), m);

        }

        #region 接收RemotingEvent
        protected override void OnModuleRevice(object sender, KioskRemoting.ReceiveMessageEventArgs args)
        {
            var ar = args.Message<ModuleRequestDataModel>();

            // Reports Started only once DeviceManager has finished initialising devices; otherwise
            // Stoped, even though the process is running.
            if (ar.Command == ModuleRequestCommand.IsAlive)
            {
                if (DeviceManager.DeviceInited)
                    args.Result = ModuleStatusEnum.Started;
                else
                    args.Result = ModuleStatusEnum.Stoped;
            }
            else if (ar.Command == ModuleRequestCommand.Reboot)
            {
                try
                {
                    // Parmas must be a Module name such as Middleware; a name Enum.Parse rejects
                    // throws and is only logged below.
                    ModuleModel mm = new ModuleModel((Module)Enum.Parse(typeof(Module), ar.Parmas));
                    moduleManager.RebootModule(mm, ar.JoBId);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Command[{0}],Parmas[{1}] Error[{2}]", ar.Command, ar.Parmas, JsonConvert.SerializeObject(ex)));
                }


            }
            else if (ar.Command == ModuleRequestCommand.WorkItemStateChange)
            {
                WorkManagerDataModel command = JsonConvert.DeserializeObject<WorkManagerDataModel>(ar.Parmas);
                // The job registry is looked up only for a positive JoBId; only ResponseStatus
                // uses it.
                var job = ar.JoBId > 0 ? RegistryHelper.JobRegistry.GetJobRegistry(ar.JoBId, CurrentModule) : null;
                try
                {
                    switch (command.Worktype)
                    {
                        case WorkType.ExeCommand:
                            {
                                // The device's answer or error text is returned to the caller as
                                // the remoting result.
                                string res = SendRequest(command);
                                args.Result = res;
                                LogInfo(string.Format("[Revice({0}) Done] Message={1}", Thread.CurrentThread.ManagedThreadId, res));
                            }
                            break;
                        case WorkType.ExeResponseCommand:
                            {
                                // The sender's application name becomes the reply target for
                                // UICallback; no result is set because the answer arrives later.
                                command.ReponseModule = (Module)Enum.Parse(typeof(Module), args.SourceAppcliction);
                                PostRequest(command);
                                LogInfo(string.Format("[Revice({0}) Done] ", Thread.CurrentThread.ManagedThreadId));
                            }
                            break;
                        // Accepted but does nothing.
                        case WorkType.ExeTask:
                            break;
                        case WorkType.ResponseStatus:
                            {
                                try
                                {
                                    // Status data is posted to Middleware under the same JoBId,
                                    // and only then is the job marked Accepted; a refused status
                                    // change is logged with the reason in info.
                                    ModuleRequestDataModel mode = DeviceManager.PrepareStatusData(ar.JoBId);
                                    mode.JoBId = ar.JoBId;
                                    mConnection.PostMessage(Module.Middleware.ToString(), mode);
                                    if (job != null)
                                    {
                                        string info = string.Empty;
                                        if (!job.ChagneStatus(WorkItemStatus.Accepted, ref info))
                                            LogError(info);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // Exceptions here are caught locally and logged at info level,
                                    // so they never reach the outer catch.
                                    LogInfo(string.Format("[NOAH WorkType.ResponseStatus Exception : {0}] ", exc));
                                }
                            }
                            break;
                        default:

                            // An empty DeviceName asks for the device list: the result is the
                            // array of keys in DeviceMap.
                            if (string.IsNullOrWhiteSpace(command.DeviceName))
                            {
                                args.Result = DeviceManager.DeviceMap.Select(d => d.Key).ToArray();
                                return;

                            }

                            // Otherwise a device not yet in the map is loaded through GetDevice
                            // and added, and the unrecognised Worktype is then logged as an error
                            // by its integer value.
                            if (!DeviceManager.DeviceMap.ContainsKey(command.DeviceName))
                            {
                                DeviceManager.DeviceMap.Add(command.DeviceName, DeviceManager.GetDevice(command.DeviceName));
                            }
                            LogError(string.Format("[Revice({0}) Done,Message={1}] ", Thread.CurrentThread.ManagedThreadId, " Worktype is wornType :" + ((int)command.Worktype)));
                            break;
                    }

                }
                catch (Exception ex)
                {
                    LogError("DeviceName=[" + command.DeviceName + "],paremater=[" + command.Paremater + "],Exception=[" + ex.Message + "]");
                }
            }
        }
        #endregion

        /// <summary>
        /// TimeSpace is read in seconds: "10" gives 10000, and a blank value gives 30000.
        /// </summary>
        private static int monitorTimer = string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["TimeSpace"].ToString()) ? 30000 : (int.Parse(ConfigurationManager.AppSettings["TimeSpace"].ToString()) * 1000);

        #region 開發者方法

        /// <summary>
        /// Handed to ModuleManager: the module name and info become a JSON context, logged locally
        /// and posted to Middleware as a Critical Module-category log.
        /// </summary>
        private void PostModuleErrToMiddleWare(string info, string moduleName)
        {
            string Context = JsonConvert.SerializeObject(new { moduleName = moduleName, info = info });
            var m = LogHelper.PrepareRemoteLog(CurrentModule, LogCategory.Module, Context, ModuleRequestCommand.PostLog, LogLevel.Critical);
            LogInfo(Context);
            mConnection.PostMessage(Module.Middleware.ToString(), m);

        }
        /// <summary>
        /// Device counterpart of PostModuleErrToMiddleWare, posted under the Device category.
        /// </summary>
        private void PostDeviceErrToMiddleWare(string info, string deviceName)
        {
            string Context = JsonConvert.SerializeObject(new { deviceName = deviceName, info = info });
            var m = LogHelper.PrepareRemoteLog(CurrentModule, LogCategory.Device, Context, ModuleRequestCommand.PostLog, LogLevel.Critical);
            LogInfo(Context);
            mConnection.PostMessage(Module.Middleware.ToString(), m);
        }
        /// <summary>
        /// 啟動監控
        /// </summary>
        private void StartupMonitor(WatchMode mode = WatchMode.Both)
        {
            LogInfo("Monitor StartupMonitor ");
            // The two managers are built in parallel; WaitAll rethrows any constructor failure as
            // an AggregateException, which ends the MonitorManager constructor.
            List<Task> taskStartupMonitor = new List<Task>();

            //*** device initial ***//
            taskStartupMonitor.Add(Task.Factory.StartNew(() =>
            {
                deviceManager = new DeviceManager(mConnection, RootPath, PostDeviceErrToMiddleWare);
            }));

            //*** module initial ***//
            taskStartupMonitor.Add(Task.Factory.StartNew(() =>
            {
                moduleManager = new ModuleManager(mConnection, PostModuleErrToMiddleWare);
            }));

            Task.WaitAll(taskStartupMonitor.ToArray());
            LogInfo(string.Format("WatchMode is {0}", mode));
            // Both managers are always built, and the mode only decides which is stopped. Device
            // stops ModuleManager, Module stops DeviceManager, and Both stops neither; any other
            // value stops both.
            if (mode != WatchMode.Both && mode != WatchMode.Device) this.DeviceManager.StopMonitor();
            if (mode != WatchMode.Both && mode != WatchMode.Module) this.ModuleManager.StopMonitor();

        }

        /// <summary>
        /// 停止監控
        /// </summary>
        private bool StopMonitor(WatchMode mode = WatchMode.Both)
        {
            // Stops the selected managers in parallel and waits for both. It returns true when
            // they finish, or logs the error and returns false if either throws. Device or Module
            // stops only that one manager.
            try
            {
                List<Task> taskStopMonitor = new List<Task>();
                if (mode == WatchMode.Both || mode == WatchMode.Device)
                    taskStopMonitor.Add(Task.Factory.StartNew(() =>
                    {
                        this.DeviceManager.StopMonitor();
                    }));
                if (mode == WatchMode.Both || mode == WatchMode.Module)
                    taskStopMonitor.Add(Task.Factory.StartNew(() =>
                    {
                        this.ModuleManager.StopMonitor();
                    }));

                Task.WaitAll(taskStopMonitor.ToArray());
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return false;
            }

        }

        #endregion

        /// <summary>
        /// Chosen from the first command-line argument and passed to the constructor; Both is the
        /// default.
        /// </summary>
        public enum WatchMode
        {
            Device = 0,
            Module = 1,
            Both = 2,
        }

    }

    internal enum WacthMode
    {
        Device = 0,
        Module = 1,
        Both = 2,
    }
}
