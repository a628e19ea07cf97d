namespace CaltaTix
{
    using System;
    using System.IO;
    using ICSharpCode.SharpZipLib.Zip;

    public static class ZipUtils
    {
        /// <summary>
        /// Writes the bytes of file into zip as the entry entryName, dated time.
        /// </summary>
        public static void AddZipEntryFromStream(string file, string entryName, DateTime time, ZipOutputStream zip)
        {
            ZipEntry entry = new ZipEntry(entryName);
            entry.DateTime = time;
            entry.Size = new FileInfo(file).Length;
            zip.PutNextEntry(entry);
            using (FileStream fs = File.OpenRead(file))
            {
                Sync.CopyStream(fs, zip);
            }
            zip.CloseEntry();
        }
    }
}
