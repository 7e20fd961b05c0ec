/*
 * Stores local contacts as vCard files in a LocalContacts folder under the storage root. Read
 * parses each .vcf file there, Save writes a validated card, and Remove moves a card into a
 * History subfolder. Contains limits both of these writes to files directly inside that folder.
 */
using System.Security.Cryptography;
using System.Text;

namespace DesktopMail.Core;

public static class LocalContacts
{
    static string Root(MessageStorage storage)=>Path.Combine(storage.Root,"LocalContacts");
    public static bool Contains(MessageStorage storage,string file)=>Path.GetDirectoryName(Path.GetFullPath(file))==Root(storage);
    public static IEnumerable<GroupwareRow> Read(MessageStorage storage)=>!Directory.Exists(Root(storage))?Array.Empty<GroupwareRow>():Directory.EnumerateFiles(Root(storage),"*.vcf").SelectMany(f=>GroupwareParser.Parse(File.ReadAllText(f),f));
    public static void Save(MessageStorage storage,string payload,string? file=null)
    {
        GroupwareEditor.ValidateEditable(payload,true,false,false);
        Directory.CreateDirectory(Root(storage));
        var edit=GroupwareEditor.Read(payload,true,false,false);
        // New cards are named by the SHA-256 hex of the lowercased email, so the same address
        // always maps to one file; cards without an email get a random name.
        file??=Path.Combine(Root(storage),Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(edit.Email.Length==0?Guid.NewGuid().ToString():edit.Email.ToLowerInvariant())))+".vcf");
        if(!Contains(storage,file))throw new IOException("Invalid local contact location.");
        // Keep a local recovery copy of every replaced card.
        if(File.Exists(file)){Directory.CreateDirectory(Path.Combine(Root(storage),"History"));File.Copy(file,Path.Combine(Root(storage),"History",Guid.NewGuid()+".vcf"));}
        // Writing to a temporary file and then moving it over the target avoids leaving a
        // half-written card.
        File.WriteAllText(file+".tmp",payload);File.Move(file+".tmp",file,true);
    }
    public static void Remove(MessageStorage storage,string file)
    {
        if(!Contains(storage,file))throw new IOException("Invalid local contact location.");
        Directory.CreateDirectory(Path.Combine(Root(storage),"History"));
        File.Move(file,Path.Combine(Root(storage),"History",Guid.NewGuid()+".vcf"));
    }
}
