/*
 * Tests the Engage device with an RF419Proxy. Post feeds the proxy window messages through its
 * non-public WndProc, standing in for the messages the native library posts, so records, base ids
 * and broadcast notices reach the proxy without hardware. Each test sets the RF419_BASES
 * environment variable before the UI thread runs and clears it in finally, so its value never
 * reaches another test.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using VoteCollector.Devices;
using Xunit;

namespace VoteCollector.Tests
{
    public class EngageTests
    {
        /// <summary>Hands the proxy a window message as the native library posts it: five header bytes, then an ANSI string.</summary>
        static void Post(RF419Proxy proxy, int port, byte[] header, string text)
        {
            // The length is header plus text plus one; a new array is zero-filled, so the text is
            // followed by a zero byte.
            var bytes = new byte[header.Length + text.Length + 1];
            header.CopyTo(bytes, 0);
            // ASCII gives one byte per character, which the length above relies on.
            Encoding.ASCII.GetBytes(text).CopyTo(bytes, header.Length);
            // The bytes go to unmanaged memory for the message's LParam; finally frees the memory
            // even when WndProc throws.
            IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                // The port is passed as WParam and the buffer pointer as LParam.
                var args = new object[] { Message.Create(IntPtr.Zero, 0x401, (IntPtr)port, buffer) };
                // Reflection is needed because WndProc is a non-public instance method.
                typeof(RF419Proxy).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(proxy, args);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void EngageVoteIsPreparedStartedAndStopped()
        {
            Environment.SetEnvironmentVariable("RF419_BASES", "E100,E200");
            try
            {
                UI.Run(() =>
                {
                    var collector = UI.Collector();
                    collector.Connect("Engage", null);
                    // No SecretKey was set, so the status text ends in "Secret Key: No".
                    Assert.Equal("Device: EvdaRio Engage. Status: Connected. Secret Key: No", collector.GetDeviceStatus());
                    Assert.Equal(3, collector.PrepareVoting("YesNoAbstain", 1, 3, new int[0]));
                    Assert.Equal(3, collector.StartVoting());
                    Assert.True(collector.IsVoting);
                    collector.StopVoting();
                    Assert.False(collector.IsVoting);
                    collector.Disconnect();
                    Assert.False(collector.IsDeviceConnected);
                    collector.Close();
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("RF419_BASES", null);
            }
        }

        [Fact]
        public void PostedRecordsAreDecoded()
        {
            Environment.SetEnvironmentVariable("RF419_BASES", "E100");
            try
            {
                UI.Run(() =>
                {
                    var proxy = new RF419Proxy();
                    var engage = new Engage(proxy, "en", false, false, false);
                    // A base ID or a record before any base is connected is ignored.
                    Post(proxy, 1, new byte[] { 10, 0, 0, 0, 0 }, "X12");
                    Post(proxy, 1, new byte[] { 2, 1, 0x81, 0, 1 }, "00012CABCDEF59:");
                    Assert.True(engage.Connect(null));
                    KeypadDataReceivedEventArgs received = null;
                    engage.KeypadDataReceived += (s, e) => received = e;

                    // After Connect, the same record raises KeypadDataReceived. The event carries
                    // transponder 0, keypad 33, serial ABCDEF, value "0", timestamp 300 and
                    // battery 59.
                    Post(proxy, 1, new byte[] { 2, 1, 0x81, 0, 1 }, "00012CABCDEF59:");
                    Assert.Equal(new object[] { 0, 33, "ABCDEF", "0", 300, 59 }, new object[] { received.TransponderID, received.KeypadID,
                        received.SerialNumber, received.Value, received.TimeStamp, received.BatteryLevel });

                    received = null;
                    // A record on port 2 with this header raises no keypad event.
                    Post(proxy, 2, new byte[] { 2, 0, 3, 0, 1 }, "00012CABCDEF591");
                    Assert.Null(received);

                    int laps = 0;
                    proxy.BroadcastLap += (s, e) => laps++;
                    // Two broadcast notices with different text raise BroadcastLap only once.
                    Post(proxy, 1, new byte[] { 9, 0, 0, 0, 0 }, "012/012");
                    Post(proxy, 1, new byte[] { 9, 0, 0, 0, 0 }, "012/013");
                    Assert.Equal(1, laps);
                    engage.Close();
                    proxy.Close();
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("RF419_BASES", null);
            }
        }
    }
}
