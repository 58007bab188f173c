namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Where a received interface message stands.</summary>
	public enum HL7MessageStatus { Received, Consumed }
}
