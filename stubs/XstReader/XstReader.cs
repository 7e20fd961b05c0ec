// Stand-in for the XstReader PST library, which no package registry here serves. It holds only the
// members that DesktopMail calls. Opening a file checks that it exists and is a PST (its "!BDN" header);
// reading folders and messages needs the real library and throws NotSupportedException here.
namespace XstReader;

public static class ElementProperties
{
    public enum PropertyCanonicalName { PidTagTransportMessageHeaders, PidTagAttributeHidden, PidTagContainerClass }
}

public sealed class XstProperty
{
    public object? Value { get; init; }
}

public sealed class XstPropertySet
{
    public XstProperty? this[ElementProperties.PropertyCanonicalName tag] => null;
}

public abstract class XstElement
{
    public XstPropertySet Properties { get; } = new();
    public string DisplayName { get; protected init; } = "";
}

public sealed class XstFile
{
    private Stream? _ReadStream;
    public XstFile(string path)
    {
        _ReadStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[4];
        if (_ReadStream.Read(header, 0, 4) != 4 || header[0] != '!' || header[1] != 'B' || header[2] != 'D' || header[3] != 'N')
        {
            _ReadStream.Dispose();
            throw new InvalidDataException("The file is not a PST file.");
        }
    }
    public XstFolder RootFolder => throw new NotSupportedException("Reading PST content needs the XstReader library; this build has a stand-in.");
}

public sealed class XstFolder : XstElement
{
    public string Path => DisplayName;
    public int ContentCount => 0;
    public IEnumerable<XstFolder> Folders => [];
    public IEnumerable<XstMessage> Messages => [];
}

public enum XstBodyFormat { Plain, Html, Rtf }

public sealed class XstMessageBody
{
    public string? Text { get; init; }
    public XstBodyFormat Format { get; init; }
}

public sealed class XstRecipient
{
    public string? Address { get; init; }
    public string? DisplayName { get; init; }
}

public sealed class XstRecipients
{
    public XstRecipient? Sender { get; init; }
    public IEnumerable<XstRecipient> To { get; init; } = [];
    public IEnumerable<XstRecipient> Cc { get; init; } = [];
    public IEnumerable<XstRecipient> Bcc { get; init; } = [];
}

public sealed class XstMessage : XstElement
{
    public string? Subject { get; init; }
    public string? From { get; init; }
    public string? To { get; init; }
    public DateTime? Date { get; init; }
    public bool IsRead { get; init; }
    public bool HasAttachments { get; init; }
    public string? InternetMessageId { get; init; }
    public XstRecipients Recipients { get; init; } = new();
    public XstMessageBody? Body { get; init; }
    public IEnumerable<XstAttachment>? Attachments { get; init; }
}

public sealed class XstAttachment : XstElement
{
    public bool IsEmail { get; init; }
    public bool IsFile { get; init; }
    public XstMessage? AttachedEmailMessage { get; init; }
    public string? FileNameForSaving { get; init; }
    public bool HasContentId { get; init; }
    public string ContentId { get; init; } = "";
    public void SaveToStream(Stream stream) => throw new NotSupportedException("Reading PST content needs the XstReader library.");
    public void SaveToFile(string path) => throw new NotSupportedException("Reading PST content needs the XstReader library.");
}
