using System.Xml.Linq;
using DesktopMail.Core;
using Xunit;

namespace DesktopMail.Tests;

public class ExchangeActiveSyncTests
{
    static XElement E(int page, int tag, params object[] content) => EasWire.E(page, tag, content);

    [Fact]
    public void InboxSyncRequestEncodesToWbxmlAndDecodesBackToTheSameXml()
    {
        var bytes = EasDiscovery.InboxSyncRequest("5", "key-1", 100, 0, 3);
        Assert.True(XNode.DeepEquals(XElement.Parse("""
            <Sync><Collections><Collection><SyncKey>key-1</SyncKey><CollectionId>5</CollectionId>
            <GetChanges>1</GetChanges><WindowSize>100</WindowSize><Options><FilterType>3</FilterType>
            <Page17Tag5><Page17Tag6>1</Page17Tag6><Page17Tag7>0</Page17Tag7></Page17Tag5></Options>
            </Collection></Collections></Sync>
            """), EasDiscovery.Decode(bytes, false, true)));
        Assert.Equal(bytes, EasWire.Encode(EasWire.Decode(bytes)));
        // The first request only asks for a key: no options, no changes.
        Assert.Equal(["SyncKey", "CollectionId"], EasDiscovery.Decode(EasDiscovery.InboxSyncRequest("5", "0", 25, 0, 1), false, true)
            .Descendants("Collection").Single().Elements().Select(e => e.Name.LocalName));
        // SendMail carries the message as opaque data in its last element; the request still closes.
        var send = EasWire.Decode(EasWire.Encode(E(21, 5, E(21, 17, "id"), E(21, 8), EasWire.Binary(21, 16, [1, 2, 3]))));
        Assert.Equal([1, 2, 3], send.Elements().Last().Annotation<byte[]>());
    }

    [Fact]
    public void SyncResponseIsDecodedAndAppliedToTheStoredInboxState()
    {
        string path = Path.Combine(Path.GetTempPath(), "dm-eas-" + Guid.NewGuid().ToString("N"), "inbox.xml");
        EasNativeMail.SaveState(path, XElement.Parse("""
            <Inbox CollectionId="5" SyncKey="k1"><Items>
            <Item Id="5:1"><Page2Tag20>Old</Page2Tag20><Page2Tag21>0</Page2Tag21></Item>
            <Item Id="5:2"><Page2Tag20>Gone</Page2Tag20></Item></Items></Inbox>
            """));
        var response = EasWire.Encode(E(0, 5, E(0, 28, E(0, 15, E(0, 11, "k2"), E(0, 18, "5"), E(0, 14, "1"),
            E(0, 22,
                E(0, 7, E(0, 13, "5:3"), E(0, 29, E(2, 20, "New"), E(2, 21, "0"), E(2, 15, "2026-12-01T10:00:00.000Z"))),
                E(0, 8, E(0, 13, "5:1"), E(0, 29, E(2, 21, "1"))),
                E(0, 9, E(0, 13, "5:2"))),
            E(0, 20)))));
        var request = EasDiscovery.InboxSyncRequest("5", "k1", 100, 0, 0);
        var collection = EasDiscovery.DecodeSyncResponse(response, request).Element("Collections")!.Element("Collection")!;
        var state = EasDiscovery.ApplyInboxBatch(EasNativeMail.LoadState(path)!, collection);
        EasNativeMail.SaveState(path, state);

        var stored = EasNativeMail.LoadState(path)!;
        Assert.Equal("k2", (string?)stored.Attribute("SyncKey"));
        Assert.False((bool?)stored.Attribute("Complete"));
        var items = stored.Element("Items")!.Elements("Item").ToDictionary(i => i.Attribute("Id")!.Value);
        Assert.Equal(["5:1", "5:3"], items.Keys.Order());
        Assert.Equal(("Old", "1"), (items["5:1"].Element("Page2Tag20")!.Value, items["5:1"].Element("Page2Tag21")!.Value));
        Assert.Equal("New", items["5:3"].Element("Page2Tag20")!.Value);

        // An empty reply means no change: same key, window complete.
        var unchanged = EasDiscovery.ApplyInboxBatch(stored, EasDiscovery.DecodeSyncResponse([],
            EasDiscovery.InboxSyncRequest("5", "k2", 100, 0, 0)).Element("Collections")!.Element("Collection")!);
        Assert.Equal(("k2", true, 2), ((string?)unchanged.Attribute("SyncKey"), (bool?)unchanged.Attribute("Complete"), unchanged.Element("Items")!.Elements().Count()));
        // A refused sync changes nothing.
        Assert.Throws<InvalidDataException>(() => EasDiscovery.ApplyInboxBatch(stored, new XElement("Collection", new XElement("Status", "8"))));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void EndpointIsBuiltFromTheAccountSettings()
    {
        var account = new AccountSettings { IncomingProtocol = "EAS", ImapHost = "mail.example.com", UserName = "Ann" };
        Assert.Equal("EAS\nhttps://mail.example.com/Microsoft-Server-ActiveSync\nann", account.StorageIdentity);
        account.EasUrl = "http://eas.example.com/Microsoft-Server-ActiveSync";
        Assert.Throws<ArgumentException>(() => EasDiscovery.Endpoint(account));
    }
}
