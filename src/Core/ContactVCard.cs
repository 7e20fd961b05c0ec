using System.Text;
using System.Text.RegularExpressions;
namespace DesktopMail.Core;

/// <summary>
/// Flatten vCard 3.0 ⇄ Outlook's Contact property dialogue (General,
/// Address, Notes). Round trip rewrites only painted properties, so
/// Photo/Logo/Sound/Key and private extensions survive byte-for-byte —
/// unlike Outlook, which throws them away.
/// </summary>
public static class ContactVCard
{
    private sealed record Prop(string Line, string Group, string Key,
        string Params, string Value)
    {
        /// <summary>
        /// The type must be a whole token. "TYPE=WORK,VOICE" has WORK and VOICE.
        /// </summary>
        public bool Has(string type) => Regex.IsMatch(Params,
            "(^|[;,=])" + Regex.Escape(type) + "($|[;,=])", RegexOptions.IgnoreCase);
    }

    private static List<Prop> Parse(string raw)
    {
        var props = new List<Prop>();
        int depth = 0;
        foreach (string line in GroupwareEditor.Lines(raw))
        {
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':');
            // A line without a colon gets an empty key, so it is never mapped and is written back
            // unchanged.
            if (colon < 0) { props.Add(new Prop(line, "", "", "", "")); continue; }
            string head = line[..colon];
            string spec = head.Split(';', 2)[0];
            string group = "";
            if (spec.Contains('.'))
            {
                // The group is everything before the last dot of the name.
                group = spec[..spec.LastIndexOf('.')];
                spec = spec[(spec.LastIndexOf('.') + 1)..];
            }
            string key = spec.ToUpperInvariant();
            string prms = head.Contains(';') ? head[(head.IndexOf(';') + 1)..] : "";
            // Depth rises before the BEGIN is recorded and falls after the END. The outer BEGIN
            // and END therefore carry their key, while nested BEGIN and END lines get an empty
            // key.
            if (key == "BEGIN") depth++;
            // Only the top-level component paints; nested components are
            // preserved without mapping.
            props.Add(new Prop(line, group, depth == 1 ? key : "", prms, line[(colon + 1)..]));
            if (key == "END") depth--;
        }
        return props;
    }

    private static string Text(string value) => GroupwareEditor.Unescape(value);

    private static string[] Components(string value)
        => Regex.Split(value, @"(?<!\\);").Select(Text).ToArray();

    /// <summary>
    /// One property is chosen per Contact field, and the rest are left
    /// exactly alone. Outlook paints THE office number, so when a card has
    /// several the first in document order wins — later matches would
    /// otherwise rewrite a field the user never touched.
    /// </summary>
    private static Dictionary<string, Prop> Slots(List<Prop> props)
    {
        var slots = new Dictionary<string, Prop>();
        // TryAdd keeps the first property in document order.
        void Take(string slot, Prop p) => slots.TryAdd(slot, p);
        int emails = 0;
        foreach (var p in props) switch (p.Key)
        {
            case "FN":       Take("FN", p); break;
            case "N":        Take("N", p); break;
            case "ORG":      Take("ORG", p); break;
            case "TITLE":    Take("TITLE", p); break;
            case "X-FILE-AS": Take("FILEAS", p); break;
            case "URL":      Take("URL", p); break;
            case "TEL":
                bool fax = p.Has("FAX"), office = p.Has("WORK"), home = p.Has("HOME"), cell = p.Has("CELL");
                if (p.Has("PAGER")) continue; // paints nothing in Outlook
                // A home-only fax never fills the fax slot and is left untouched.
                if (fax) { if (office || !home) Take("FAX", p); } // FAX is an attribute of the number, not a phone kind
                else if (cell) Take("MOBILE", p);
                else if (home) Take("HOMEPHONE", p);
                else if (!office && slots.ContainsKey("WORKPHONE")) { } // OFFICE/VOICE neutral: list[0]
                else Take("WORKPHONE", p);
                break;
            case "ADR": Take(p.Has("WORK") ? "WORKADR" : p.Has("HOME") ? "HOMEADR" : "OTHERADR", p); break;
            case "EMAIL":
                // EMAIL may repeat; the first three fill the three display slots.
                if (emails < 3 && slots.TryAdd("EMAIL" + (emails + 1), p)) emails++;
                break;
            case "NOTE": Take("NOTE", p); break;
            case "X-MS-IMADDRESS": case "IMPP": Take("IM", p); break;
            case "CATEGORIES": Take("CATEGORIES", p); break;
        }
        return slots;
    }

    /// <summary>vCard ADR (POBOX;EXT;STREET;LOCALITY;REGION;CODE;COUNTRY) ⇄
    /// Outlook's five painted lines plus country.</summary>
    private static string Address(string value)
    {
        // The value is padded to seven components so a short ADR indexes safely.
        var c = Components(value).Concat(Enumerable.Repeat("", 7)).Take(7).ToArray();
        // The locality line is built as "Springfield", "IL", "62704" → "Springfield, IL 62704";
        // the comma appears only when both locality and region are present.
        string city = string.Join(" ", new[] { c[3] + (c[3].Length > 0 && c[4].Length > 0 ? "," : ""), c[4], c[5] }
            .Where(s => s.Length > 0));
        return string.Join("\n", new[] { c[0], c[1], c[2], city, c[6] }.Where(s => s.Trim().Length > 0)).Trim();
    }

    /// <summary>
    /// The country is the seventh component, or "" when the ADR is shorter.
    /// </summary>
    private static string Country(string value)
        => Components(value).Concat(Enumerable.Repeat("", 7)).ToArray()[6];

    public static ContactCard Read(string raw)
    {
        var props = Parse(raw);
        var s = Slots(props);
        string Get(string slot) => s.TryGetValue(slot, out var p) ? Text(p.Value) : "";
        string Tel(string slot) => s.TryGetValue(slot, out var p) ? Regex.Replace(Text(p.Value), "^tel:", "", RegexOptions.IgnoreCase) : "";
        string Mail(string slot) => s.TryGetValue(slot, out var p) ? Regex.Replace(Text(p.Value), "^mailto:", "", RegexOptions.IgnoreCase) : "";
        string im = s.TryGetValue("IM", out var ip)
            // Outlook's own dialogue: bare handles only.
            ? Regex.Replace(Text(ip.Value), "^(xmpp|sip|im|aim|skype|msnim|ymsgr):", "", RegexOptions.IgnoreCase)
            : "";
        // The mailing address is the first address carrying PREF, in that same priority.
        string mailing = s.TryGetValue("WORKADR", out var wp) && wp.Has("PREF") ? "Business"
            : s.TryGetValue("HOMEADR", out var hp) && hp.Has("PREF") ? "Home"
            : s.TryGetValue("OTHERADR", out var np) && np.Has("PREF") ? "Other" : "";
        // ORG is NAME;UNIT1;…: the name is the company, the units the department.
        string[] org = Components(s.TryGetValue("ORG", out var o) ? o.Value : "");
        // The country comes from the first address present (Business, Home, Other), even when that
        // one has no country.
        string country = s.TryGetValue("WORKADR", out var a) ? Country(a.Value)
            : s.TryGetValue("HOMEADR", out var h) ? Country(h.Value)
            : s.TryGetValue("OTHERADR", out var n) ? Country(n.Value) : "";
        return new ContactCard
        {
            FullName = Get("FN"), Company = org.ElementAtOrDefault(0) ?? "",
            Department = string.Join(", ", org.Skip(1).Where(x => x.Length > 0)), JobTitle = Get("TITLE"), FileAs = Get("FILEAS"),
            Email = Mail("EMAIL1"), Email2 = Mail("EMAIL2"), Email3 = Mail("EMAIL3"),
            WebPage = Get("URL"), ImAddress = im,
            BusinessPhone = Tel("WORKPHONE"), HomePhone = Tel("HOMEPHONE"), BusinessFax = Tel("FAX"), MobilePhone = Tel("MOBILE"),
            BusinessAddress = s.TryGetValue("WORKADR", out var wv) ? Address(wv.Value) : "",
            HomeAddress = s.TryGetValue("HOMEADR", out var hv) ? Address(hv.Value) : "",
            OtherAddress = s.TryGetValue("OTHERADR", out var nv) ? Address(nv.Value) : "",
            MailingAddress = mailing, Country = country, Categories = Get("CATEGORIES"), Notes = Get("NOTE"),
        };
    }

    /// <summary>Everything but the last word is the first name; the last
    /// word is the surname.</summary>
    public static (string First, string Last) SplitName(string fullName)
    {
        // Only spaces split words, and runs of spaces collapse.
        var words = fullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => ("", ""),
            1 => (words[0], ""),
            _ => (string.Join(" ", words[..^1]), words[^1]),
        };
    }

    public static string Write(string original, ContactCard card)
    {
        if (string.IsNullOrWhiteSpace(card.FullName) && string.IsNullOrWhiteSpace(card.Company))
            throw new ArgumentException("Enter a name or a company.");
        foreach (var email in new[] { card.Email, card.Email2, card.Email3 }.Where(a => a.Trim().Length > 0))
            if (!MimeKit.MailboxAddress.TryParse(email.Trim(), out var m) || !m.Address.Contains('@'))
                throw new ArgumentException("Enter a valid email address: " + email);
        // A new card starts as an empty 3.0 card with a fresh UID.
        original ??= $"BEGIN:VCARD\r\nVERSION:3.0\r\nUID:{Guid.NewGuid()}\r\nEND:VCARD\r\n";
        GroupwareEditor.ValidateEditable(original, true, false, false);
        var props = Parse(original);
        var s = Slots(props); // the one property behind each field
        // Only a VERSION of exactly "4.0" switches to 4.0 style; every other card is written as
        // 3.0.
        bool v4 = props.Any(static p => p.Key == "VERSION" && p.Value.Trim() == "4.0");

        string E(string me) => GroupwareEditor.Escape(me.Trim());
        // vCard 4.0 lists the types lower-case in one TYPE; 3.0 repeats TYPE per type.
        string TypeParams(string[] types)
            => !v4 ? string.Join(";", types.Select(t => "TYPE=" + t))
                : "TYPE=" + string.Join(",", types.Select(t => t.ToLowerInvariant()));
        // One value per line, blanks dropped; the last line is the locality and
        // the rest are street lines. A trailing country line is pulled back out.
        string AddressValue(string text, string country, string slot)
        {
            // The address's own country is accepted too, since it may differ from the card's.
            string own = s.TryGetValue(slot, out var q) ? Country(q.Value).Trim() : "";
            var lines = text.Replace("\r\n", "\n").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return "";
            string last = "";
            // The country is split off only when it matches, ignoring case, and is not the sole
            // line. A lone "USA" stays as street.
            if (lines.Count > 1 && ((country.Length > 0 && lines[^1].Equals(country, StringComparison.OrdinalIgnoreCase))
                || (own.Length > 0 && lines[^1].Equals(own, StringComparison.OrdinalIgnoreCase))))
                { last = lines[^1]; lines.RemoveAt(lines.Count - 1); }
            // A single line becomes the street with no locality.
            string street = string.Join("\n", lines.Count > 1 ? lines[..^1] : lines);
            string locality = lines.Count > 1 ? lines[^1] : "";
            // "Main St 1\nSpringfield, IL 62704\nUSA" with country USA gives ";;Main St
            // 1;Springfield, IL 62704;;;USA". PO box, extension, region and code fold into street
            // and locality.
            return ";;" + E(street) + ";" + E(locality) + ";;;" + E(last);
        }
        // FN falls back to the company. The check above guarantees one of them is non-blank.
        string fn = card.FullName.Trim().Length > 0 ? card.FullName.Trim() : card.Company.Trim();

        // N (family;given;additional;prefix;suffix) is kept while FN is
        // unchanged and derived from FN otherwise.
        var (first, last) = SplitName(fn);
        string fnOld = s.TryGetValue("FN", out var fp) ? Text(fp.Value) : "";
        // Blank company and department together delete ORG.
        string orgNew = card.Company.Trim().Length == 0 && card.Department.Trim().Length == 0 ? ""
            : E(card.Company) + (card.Department.Trim().Length > 0 ? ";" + E(card.Department) : "");
        string mailing = card.MailingAddress;
        // A bare IM handle keeps the scheme of the existing IM property, or xmpp by default.
        string imScheme = s.TryGetValue("IM", out var imp)
            && Regex.Match(Text(imp.Value), "^(xmpp|sip|im|aim|skype|msnim|ymsgr):", RegexOptions.IgnoreCase) is { Success: true } imm
            ? imm.Value : "xmpp:";

        // slot, property name, type parameters, painted value
        (string Slot, string Name, string Params, string Value)[] all =
        {
            ("FN", "FN", "", E(fn)),
            ("N", "N", "", fnOld == fn && s.ContainsKey("N") ? s["N"].Value : E(last) + ";" + E(first) + ";;;"),
            ("ORG", "ORG", "", orgNew),
            ("TITLE", "TITLE", "", E(card.JobTitle)),
            ("FILEAS", "X-FILE-AS", "", E(card.FileAs)),
            ("EMAIL1", "EMAIL", v4 ? "TYPE=work" : "TYPE=INTERNET", E(card.Email)),
            ("EMAIL2", "EMAIL", v4 ? "TYPE=home" : "TYPE=INTERNET", E(card.Email2)),
            ("EMAIL3", "EMAIL", v4 ? "" : "TYPE=INTERNET", E(card.Email3)),
            ("URL", "URL", "", E(card.WebPage)),
            ("IM", "IMPP", "", card.ImAddress.Trim().Length == 0 ? ""
                : card.ImAddress.Contains(':') ? card.ImAddress.Trim() : imScheme + card.ImAddress.Trim()),
            // Outlook's labels: Business, Home, Business Fax, Mobile.
            ("WORKPHONE", "TEL", TypeParams(new[] { "WORK", "VOICE" }), E(card.BusinessPhone)),
            ("HOMEPHONE", "TEL", TypeParams(new[] { "HOME", "VOICE" }), E(card.HomePhone)),
            ("FAX", "TEL", TypeParams(new[] { "WORK", "FAX" }), E(card.BusinessFax)),
            ("MOBILE", "TEL", TypeParams(new[] { "CELL", "VOICE" }), E(card.MobilePhone)),
            ("WORKADR", "ADR", mailing == "Business" ? TypeParams(new[] { "WORK", "PREF" })
                : TypeParams(new[] { "WORK" }), AddressValue(card.BusinessAddress, card.Country, "WORKADR")),
            ("HOMEADR", "ADR", mailing == "Home" ? TypeParams(new[] { "HOME", "PREF" }) : TypeParams(new[] { "HOME" }),
                AddressValue(card.HomeAddress, card.Country, "HOMEADR")),
            ("OTHERADR", "ADR", mailing == "Other" ? TypeParams(new[] { "PREF" }) : "", AddressValue(card.OtherAddress, card.Country, "OTHERADR")),
            // CATEGORIES is a comma-separated value list; each value is escaped
            // on its own so a comma inside one value survives as `\,`.
            ("CATEGORIES", "CATEGORIES", "", string.Join(",", card.Categories.Split(',',
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(GroupwareEditor.Escape))),
            ("NOTE", "NOTE", "", E(card.Notes)),
        };
        // Prop is a record, so value equality would treat two identical lines as one, and blanking
        // one slot would drop its twins too. Keying by reference touches only the chosen property.
        var by = new Dictionary<Prop, string?>(ReferenceEqualityComparer.Instance);
        var add = new List<string>();
        foreach (var (slot, name, prms, val) in all)
        {
            // No existing property and a non-empty value: the line is queued for the end of the
            // card.
            if (!s.TryGetValue(slot, out var p)) { if (val.Length > 0) add.Add(name + (prms.Length > 0 ? ";" + prms : "") + ":" + val); continue; }
            // An emptied field deletes its property.
            if (val.Length == 0) { by[p] = null; continue; }
            // The original group, name and parameters are kept. New type parameters apply only to
            // added lines.
            string line = p.Line[..p.Line.IndexOf(':')];
            // Addresses rebuild their parameters, keeping the group, so PREF follows the chosen
            // mailing address.
            if (slot is "WORKADR" or "HOMEADR" or "OTHERADR")
                line = (p.Group.Length > 0 ? p.Group + "." : "") + "ADR" + (prms.Length > 0 ? ";" + prms : "");
            // A painted value is text; IMPP's value is a URI.
            line = Regex.Replace(line, "VALUE=uri", "VALUE=text", RegexOptions.IgnoreCase);
            // This runs after the uri-to-text rewrite, so an IM line ends up with VALUE=uri
            // whichever of the two it had.
            if (slot == "IM")
                line = Regex.Replace(line, "VALUE=text", "VALUE=uri", RegexOptions.IgnoreCase);
            // An X-MS-IMADDRESS line keeps the bare handle rather than the URI.
            by[p] = line + ":" + (slot == "IM" && p.Key == "X-MS-IMADDRESS" ? E(card.ImAddress) : val);
        }

        var output = new List<string>();
        int depth = 0;
        foreach (var p in props)
        {
            // BEGIN and END are matched on the raw text, not on Key, because nested ones have an
            // empty key but must still move the depth.
            if (p.Line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)
                || p.Line.StartsWith("END:", StringComparison.OrdinalIgnoreCase))
            {
                bool end = p.Line.StartsWith("END:", StringComparison.OrdinalIgnoreCase);
                // Depth is read before the decrement, so new properties land just before the
                // card's own END and never inside a nested component.
                if (end && depth == 1) output.AddRange(add);
                depth += end ? -1 : 1;
                output.Add(p.Line);
                continue;
            }
            // A null entry deletes the line. A missing entry means the property was not chosen for
            // a field and is copied verbatim.
            if (by.TryGetValue(p, out var out_)) { if (out_ != null) output.Add(out_); }
            else output.Add(p.Line);
        }
        // An edited card gets a fresh REV.
        if (v4 || props.Any(static p => p.Key == "REV"))
        {
            // Only an existing REV line is replaced, and it is replaced whole. A 4.0 card without
            // REV gets none.
            int rev = output.FindIndex(l => Regex.IsMatch(l, @"^(\w+\.)?REV[:;]", RegexOptions.IgnoreCase));
            string stamp = "REV:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            if (rev >= 0) output[rev] = stamp;
        }
        // Fold per octet, never per character: splitting inside a surrogate
        // pair would make the file unparseable.
        var sb = new StringBuilder();
        foreach (string line in output)
        {
            int octets = 0;
            foreach (var rune in line.EnumerateRunes())
            {
                // The limit counts UTF-8 octets. A three-octet rune arriving at octet 74 folds
                // before it, because 74 + 3 > 75.
                if (octets + rune.Utf8SequenceLength > 75)
                { sb.Append("\r\n "); octets = 1; }
                sb.Append(rune);
                octets += rune.Utf8SequenceLength;
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }
}
