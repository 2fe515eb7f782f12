#region Auto-generated using statements and namespace declaration
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
#endregion Auto-generated using statements and namespace declaration
namespace VoteCollector.Devices
{
	/// <summary>
	/// Keypad message cache and serialization helper. 
	/// </summary>
	class MessageCache
	{
		#region Keypad message
		/// <summary>
		/// Nested message structure.
		/// </summary>
		public struct Message
		{
			/// <summary>
			/// Message cookie identifier number. 0 is reserved in Interact for no acknowledgement, and 1-100 for automatic value.
			/// </summary>
			public int id;
			/// <summary>
			/// Keypad serial number. Leave empty for multi-cast messages.
			/// </summary>
			public string sn;
			/// <summary>
			/// Actual UTF characters.
			/// </summary>
			public string text;
			/// <summary>
			/// Set to true, after receiving an acknowlegement.
			/// </summary>
			public bool ack;
			/// <summary>
			/// Set to true after a message timeout.
			/// </summary>
			public bool timedout;
		}
		#endregion Keypad message

		#region Protected fields
		/// <summary>
		/// Keypad message cache.
		/// </summary>
		/// <remarks>For external serialization, convert to list before converting to JSON as shown:
		/// string json = JsonConvert.SerializeObject(messages.Values.ToArray(), Formatting.Indented);</remarks>
		protected Dictionary<int, Message> cache = new Dictionary<int, Message>();
		#endregion Protected fields

		#region Public interface 
		/// <summary>
		/// Adds one message to the cache.
		/// </summary>
		/// <param name="msgID">Message command identifier</param>
		/// <param name="serialNumber">Unique device serial number</param>
		/// <param name="text">Actual text message</param>
		public void Add(int msgID, string serialNumber, string text)
		{
			Message message = new Message();
			message.id = msgID;
			message.sn = serialNumber;
			message.text = text;
			// A repeated ID replaces the earlier entry and resets its ack and timeout flags.
			cache[msgID] = message;
		}

		/// <summary>
		/// Checks if the cache has a message matching the ID number.
		/// </summary>
		/// <param name="msgId">Message command identifier</param>
		/// <returns>True, if found</returns>
		public bool HasMessage(int msgId)
		{
			return cache.ContainsKey(msgId);
		}

		/// <summary>
		/// Sets an acknowledgement state for the specified message.
		/// </summary>
		/// <param name="msgID">Message command identifier</param>
		/// <param name="serialNumber"></param>
		/// <returns>The original text if the message was found, otherwise null.</returns>
		public string Acknowledge(int msgID, string serialNumber = null)
		{
			Message message;
			// Message is a struct, so the changed copy must be stored back in the cache or the
			// flags are lost.
			if (cache.TryGetValue(msgID, out message))
			{
				message.ack = true;
				if (serialNumber != null)
				{
					message.sn = serialNumber;
				}
				// Writes the changed copy back to the cache.
				cache[msgID] = message;
				return message.text;
			}
			return null;
		}

		/// <summary>
		/// Sets a timeout state for the specified message.
		/// </summary>
		/// <param name="msgID">Message command identifier</param>
		/// <param name="serialNumber"></param>
		/// <returns>The original text if the message was found, otherwise null.</returns>
		public string Timeout(int msgID, string serialNumber = null)
		{
			Message message;
			if (cache.TryGetValue(msgID, out message))
			{
				message.timedout = true;
				if (serialNumber != null)
				{
					message.sn = serialNumber;
				}
				// The struct copy is written back so the timeout flag stays.
				cache[msgID] = message;
				return message.text;
			}
			return null;
		}

		/// <summary>
		/// Tries to read the message from the cache.
		/// </summary>
		/// <param name="msgID">Message command identifier</param>
		/// <returns>The message acknowledgement structure.</returns>
		public Message Read(int msgID)
		{
			Message message;
			// A missing ID gives a default Message: id 0, null strings and both flags false.
			cache.TryGetValue(msgID, out message);
			return message;
		}

		/// <summary>
		/// Clears the cache.
		/// </summary>
		public void Clear()
		{
			cache.Clear();
		}

		/// <summary>
		/// Serializes the whole cache for upload, logging or debugging.
		/// </summary>
		/// <returns>String of structures in JSON format.</returns>
		public string GetSerializedData()
		{
			// Only the values are serialized, as a JSON array; the keys already equal each id.
			return JsonConvert.SerializeObject(cache.Values);
		}
		#endregion Public interface
	}
}
