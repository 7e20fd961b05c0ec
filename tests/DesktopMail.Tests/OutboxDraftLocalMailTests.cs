using System.Net;
using System.Net.Sockets;
using System.Text;
using DesktopMail.Core;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace DesktopMail.Tests;

/// <summary>
/// The send path of the Outbox as MainWindow joins it (OutboxSendScope: OutboxStore.ProcessAsync
/// handing each due message to IMailBackend.SendAsync), the undo window, drafts, and the import
/// of .eml files into the local index.
/// </summary>
public sealed class OutboxDraftLocalMailTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "dm-outbox-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    private static MimeMessage Mail(string subject)
    {
        var mail = new MimeMessage();
        mail.From.Add(new MailboxAddress("Ann", "ann@example.test"));
        mail.To.Add(new MailboxAddress("Bob", "bob@example.test"));
        mail.Subject = subject;
        mail.Body = new TextPart("plain") { Text = "Hello Bob" };
        return mail;
    }

    [Fact]
    public async Task QueuedMessageIsSentToSmtpAndLeavesTheOutbox()
    {
        using var server = new LoopbackSmtp();
        var storage = new MessageStorage(root);
        var store = new OutboxStore(storage);
        var account = new AccountSettings { EmailAddress = "ann@example.test", SmtpHost = "127.0.0.1", SmtpPort = server.Port };
        IMailBackend backend = new SmtpOnlyBackend();
        await store.EnqueueAsync(Guid.NewGuid(), Mail("Quarterly figures"));

        await store.ProcessAsync((mail, ct) => backend.SendAsync(account, mail, storage, ct), CancellationToken.None);

        Assert.Contains("Subject: Quarterly figures", server.Received.Single());
        Assert.DoesNotContain(store.List(), i => i.State is "Queued" or "Sending" or "Check delivery");
    }

    [Fact]
    public async Task UndoWithinTheUndoWindowKeepsTheMessageUnsent()
    {
        using var server = new LoopbackSmtp();
        var storage = new MessageStorage(root);
        var store = new OutboxStore(storage);
        var account = new AccountSettings { EmailAddress = "ann@example.test", SmtpHost = "127.0.0.1", SmtpPort = server.Port };
        IMailBackend backend = new SmtpOnlyBackend();
        var id = Guid.NewGuid();
        await store.EnqueueAsync(id, Mail("Second thoughts"), DateTimeOffset.UtcNow.AddSeconds(10));
        Task<SendResult> send(MimeMessage mail, CancellationToken ct) => backend.SendAsync(account, mail, storage, ct);

        await store.ProcessAsync(send, CancellationToken.None);
        Assert.True(store.Withdraw(id));
        await store.ProcessAsync(send, CancellationToken.None);

        Assert.Empty(server.Received);
        Assert.Empty(store.List());
    }

    [Fact]
    public void DraftIsSavedAndReopened()
    {
        var storage = new MessageStorage(root);
        var draft = new SavedDraft(Guid.NewGuid(), "bob@example.test", "", "Plans", Convert.ToBase64String(Encoding.ASCII.GetBytes(DraftsFolder.PlainTextRtf("See you"))),
            [], null, DateTimeOffset.Now, "Draft", "", false, null, null, null, "Normal");
        new DraftStore(storage).Save(draft);

        var reopened = new DraftStore(new MessageStorage(root)).Get(draft.Id);

        Assert.NotNull(reopened);
        Assert.Equal(("bob@example.test", "Plans", "Draft", draft.Rtf), (reopened!.To, reopened.Subject, reopened.State, reopened.Rtf));
    }

    [Fact]
    public async Task EmlFolderIsImportedAndFoundInTheLocalIndex()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "eml")).FullName;
        foreach (var subject in new[] { "Invoice 17", "Holiday photos" })
            await Mail(subject).WriteToAsync(Path.Combine(folder, subject + ".eml"));
        var storage = new MessageStorage(Path.Combine(root, "account"));
        var index = new MailIndex(storage);

        foreach (var file in Directory.GetFiles(folder, "*.eml"))
            await EmlImport.ImportAsync(file, storage, index, CancellationToken.None);
        await EmlImport.ImportAsync(Directory.GetFiles(folder, "*.eml")[0], storage, index, CancellationToken.None);

        var rows = index.GetMessages(EmlImport.Folder, "1", "", 0);
        Assert.Equal(["Holiday photos", "Invoice 17"], rows.Select(r => r.Subject).Order());
    }

    /// <summary>The SMTP part of a mail backend: submits to the account's SMTP host without TLS or login.</summary>
    private sealed class SmtpOnlyBackend : IMailBackend
    {
        public async Task<SendResult> SendAsync(AccountSettings account, MimeMessage message, MessageStorage storage, CancellationToken ct)
        {
            using var smtp = new SmtpClient();
            await smtp.ConnectAsync(account.SmtpHost, account.SmtpPort, SecureSocketOptions.None, ct);
            await smtp.SendAsync(message, ct);
            await smtp.DisconnectAsync(true, ct);
            return new SendResult(true, true, "Email sent.");
        }
        public Task<string> CreateFolderAsync(AccountSettings account, string parentFolder, string name, CancellationToken ct) => throw new NotSupportedException();
        public Task DiscoverFoldersAsync(AccountSettings account, MailIndex index, CancellationToken ct) => throw new NotSupportedException();
        public Task SyncAsync(AccountSettings account, MailIndex index, MessageStorage storage, IProgress<SyncProgress> progress, CancellationToken ct, string? folderName = null) => throw new NotSupportedException();
        public Task MarkReadAsync(AccountSettings account, MailRow row, CancellationToken ct) => throw new NotSupportedException();
        public Task SetReadAsync(AccountSettings account, MailRow row, bool read, CancellationToken ct) => throw new NotSupportedException();
        public Task<string?> MoveAsync(AccountSettings account, MailRow row, bool archive, CancellationToken ct) => throw new NotSupportedException();
        public Task<string?> TransferAsync(AccountSettings account, MailRow row, string destination, bool copy, CancellationToken ct) => throw new NotSupportedException();
    }

    /// <summary>A minimal SMTP server on 127.0.0.1 that keeps the DATA of every message.</summary>
    private sealed class LoopbackSmtp : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public List<string> Received { get; } = [];
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public LoopbackSmtp()
        {
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                using (client)
                {
                    var stream = client.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII);
                    using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    await writer.WriteLineAsync("220 localhost ready");
                    for (string? line; (line = await reader.ReadLineAsync()) != null;)
                    {
                        var verb = line.Split(' ')[0].ToUpperInvariant();
                        if (verb == "EHLO") await writer.WriteLineAsync("250 localhost");
                        else if (verb == "DATA")
                        {
                            await writer.WriteLineAsync("354 end with <CRLF>.<CRLF>");
                            var data = new StringBuilder();
                            for (string? body; (body = await reader.ReadLineAsync()) != null && body != ".";) data.AppendLine(body);
                            lock (Received) Received.Add(data.ToString());
                            await writer.WriteLineAsync("250 queued");
                        }
                        else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
                        else await writer.WriteLineAsync("250 ok");
                    }
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
