/*
 * Persists one file exchanged with a clearinghouse. XmissionCorepoint.DownloadReports creates
 * these rows with type "ERA", the file name, text content, clearinghouse and receipt time;
 * ERADralanoVaultProcessor.ImportERAFile later parses DataContent and sets MessageProcessed on
 * success or IsError on failure.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>One file sent to or received from a clearinghouse (an ERA download has TransmissionType "ERA").</summary>
	public partial class TransmissionData : EntityObject
	{
		public Guid TransmissionDataUid { get => Get<Guid>(); set => Set(value); }
		public Guid ClaimClearingHouseUid { get => Get<Guid>(); set => Set(value); }
		public string TransmissionType { get => Get<string>(); set => Set(value); }
		public string Description { get => Get<string>(); set => Set(value); }
		public string Filename { get => Get<string>(); set => Set(value); }
		public string DataContent { get => Get<string>(); set => Set(value); }
		public string RawMessage { get => Get<string>(); set => Set(value); }
		public bool MessageProcessed { get => Get<bool>(); set => Set(value); }
		public bool IsUploadComplete { get => Get<bool>(); set => Set(value); }
		public bool IsDownloadComplete { get => Get<bool>(); set => Set(value); }
		/// <summary>
		/// ImportERAFile saves and then returns the negation of this flag, so true here reports a
		/// failed import.
		/// </summary>
		public bool IsError { get => Get<bool>(); set => Set(value); }
		public DateTime TransmissionReceivedDate { get => Get<DateTime>(); set => Set(value); }
	}

	public class TransmissionDataFactory : ObjectFactory<TransmissionData> { public TransmissionDataFactory(ObjectContext context) : base(context) { } }
}
