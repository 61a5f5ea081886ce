/*
 * Bundles a sender, a byte message id, a message object and an argument with a local posting time
 * and a process-wide sequence number. Equality, hashing and the == and != operators compare only
 * that number, so two messages with equal payloads still differ.
 */
using System;

namespace Renvatia.Threading.Notifications
{
	public struct NotificationMessage
	{
		private readonly long m_UniqueId;

		private readonly byte m_MessageId;
		private readonly object m_Sender;
		private readonly object m_Message;
		private readonly object m_Argument;

		private readonly DateTime m_PostedTimeStamp;
		/// <summary>
		/// Set only through MarkSheduledForRetry; because this is a struct, the flag changes only
		/// on the copy that call is made on.
		/// </summary>
		internal bool m_ScheduledForRetry;

		private static object s_SyncRoot = new object();
		private static long s_NextId = 0;

		internal NotificationMessage(object Sender, byte MessageId, object Message, object Argument)
		{
			m_PostedTimeStamp = DateTime.Now;

			m_Sender = Sender;

			m_MessageId = MessageId;
			m_Message = Message;
			m_Argument = Argument;

			m_ScheduledForRetry = false;

			// The lock keeps concurrent constructors from reading the same counter value, so ids
			// run 0, 1, 2 in creation order.
			lock (s_SyncRoot)
			{
				m_UniqueId = s_NextId;
				s_NextId++;
			}
		}

		public long UniqueId
		{
			get
			{
				return m_UniqueId;
			}
		}

		public byte MessageId
		{
			get
			{
				return m_MessageId;
			}
		}

		public object Sender
		{
			get
			{
				return m_Sender;
			}
		}

		public object Message
		{
			get
			{
				return m_Message;
			}
		}

		public object Argument
		{
			get
			{
				return m_Argument;
			}
		}

		public DateTime PostedTimeStamp
		{
			get
			{
				return m_PostedTimeStamp;
			}
		}

		internal void MarkSheduledForRetry()
		{
			this.m_ScheduledForRetry = true;
		}

	    public override bool Equals(object obj)
	    {
	        if (obj is NotificationMessage)
	        {
	            return m_UniqueId.Equals(((NotificationMessage) obj).m_UniqueId);
	        }

	        return false;
	    }

	    public override int GetHashCode()
	    {
	        // Keeps the low 32 bits, so ids 5 and 4294967301 share hash 5, while Equals still
	        // tells them apart.
	        return (int)m_UniqueId;
	    }

	    public static bool operator ==(NotificationMessage x, NotificationMessage y)
	    {
	        return x.m_UniqueId.Equals(y.m_UniqueId);
	    }

	    public static bool operator !=(NotificationMessage x, NotificationMessage y)
	    {
	        return !(x == y);
	    }
	}
}
