// Stand-in for a kiosk hardware device, a host that is not in this repository. Its replies are computed
// from the parameter it gets; the parameter "alert" raises Alert and turns its status to "0001".
using System;
using MonitorModuleLib;
using Newtonsoft.Json;

namespace EchoDevice
{
    public class EchoDevice : IDeviceComponent
    {
        private string last = "";

        public Action<string> Alert { get; set; }

        public string DeviceInfo
        {
            get
            {
                var alerted = last == "alert";
                return JsonConvert.SerializeObject(new
                {
                    statusCode = alerted ? "0001" : "0000",
                    Error = alerted ? "alert requested" : "",
                    paramJsonString = JsonConvert.SerializeObject(new { last })
                });
            }
        }

        public void CreateInstance()
        {
            // no hardware to open
        }

        public string SendAction(string parameter)
        {
            PostAction(parameter);
            return "EchoDevice " + (parameter ?? "").ToUpperInvariant();
        }

        public void PostAction(string parameter)
        {
            last = parameter ?? "";
            if (last == "alert")
                Alert?.Invoke("alert requested");
        }

        public void PostActionWithCallback(string parameter, Action<string> callback)
        {
            callback(SendAction(parameter));
        }
    }
}
