namespace DesktopMail.Core;

/// <summary>
/// A contact read out of an OST's Contacts folder, trimmed to what a vCard
/// carries.
/// </summary>
public sealed record ContactCard
{
    public string FullName           { get; init; } = "";
    public string Company            { get; init; } = "";
    public string Department         { get; init; } = "";
    public string JobTitle           { get; init; } = "";
    public string FileAs             { get; init; } = "";

    public string Email              { get; init; } = "";
    public string Email2             { get; init; } = "";
    public string Email3             { get; init; } = "";
    public string WebPage            { get; init; } = "";
    public string ImAddress          { get; init; } = "";

    public string BusinessPhone      { get; init; } = "";
    public string HomePhone          { get; init; } = "";
    public string BusinessFax        { get; init; } = "";
    public string MobilePhone        { get; init; } = "";

    public string BusinessAddress    { get; init; } = "";
    public string HomeAddress        { get; init; } = "";
    public string OtherAddress       { get; init; } = "";
    public string MailingAddress     { get; init; } = "";
    public string Country            { get; init; } = "";

    public string Categories         { get; init; } = "";
    public string Notes              { get; init; } = "";

    /// <summary>
    /// Every FileAs string Outlook could have been set to, best first —
    /// "Last, First" then the name as typed, then company combinations.
    /// </summary>
    public static string[] FileAsChoices(string fullName, string company)
    {
        var (first, last) = ContactVCard.SplitName(fullName);
        var choices = new List<string>();
        void Add(string value)
        {
            // Trimming both sides of the commas as well leaves a bare "Smith" when the value ends
            // as "Smith, ".
            value = value.Trim().Trim(',').Trim();   // "Last," behind a blank first name
            // Blank values are skipped and repeats keep their first position, so a company equal
            // to the full name appears once.
            if (value.Length > 0 && !choices.Contains(value)) choices.Add(value);
        }
        // Both parts are required, so a one-part name never yields a lone comma form.
        if (last.Length > 0 && first.Length > 0) Add($"{last}, {first}");
        Add(fullName);
        if (company.Length > 0)
        {
            Add(company);
            if (fullName.Length > 0)
            {
                // With last "Doe", first "Jane" and company "Acme", this gives "Doe, Jane (Acme)"
                // and "Acme (Doe, Jane)".
                var name = last.Length > 0 && first.Length > 0 ? $"{last}, {first}" : fullName;
                Add($"{name} ({company})");
                Add($"{company} ({name})");
            }
        }
        // Empty when name and company are both blank, so DisplayFileAs then falls back to "".
        return [.. choices];
    }

    /// <summary>The FileAs property when Outlook stored one, otherwise the first candidate.</summary>
    public string DisplayFileAs => FileAs.Length > 0 ? FileAs : FileAsChoices(FullName, Company).FirstOrDefault() ?? "";
}
