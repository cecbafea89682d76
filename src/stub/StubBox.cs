/*
 * Simulates a remote box with the local folder BOX_DIR: each operation runs on a thread-pool task,
 * logs, sleeps the matching Wait property in milliseconds, and throws a BoxException carrying the
 * matching Error property when it is non-null. Upload and download share their conflict handling:
 * existsName tests the target folder, processType turns that and the BoxOption into a result type,
 * and uniqName picks a free numbered name for duplicates. The Error checks sit at different
 * points, so some failures happen after files were already changed.
 */
using com.gallavik.csbox.box;
using com.gallavik.csbox.logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace com.gallavik.csbox.stub
{
	class StubBox : IBox
	{
		private const string BOX_DIR = @"c:\home\share\box";

		private static Logger log = Logger.getLogger ("com.gallavik.csbox.stub.StubBox");
		
		public string ErrorOnList     { get; set; } // List test error msg
		public string ErrorOnDelete   { get; set; } // Delete test error msg
		public string ErrorOnDownload { get; set; } // Download test error msg
		public string ErrorOnUpload   { get; set; } // Upload test error msg
		public int WaitOnList         { get; set; } // List wait
		public int WaitOnDelete       { get; set; } // Delete wait
		public int WaitOnDownload     { get; set; } // Download wait
		public int WaitOnUpload       { get; set; } // Upload wait

		public async Task<List<BoxItem>> listAsync()
		{
			return await Task.Run (() => {
				log.info ("list begin");
				Thread.Sleep (WaitOnList);
				List<BoxItem> ret = new List<BoxItem>();
				// Only PDF files are listed, and ErrorOnList is checked inside the loop, so with
				// no PDFs in BOX_DIR the list succeeds even when the error is set.
				string[] files = Directory.GetFiles (BOX_DIR, "*.pdf");
				foreach (string file in files) {
					log.info ("list file={0}", file);
					if (ErrorOnList != null) {
						throw new BoxException (ErrorOnList);
					}
					FileInfo info = new FileInfo (file);
					ret.Add (new BoxItem {
						Name = System.IO.Path.GetFileName (file),
						Date = info.LastWriteTimeUtc,
						Length = info.Length,
					});
				}
				log.info ("list end");
				return ret;
			});
		}

		public async Task deleteAsync (string remoteName)
		{
			await Task.Run (() => {
				log.info ("delete begin remoteName={0}", remoteName);
				string path = System.IO.Path.Combine (BOX_DIR, remoteName);
				// The error is raised before deletion, leaving the file in place; a missing file
				// is not an error and skips the wait.
				if (ErrorOnDelete != null) {
					throw new BoxException (ErrorOnDelete);
				}
				if (File.Exists (path)) {
					File.Delete (path);
					Thread.Sleep (WaitOnDelete);
				}
				log.info ("delete end");
			});
		}

		public async Task<BoxResult> downloadAsync (string remoteName, string downloadDir, DateTime date, BoxOption opt)
		{
			return await Task.Run (() => {
				log.info ("download begin remoteName={0}, downloadDir={1}, opt={2}", remoteName, downloadDir, opt);
				BoxResult result = new BoxResult ();
				result.Type = processType (existsName (downloadDir, remoteName), opt);
				switch (result.Type) {
				case BoxResultType.Overwrited:
					// File.Copy without an overwrite flag fails when the target exists, so the old
					// local copy is deleted first.
					string path = System.IO.Path.Combine (downloadDir, remoteName);
					File.Delete (path);
					string boxPath = System.IO.Path.Combine (BOX_DIR, remoteName);
					File.Copy (boxPath, path);
					result.Name = remoteName;
					break;
				case BoxResultType.Duplicated:
					string newName = uniqName (downloadDir, remoteName);
					string path2 = System.IO.Path.Combine (downloadDir, newName);
					string boxPath2 = System.IO.Path.Combine (BOX_DIR, remoteName);
					File.Copy (boxPath2, path2);
					result.Name = newName;
					break;
				case BoxResultType.Created:
					string path3 = System.IO.Path.Combine (downloadDir, remoteName);
					string boxPath3 = System.IO.Path.Combine (BOX_DIR, remoteName);
					File.Copy (boxPath3, path3);
					result.Name = remoteName;
					break;
				case BoxResultType.Skipped:
					// Nothing to do
					break;
				}
				// Checked after the copy, so a failed download still leaves the file in
				// downloadDir; for Skipped, Name is never assigned.
				if (ErrorOnDownload != null) {
					throw new BoxException (ErrorOnDownload);
				}
				Thread.Sleep (WaitOnDownload);
				log.info ("download end");
				return result;
			});
		}

		public async Task<BoxResult> uploadAsync(string localPath, DateTime date, BoxOption opt)
		{
			return await Task.Run (() => {
				log.info ("upload begin localPath={0}, opt={1}", localPath, opt);
				BoxResult result = new BoxResult ();
				string name = System.IO.Path.GetFileName (localPath);
				result.Type = processType (existsName (BOX_DIR, name), opt);
				switch (result.Type) {
				case BoxResultType.Overwrited:
					string path = System.IO.Path.Combine (BOX_DIR, name);
					File.Delete (path);
					File.Copy (localPath, path);
					result.Name = name;
					break;
				case BoxResultType.Duplicated:
					string newName = uniqName (BOX_DIR, name);
					string path2 = System.IO.Path.Combine (BOX_DIR, newName);
					File.Copy (localPath, path2);
					result.Name = newName;
					break;
				case BoxResultType.Created:
					string path3 = System.IO.Path.Combine (BOX_DIR, name);
					File.Copy (localPath, path3);
					result.Name = name;
					break;
				case BoxResultType.Skipped:
					// Nothing to do
					break;
				}
				// As in download, the copy into BOX_DIR has already happened when this error is
				// thrown.
				if (ErrorOnUpload != null) {
					throw new BoxException (ErrorOnUpload);
				}
				Thread.Sleep (WaitOnUpload);
				log.info ("upload end");
				return result;
			});
		}

		public Task deleteFolderAsync ()
		{
			throw new NotImplementedException ("deleteFolderAsync");
		}

		/// <summary>
		/// A missing target always yields Created whatever the option; an existing one maps Skip,
		/// Overwrite and Duplicate to their results, and any other option value reaches the throw.
		/// </summary>
		private BoxResultType processType(bool exists, BoxOption opt)
		{
			if (exists) {
				switch (opt) {
				case BoxOption.Skip:      return BoxResultType.Skipped;
				case BoxOption.Overwrite: return BoxResultType.Overwrited;
				case BoxOption.Duplicate: return BoxResultType.Duplicated;
				}
			} else {
				return BoxResultType.Created;
			}
			throw new Exception ("bug");
		}

		/// <summary>
		/// The name must contain a dot, otherwise Substring(0, -1) throws; the number goes before
		/// the last dot, so x.tar.gz becomes x.tar(2).gz. Example: with a.pdf and a(2).pdf present,
		/// the loop tests a.pdf, then a(2).pdf, and returns a(3).pdf; a free original name comes
		/// back unchanged.
		/// </summary>
		private static string uniqName (string dir, string name)
		{
			int i = name.LastIndexOf ('.');
			string prefix = name.Substring (0,i);
			string suffix = name.Substring (i);
			string newName = name;
			for (int j=2 ;; j++) {
				if (! existsName (dir,newName)) {
					break;
				}
				newName = prefix + "(" + j + ")" + suffix;
			}
			return newName;
		}

		private static bool existsName (string dir, string name)
		{
			string path = System.IO.Path.Combine (dir, name);
			return File.Exists (path);
		}

	}

}
