/*
 * Tests of the monitor's jobs against one shared KioskFixture. Each test drives the monitor
 * through console commands or KioskCommand requests, then checks console output, the registry, the
 * process list or MonitorModule.log. A test that stops a watcher or changes a module path sets it
 * back before it ends, because the next test runs against the same processes.
 */
using System.IO;
using System.Threading;
using DataLib.Common;
using DataLib.DataModel;
using KMSEntityLib.SystemEnum;
using Xunit;

namespace MonitorModule.Tests
{
    /// <summary>
    /// One test a job of MonitorModule, run as the start command runs it.
    /// </summary>
    public class MonitorModuleJobTests : IClassFixture<KioskFixture>
    {
        /// <summary>
        /// Followed by WorkManagerDataModel JSON, which becomes the request's Parmas because a
        /// request line is split into at most three parts.
        /// </summary>
        private const string Ask = "Monitor WorkItemStateChange ";
        private readonly KioskFixture k;

        public MonitorModuleJobTests(KioskFixture k)
        {
            this.k = k;
        }

        [Fact]
        public void Start_records_the_monitor_loads_the_devices_and_starts_both_watchers()
        {
            Assert.Equal(ModuleStatusEnum.Started, new ModuleModel(Module.Monitor).Status);
            Assert.Equal(Path.Combine(k.Dir, "MonitorModule.exe"), RegistryHelper.GetModulPath(Module.Monitor));
            var log = File.ReadAllText(Path.Combine(k.Dir, "MonitorModule.log"));
            Assert.Contains("Device StartupMonitor Now", log);
            Assert.Contains("Module StartupMonitor Now", log);
        }

        [Fact]
        public void Help_prints_the_commands_and_an_unknown_or_unfinished_command_is_invalid()
        {
            // Only output written after this mark is searched, so lines from earlier tests do not
            // count.
            var m = k.Mark;
            k.Command("foo");
            k.Command("module");
            k.Command("device-restart");
            k.Command("module-Reboot");
            k.Command("help");
            Assert.True(k.WaitForLine(m, "module-reboot-<module>"));
            Assert.True(k.WaitForLine(m, "[foo] is invalid Command"));
            Assert.True(k.WaitForLine(m, "[module] is invalid Command"));
            Assert.True(k.WaitForLine(m, "[device-restart] is invalid Command"));
            // module-Reboot names no module, which the monitor reports as an empty module name.
            Assert.True(k.WaitForLine(m, "[] is invalid Module"));
        }

        [Fact]
        public void Module_stopmonitor_stops_the_watchdog_startup_starts_a_module_and_startmonitor_resumes()
        {
            k.Command("module-stopmonitor");
            // The first 3 s let checks already under way finish; the next 3 s must then show no
            // "is Alive" line.
            k.Command("module-stopmonitor");
            Thread.Sleep(3000);
            var m = k.Mark;
            Thread.Sleep(3000);
            Assert.DoesNotContain("is Alive", k.Output.Substring(m));

            // With the watchdog stopped, only the startup commands can bring back the killed
            // KioskMonitor. The first is sent while the registry says Rebooting with no reboot
            // start time, the second after the status is set to Unknow, and a new process id is
            // required by the end.
            var old = KioskFixture.Pid("KioskMonitor");
            KioskFixture.Kill("KioskMonitor");
            RegistryHelper.SetModulStatus(Module.KioskMonitor, ModuleStatusEnum.Rebooting);
            new ModuleModel(Module.KioskMonitor).StartReboot = null;
            k.Command("module-startup-KioskMonitor");
            Thread.Sleep(2000);
            RegistryHelper.SetModulStatus(Module.KioskMonitor, ModuleStatusEnum.Unknow);
            k.Command("module-startup-KioskMonitor");
            Assert.True(KioskFixture.Restarted("KioskMonitor", old));

            m = k.Mark;
            // Resuming the watchdog must bring back its Middleware check, leaving the fixture as
            // the test found it.
            k.Command("module-startmonitor");
            Assert.True(k.WaitForLine(m, "[Middleware] is Alive"));
        }

        [Fact]
        public void Module_reboot_restarts_a_module_named_in_any_letter_case()
        {
            var old = KioskFixture.Pid("Middleware");
            k.Command("module-reboot-Middleware");
            Assert.True(KioskFixture.Restarted("Middleware", old));
        }

        [Fact]
        public void Device_commands_stop_and_start_the_status_reports_and_load_a_device()
        {
            const string report = "[KioskMonitor] from Monitor: {\"Command\":\"DeviceStatus\"";
            k.Command("device-stopmonitor");
            Thread.Sleep(3000);
            var m = k.Mark;
            Thread.Sleep(3000);
            Assert.DoesNotContain(report, k.Output.Substring(m));
            k.Command("device-startmonitor");
            Assert.True(k.WaitForLine(m, report));

            m = k.Mark;
            k.Command("device-reboot-EchoDevice");
            Assert.True(k.WaitForLine(m, "EchoDevice Ready"));
            // Printer is not a loaded device; the reloaded EchoDevice must be reported as existing
            // and never as not existing.
            k.Command("device-startup-Printer");
            k.Command("device-startup-EchoDevice");
            Assert.True(k.WaitForLine(m, "EchoDevice is Exist"));
            Assert.DoesNotContain("EchoDevice is Not Exist", k.Output.Substring(m));
        }

        [Fact]
        public void Watchdog_restarts_a_killed_module_and_a_UI_that_stops_reporting_with_a_log_to_Middleware()
        {
            var middleware = KioskFixture.Pid("Middleware");
            KioskFixture.Kill("Middleware");
            Assert.True(KioskFixture.Restarted("Middleware", middleware));
            var m = k.Mark;
            // The monitor goes on sending ModuleStatus requests to the restarted Middleware.
            Assert.True(k.WaitForLine(m, "[Middleware] from Monitor: {\"Command\":\"ModuleStatus\""));

            var ui = KioskFixture.Pid("UI");
            KioskFixture.Kill("UI");
            Assert.True(KioskFixture.Restarted("UI", ui));
            Assert.True(k.WaitForLine(m, "[Middleware] from Monitor", "UI is Crash,Restart Now"));

            // a module whose program cannot be started is tried again
            var path = RegistryHelper.GetModulPath(Module.KioskMonitor);
            var kiosk = KioskFixture.Pid("KioskMonitor");
            // The watchdog is stopped first so it cannot restart KioskMonitor from the good path
            // before the path is broken. Once resumed, it must log the failed start, then succeed
            // after the path is restored.
            k.Command("module-stopmonitor");
            Thread.Sleep(3000);
            KioskFixture.Kill("KioskMonitor");
            RegistryHelper.SetValue(Module.KioskMonitor, "Path", path + ".gone");
            RegistryHelper.SetModulStatus(Module.KioskMonitor, ModuleStatusEnum.Unknow);
            k.Command("module-startmonitor");
            Assert.True(KioskFixture.Wait(() => File.ReadAllText(Path.Combine(k.Dir, "MonitorModule.log")).Contains("Start KioskMonitor Exception"), 60));
            RegistryHelper.SetValue(Module.KioskMonitor, "Path", path);
            Assert.True(KioskFixture.Restarted("KioskMonitor", kiosk));
        }

        [Fact]
        public void Resource_report_reaches_KioskMonitor()
        {
            // The resource report arrives as a RemoteLogAdd whose kioskStatus carries cpu and the
            // other figures.
            Assert.True(k.WaitForLine(k.Mark, "[KioskMonitor] from Monitor: {\"Command\":\"RemoteLogAdd\"", "Total", "\"kioskStatus\":{\"cpu\""));
        }

        [Fact]
        public void Device_status_report_reaches_KioskMonitor()
        {
            // EchoDevice reports statusCode 0000 while its last parameter is not alert.
            Assert.True(k.WaitForLine(k.Mark, "[KioskMonitor] from Monitor: {\"Command\":\"DeviceStatus\"", "\"deviceName\":\"EchoDevice\",\"statusCode\":\"0000\""));
        }

        [Fact]
        public void Requests_IsAlive_and_Reboot()
        {
            var m = k.Mark;
            var ui = KioskFixture.Pid("UI");
            k.Request("Monitor IsAlive");
            // IsAlive is answered with the status Started, as an enum name in JSON.
            Assert.True(k.WaitForLine(m, "[KioskCommand] reply from Monitor: \"Started\""));
            k.Request("Monitor Reboot UI");
            Assert.True(KioskFixture.Restarted("UI", ui));
        }

        [Fact]
        public void Requests_WorkItemStateChange_reach_the_device()
        {
            var m = k.Mark;
            k.Request(Ask + "{\"DeviceName\":\"EchoDevice\",\"Worktype\":\"ExeCommand\",\"Paremater\":\"hello\"}");
            // ExeCommand returns the device's SendAction reply: hello gives EchoDevice HELLO.
            Assert.True(k.WaitForLine(m, "[KioskCommand] reply from Monitor: \"EchoDevice HELLO\""));

            k.Request(Ask + "{\"DeviceName\":\"Printer\",\"Worktype\":\"ExeCommand\"}");
            Assert.True(k.WaitForLine(m, "[KioskCommand] reply from Monitor: \"Printer is Not Exist\""));
            // The unknown device is also logged to Middleware. The log's enums are numbers, with
            // LogLevel 0 being Critical, and its quotes are escaped because the entry is a JSON
            // string inside Parmas.
            Assert.True(k.WaitForLine(m, "[Middleware] from Monitor: {\"Command\":\"PostLog\"", "Printer is Not Exist", "\\\"LogLevel\\\":0"));

            k.Request(Ask + "{\"DeviceName\":\"EchoDevice\",\"Worktype\":\"ExeResponseCommand\",\"Paremater\":\"ping\",\"Callback\":\"onPing\",\"CallbackId\":\"7\"}");
            // ExeResponseCommand answers with a UICallback request to the caller. Its Parmas is a
            // JSON array of the device reply and the CallbackId, and its ReviceMethordName is the
            // Callback.
            Assert.True(k.WaitForLine(m, "[KioskCommand] from Monitor: {\"Command\":\"UICallback\",\"Parmas\":\"[\\\"EchoDevice PING\\\",\\\"7\\\"]\"", "\"ReviceMethordName\":\"onPing\""));

            k.Request(Ask + "{\"DeviceName\":\"EchoDevice\",\"Worktype\":\"ResponseStatus\"}");
            Assert.True(k.WaitForLine(m, "[Middleware] from Monitor: {\"Command\":\"DeviceStatus\"", "EchoDevice"));

            k.Request(Ask + "{\"DeviceName\":\"\",\"Worktype\":9}");
            // With no device name and a Worktype of 9, which names no WorkType member, the reply
            // lists the loaded devices.
            Assert.True(k.WaitForLine(m, "[KioskCommand] reply from Monitor: [\"EchoDevice\"]"));
        }

        [Fact]
        public void A_device_Alert_reaches_Middleware_as_a_Device_log()
        {
            var m = k.Mark;
            k.Request(Ask + "{\"DeviceName\":\"EchoDevice\",\"Worktype\":\"ExeCommand\",\"Paremater\":\"alert\"}");
            // The alert parameter makes EchoDevice raise Alert, which reaches Middleware as a
            // PostLog with LogCategory 1, that is Device.
            Assert.True(k.WaitForLine(m, "[Middleware] from Monitor: {\"Command\":\"PostLog\"", "\\\"LogCategory\\\":1", "alert requested"));
        }
    }
}
