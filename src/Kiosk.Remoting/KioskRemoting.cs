/*
 * Lets the kiosk's programs call each other over local IPC remoting. A process gets one published
 * KioskRemoting per name, on server port "Kiosk.<name>". A call gets a proxy to the target's
 * published object and invokes its Receive, which raises ReceiveMessage and returns the handlers'
 * Result as JSON. PostMessage makes that call in the background and only logs failures, while
 * SendMessage waits a bounded time and deserializes the reply.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Kiosk.Remoting
{
    /// <summary>
    /// Kiosk上各程式之間的訊息，以本機IPC通道傳送；每個程式以自己的Module名稱提供服務
    /// </summary>
    public class KioskRemoting : MarshalByRefObject
    {
        /// <summary>
        /// Instances published by this process, by name; also the lock for creating them.
        /// </summary>
        private static readonly Dictionary<string, KioskRemoting> Instances = new Dictionary<string, KioskRemoting>();
        private static readonly ILog logger = LogManager.GetLogger(typeof(KioskRemoting));
        /// <summary>
        /// Writes and reads enums as names, so a ModuleStatusEnum.Started result travels as
        /// "Started".
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        /// <summary>
        /// The name this instance was published under, passed to the target as the source of each
        /// call.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// 收到其他程式的訊息
        /// </summary>
        public event EventHandler<ReceiveMessageEventArgs> ReceiveMessage;

        private KioskRemoting(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// 同一程式內同一名稱取得同一個實體
        /// </summary>
        public static KioskRemoting GetRemotingInstance(string name)
        {
            lock (Instances)
            {
                KioskRemoting instance;
                if (!Instances.TryGetValue(name, out instance))
                {
                    // The client channel for outgoing calls is registered once per process,
                    // together with the first instance.
                    if (Instances.Count == 0)
                        ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                    instance = new KioskRemoting(name);
                    // Server port "Kiosk.<name>" and object URI "<name>" make up the address that
                    // Call builds for this name.
                    ChannelServices.RegisterChannel(new IpcServerChannel(name, PortName(name)), false);
                    RemotingServices.Marshal(instance, name);
                    Instances.Add(name, instance);
                }
                return instance;
            }
        }

        /// <summary>
        /// 不等待回覆；對方未啟動時只記Log
        /// </summary>
        public void PostMessage<T>(string target, T msg)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Call(target, msg);
                }
                catch (Exception e)
                {
                    logger.Error(string.Format("PostMessage to [{0}] failed", target), e);
                }
            });
        }

        /// <summary>
        /// 等待對方的Result；對方未啟動或逾時(秒)則丟出例外
        /// </summary>
        public TOut SendMessage<TIn, TOut>(string target, TIn msg, int seconds)
        {
            var call = Task.Factory.StartNew(() => Call(target, msg));
            try
            {
                // On timeout only the wait is given up; the call task keeps running.
                if (!call.Wait(TimeSpan.FromSeconds(seconds)))
                    throw new TimeoutException(string.Format("[{0}] did not answer in {1} s", target, seconds));
            }
            catch (AggregateException e)
            {
                // Rethrows the call's own exception instead of the wrapper.
                throw e.InnerException;
            }
            // A null Result on the other side arrives as JSON null and becomes default(TOut).
            return JsonConvert.DeserializeObject<TOut>(call.Result, JsonSettings);
        }

        private string Call<T>(string target, T msg)
        {
            var remote = (KioskRemoting)Activator.GetObject(typeof(KioskRemoting), "ipc://" + PortName(target) + "/" + target);
            // A string message is sent as is; any other value is serialized to JSON with enum
            // names.
            return remote.Receive(name, (object)msg as string ?? JsonConvert.SerializeObject(msg, JsonSettings));
        }

        /// <summary>
        /// 由遠端呼叫：交給ReceiveMessage處理，傳回其Result
        /// </summary>
        public string Receive(string source, string message)
        {
            var args = new ReceiveMessageEventArgs(source, message);
            // With no handler attached, or none that sets Result, the reply is JSON null.
            ReceiveMessage?.Invoke(this, args);
            return JsonConvert.SerializeObject(args.Result, JsonSettings);
        }

        public override object InitializeLifetimeService()
        {
            // A null lease means the published object never expires for as long as the process
            // runs.
            return null;
        }

        private static string PortName(string name)
        {
            return "Kiosk." + name;
        }

        public class ReceiveMessageEventArgs : EventArgs
        {
            private readonly string message;

            public ReceiveMessageEventArgs(string source, string message)
            {
                SourceAppcliction = source;
                this.message = message;
            }

            /// <summary>
            /// 送出訊息的程式名稱
            /// </summary>
            public string SourceAppcliction { get; private set; }

            /// <summary>
            /// 回給SendMessage的結果
            /// </summary>
            public object Result { get; set; }

            public T Message<T>()
            {
                if (typeof(T) == typeof(string))
                    return (T)(object)message;
                // Message<string> returns the raw text and other types are parsed from it, so one
                // message can be read both as text and as a ModuleRequestDataModel.
                return JsonConvert.DeserializeObject<T>(message, JsonSettings);
            }
        }
    }
}
