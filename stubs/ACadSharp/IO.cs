// Part of the stand-in for the ACadSharp library: the DXF and stand-in DWG readers and writers.
// The stand-in DWG is the version tag on its first line, then the same group-code text as a DXF.
using System.Text;

namespace ACadSharp.IO;

public enum NotificationType { Warning, Error }

public class NotificationEventArgs : EventArgs
{
	public NotificationEventArgs(string message, NotificationType type) { Message = message; NotificationType = type; }
	public string Message { get; }
	public NotificationType NotificationType { get; }
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

public class DxfReader : IDisposable
{
	protected readonly string Path;
	public DxfReader(string path, NotificationEventHandler notification = null)
	{
		Path = path;
		if (notification != null) OnNotification += notification;
	}
	public event NotificationEventHandler OnNotification;
	public virtual CadDocument Read() => Decode(File.ReadAllLines(Path, Encoding.UTF8), 0);
	protected CadDocument Decode(string[] lines, int start) =>
		new DxfTextReader(lines, start, (message, type) => OnNotification?.Invoke(this, new NotificationEventArgs(message, type))).Read();
	public void Dispose() { }
}

public class DwgReader : DxfReader
{
	public DwgReader(string path, NotificationEventHandler notification = null) : base(path, notification) { }
	/// <summary>Reads a stand-in DWG; a file that does not start with a version tag (such as a binary DWG) is refused.</summary>
	public override CadDocument Read()
	{
		var lines = File.ReadAllLines(Path, Encoding.UTF8);
		var tag = lines.Length > 0 ? lines[0].Trim() : string.Empty;
		if (!Enum.TryParse<ACadVersion>(tag, out var version) || !tag.StartsWith("AC1", StringComparison.Ordinal))
			throw new InvalidDataException($"{System.IO.Path.GetFileName(Path)} is not a stand-in DWG (no version tag on its first line); the ACadSharp stand-in does not read the binary DWG format");
		var document = Decode(lines, 1);
		document.Header.Version = version;
		return document;
	}
}

public class DxfWriter : IDisposable
{
	private readonly string path;
	private readonly CadDocument document;
	public DxfWriter(string path, CadDocument document, bool binary) { this.path = path; this.document = document; }
	public void Write() => File.WriteAllText(path, DxfTextWriter.Write(document), new UTF8Encoding(false));
	public void Dispose() { }
}

public class DwgWriter : IDisposable
{
	private readonly string path;
	private readonly CadDocument document;
	public DwgWriter(string path, CadDocument document) { this.path = path; this.document = document; }
	public void Write() => File.WriteAllText(path, document.Header.Version + "\n" + DxfTextWriter.Write(document), new UTF8Encoding(false));
	public void Dispose() { }
}
