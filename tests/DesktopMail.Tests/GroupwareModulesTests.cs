using DesktopMail.Core;
using Xunit;

namespace DesktopMail.Tests;

public sealed class GroupwareModulesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("dm-gwm-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    /// <summary>A contact saved on this computer, as the contact editor writes it for an account without a
    /// contact server and as "Save sender to Contacts…" saves it: listed in People and offered in the address box.</summary>
    [Fact]
    public async Task ALocalContactIsListedInPeopleWithItsAddressAndPhoneAndOfferedAsARecipient()
    {
        var storage = new MessageStorage(root);
        var card = GroupwareEditor.Write(null, true, new GroupwareEdit("Ann Lee", "ann@example.org", "+44 1234", "Acme", "", DateTime.Today, DateTime.Today, false));
        LocalContacts.Save(storage, card);

        var row = Assert.Single(new DavService().Read(storage, true));
        Assert.Equal(("Contact", "Ann Lee", "ann@example.org", "+44 1234", "AL"), (row.Kind, row.Title, row.Email, row.Phone, row.Initials));
        Assert.Contains(await new RecipientSuggestionSource(storage).LoadAsync(), entry => entry.Address == "ann@example.org");

        // Saved unchanged, a card keeps a home address in another country and a SIP address as they were.
        const string other = "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:bo-1\r\nFN:Bo Li\r\nIMPP:sip:bo@example.org\r\n" +
            "ADR;TYPE=WORK:;;1 Main St;Springfield;;;USA\r\nADR;TYPE=HOME:;;2 King St;Toronto;;;Canada\r\nEND:VCARD\r\n";
        var saved = GroupwareEditor.Write(other, true, GroupwareEditor.Read(other, true) with { Contact = GroupwareParser.Parse(other).Single().Card });
        Assert.Contains("ADR;TYPE=HOME:;;2 King St;Toronto;;;Canada\r\n", saved);
        Assert.Contains("IMPP:sip:bo@example.org\r\n", saved);
    }
}
