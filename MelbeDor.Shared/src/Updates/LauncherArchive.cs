/*
 * Unpacks a launcher update zip into a new staging directory and rejects anything unsafe before or
 * while writing. Each entry's path is checked for traversal, illegal or reserved names, symbolic
 * links and case-insensitive duplicates. Declared sizes are totalled against a cap, and the bytes
 * actually written must match each declared length. Extraction fails if the executable or the
 * client library is missing from the root.
 */
using System.IO.Compression;
namespace MelbeDor.Shared.Updates;
public static class LauncherArchive
{
    public static void Extract(string archive,string destination,string executableName,CancellationToken token=default)
    {
        // The destination must not exist yet, so no earlier files can mix into the staged update.
        if(Directory.Exists(destination))throw new IOException("The update staging directory already exists.");
        Directory.CreateDirectory(destination);using var zip=ZipFile.OpenRead(archive);
        if(zip.Entries.Count>20000||zip.Entries.Count==0)throw new InvalidDataException("Invalid update archive file count.");
        long total=0;var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var e in zip.Entries)
        {
            token.ThrowIfCancellationRequested();var name=e.FullName;var parts=name.TrimEnd('/').Split('/');
            // The upper 16 bits of ExternalAttributes hold Unix mode bits, and 0xA000 there marks
            // a symbolic link. Trimming the trailing slash makes "lib/" and "LIB" count as
            // duplicates.
            if(name.StartsWith('/')||name.Contains('\\')||parts.Any(p=>p is ""or"."or".."||p.Any(c=>c<' '||":*?\"<>|".Contains(c))||p.EndsWith('.')||p.EndsWith(' '))||(e.ExternalAttributes>>16&0xF000)==0xA000||!paths.Add(name.TrimEnd('/')))throw new InvalidDataException("The update archive contains an unsafe or duplicate path.");
            // The cap is 3L<<30, which is 3,221,225,472 bytes, checked against declared lengths.
            // The exact-size checks below make those lengths binding.
            total+=e.Length;if(total>3L<<30)throw new InvalidDataException("The expanded update is too large.");
            if(parts.Any(IsReservedName))throw new InvalidDataException("The update archive contains a reserved filename.");
            var target=Path.Combine(destination,Path.Combine(parts));
            if(name.EndsWith('/'))Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew throws if the target already exists, which backs up the duplicate
                // check.
                using var input=e.Open();using var output=new FileStream(target,FileMode.CreateNew);
                var buffer=new byte[81920];long written=0;int read;
                while((read=input.Read(buffer))>0)
                {
                    token.ThrowIfCancellationRequested();written+=read;
                    if(written>e.Length)throw new InvalidDataException("The update archive contains an invalid file size.");
                    output.Write(buffer,0,read);
                }
                if(written!=e.Length)throw new InvalidDataException("The update archive is incomplete.");
            }
        }
        var exe=Path.Combine(destination,executableName);
        // Both the executable and MelbeDor.Client.dll must sit at the archive root.
        if(!File.Exists(exe)||!File.Exists(Path.Combine(destination,"MelbeDor.Client.dll")))throw new InvalidDataException("The update must contain the published launcher at the archive root.");
        // Mode 0700 lets the owner run the launcher.
        if(!OperatingSystem.IsWindows())File.SetUnixFileMode(exe,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
    }
    static bool IsReservedName(string part)
    {
        var stem=part.Split('.')[0].ToUpperInvariant();
        // Only the part before the first dot counts, so "com1.txt" is reserved but "COM10" (five
        // characters) is not.
        return stem is "CON"or"PRN"or"AUX"or"NUL"||stem.Length==4&&(stem.StartsWith("COM",StringComparison.Ordinal)||stem.StartsWith("LPT",StringComparison.Ordinal))&&stem[3] is>= '0' and <= '9';
    }
}
