/*
 * Builds the AiRequest for each assistant action: a window title, system instructions and the user
 * text sent to the model, sometimes with a token limit. The builders trim their inputs, add
 * optional sections only when they are not blank, and pass long source messages through Clip so
 * the request stays bounded. Cleanup and ParseCleanup work as a pair: senders go out as numbered
 * lines, and the verdicts come back keyed by the same 1-based number. CleanText is meant for model
 * answers and strips Markdown that slipped through.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

/// <summary>
/// What the window asks the model for.
/// </summary>
public static class AiPrompts
{
    /// <summary>
    /// Most system texts end with this sentence, Cleanup's being the exception; the trailing space
    /// lets the next sentence follow directly, as in Refine where NoSignature comes right after it.
    /// </summary>
    private const string Plain = "Write plain text only: no Markdown, no asterisks, no headings, "
        + "no bullet symbols unless the user asks for a list. ";
    private const string NoSignature = "Do not add a greeting signature block, name or sign-off "
        + "line at the end; the user's mail program adds the signature. ";

    /// <summary>
    /// Trim and Length are called directly on every parameter except original, so those must not be
    /// null; original alone goes through IsNullOrWhiteSpace and may be null or blank.
    /// </summary>
    public static AiRequest Draft(string instruction, string original, string subject, string writerName, string myText)
    {
        var body = new StringBuilder();
        body.AppendLine("What I want to say: " + instruction.Trim());
        // Notes that are only whitespace add nothing, so the model sees no empty "My notes"
        // heading.
        if (myText.Trim().Length > 0)
        {
            body.AppendLine().AppendLine("My notes or start so far:").AppendLine(myText.Trim());
        }
        if (subject.Trim().Length > 0)
        {
            body.AppendLine().AppendLine("Subject: " + subject.Trim());
        }
        if (!string.IsNullOrWhiteSpace(original))
        {
            // The replied-to message is clipped at 12000 characters here, twice the 6000 used by
            // Opening and Refine.
            body.AppendLine().AppendLine("The message I am replying to:").AppendLine(Clip(original, 12000));
        }
        // An empty writerName falls back to "the user" in the system text.
        return new AiRequest(
            "Draft with AI",
            "You draft emails for "
            + (writerName.Length > 0 ? writerName : "the user")
            + ". Write only the body of the email, ready to send, in the same language as the instruction"
            + " (or the original message when the instruction is short). Start with a suitable greeting."
            + " Keep it concise and natural, matching a professional but friendly tone unless told otherwise."
            + " Never invent facts, dates, prices or commitments the user did not give; leave a clear"
            + " placeholder like [date] instead. " + Plain + NoSignature,
            body.ToString());
    }

    /// <summary>The short opening: a greeting line, then one sentence introducing the purpose.</summary>
    public static AiRequest Opening(string recipient, string original, string subject)
    {
        var body = new StringBuilder();
        // The "(name not known)" marker matches the system text's rule to fall back to "Dear
        // Sir/Madam,".
        body.AppendLine("Recipient: " + (recipient.Trim().Length > 0 ? recipient.Trim() : "(name not known)"));
        if (subject.Trim().Length > 0)
        {
            body.AppendLine("Subject: " + subject.Trim());
        }
        if (!string.IsNullOrWhiteSpace(original))
        {
            body.AppendLine().AppendLine("The message I am replying to:").AppendLine(Clip(original, 6000));
        }
        return new AiRequest(
            "Greeting & opening line",
            "Write only the opening of an email: a greeting line, then one short opening sentence."
            + " Greeting: 'Dear <first name>,' using the recipient's first name (or 'Dear Sir/Madam,'"
            + " when no name is known); keep a title such as Dr. if given. Opening sentence: when"
            + " replying, thank them or acknowledge their message and name what it is about, in the"
            + " style of 'Thank you for your email regarding the quotation for the new office.' or"
            + " 'I am in receipt of your letter of 12 November about the lease renewal.' When not"
            + " replying, introduce the purpose from the subject, e.g. 'I am writing regarding the"
            + " renewal of our service contract.' Same language as the message. Professional and"
            + " polite. Output exactly two lines (greeting, then the sentence) and nothing else. "
            + Plain,
            body.ToString(),
            MaxTokens: 2000);
    }

    /// <summary>
    /// Your own reply is required and trimmed; the original is added only as labelled context the
    /// model is told not to repeat.
    /// </summary>
    public static AiRequest Refine(string myText, string original)
    {
        var body = new StringBuilder();
        body.AppendLine("My reply:").AppendLine(myText.Trim());
        if (!string.IsNullOrWhiteSpace(original))
        {
            body.AppendLine().AppendLine("For context only (do not repeat it), the message I am replying to:")
                .AppendLine(Clip(original, 6000));
        }
        return new AiRequest(
            "Refine my reply",
            "You polish an email reply the user wrote. Correct spelling, grammar and punctuation,"
            + " improve clarity and flow, and keep a polite, professional tone. Keep the user's meaning,"
            + " facts, names, dates, amounts and commitments exactly; do not add new information or"
            + " promises. Keep the greeting and the opening line, and keep the same language. Keep the"
            + " length about the same. Return only the improved reply text, nothing else. " + Plain + NoSignature,
            body.ToString());
    }

    /// <summary>
    /// These are the labels Rewrite's switch recognises; "Improve" has no case of its own and, like
    /// any unknown label, takes the default wording.
    /// </summary>
    public static readonly string[] RewriteModes = ["Improve", "Shorter", "More formal", "Friendlier", "Fix spelling and grammar"];

    public static AiRequest Rewrite(string mode, string text)
    {
        var style = mode switch
        {
            "Shorter" => "Make it noticeably shorter while keeping every fact, request and date.",
            "More formal" => "Make the tone more formal and polite.",
            "Friendlier" => "Make the tone warmer and friendlier.",
            "Fix spelling and grammar" => "Correct only spelling, grammar and punctuation; do not change wording otherwise.",
            _ => "Improve clarity and flow, keeping the meaning, facts and the writer's voice.",
        };
        // The title is built from the mode, so "Shorter" gives "Shorter with AI".
        return new AiRequest(
            mode + " with AI",
            "You edit email text. " + style + " Keep the same language. Return only the rewritten text,"
            + " nothing else. Never add facts. " + Plain + NoSignature,
            text.Trim());
    }

    /// <summary>
    /// Subject and sender are passed untrimmed; only the body is clipped, at 30000 characters.
    /// </summary>
    public static AiRequest Summary(string subject, string from, string body) => new(
        "Summarise with AI",
        "You summarise emails for a busy reader. Give 2-5 short lines: what it is about, what is asked"
        + " of the reader (if anything) and any dates or amounts. Same language as the email. " + Plain,
        "Subject: " + subject + "\nFrom: " + from + "\n\n" + Clip(body, 30000));

    /// <summary>
    /// Which senders' mail is worth deleting, asked before the window acts on anyone.
    /// One line per sender in, one "number|delete|keep|reason" line back.
    /// </summary>
    public static AiRequest Cleanup(IReadOnlyList<(string Name, string Address, int Count, string Found, IReadOnlyList<string> Subjects)> senders)
    {
        var body = new StringBuilder();
        for (var i = 0; i < senders.Count; i++)
        {
            var s = senders[i];
            body.AppendLine($"{i + 1}. {s.Name} <{s.Address}> - {s.Count} message(s)"
                + (s.Found.Length > 0 ? " - found: " + s.Found : ""));
            // At most three subjects per sender are listed, each clipped to 120 characters, to
            // keep large sender lists within the request.
            foreach (var subject in s.Subjects.Take(3))
            {
                body.AppendLine("   subject: " + Clip(subject, 120));
            }
        }
        return new AiRequest(
            "Clean up with AI",
            "You help a user clean up their inbox. For each numbered sender decide whether their mail is"
            + " probably safe to delete or should be kept. Delete: promotions, offers, sales, newsletters,"
            + " marketing (an unsubscribe link, a marketing sender address such as news., em., offers@, or"
            + " a bulk-mail service are strong signs), automated notices with no lasting value, old"
            + " one-off messages. Keep: personal or business correspondence, bank and card statements,"
            + " invoices, bills, receipts, payment confirmations, orders, contracts, tax, insurance, legal,"
            + " travel bookings, security notices - even when the sender also has an unsubscribe link"
            + " (banks and shops add one to every message). When a sender sends both statements and"
            + " promotions, answer keep and say so. Answer with exactly one line per sender, in the form:"
            + " number|delete|short reason  or  number|keep|short reason. No other text.",
            body.ToString(),
            MaxTokens: 4000);
    }

    /// <summary>Reads the answer back: number to (delete or not, reason).</summary>
    public static IReadOnlyDictionary<int, (bool Delete, string Reason)> ParseCleanup(string answer)
    {
        // If the model answers the same number twice, the later line overwrites the earlier one;
        // senders with no matching line are simply absent from the result.
        var result = new Dictionary<int, (bool, string)>();
        // Multiline makes ^ and $ work per line. After the number, any of | . ) - is accepted as
        // separator, the verdict is case-insensitive and the pipe before the reason is optional:
        // "3|Delete|newsletter" gives 3 -> (true, "newsletter"), "2) keep bank statements" gives 2
        // -> (false, "bank statements"). A trailing \r from CRLF ends up in the reason and is
        // removed by Trim.
        foreach (Match m in Regex.Matches(answer,
            @"^\s*(\d+)\s*[|.)-]\s*(delete|keep)\s*\|?\s*(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline))
        {
            result[int.Parse(m.Groups[1].Value)] =
                (m.Groups[2].Value.Equals("delete", StringComparison.OrdinalIgnoreCase),
                 m.Groups[3].Value.Trim());
        }
        return result;
    }

    /// <summary>Strips the residue of a model that ignored "plain text only".</summary>
    public static string CleanText(string text)
    {
        // The lazy match removes bold markers run by run, so "**a** and **b**" becomes "a and b".
        text = Regex.Replace(text, @"\*\*(.+?)\*\*", "$1");
        // Removes one to six # at a line start plus the following whitespace, so "## Hello"
        // becomes "Hello".
        text = Regex.Replace(text, @"(?m)^#{1,6}\s+", "");
        return text.Replace("\r\n", "\n").Trim();
    }

    /// <summary>
    /// Text within the limit is only trimmed; longer text is cut to max characters, trimmed, then
    /// marked as shortened, so the result can exceed max by the marker's length.
    /// </summary>
    private static string Clip(string text, int max) =>
        text.Length <= max ? text.Trim() : text[..max].Trim() + "\n[... shortened ...]";
}
