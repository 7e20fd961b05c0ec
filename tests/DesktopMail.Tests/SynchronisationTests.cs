using System.Reflection;
using System.Text;
using DesktopMail.Core;
using HarmonyLib;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace DesktopMail.Tests;

/// <summary>Synchronisation against the loopback Dovecot server that .ci/run starts (.ci/dovecot-test).</summary>
public class SynchronisationTests
{
    const string Host = "localhost", User = "dmtest", Password = "dmtest-pass", Folder = "R1Verify";

    // DPAPI exists only on Windows: here the saved password is taken as its plain bytes.
    static bool PlainSecret(byte[] data, ref byte[] __result) { __result = data; return false; }

    [Fact]
    public async Task VerifyFindsNoDifferenceAfterASyncAndReportsMailThatReachedTheServerSince()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable("DESKTOPMAIL_IMAP_PORT"), out var port))
            Assert.Fail("DESKTOPMAIL_IMAP_PORT is not set: .ci/run starts the loopback Dovecot server (.ci/dovecot-test) and sets it.");
        var harmony = new Harmony("DesktopMail.Tests.Synchronisation");
        harmony.Patch(typeof(SecretProtection).GetMethod(nameof(SecretProtection.Unprotect)),
            prefix: new HarmonyMethod(typeof(SynchronisationTests).GetMethod(nameof(PlainSecret), BindingFlags.NonPublic | BindingFlags.Static)));
        try
        {
            using var server = new ImapClient();
            await server.ConnectAsync(Host, port, SecureSocketOptions.SslOnConnect);
            await server.AuthenticateAsync(User, Password);
            var root = server.GetFolder(server.PersonalNamespaces[0]);
            var folder = (await root.GetSubfoldersAsync()).FirstOrDefault(f => f.Name == Folder) ?? await root.CreateAsync(Folder, true);
            await folder.OpenAsync(FolderAccess.ReadWrite);
            if (folder.Count > 0) { await folder.AddFlagsAsync(UniqueIdRange.All, MessageFlags.Deleted, true); await folder.ExpungeAsync(); }
            MimeMessage Mail(string subject) => new([new MailboxAddress("Bob", "bob@localhost")], [new MailboxAddress("", User + "@localhost")], subject, new TextPart("plain") { Text = subject });
            await folder.AppendAsync(Mail("Minutes"));

            var account = new AccountSettings
            {
                ImapHost = Host, ImapPort = port, UserName = User, EmailAddress = User + "@localhost", SyncFolders = [folder.FullName],
                DataDirectory = Directory.CreateTempSubdirectory().FullName, EncryptedPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(Password)),
            };
            var storage = new MessageStorage(account);
            await new KerioMailService().SyncAsync(account, new MailIndex(storage), storage, null, CancellationToken.None);

            async Task<VerificationResult> Verify()
            {
                var results = new List<VerificationResult>();
                await new SyncVerification().RunAsync(account, storage, results.Add, _ => { }, CancellationToken.None);
                return Assert.Single(results);
            }
            var clean = await Verify();
            Assert.Equal((folder.FullName, 1, 1, 0), (clean.Folder, clean.Server, clean.Local, clean.Missing));
            Assert.StartsWith("No differences", clean.Status);

            await folder.AppendAsync(Mail("Agenda"));
            var behind = await Verify();
            Assert.Equal((2, 1, 1), (behind.Server, behind.Local, behind.Missing));
            Assert.StartsWith("Differences found", behind.Status);
            await server.DisconnectAsync(true);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }
}
