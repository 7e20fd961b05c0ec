using DesktopMail.Core;
using Xunit;

namespace DesktopMail.Tests;

/// <summary>The message list's address groups, through the Core class that the main window reads.</summary>
public class AddressGroupTests
{
    [Fact]
    public void AddressGroupsJoinEachAddressAsTheGroupHeadingSplitsThem()
    {
        // AddressGroupHeadingConverter splits the group name on "; " to put a saved name to each address.
        var row = new MailRow { From = "Ann <ann@example.com>", To = "Bob <bob@example.com>, cy@example.com" };
        Assert.Equal(["ann@example.com"], row.FromAddressGroup.Split("; "));
        Assert.Equal(["bob@example.com", "cy@example.com"], row.ToAddressGroup.Split("; "));
    }
}
