using System;
using System.Collections.Generic;

using Common;

namespace NetFSTools
{
	/// <summary>
	/// How deeply a file system is verified.
	/// </summary>
	public enum VerifyLevel
	{
	}

	/// <summary>
	/// A name of a file system object.
	/// </summary>
	public interface IFileNameInfo
	{
	}

	/// <summary>
	/// A file system object.
	/// </summary>
	public interface IFSFile
	{
	}

	/// <summary>
	/// A directory of a file system.
	/// </summary>
	public interface IFSDirectory : IFSFile
	{
		IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem);
	}

	/// <summary>
	/// A file system on a cluster space.
	/// </summary>
	public interface IFileSystem
	{
		IClusterSpace Space { get; }
	}
}
