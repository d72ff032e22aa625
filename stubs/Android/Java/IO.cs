// Stand-in of the Android platform: java.io File (real files on the host) and FileDescriptor.
namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) => Path = path;
		public File(File parent, string child) => Path = System.IO.Path.Combine(parent.Path, child);

		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);

		/// <summary>As in Java: deletes a file or an empty folder, and answers whether it did.</summary>
		public bool Delete()
		{
			try {
				if (System.IO.File.Exists(Path)) {
					System.IO.File.Delete(Path);
					return true;
				}
				if (Directory.Exists(Path) && !Directory.EnumerateFileSystemEntries(Path).Any()) {
					Directory.Delete(Path);
					return true;
				}
			}
			catch (System.IO.IOException) { }
			catch (UnauthorizedAccessException) { }
			return false;
		}

		public override string ToString() => Path;
	}

	/// <summary>An open file's descriptor: here, the path of the file it reads.</summary>
	public sealed class FileDescriptor : Java.Lang.Object
	{
		public FileDescriptor(string path) => Path = path;
		internal string Path { get; }
	}
}
