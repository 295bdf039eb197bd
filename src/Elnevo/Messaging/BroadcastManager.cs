using System.Collections.Generic;

namespace Elnevo.Messaging 
{
	/// <summary>
	/// Routes messages to registered receivers by category bitmask. Each receiver object holds at
	/// most one registration.
	/// </summary>
	public static class BroadcastManager
	{
		
		/// <summary>
		/// Registers a message receiving delegate function to process incoming messages
		/// </summary>
		/// <param name="receiver">Object to pass as the first parameter to the delegate function</param>
		/// <param name="categories">Message Categories to accept</param>
		/// <param name="delegateFunction">Delegate function to receive message</param>
		public static void registerReceiver(object receiver, int categories, messageRxDelegate delegateFunction)
		{
			//Add/replace the entry for this message receiver
			_MessageReceivers[receiver] = new MessageReceiverInfo(categories, delegateFunction);
		}

		/// <summary>
		/// Removes the registration for a delegate function for the specified object
		/// </summary>
		/// <param name="receiver"></param>
		public static void removeReceiver(object receiver)
		{
			if (_MessageReceivers.ContainsKey(receiver))
			{
				_MessageReceivers.Remove(receiver);
			}
		}

		/// <summary>
		/// Broadcasts a message to all appropriate receivers
		/// </summary>
		/// <param name="categories">Categories to receive message (OR'd)</param>
		/// <param name="msg">Message to broadcast</param>
		public static void messageTx(int categories, Message msg)
		{
			// Dictionary order is not defined, so which receivers run before a broadcast is
			// stopped is not fixed. A delegate that registers or removes a receiver during this
			// loop makes the enumeration throw.
			foreach (MessageReceiverInfo recvInfo in _MessageReceivers.Values)
			{
				// Delivered when any category bit overlaps; a message sent with 0 reaches no one.
				if ((categories & recvInfo.MessageCategories) != 0)
				{
					//Call the receiving function - if it returns true, stop the broadcast
					if (recvInfo.MessageRx(msg))
						break;
				}
			}
		}

		private static Dictionary<object, MessageReceiverInfo> _MessageReceivers = new Dictionary<object, MessageReceiverInfo>();

		private class MessageReceiverInfo
		{
			public int MessageCategories;
			public messageRxDelegate MessageRx;
			public MessageReceiverInfo(int cat, messageRxDelegate d)
			{
				MessageCategories = cat;
				MessageRx = d;
			}
		}

	    public delegate bool messageRxDelegate(Message m);
	}
}
