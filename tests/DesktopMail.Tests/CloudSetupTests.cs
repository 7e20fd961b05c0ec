using DesktopMail.Core;
using Xunit;

namespace DesktopMail.Tests;

/// <summary>The Gmail / Proton Mail setup check that the verification window reads.</summary>
public class CloudSetupTests
{
    [Fact]
    public void Gmail_needs_verification_until_its_first_download_finished_and_other_accounts_none()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var gmail = new AccountSettings { EmailAddress = "a@gmail.com", UserName = "a@gmail.com", ImapHost = "imap.gmail.com", DataDirectory = data };
        Assert.Equal(CloudSetupCheckStatus.Needed, gmail.CloudSetupStatus.Status);
        AccountLocalInfo.RecordSync(new MessageStorage(gmail));
        Assert.Equal(CloudSetupCheckStatus.ShouldVerify, gmail.CloudSetupStatus.Status);

        var proton = new AccountSettings { EmailAddress = "b@proton.me", UserName = "b@proton.me", ImapHost = "127.0.0.1", ImapPort = 1143, DataDirectory = data };
        Assert.Equal(CloudSetupCheckStatus.Needed, proton.CloudSetupStatus.Status);
        var other = new AccountSettings { EmailAddress = "c@example.org", ImapHost = "mail.example.org", DataDirectory = data };
        Assert.Equal(CloudSetupCheckStatus.NotNeeded, other.CloudSetupStatus.Status);
    }
}
