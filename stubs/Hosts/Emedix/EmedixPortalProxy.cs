// Stands in for the eMedix clearinghouse transaction portal (a web service) and its client proxy. The portal's ERA
// files are the files of the local folder named by the clearinghouse's PlugInSettings row "PortalFolder"; a file's
// id is its name, and archiving moves the file into the folder's "Archive" subfolder.
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using cyviRix.Framework.Interfaces;
using cyviRix.FrameworkBO.Services.Financials.Models;
using cyviRix.FrameworkBO.TransactionPortal;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace FrameworkBO.Server.Financials.Clearinghouse.eMedix
{
	public interface IEmedixPortalProxy
	{
		Task<RequestDirectoryListResponse> RequestDirectoryListAsync(RequestDirectoryListRequest request);
		Task<RequestFileResponse> RequestFileAsync(RequestFileRequest request);
		Task<ArchiveFileResponse> ArchiveFileAsync(ArchiveFileRequest request);
	}

	public class EmedixPortalProxy : IEmedixPortalProxy
	{
		readonly string folder;

		EmedixPortalProxy(string folder) { this.folder = folder; }

		/// <summary>The portal of the clearinghouse mode.Uid.</summary>
		public static IEmedixPortalProxy GetInstance(IDBContext dbCntx, EmedixTransactionPortalConnectionMode mode)
		{
			using (ObjectContext ctx = dbCntx.GetObjectContext("EmedixPortalProxy.GetInstance", true))
				return new EmedixPortalProxy(new PlugInSettingsFactory(ctx).FindFirst("ClaimClearingHouseUid = {0} AND Name = {1}", mode.Uid, "PortalFolder")?.Value);
		}

		public Task<RequestDirectoryListResponse> RequestDirectoryListAsync(RequestDirectoryListRequest request) =>
			Task.FromResult(new RequestDirectoryListResponse { DirectoryListResponses = Directory.GetFiles(folder).Select(Path.GetFileName)
				.Select(name => new DirectoryListResponse { FileName = name, FileID = name }).ToArray() });

		public Task<RequestFileResponse> RequestFileAsync(RequestFileRequest request) =>
			Task.FromResult(new RequestFileResponse { FileContent = File.ReadAllBytes(Path.Combine(folder, request.FileId)) });

		public Task<ArchiveFileResponse> ArchiveFileAsync(ArchiveFileRequest request)
		{
			Directory.CreateDirectory(Path.Combine(folder, "Archive"));
			File.Move(Path.Combine(folder, request.FileId), Path.Combine(folder, "Archive", request.FileId), true);
			return Task.FromResult(new ArchiveFileResponse { Success = true });
		}
	}
}

namespace cyviRix.FrameworkBO.Services.Financials.Models
{
	public enum EmedixTransactionPortalConnectionModeTypeEnum { Uid }

	/// <summary>How to find the portal's connection: by the clearinghouse Uid.</summary>
	public class EmedixTransactionPortalConnectionMode
	{
		public EmedixTransactionPortalConnectionModeTypeEnum Type { get; set; }
		public System.Guid Uid { get; set; }
	}
}

namespace cyviRix.FrameworkBO.TransactionPortal
{
	public enum TransactionPortalReturnTypeEnum { ERA835 }

	public class RequestDirectoryListRequest { public TransactionPortalReturnTypeEnum TransactionPortalReturnType { get; set; } }

	public class RequestDirectoryListResponse { public DirectoryListResponse[] DirectoryListResponses { get; set; } }

	public class DirectoryListResponse
	{
		public string FileName { get; set; }
		public string FileID { get; set; }
	}

	public class RequestFileRequest { public string FileId { get; set; } }

	public class RequestFileResponse { public byte[] FileContent { get; set; } }

	public class ArchiveFileRequest { public string FileId { get; set; } }

	public class ArchiveFileResponse { public bool Success { get; set; } }
}
