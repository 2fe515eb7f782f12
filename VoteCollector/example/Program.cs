using System;
using System.Windows.Threading;
using log4net.Config;

namespace VoteCollector.Example
{
    /// <summary>
    /// Runs one vote headless, the way the window uses the collector.
    /// Usage: Example [device [hosts [mode [minKeypad-maxKeypad [seconds]]]]]
    /// Defaults: Simulator - YesNoAbstain 1-10 5 (a hosts value of "-" connects without hosts).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string device = args.Length > 0 ? args[0] : "Simulator";
            string hosts = args.Length > 1 && args[1] != "-" ? args[1] : null;
            string mode = args.Length > 2 ? args[2] : "YesNoAbstain";
            string[] keypads = (args.Length > 3 ? args[3] : "1-10").Split('-');
            double seconds = args.Length > 4 ? double.Parse(args[4]) : 5;

            BasicConfigurator.Configure();
            var collector = new VoteCollector();
            collector.AllowSimulator = true;

            collector.Connect(device, hosts);
            // Interact connects in the background.
            Pump(15, () => collector.IsDeviceConnected);
            Console.WriteLine("Device status: " + collector.GetDeviceStatus());

            int prepared = collector.PrepareVoting(mode, int.Parse(keypads[0]), int.Parse(keypads[keypads.Length - 1]), new int[0]);
            Console.WriteLine("Prepare voting: " + prepared);
            int started = -8;
            // Interact configures its bases in the background before it can start.
            Pump(5, () => (started = collector.StartVoting()) >= 0);
            Console.WriteLine("Start voting: " + started);

            Pump(seconds, () => false);

            Console.WriteLine("Result: " + string.Join(",", collector.StopVoting()) + " " + collector.VoteResult);
            Console.WriteLine("Votes: " + collector.GetVotes());
            Console.WriteLine("Vote log: " + collector.GetVoteLog());
            Console.WriteLine("Message log: " + collector.GetMessageLog());
            collector.Close();
        }

        /// <summary>Runs the dispatcher loop until done() is true or the seconds have passed.</summary>
        static void Pump(double seconds, Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (s, e) =>
            {
                if (done() || DateTime.Now >= end)
                {
                    timer.Stop();
                    frame.Continue = false;
                }
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
    }
}
