/*
 * Holds one message with an id, time, sender, title and body; sorting orders messages by id alone.
 */
namespace PelteTra
{
	using System;

	public struct SmartMessage : IComparable<SmartMessage>
	{
		#region Public Members

		public long id { get; set; }
		public DateTime datetime { get; set; }
		public string sender { get; set; }
		public string title { get; set; }
		public string body { get; set; }

		#endregion
		#region IComparable<SmartMessage> Members

		public int CompareTo(SmartMessage other) {
			return id.CompareTo(other.id);
		}

		#endregion
	}
}
