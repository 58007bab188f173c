/*
 * Wraps FluentFTP behind the prmIFTP session interface that prmFTPFactory hands out. Connect,
 * ListDir, GetFile and DeleteFile run through Run, which raises Done with 0 and "" on success, or
 * with 1 and the exception message on failure, and then rethrows, so callers get both the event
 * and the exception. Connect must be called first: it builds the FtpClient from hostName, login,
 * password and port, and the other operations use that client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentFTP;

namespace cyviRix.Framework.InterfaceEngine.Transmission
{
	/// <summary>Raised after each FTP operation: 0 and "" on success, else 1 and the error text.</summary>
	public delegate void DoneHandler(int ErrorCode, string ErrorText);

	public enum TransferProtocol { prmFTP }

	public enum TransferModes { prmBinaryMode }

	public class prmFTPDirItem
	{
		public enum EnumTypes { prmFile }
		public EnumTypes Type { get; set; }
		public string Name { get; set; }
	}

	/// <summary>A file-transfer session: connect, list a remote folder, fetch and delete its files.</summary>
	public interface prmIFTP : IDisposable
	{
		event DoneHandler Done;
		TransferModes TransferMode { get; set; }
		string hostName { get; set; }
		string login { get; set; }
		string password { get; set; }
		int port { get; set; }
		string LocalPath { get; set; }
		string RemotePath { get; set; }
		IEnumerable<prmFTPDirItem> DirItems { get; }
		void Connect();
		void ListDir(string remotePath);
		/// <summary>Downloads the remote file into the local folder under its own name.</summary>
		void GetFile(string localDirectory, string remoteFilePath);
		void DeleteFile(string remoteFilePath);
		void Disconnect(bool force);
	}

	public static class prmFTPFactory
	{
		/// <summary>
		/// The protocol argument is ignored; each call returns a new FluentFtpTransfer.
		/// </summary>
		public static prmIFTP Create(TransferProtocol protocol) => new FluentFtpTransfer();
	}

	/// <summary>prmIFTP over FluentFTP; binary transfers (FluentFTP's default).</summary>
	class FluentFtpTransfer : prmIFTP
	{
		FtpClient client;
		public event DoneHandler Done;
		public TransferModes TransferMode { get; set; }
		public string hostName { get; set; }
		public string login { get; set; }
		public string password { get; set; }
		public int port { get; set; }
		public string LocalPath { get; set; }
		public string RemotePath { get; set; }
		public IEnumerable<prmFTPDirItem> DirItems { get; private set; }

		public void Connect() => Run(() => { client = new FtpClient(hostName, login, password, port); client.Connect(); });

		/// <summary>
		/// The item type is cast by its number, so only a FluentFTP value equal to prmFile's number
		/// maps to a named member.
		/// </summary>
		public void ListDir(string remotePath) => Run(() => DirItems = client.GetListing(remotePath)
			.Select(i => new prmFTPDirItem { Name = i.Name, Type = (prmFTPDirItem.EnumTypes)i.Type }).ToList());

		public void GetFile(string localDirectory, string remoteFilePath) => Run(() =>
		{
			// The local name is the last segment of the remote path, for example "/out/a.835"
			// becomes a.835 inside localDirectory; any status other than Success becomes an
			// IOException.
			if (client.DownloadFile(Path.Combine(localDirectory, Path.GetFileName(remoteFilePath)), remoteFilePath) != FtpStatus.Success)
				throw new IOException("Could not download " + remoteFilePath);
		});

		public void DeleteFile(string remoteFilePath) => Run(() => client.DeleteFile(remoteFilePath));

		/// <summary>
		/// Does nothing before Connect; force is ignored and Done is not raised.
		/// </summary>
		public void Disconnect(bool force) => client?.Disconnect();

		public void Dispose() => client?.Dispose();

		void Run(Action action)
		{
			try { action(); Done?.Invoke(0, ""); }
			catch (Exception e) { Done?.Invoke(1, e.Message); throw; }
		}
	}
}
