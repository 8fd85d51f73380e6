using System;
using System.Collections;
using System.IO;
using UnityEngine;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// 参照了FastZip的实现方式
/// </summary>
public class XAsyncZip 
{
	/// <summary>
	/// Receives the number of entries handled so far, including filtered ones, and the total entry
	/// count.
	/// </summary>
	public delegate void AsyncExtractZipProgress(long extractZipFileCount, long zipFileCount);
	public AsyncExtractZipProgress asyncExtractZipProgress_;

	/// <summary>
	/// Defines the desired handling when overwriting files during extraction.
	/// </summary>
	public enum Overwrite 
	{
		/// <summary>
		/// Prompt the user to confirm overwriting
		/// </summary>
		Prompt,
		/// <summary>
		/// Never overwrite files.
		/// </summary>
		Never,
		/// <summary>
		/// Always overwrite files.
		/// </summary>
		Always
	}

	/// <summary>
	/// Defines a callback for confirming overwrite of files.
	/// </summary>
	public delegate bool ConfirmOverwriteDelegate(string fileName);

	#region Constructors

	/// <summary>
	/// Initialise a default instance of <see cref="XAsyncZip"/>.
	/// </summary>
	public XAsyncZip() 
	{
	}

	/// <summary>
	/// Initialise a new instance of <see cref="XAsyncZip"/> using the specified <see cref="FastZipEvents">events</see>
	/// </summary>
	/// <param name="events">The <see cref="FastZipEvents">events</see> to use during operations.</param>
	public XAsyncZip(FastZipEvents events) 
	{
		events_ = events;
	}
	#endregion

	#region Properties
	/// <summary>
	/// Get/set a value indicating whether empty directories should be created.
	/// </summary>
	public bool CreateEmptyDirectories 
	{
		get { return createEmptyDirectories_; }
		set { createEmptyDirectories_ = value; }
	}

	/// <summary>
	/// Get / set the password value.
	/// </summary>
	public string Password 
	{
		get { return password_; }
		set { password_ = value; }
	}

	/// <summary>
	/// Get or set the <see cref="INameTransform"></see> active when creating Zip entries.
	/// </summary>
	/// <remarks>A null value disables the transform use.</remarks>
	public INameTransform NameTransform 
	{
		get { return entryFactory_.NameTransform; }
		set {
			entryFactory_.NameTransform = value;
		}
	}

	/// <summary>
	/// Get or set the <see cref="IEntryFactory"></see> active when creating Zip entries.
	/// </summary>
	public IEntryFactory EntryFactory 
	{
		get { return entryFactory_; }
		set {
			if ( value == null ) 	
			{
				entryFactory_ = new ZipEntryFactory();
			} else 
			{
				entryFactory_ = value;
			}
		}
	}

	/// <summary>
	/// Gets or sets a value indicating how Zip64 extensions are handled when updating the archive.
	/// </summary>
	public UseZip64 UseZip64 
	{
		get { return useZip64_; }
		set { useZip64_ = value; }
	}

	/// <summary>
	/// Gets or sets a value indicating whether file dates and times should
	/// be restored when extracting files from an archive.  The default value is false.
	/// </summary>
	/// <remarks>The file time is not restored the the file attributes and ACL's are handled</remarks>
	public bool RestoreDateTimeOnExtract 
	{
		get {
			return restoreDateTimeOnExtract_;
		}
		set {
			restoreDateTimeOnExtract_ = value;
		}
	}

    /// <summary>
    /// Gets or sets a value indicating whether file attributes should
    /// be restored during extract operations
    /// </summary>
    public bool RestoreAttributesOnExtract
    {
        get { return restoreAttributesOnExtract_; }
        set { restoreAttributesOnExtract_ = value; }
    }
	#endregion

	/// <summary>
	/// Asynchronously extract the contents of a zip file.
	/// </summary>
	/// <param name="zipFileName">The zip file to extract from.</param>
	/// <param name="targetDirectory">The directory to save extracted information in.</param>
	/// <param name="fileFilter">A filter for files.</param>
	public Coroutine AsyncExtractZip(string zipFileName, string targetDirectory, string fileFilter) 
	{
		// Always overwrites existing files and applies no directory filter.
		return AsyncExtractZip(zipFileName, targetDirectory, Overwrite.Always, null, fileFilter, null, restoreDateTimeOnExtract_);
	}

	/// <summary>
	/// Asynchronously extract the contents of a zip file.
	/// </summary>
	/// <param name="zipFileName">The zip file to extract from.</param>
	/// <param name="targetDirectory">The directory to save extracted information in.</param>
	/// <param name="overwrite">The style of <see cref="Overwrite">overwriting</see> to apply.</param>
	/// <param name="confirmDelegate">A delegate to invoke when confirming overwriting.</param>
	/// <param name="fileFilter">A filter for files.</param>
	/// <param name="directoryFilter">A filter for directories.</param>
	/// <param name="restoreDateTime">Flag indicating whether to restore the date and time for extracted files.</param>
	public Coroutine AsyncExtractZip(string zipFileName, string targetDirectory, Overwrite overwrite, 
		ConfirmOverwriteDelegate confirmDelegate,
		string fileFilter, string directoryFilter, bool restoreDateTime)
	{
		// isStreamOwner is true, so the ZipFile closes this stream when it is closed.
		Stream inputStream = File.Open(zipFileName, FileMode.Open, FileAccess.Read, FileShare.Read);

		return AsyncExtractZip(inputStream, targetDirectory, overwrite, confirmDelegate,
			fileFilter, directoryFilter, restoreDateTime, true);
	}

	/// <summary>
	/// Asynchronously extract the contents of a zip file held in a stream.
	/// </summary>
	/// <param name="inputStream">The seekable input stream containing the zip to extract from.</param>
	/// <param name="targetDirectory">The directory to save extracted information in.</param>
	/// <param name="overwrite">The style of <see cref="Overwrite">overwriting</see> to apply.</param>
	/// <param name="confirmDelegate">A delegate to invoke when confirming overwriting.</param>
	/// <param name="fileFilter">A filter for files.</param>
	/// <param name="directoryFilter">A filter for directories.</param>
	/// <param name="restoreDateTime">Flag indicating whether to restore the date and time for extracted files.</param>
	/// <param name="isStreamOwner">Flag indicating whether the inputstream will be handled by this method.</param>
	public Coroutine AsyncExtractZip(Stream inputStream, string targetDirectory, 
		Overwrite overwrite, ConfirmOverwriteDelegate confirmDelegate,
		string fileFilter, string directoryFilter, bool restoreDateTime,
		bool isStreamOwner) 
	{
		// Checked before the coroutine starts, so the exception reaches the caller directly.
		if ( overwrite == Overwrite.Prompt && confirmDelegate == null ) 
		{
			throw new ArgumentNullException("confirmDelegate");
		}
		// Returns before extraction ends; wait on the coroutine, then check errorStop.
		return XExtCoroutineHelper.StartCoroutine(CoExtractZip(inputStream, targetDirectory, overwrite, confirmDelegate, 
			fileFilter, directoryFilter, restoreDateTime, isStreamOwner));
	}

	IEnumerator CoExtractZip(Stream inputStream, string targetDirectory, 
		Overwrite overwrite, ConfirmOverwriteDelegate confirmDelegate,
		string fileFilter, string directoryFilter, bool restoreDateTime,
		bool isStreamOwner)
	{
		// Per-run settings live in fields read by ExtractEntry, so one instance handles one
		// extraction at a time.
		continueRunning_ = true;
		overwrite_ = overwrite;
		confirmDelegate_ = confirmDelegate;
	    // Entry names are resolved beneath targetDirectory.
	    extractNameTransform_ = new WindowsNameTransform(targetDirectory);

		fileFilter_ = new NameFilter(fileFilter);
		directoryFilter_ = new NameFilter(directoryFilter);
		restoreDateTimeOnExtract_ = restoreDateTime;

		try 
		{
			zipFile_ = new ZipFile(inputStream);
		}
		catch (ZipException e)
		{
			// 文件可能损坏，置错误标志，返回
			Debug.LogError(e.Message);
			// The archive is corrupt or unreadable: set the error flag and end without extracting.
			errorStop = true;
		}
		if(errorStop)
		{
			yield break;
		}

		if (password_ != null) 
		{
			zipFile_.Password = password_;
		}
		// With isStreamOwner, Close() on the ZipFile also closes the input stream.
		zipFile_.IsStreamOwner = isStreamOwner;
		IEnumerator enumerator = zipFile_.GetEnumerator();
        zipFileCount_ = zipFile_.Count;
		extractZipFileCount_ = 0;
        // Yields about once per 1% of entries: 250 entries give 2.5, so a yield after every 3rd
        // entry; under 100 entries, after every entry.
        float yieldCount = zipFile_.Count >= 100 ? zipFile_.Count/100f : 1f;
        int zipCount = 0;
		// continueRunning_ can be cleared by event handlers or failures to stop early.
		while (continueRunning_ && enumerator.MoveNext()) 
		{
			ZipEntry entry = ((ZipEntry)enumerator.Current);
			try
			{
				if (entry.IsFile)
				{
					// A file needs both matches: its directory part against directoryFilter, its
					// full name against fileFilter.
					if (directoryFilter_.IsMatch(Path.GetDirectoryName(entry.Name)) && fileFilter_.IsMatch(entry.Name))
					{
						ExtractEntry(entry);
					}
				}
				else if (entry.IsDirectory && directoryFilter_.IsMatch(entry.Name) && CreateEmptyDirectories)
				{
					ExtractEntry(entry);
				}
			}
			catch (Exception e)
			{
				// 写入失败，关闭文件并置错误标志，返回
				Debug.LogError(e.Message);
				// Any failure on one entry stops the whole run; files already written stay on
				// disk.
				errorStop = true;
				zipFile_.Close();
				yield break;
			}
			if (asyncExtractZipProgress_ != null)
			{
				// Counted for every entry, extracted or not, so it ends equal to zipFileCount_.
				asyncExtractZipProgress_(++extractZipFileCount_, zipFileCount_);
			}
            if (++zipCount >= yieldCount)
            {
                zipCount = 0;
                yield return null;
            }
		}
		// 由之前开启的关闭管理
		zipFile_.Close();
	}

	void ExtractFileEntry(ZipEntry entry, string targetName) 
	{
		bool proceed = true;
		// An existing file is overwritten under Always, left alone under Never, and under Prompt
		// only when the delegate returns true.
		if (overwrite_ != Overwrite.Always && File.Exists(targetName)) 
		{
			if ((overwrite_ == Overwrite.Prompt) && (confirmDelegate_ != null)) 
			{
				proceed = confirmDelegate_(targetName);
			} else 
			{
				proceed = false;
			}
		}
		if (proceed) 
		{
			if (events_ != null)
			{
				// An event handler can cancel the run before this file is written.
				continueRunning_ = events_.OnProcessFile(entry.Name);
			}

			if (continueRunning_) 
			{
				try 
				{
					using (FileStream outputStream = File.Create(targetName)) 
					{
						if (buffer_ == null) 
						{
							// One 4096-byte buffer is reused for every entry.
							buffer_ = new byte[4096];
						}
						
						if ((events_ != null) && (events_.Progress != null)) 
						{
							StreamUtils.Copy(zipFile_.GetInputStream(entry), outputStream, buffer_,
								events_.Progress, events_.ProgressInterval, this, entry.Name, entry.Size);
						} 
						else 
						{
							StreamUtils.Copy(zipFile_.GetInputStream(entry), outputStream, buffer_);
						}
						if (events_ != null) 
						{
							continueRunning_ = events_.OnCompletedFile(entry.Name);
						}
					}

					if (restoreDateTimeOnExtract_) 
					{
						// Set after the using block has closed the file, so the final flush cannot
						// replace the restored time.
						File.SetLastWriteTime(targetName, entry.DateTime);
					}

    		        if (RestoreAttributesOnExtract && entry.IsDOSEntry && (entry.ExternalFileAttributes != -1)) 
    		        {
    			        FileAttributes fileAttributes = (FileAttributes)entry.ExternalFileAttributes;

    			        // Only the Archive, Normal, Hidden and ReadOnly bits are kept; the value
    			        // -1 is skipped.
    			        fileAttributes &= (FileAttributes.Archive | FileAttributes.Normal | FileAttributes.Hidden | 
    				        FileAttributes.ReadOnly);
    			        File.SetAttributes(targetName, fileAttributes);
    		        }
				}
				catch (Exception ex) 
				{
					// With events, the handler decides whether to go on; without events, the
					// exception reaches CoExtractZip, which logs it and stops.
					if ( events_ != null ) 
					{
						continueRunning_ = events_.OnFileFailure(targetName, ex);
					} else 
					{
						continueRunning_ = false;
						throw;
					}
				}
			}
		}
	}

	void ExtractEntry(ZipEntry entry) 
	{
		// Entries with an unsupported compression method are skipped without error.
		bool doExtraction = entry.IsCompressionMethodSupported();
		string targetName = entry.Name;

		if (doExtraction) 
		{
			if (entry.IsFile) 
			{
				targetName = extractNameTransform_.TransformFile(targetName);
			} 
			else if (entry.IsDirectory) 
			{
				targetName = extractNameTransform_.TransformDirectory(targetName);
			}

			// A null or empty transformed name skips the entry.
			doExtraction = !((targetName == null) || (targetName.Length == 0));
		}

		// Security alert! -- The target name must be validated..
		string dirName = null;

		if (doExtraction) 
		{            
			if ( entry.IsDirectory ) 
			{
				dirName = targetName;
			} 
			else 
			{
				// For a file, the folder holding its full target path is created.
				dirName = Path.GetDirectoryName(Path.GetFullPath(targetName));
			}
		}

		if (doExtraction && !Directory.Exists(dirName)) 
		{
			// Parent folders of files are always created; directory entries only when
			// CreateEmptyDirectories is set.
			if(!entry.IsDirectory || CreateEmptyDirectories) 
			{
				try 
				{
					Directory.CreateDirectory(dirName);
				} 
				catch (Exception ex) 
				{
					doExtraction = false;
					if (events_ != null) 
					{
						if (entry.IsDirectory) 
						{
							continueRunning_ = events_.OnDirectoryFailure(targetName, ex);
						} 
						else 
						{
							continueRunning_ = events_.OnFileFailure(targetName, ex);
						}
					} 
					else 
					{
						continueRunning_ = false;
						throw;
					}
				}
			}
		}
		
        if (doExtraction && entry.IsFile) 
        {
			ExtractFileEntry(entry, targetName);
		}
	}

	static int MakeExternalAttributes(FileInfo info) 
	{
		return (int)info.Attributes;
	}

	static bool NameIsValid(string name) 
	{
		return (name != null) && 
			(name.Length > 0) &&
			(name.IndexOfAny(Path.GetInvalidPathChars()) < 0);
	}

	#region Instance Fields
	ZipOutputStream outputStream_;
	ZipFile zipFile_;
	string sourceDirectory_;
	NameFilter fileFilter_;
	NameFilter directoryFilter_;
	Overwrite overwrite_;
	ConfirmOverwriteDelegate confirmDelegate_;

	bool restoreDateTimeOnExtract_;
    bool restoreAttributesOnExtract_;
	bool createEmptyDirectories_;
	FastZipEvents events_;
	IEntryFactory entryFactory_ = new ZipEntryFactory();
	INameTransform extractNameTransform_;
	UseZip64 useZip64_ = UseZip64.Dynamic;

	long zipFileCount_;
	long extractZipFileCount_;

	// Default is dynamic which is not backwards compatible and can cause problems
	// with XP's built in compression which cant read Zip64 archives.
	// However it does avoid the situation were a large file is added and cannot be completed correctly.
	// NOTE: Setting the size for entries before they are added is the best solution!
	// By default the EntryFactory now sets the size as this is known when adding a file from disk.
	
	string password_;
	#endregion

	public bool errorStop;

    /// <summary>
    /// 是否运行中
    /// </summary>
	bool continueRunning_;
    /// <summary>
    /// 进行文件读取的缓冲区
    /// </summary>
	byte[] buffer_;
}
