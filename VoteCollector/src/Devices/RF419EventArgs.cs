namespace VoteCollector.Devices
{
    using System;

    /// <summary>
    /// Represents the data type used to pass arguments to the RF419 events.
    /// </summary>
    public class RF419EventArgs : EventArgs
    {
        /// <summary>
        /// Occupies port of received data.
        /// </summary>
        public byte Port { get; private set; }

        /// <summary>
        /// Identifier of received data.
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Initializes this class
        /// </summary>
        /// <param name="port">value of read/write port</param>
        /// <param name="ID">value of made identifier</param>
        public RF419EventArgs(byte port, int ID)
        {
            // For a base ID event, Value carries the channel that Engage stores in
            // baseConfig.Channel.
            Port = port;
            Value = ID;
        }
    }
}
