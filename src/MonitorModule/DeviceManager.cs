/*
 * Loads device components by reflection from a JSON settings file, keeps them in DeviceMap by
 * device name, and keeps posting their status to the KioskMonitor module. The constructor stores
 * the root path and error callback, then InitDevice starts one task per settings entry that calls
 * GetDevice, and StartupMonitor starts a loop that posts PrepareStatusData and sleeps
 * MonitorManager.MonitorTimer each round. DeviceMap and DeviceCreated are shared by the load
 * tasks, the monitor loop and outside callers; after InitDevice creates DeviceMap, the code here
 * reads and changes both under a lock on the dictionary itself. Load failures and component alerts
 * go to the callback as a message and a source name.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using DataLib.DataModel;
using DataLib.Common;
using Kiosk.Remoting;
using KMSEntityLib.SystemEnum;
using MonitorModuleLib;
using Newtonsoft.Json;
using LogHelper = DataLib.Common.LogHelper;

namespace MonitorModule
{
    /// <summary>
    /// Device元件工廠相關的功課，此工廠是利用反射載入元件，若不需要Module的功能可以移除不要
    /// 其實大部份的Module都是相同的，有少部分是個別Device
    /// </summary>
    public class DeviceManager
    {
        //遠端連線
        /// <summary>
        ///     遠端連線
        /// </summary>
        private KioskRemoting mConnection;

        //Monitor Task
        /// <summary>
        ///     [20160223] Monitor Task
        /// </summary>
        private CancellationTokenSource monitorToken;

        /// <summary>
        /// Token of monitorToken, read by the monitor loop at the top of each round and checked by
        /// StopMonitor before cancelling.
        /// </summary>
        private CancellationToken canneclToken;

        /// <summary>
        ///     [20160223] MonitorTask
        /// </summary>
        private Task MonitorTask;

        /// <summary>
        /// Folder against which the settings file, device assemblies and their dependency
        /// assemblies are resolved; the constructor sets it before anything loads.
        /// </summary>
        private string RootPath { get; set; }

        /// <summary>
        /// 記錄device清單
        /// </summary>
        public Dictionary<string, IDeviceComponent> DeviceMap { get; set; }

        /// <summary>
        /// 記錄Device Setting;
        /// </summary>
        private Dictionary<string, DeviceSettingModel> _DeviceSetting { get; set; }

        /// <summary>
        /// DeviceSettingModel load all Device Dictionary
        /// </summary>
        private Dictionary<string, DeviceSettingModel> DeviceSetting
        {
            get
            {
                // Loaded on first read only; a failed load leaves the field null, so each later
                // read tries the file again and callers get null until one succeeds.
                if (_DeviceSetting == null)
                {
                    //取出設定檔
                    var p = Path.Combine(RootPath, ConfigurationManager.AppSettings["DeviceSetting"]);
                    // A missing DeviceSetting app setting makes Path.Combine throw above this try,
                    // so that case reaches the caller instead of the catch below.
                    try
                    {
                        // The file holds a JSON array of settings, keyed here by DeviceName; two
                        // entries with the same name make ToDictionary throw, which lands in the
                        // catch and leaves no settings at all.
                        _DeviceSetting =
                        JsonConvert.DeserializeObject<List<DeviceSettingModel>>(File.ReadAllText(p))
                            .ToDictionary(d => d.DeviceName, d => d);
                    }
                    catch (Exception e)
                    {

                        logger.Error(e);
                        // The failure goes to the constructor's callback with "DeviceSettingModel"
                        // as the source name.
                        PostToMiddleWare(e.ToString(), "DeviceSettingModel");

                        Console.WriteLine("DeviceSettingModel Err,[" +
                                         e.ToString() +
                                         "]");


                    }

                }
                return _DeviceSetting;
            }

        }


        /// <summary>
        /// True once every name in DeviceCreated has finished a load attempt, successful or not,
        /// since GetDevice marks a name true in its finally; with no entries, All returns true.
        /// </summary>
        public bool DeviceInited
        {
            get
            {
                lock (DeviceCreated) return DeviceCreated.All(d => d.Value);

            }
        }

        /// <summary>
        /// 取得Device列表
        /// </summary>
        /// <returns></returns>
        public ModuleRequestDataModel PrepareStatusData(int jobId = -1)
        {

            // Builds one DeviceStatusClass per loaded device from the JSON its DeviceInfo returns
            // and attaches the list to a remote-log model for the DeviceStatus command; the
            // monitor loop posts the result to KioskMonitor, and jobId only reaches the log model
            // and the log lines.
            var Result = new ModuleRequestDataModel();
            var dict = new Dictionary<string, string>();
            var deviceclassList = new List<DeviceStatusClass>();
            //取出各元件DeviceInfo
            lock (DeviceMap)
            foreach (var obj in DeviceMap)
            {
                // Each entry starts with code "0004" and its message, which stays when DeviceInfo
                // parses but carries no statusCode.
                var deviceclass = new DeviceStatusClass();

                //回傳格式
                deviceclass.statusCode = "0004";
                deviceclass.statusMessage = "DeviceInfo無實作";

                try
                {
                    deviceclass.deviceName = obj.Key;
                    // Any failure here, such as DeviceInfo returning text that is not JSON, or the
                    // JSON literal null, which leaves o null, ends in the catch with code "0005"
                    // and the exception message.
                    var o = JsonConvert.DeserializeObject<DeviceReponseData>(obj.Value.DeviceInfo);
                    if (o.statusCode == null)
                    {
                        deviceclass.statusCode = "0004";
                        deviceclass.statusMessage = "DeviceInfo無實作";
                    }
                    else
                    {
                        deviceclass.statusCode = o.statusCode;
                        deviceclass.statusMessage = o.Error;
                        deviceclass.paramJsonString = o.paramJsonString;
                    }
                }
                catch (Exception exp)
                {
                    deviceclass.statusCode = "0005";
                    deviceclass.statusMessage = exp.Message;
                }
                deviceclassList.Add(deviceclass);
            }

            try
            {

                // If building the log model fails, Result stays the empty model created above, and
                // the finally still attaches the device list, so the statuses are returned either
                // way.
                try
                {
                    Result = LogHelper.PrepareRemoteLog(
                        Module.MonitorModule,
                        LogCategory.Device,
                        JsonConvert.SerializeObject(dict),
                        ModuleRequestCommand.DeviceStatus,
                        jobId: jobId);
                }
                catch (Exception e)
                {

                    logger.Error("DeviceManager.PrepareRemoteLog Exception [JOBID " + Convert.ToString(jobId) + "]: " + e.Message);
                }

            }

            finally
            {
                Result.deviceStatusClassAry = deviceclassList;

            }
            logger.Error("DeviceManager.PrepareStatusData [JOBID " + Convert.ToString(jobId) + "]: " + JsonConvert.SerializeObject(Result));

            return Result;
        }

        /// <summary>
        /// 當元件有錯誤發生
        /// </summary>
        private Action<string, string> PostToMiddleWare { get; set; }

        /// <summary>
        /// 取得Device
        /// </summary>
        /// <returns></returns>
        /// <param name="devicName"></param>
        public IDeviceComponent GetDevice(string devicName)
        {

            // Returns the component already in DeviceMap under this name, otherwise loads it from
            // the settings entry of that name, hooks its Alert, calls its CreateInstance and adds
            // it to DeviceMap. The lock covers only the lookup below, so two calls for one
            // unloaded name can both load it; only the first is stored and the other caller gets
            // its own unstored instance.
            IDeviceComponent Result;
            lock (DeviceMap)
            if (DeviceMap.ContainsKey(devicName))
            {


                // A loaded device is returned as it is; that is no error.
                Console.WriteLine(devicName + " is Exist");

                logger.Info(devicName + " is Exist");
                // Marks the name as created on this path too, which also adds the name if
                // InitDevice never registered it.
                lock (DeviceCreated) DeviceCreated[devicName] = true;

                return DeviceMap[devicName];

            }
            try
            {

                // An unknown name throws KeyNotFoundException here and a null DeviceSetting throws
                // as well; both go to the outer catch, which reports and rethrows.
                var Setting = DeviceSetting[devicName];
                logger.Info(string.Format("Start Load Device {0}", Setting.DeviceName));

                //先載入依賴DLL;
                if (Setting.DepenceyDLL != null)
                {
                    // Dependency assemblies are loaded from RootPath in list order, all before the
                    // device assembly itself.
                    Setting.DepenceyDLL.ForEach(de =>
                    {
                        var dePath = Path.Combine(RootPath, de);
                        logger.Info(string.Format("Start Load Device DepenceyDLL {0}", dePath));

                        // Asserts full file access to the path under code access security before
                        // LoadFrom reads it.
                        var perm1 = new FileIOPermission(FileIOPermissionAccess.AllAccess, dePath);
                        perm1.Assert();
                        System.Reflection.Assembly.LoadFrom(dePath);
                    });
                }



                var dllpath = Path.Combine(RootPath, Setting.Path);

                var perm = new FileIOPermission(FileIOPermissionAccess.AllAccess, dllpath);
                perm.Assert();
                var DeviceDll = System.Reflection.Assembly.LoadFrom(dllpath);
                // GetType returns null for a TypeName not in the assembly, so
                // Activator.CreateInstance then throws ArgumentNullException; a type that does not
                // implement IDeviceComponent fails the cast. Both reach the outer catch.
                var type = DeviceDll.GetType(Setting.TypeName);
                var MyObject = (IDeviceComponent)Activator.CreateInstance(type);




                try
                {

                    // The handler is set before CreateInstance, so alerts raised while the
                    // component starts up already reach the callback under the device's name.
                    MyObject.Alert = (info) =>
                    {
                        logger.Warn(string.Format("{0}  has Alert [{1}] to MonitorModule", Setting.DeviceName, info));
                        PostToMiddleWare(info, Setting.DeviceName);

                    };

                    MyObject.CreateInstance();

                    // Several load tasks write to DeviceMap, one at a time under its lock. An entry
                    // is added only if the name is not already there.
                    lock (DeviceMap)
                    if (!DeviceMap.ContainsKey(devicName))
                    {
                        DeviceMap.Add(devicName, MyObject);
                        Console.WriteLine(devicName + " Ready");
                    }

                }
                catch (Exception e)
                {
                    // A CreateInstance failure is only logged: the component is not added to
                    // DeviceMap, yet it is still returned below and no exception leaves GetDevice.
                    logger.Error("LOAD Device Error1 : " + e);
                }



                Result = MyObject;


            }
            catch (Exception e)
            {


                logger.Error("LOAD Device Error2 : " + e);

                PostToMiddleWare(e.ToString(), devicName);

                Console.WriteLine(devicName + ",[" +
                                  e.ToString() +
                                  "]");
                // After reporting, the exception goes on to the caller; InitDevice's load task
                // catches and logs it.
                throw e;


            }
            finally
            {
                // Runs after success, after the logged CreateInstance failure and after the
                // rethrown failure alike, so DeviceInited counts finished attempts, not working
                // devices.
                lock (DeviceCreated) DeviceCreated[devicName] = true;

            }
            return Result;

        }


        //ILog
        /// <summary>
        ///     [20160622] 取得Logger
        /// </summary>
        private log4net.ILog logger = LogHelper.GeneruteLogger(typeof(DeviceManager));

        /// <summary>
        /// 記錄Device create狀態的DIC
        /// </summary>
        private Dictionary<string, bool> DeviceCreated = new Dictionary<string, bool>();

        /// <summary>
        /// Init Device and Start monitor
        /// </summary>
        /// <param name="moduleConn"></param>
        /// <param name="currentPath"></param>
        /// <param name="postToMiddle"></param>
        public DeviceManager(KioskRemoting moduleConn, string currentPath, Action<string, string> postToMiddle)
        {


            // RootPath and PostToMiddleWare are set before InitDevice because the settings read
            // and every failure report use them.
            RootPath = currentPath;
            PostToMiddleWare = postToMiddle;
            mConnection = moduleConn;
            // An exception from either step is logged and swallowed, so the object is still built;
            // if InitDevice throws, for example because no settings could be loaded and
            // DeviceSetting is null, StartupMonitor never runs.
            try
            {
                logger.Info("Device Manager InitDevice");
                InitDevice();
                logger.Info("Device Manager StartupMonitor");
                StartupMonitor();
            }
            catch (Exception exp)
            {
                logger.Info("Device Manager Exception : " + exp.Message);
            }

        }

        /// <summary>
        /// Create all devices
        /// </summary>
        private void InitDevice()
        {

            // DeviceMap must exist before any load task starts, since GetDevice and
            // PrepareStatusData lock on it.
            DeviceMap = new Dictionary<string, IDeviceComponent>();
            DeviceSetting.Values.ToList().ForEach(d =>
            {
                // Registered as not created before its task starts, so DeviceInited stays false
                // until this device's attempt ends.
                lock (DeviceCreated) DeviceCreated.Add(d.DeviceName, false);
                // Each device loads on its own task, so the constructor returns while loads are
                // still running and devices enter DeviceMap in whatever order their loads finish.
                Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            GetDevice(d.DeviceName);
                        }
                        catch (Exception exp)
                        {
                            logger.Error(exp);
                        }

                        // Logs the names loaded so far after each attempt, whether it succeeded or
                        // not.
                        lock (DeviceMap)
                        logger.Info(string.Format("Device[{0}] is Ready", string.Join(",", DeviceMap.Select(di => di.Key).ToArray())));


                    });


            });



        }

        /// <summary>
        /// StartupMonitor
        /// </summary>
        public void StartupMonitor()
        {

            logger.Info("Device StartupMonitor Now");


            // The token is also passed to StartNew, so a cancellation before the task starts keeps
            // the loop from running at all.
            monitorToken = new CancellationTokenSource();
            canneclToken = monitorToken.Token;
            //watchdog
            MonitorTask = Task.Factory.StartNew(() =>
            {


                while (true)
                {
                    if (canneclToken.IsCancellationRequested)
                    {
                        logger.Info("Device StartupMonitor Task.Factory IsCancellationRequested");
                        break;


                    }

                    logger.Info("Device StartupMonitor Task.Factory.StartNew");
                    // Each post runs on its own task and is not awaited, so a slow
                    // PrepareStatusData or connection does not hold up the sleep, several posts
                    // can overlap, and an exception in one stays inside its task.
                    Task.Factory.StartNew(() =>
                      {
                          mConnection.PostMessage(Module.KioskMonitor.ToString(), PrepareStatusData());
                      });


                    System.Threading.Thread.Sleep(MonitorManager.MonitorTimer);
                    logger.Info("Device StartupMonitor Sleep");

                }






            }, canneclToken);



        }

        //StopMonitor
        public void StopMonitor()
        {
            // WaitAny blocks until the loop sees the cancellation, which can take up to one
            // MonitorTimer sleep; unlike Wait it does not throw when the task was cancelled
            // before it started.
            if (monitorToken != null && canneclToken.CanBeCanceled)
            {
                monitorToken.Cancel();
                Task.WaitAny(MonitorTask);
                monitorToken.Dispose();
                // a second stop finds nothing to cancel
                monitorToken = null;
            }
        }

    }
    /// <summary>
    /// One entry of the settings JSON: DeviceName is the key in DeviceSetting and DeviceMap, Path
    /// and each DepenceyDLL entry are relative to RootPath, and TypeName is the name GetType looks
    /// up in the loaded assembly.
    /// </summary>
    internal class DeviceSettingModel
    {
        public string DeviceName { get; set; }
        public string TypeName { get; set; }
        public string Path { get; set; }
        public List<string> DepenceyDLL { get; set; }

    }
}
