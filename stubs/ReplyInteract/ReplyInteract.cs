// Stand-in for the EvdaRio Interact base station SDK (ReplyInteract), which no package registry
// serves. It holds only the members that Devices/Interact.cs calls. Over USB (mode 1) no base is
// found: each probed id is reported offline. With IP hosts (mode 2) the base of the n-th id is the
// TCP peer at the n-th address of BaseIP (host:port). It speaks in lines of text:
//   peer -> stand-in, first line:  serial|channel
//   peer -> stand-in, then:        keypad|value           (a key press)
//                                  keypad|value|commit    (a key press in an election; commit 1 or 0)
//                                  DOWNLOAD|keypad|status|info   (a data download report)
//   stand-in -> peer:              MSG keypad text        (Message.Display)
// The running application raises each key press as its KeyStatus, with the base id as tag.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace ReplyInteract
{
    public class BaseConnection
    {
        private class Base
        {
            public TcpClient Client;
            public StreamWriter Writer;
            public string Serial;
            public int Channel, MinKeypad, MaxKeypad, Power;
        }

        private readonly Dictionary<int, Base> bases = new Dictionary<int, Base>();
        private readonly object keyPressLock = new object();

        public string BaseIP { get; set; }
        public int DeviceEncoding { get; set; }

        public event Action<int, int> BaseOnLine;
        internal event Action<int, string[]> KeyPressed;

        public void Open(int mode, string ids)
        {
            var baseIDs = ParseIDs(ids);
            var hosts = mode == 2 && BaseIP != null ? BaseIP.Split(',') : new string[0];
            if (mode != 2)
                Thread.Sleep(200); // a search on USB takes its time
            for (int i = 0; i < baseIDs.Count; i++)
            {
                var item = i < hosts.Length ? Connect(hosts[i].Trim()) : null;
                if (item != null)
                {
                    lock (bases) bases[baseIDs[i]] = item;
                    int baseID = baseIDs[i];
                    new Thread(() => Receive(baseID, item)) { IsBackground = true }.Start();
                }
                if (BaseOnLine != null) BaseOnLine(baseIDs[i], item != null ? 1 : 0);
            }
        }

        public void Close()
        {
            lock (bases)
            {
                foreach (var item in bases.Values) item.Client.Close();
                bases.Clear();
            }
        }

        internal bool TryGetBase(int baseID, out string serial, out int[] config)
        {
            Base item;
            lock (bases) bases.TryGetValue(baseID, out item);
            serial = item != null ? item.Serial : null;
            config = item != null ? new[] { item.Channel, item.MinKeypad, item.MaxKeypad, item.Power } : null;
            return item != null;
        }

        internal void SetConfig(int baseID, int channel, int minKeypad, int maxKeypad, int power)
        {
            lock (bases)
            {
                Base item;
                if (!bases.TryGetValue(baseID, out item)) return;
                item.Channel = channel;
                item.MinKeypad = minKeypad;
                item.MaxKeypad = maxKeypad;
                item.Power = power;
            }
        }

        internal void Send(int keypad, string line)
        {
            lock (bases)
            {
                foreach (var pair in bases.Where(b => keypad < 1000 || b.Key == keypad / 1000))
                {
                    try { pair.Value.Writer.WriteLine(line); }
                    catch (Exception) { }
                }
            }
        }

        private static List<int> ParseIDs(string ids)
        {
            var result = new List<int>();
            foreach (var part in ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var range = part.Split('-');
                int first = int.Parse(range[0]), last = int.Parse(range[range.Length - 1]);
                for (int id = first; id <= last; id++) result.Add(id);
            }
            return result;
        }

        private static Base Connect(string host)
        {
            try
            {
                var hp = host.Split(':');
                var client = new TcpClient(hp[0], hp.Length == 2 ? int.Parse(hp[1]) : 5000);
                var reader = new StreamReader(client.GetStream());
                var fields = (reader.ReadLine() ?? string.Empty).Split('|');
                if (fields.Length < 2)
                {
                    client.Close();
                    return null;
                }
                return new Base
                {
                    Client = client,
                    Writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" },
                    Serial = fields[0],
                    Channel = int.Parse(fields[1])
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Receive(int baseID, Base item)
        {
            try
            {
                var reader = new StreamReader(item.Client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length > 0 && KeyPressed != null)
                        lock (keyPressLock) KeyPressed(baseID, line.Split('|'));
                }
            }
            catch (Exception) { }
            bool lost;
            lock (bases)
            {
                Base current;
                lost = bases.TryGetValue(baseID, out current) && current == item && bases.Remove(baseID);
            }
            if (lost && BaseOnLine != null) BaseOnLine(baseID, 0);
        }
    }

    public class BaseManage
    {
        public BaseConnection BaseConnection { get; set; }

        public event Action<int, int, int, int, string> BaseModelInfo;
        public event Action<int, int, string, string, string> BaseModelInfoEx;
        public event Action<int, int, int, int, int> BaseConfig;
        public event Action<int, int> KeyLanguage;
        public event Action<int, int, int, int, int, int> BasicFeature;

        public void GetModelInfo(int baseID)
        {
            string serial;
            int[] config;
            if (BaseConnection.TryGetBase(baseID, out serial, out config) && BaseModelInfo != null)
                BaseModelInfo(baseID, 0, 1, 1, serial);
        }

        public void GetConfig(int baseID)
        {
            string serial;
            int[] config;
            if (BaseConnection.TryGetBase(baseID, out serial, out config) && BaseConfig != null)
                BaseConfig(baseID, config[0], config[1], config[2], config[3]);
        }

        public void SetConfig(int baseID, int newBaseID, int channel, int minKeypad, int maxKeypad, int power)
        {
            BaseConnection.SetConfig(baseID, channel, minKeypad, maxKeypad, power);
            GetConfig(newBaseID);
        }

        public void SetKeyLanguage(int baseID, int language)
        {
            if (KeyLanguage != null) KeyLanguage(baseID, language);
        }

        public void SetBasicFeature(int baseID, int keyReportMode, int keyOffTime, int backLightMode, int buzzerMode, int commitMode)
        {
            if (BasicFeature != null) BasicFeature(baseID, keyReportMode, keyOffTime, backLightMode, buzzerMode, commitMode);
        }
    }

    /// <summary>A keypad application: while it runs, each key press is raised as its KeyStatus.</summary>
    public abstract class KeypadApplication
    {
        protected Stopwatch stopWatch;

        public BaseConnection BaseConnection { get; set; }
        public int Options { get; protected set; }
        public bool Revisable { get; protected set; }

        protected void Run(int options, bool revisable)
        {
            Options = options;
            Revisable = revisable;
            stopWatch = Stopwatch.StartNew();
            BaseConnection.KeyPressed += OnKeyPressed;
        }

        public void Stop()
        {
            BaseConnection.KeyPressed -= OnKeyPressed;
        }

        private void OnKeyPressed(int baseID, string[] fields)
        {
            int keyID;
            if (fields.Length >= 2 && int.TryParse(fields[0], out keyID))
                KeyPressed(baseID.ToString(), keyID, fields);
        }

        protected abstract void KeyPressed(string baseTag, int keyID, string[] fields);
    }

    public class Vote : KeypadApplication
    {
        public event Action<string, int, string> KeyStatus;

        public void Start(int options, bool revisable) { Run(options, revisable); }

        protected override void KeyPressed(string baseTag, int keyID, string[] fields)
        {
            if (KeyStatus != null) KeyStatus(baseTag, keyID, fields[1]);
        }
    }

    /// <summary>Base of the applications whose key status carries the key time in seconds.</summary>
    public abstract class TimedApplication : KeypadApplication
    {
        public event Action<string, int, string, double> KeyStatus;

        public void Start(int options, bool revisable) { Run(options, revisable); }

        protected override void KeyPressed(string baseTag, int keyID, string[] fields)
        {
            if (KeyStatus != null) KeyStatus(baseTag, keyID, fields[1], stopWatch.Elapsed.TotalSeconds);
        }
    }

    public class TrueFalse : TimedApplication { }

    public class Choices : TimedApplication { }

    public class Number : TimedApplication { }

    public class Election : KeypadApplication
    {
        public event Action<string, int, int, string> KeyStatus;
        public event Action<int, int, string> DataDownload;

        public string Data { get; private set; }

        public void Start(int options, string data, bool revisable)
        {
            Data = data;
            Run(options, revisable);
        }

        public void StartDownload(string data)
        {
            Data = data;
            BaseConnection.KeyPressed += OnDownload;
        }

        public void StopDownload()
        {
            BaseConnection.KeyPressed -= OnDownload;
        }

        private void OnDownload(int baseID, string[] fields)
        {
            if (fields.Length == 4 && fields[0] == "DOWNLOAD" && DataDownload != null)
                DataDownload(int.Parse(fields[1]), int.Parse(fields[2]), fields[3]);
        }

        protected override void KeyPressed(string baseTag, int keyID, string[] fields)
        {
            if (KeyStatus != null) KeyStatus(baseTag, keyID, fields.Length > 2 && fields[2] == "1" ? 1 : 0, fields[1]);
        }
    }

    public class Message
    {
        public BaseConnection BaseConnection { get; set; }

        public void Display(int keypad, string text)
        {
            BaseConnection.Send(keypad, "MSG " + keypad + " " + text);
        }
    }
}
