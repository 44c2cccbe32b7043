// Part of the stand-in for the ACadSharp library: the DXF and stand-in DWG readers and writers.
namespace ACadSharp.IO;

public enum NotificationType { None, NotImplemented, Warning, Error }

public class NotificationEventArgs : EventArgs
{
	public NotificationEventArgs(string message, NotificationType type) { Message = message; NotificationType = type; }
	public string Message { get; }
	public NotificationType NotificationType { get; }
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

public class DxfReader : IDisposable
{
	public DxfReader(string path, NotificationEventHandler notification = null) { }
	public event NotificationEventHandler OnNotification;
	public CadDocument Read() => throw new NotImplementedException();
	public void Dispose() { }
}
public class DwgReader : DxfReader { public DwgReader(string path, NotificationEventHandler notification = null) : base(path, notification) { } }
public class DxfWriter : IDisposable
{
	public DxfWriter(string path, CadDocument document, bool binary) { }
	public void Write() => throw new NotImplementedException();
	public void Dispose() { }
}
public class DwgWriter : IDisposable
{
	public DwgWriter(string path, CadDocument document) { }
	public void Write() => throw new NotImplementedException();
	public void Dispose() { }
}
