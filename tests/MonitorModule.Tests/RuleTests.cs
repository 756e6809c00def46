/*
 * xUnit tests that pin down behaviour of three parts of the monitor: messaging between named
 * remoting instances in one process, the device manager's status report and its handling of
 * unknown devices, and module and job records kept in the current user's registry. Each registry
 * test first deletes its key so it starts from nothing. The remoting tests use a distinct instance
 * name per test, because asking twice for one name returns the same object, so handlers attached
 * in one test would remain on that shared instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataLib.Common;
using DataLib.DataModel;
using Kiosk.Remoting;
using KMSEntityLib.SystemEnum;
using Microsoft.Win32;
using MonitorModuleLib;
using Xunit;

namespace MonitorModule.Tests
{
    public class RemotingRules
    {
        [Fact]
        public void SendMessage_returns_the_Result_of_the_target_and_a_string_payload_goes_as_it_is()
        {
            var a = KioskRemoting.GetRemotingInstance("RulesA");
            var b = KioskRemoting.GetRemotingInstance("RulesB");
            Assert.Same(b, KioskRemoting.GetRemotingInstance("RulesB"));
            string got = null, from = null;
            b.ReceiveMessage += (s, e) =>
            {
                got = e.Message<string>();
                from = e.SourceAppcliction;
                e.Result = ModuleStatusEnum.OK;
            };
            // The payload is deliberately malformed JSON: it must reach the handler unchanged,
            // which shows a string payload is not parsed. The handler's Result is what SendMessage
            // returns.
            Assert.Equal(ModuleStatusEnum.OK, a.SendMessage<string, ModuleStatusEnum>("RulesB", "{not json", 5));
            Assert.Equal("{not json", got);
            Assert.Equal("RulesA", from);
        }

        [Fact]
        public void SendMessage_throws_when_the_target_is_down_or_late_and_PostMessage_does_not()
        {
            var a = KioskRemoting.GetRemotingInstance("RulesC");
            // A handler that sleeps 3000 ms is used with a wait limit of 1 below, so that send is
            // expected to overrun and throw TimeoutException.
            KioskRemoting.GetRemotingInstance("RulesSlow").ReceiveMessage += (s, e) => Thread.Sleep(3000);
            // No instance named RulesNobody is ever created. ThrowsAny is used because the
            // exception type for an absent target is not pinned.
            Assert.ThrowsAny<Exception>(() => a.SendMessage<string, string>("RulesNobody", "x", 5));
            Assert.Throws<TimeoutException>(() => a.SendMessage<string, string>("RulesSlow", "x", 1));
            // There is no assertion here: PostMessage to the same absent target passes simply by
            // returning without an exception.
            a.PostMessage("RulesNobody", "x");
        }
    }

    public class DeviceManagerRules
    {
        /// <summary>
        /// A stub device that only supplies a fixed DeviceInfo string. Its action methods throw
        /// because these tests only read that info.
        /// </summary>
        private class FixedInfoDevice : IDeviceComponent
        {
            public FixedInfoDevice(string info)
            {
                DeviceInfo = info;
            }

            public Action<string> Alert { get; set; }
            public string DeviceInfo { get; private set; }
            public void CreateInstance() { }
            public string SendAction(string parameter) { throw new NotSupportedException(); }
            public void PostAction(string parameter) { throw new NotSupportedException(); }
            public void PostActionWithCallback(string parameter, Action<string> callback) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Records the device name passed as the second argument of the manager's callback, which
        /// is checked when a lookup fails.
        /// </summary>
        private readonly List<string> posted = new List<string>();

        private DeviceManager NewManager()
        {
            var dm = new DeviceManager(KioskRemoting.GetRemotingInstance("DeviceRules"), AppDomain.CurrentDomain.BaseDirectory, (info, device) => posted.Add(device));
            // Waits for DeviceInited to become true, with a limit of 30, then calls StopMonitor
            // before the test changes DeviceMap.
            Assert.True(KioskFixture.Wait(() => dm.DeviceInited, 30));
            dm.StopMonitor();
            return dm;
        }

        [Fact]
        public void PrepareStatusData_gives_0004_without_a_statusCode_and_0005_when_DeviceInfo_is_unreadable()
        {
            var dm = NewManager();
            // "{}" is readable but has no statusCode, so it is expected to give 0004. "<xml/>"
            // cannot be read at all, giving 0005. EchoDevice comes from the settings and reports
            // 0000.
            dm.DeviceMap.Add("NoCode", new FixedInfoDevice("{}"));
            dm.DeviceMap.Add("Broken", new FixedInfoDevice("<xml/>"));
            var data = dm.PrepareStatusData(5);
            var codes = data.deviceStatusClassAry.ToDictionary(d => d.deviceName, d => d.statusCode);
            Assert.Equal("0000", codes["EchoDevice"]);
            Assert.Equal("0004", codes["NoCode"]);
            Assert.Equal("0005", codes["Broken"]);
            Assert.Equal(ModuleRequestCommand.DeviceStatus, data.Command);
            Assert.Equal(5, data.JoBId);
        }

        [Fact]
        public void GetDevice_of_a_device_not_in_the_settings_reports_to_Middleware_and_throws()
        {
            var dm = NewManager();
            // Scanner is absent from the settings, so the lookup must both throw and pass the name
            // to the callback.
            Assert.Throws<KeyNotFoundException>(() => dm.GetDevice("Scanner"));
            Assert.Contains("Scanner", posted);
        }
    }

    public class RegistryRules
    {
        [Fact]
        public void A_module_is_read_afresh_each_time_and_is_Unknow_and_named_after_itself_with_nothing_recorded()
        {
            // Passing false means no exception is thrown when the key is already missing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Kiosk\KioskCommand", false);
            var md = new ModuleModel(Module.KioskCommand);
            Assert.Equal(ModuleStatusEnum.Unknow, md.Status);
            Assert.Equal("KioskCommand", md.ProcessName);
            Assert.Null(md.StartReboot);

            var at = DateTime.Now;
            // The status is written after md was built, yet md.Status shows it, proving the value
            // is read on each access rather than cached.
            RegistryHelper.SetModulStatus(Module.KioskCommand, ModuleStatusEnum.Crash);
            md.StartReboot = at;
            Assert.Equal(ModuleStatusEnum.Crash, md.Status);
            // A new instance sees the time set through the old one, so StartReboot is stored in
            // the registry.
            Assert.Equal(at, new ModuleModel(Module.KioskCommand).StartReboot);
        }

        [Fact]
        public void A_job_is_null_until_recorded_and_ChagneStatus_records_its_status()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Kiosk\Monitor\Job", false);
            Assert.Null(RegistryHelper.JobRegistry.GetJobRegistry(42));
            Registry.CurrentUser.CreateSubKey(@"Software\Kiosk\Monitor\Job\42").Close();
            string info = null;
            // The key exists but is empty. The call is expected to succeed and store the status as
            // the enum's name text.
            Assert.True(RegistryHelper.JobRegistry.GetJobRegistry(42, Module.Monitor).ChagneStatus(WorkItemStatus.Accepted, ref info));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Kiosk\Monitor\Job\42"))
                Assert.Equal("Accepted", key.GetValue("Status"));
        }
    }
}
