/*
 * Moves files between a local folder and a REST service over HttpWebRequest, keeping only static
 * state. Uploads gather files that match configured patterns and wrap each file, or a zip of
 * bz2-compressed copies, as base64 in an XML document posted to the "mrf" atom. Files the server
 * accepts can then be moved into an archives folder, and log uploads reuse the same zip and post
 * path. Downloads read a JSON list of entries and fetch each one under a ".tmp" name, unzipping
 * and routing it by file-name suffix when configured; when acking is required they send its ack
 * request, and they rename the file to a unique final name only after that step succeeds. The
 * sync, download, log-upload and comms-test operations reset the shared SyncResult to null and
 * leave any error or status text there. ConfigureProxy sets the process-wide default proxy that
 * Get and Post rely on, so those operations run it before any request.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using log4net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using ICSharpCode.SharpZipLib.BZip2;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace CaltaTix
{
    /// <summary>
    /// All members are static, so SyncResult and the default proxy installed by ConfigureProxy are
    /// shared by every caller in the process.
    /// </summary>
    public static class Sync
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Sync));

        private static string syncResult;
        /// <summary>
        /// Holds the outcome text of the latest operation: null when nothing went wrong, otherwise
        /// an error message, or "No available downloads" when the download list is an empty JSON
        /// object. Each error overwrites the previous one, so only the last error of a run is kept.
        /// </summary>
        public static string SyncResult
        {
            get
            {
                return syncResult;
            }
            set
            {
                syncResult = value;
            }
        }

        /// <summary>
        /// Issues a GET to RestURL/atom with the auth and version query parameters added by
        /// ConstructUri, using the default timeout and whatever proxy ConfigureProxy last
        /// installed. HttpWebRequest.GetResponse throws a WebException for error status codes, so
        /// callers see those as exceptions; the caller disposes the response.
        /// </summary>
        public static HttpWebResponse Get(string atom)
        {
            Uri uri = ConstructUri(atom);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);


            return (HttpWebResponse)req.GetResponse();
        }

        /// <summary>
        /// Sends doc as the body of a POST to RestURL/atom and returns the response for the caller
        /// to read and dispose; SyncToCaltarex and UploadLogs parse that body as XML and look for
        /// an /error root.
        /// </summary>
        public static HttpWebResponse Post(string atom, XmlDocument doc)
        {
            Uri uri = ConstructUri(atom);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            // 1800000 ms is 30 minutes, which leaves room for large base64 payloads to be sent and
            // handled.
            req.Timeout = 1800000;
            req.Method = "POST";
            // The writer is disposed before the request stream, which flushes the XML into the
            // body; the body must be complete and the stream closed before GetResponse is called.
            using (Stream stream = req.GetRequestStream())
            {
                using (XmlWriter xw = XmlWriter.Create(stream))
                {
                    doc.WriteTo(xw);
                }
            }
            return (HttpWebResponse)req.GetResponse();
        }

        /// <summary>
        /// Installs the proxy for every later WebRequest in the process by setting
        /// WebRequest.DefaultWebProxy; with EnableProxy off it sets null, so requests go direct.
        /// Credentials are added only when both user and password are non-empty, and the domain is
        /// used only when it is set.
        /// </summary>
        private static void ConfigureProxy()
        {
            try
            {
                Properties.Settings settings = Properties.Settings.Default;
                WebProxy proxy = null;
                if (settings.EnableProxy)
                {
                    // int.Parse throws on a port that is not a whole number, e.g. "80a"; like any
                    // other failure in this block it is replaced by the fixed "Invalid proxy
                    // settings" exception, whose message callers put into their result.
                    proxy = new WebProxy(settings.ProxyURL, int.Parse(settings.ProxyPort));
                    if (!String.IsNullOrEmpty(settings.ProxyUser) && !String.IsNullOrEmpty(settings.ProxyPass))
                    {
                        proxy.Credentials = string.IsNullOrEmpty(settings.ProxyDomain) ? new NetworkCredential(settings.ProxyUser, settings.ProxyPass) : new NetworkCredential(settings.ProxyUser, settings.ProxyPass, settings.ProxyDomain);
                    }
                }
                WebRequest.DefaultWebProxy = proxy;
            }
            catch
            {
                throw new Exception("Invalid proxy settings, please check");
            }

        }

        /// <summary>
        /// Collects the full paths of top-level files in directory that match any FilesToInclude
        /// pattern. Patterns are applied in their configured order, and a path matched by several
        /// patterns is kept once, at the position of its first match.
        /// </summary>
        private static List<string> FindFiles(string directory)
        {
            List<string> fileNames = new List<string>();
            foreach (string pattern in Properties.Settings.Default.FilesToInclude)
            {
                log.DebugFormat("\tFinding files using pattern {0} in directory {1}", pattern, directory);
                foreach (string fileName in FindFilesFromPattern(directory, pattern))
                {
                    if (!fileNames.Contains(fileName)) fileNames.Add(fileName);
                }
            }

            return fileNames;

        }

        /// <summary>
        /// Returns full paths of files directly in directory, not its subfolders, whose file name
        /// fits pattern; all comparisons are case-sensitive.
        /// </summary>
        private static List<string> FindFilesFromPattern(string directory, string pattern)
        {
            List<string> fileNames = new List<string>();
            string[] filenames = Directory.GetFiles(directory);
            foreach (string filename in filenames)
            {
                string name = Path.GetFileName(filename);
                // Only a leading and/or trailing '*' is supported. For example, "*.csv" matches by
                // ending, "rd*" by start, and "*rd*" by containing; any other pattern must match
                // the name exactly. FindFiles keeps a file that matches several patterns once.
                if (pattern.StartsWith("*") && pattern.EndsWith("*"))
                {
                    // Replace removes every '*', so the pattern "*" on its own becomes "" and
                    // matches every file, since any name contains the empty string.
                    if (name.Contains(pattern.Replace("*", "")))
                    {
                        fileNames.Add(filename);
                    }
                }
                else if (pattern.StartsWith("*"))
                {
                    if (name.EndsWith(pattern.Replace("*", "")))
                    {
                        fileNames.Add(filename);
                    }
                }
                else if (pattern.EndsWith("*"))
                {
                    if (name.StartsWith(pattern.Replace("*", "")))
                    {
                        fileNames.Add(filename);
                    }
                }
                else
                {
                    if (name.Equals(pattern))
                    {
                        fileNames.Add(filename);
                    }
                }
            }
            return fileNames;
        }

        /// <summary>
        /// Builds temporary zip files for upload and returns (zip path, key) pairs, or null when
        /// files is empty. With individually set there is one zip per file, keyed by that file's
        /// path; otherwise a single zip holds all files under the key "*". For example, a.csv and
        /// b.csv in batch mode give one pair (temp path, "*") whose zip contains a.csv.bz2 and
        /// b.csv.bz2. The caller owns the returned temp files and deletes them.
        /// </summary>
        private static KeyValuePair<string, string>[] ZipFiles(List<string> files, bool individually)
        {
            log.Debug("Constructing zip file");
            if (files.Count == 0)
            {
                return null;
            }

            List<KeyValuePair<string, string>> zipFileNames = new List<KeyValuePair<string, string>>();

            // count is the number of zips to build: one per file, or one for the whole list.
            int count = individually ? files.Count : 1;
            for (int i = 0; i < count; i++)
            {

                // Path.GetTempFileName creates an empty file to reserve a unique name; the check
                // below removes it before the zip is written under that name.
                string tmpFileName = Path.GetTempFileName();
                List<string> filesToZip = individually ? new List<string>(new string[] { files[i] }) : files;
                // The "*" key tells SyncToCaltarex that a successful upload covers every file
                // found rather than one path.
                string key = individually ? files[i] : "*";
                log.DebugFormat("Zipping to temp file " + tmpFileName);

                if (File.Exists(tmpFileName))
                {
                    log.Debug("  Temp file exists... deleting");
                    File.Delete(tmpFileName);
                }

                using (Stream oStream = File.Open(tmpFileName, FileMode.Create, FileAccess.Write))
                {

                    using (ZipOutputStream oZipStream = new ZipOutputStream(oStream))
                    {
                        //don't compress the zip as we will compress the individual files
                        oZipStream.SetLevel(0);
                        foreach (string file in filesToZip)
                        {
                            // The entry name is the source file name with ".bz2" appended, so any
                            // folder part of the path is dropped.
                            string zipName = Path.GetFileName(file) + ".bz2";
                            log.DebugFormat("\tAdding file {0}", file);
                            //Before we create the entry, we need to compress the files (the server will bz2 decompress them)
                            string tempFileName = Path.GetTempFileName();
                            // Each source file is read whole into memory and bz2-compressed into
                            // its own temp file, which is deleted once its bytes are in the zip
                            // entry.
                            using (FileStream fs = File.Open(tempFileName, FileMode.Create, FileAccess.Write))
                            {
                                long filesize = new FileInfo(file).Length;
                                byte[] bytes = File.ReadAllBytes(file);
                                log.DebugFormat("Size on disk: {0}, size in stream: {1}", filesize, bytes.LongLength);
                                // Disposing the bz2 stream writes its final block before the temp
                                // file is handed to ZipUtils.
                                using (BZip2OutputStream bz = new BZip2OutputStream(fs, 9))
                                {
                                    bz.Write(bytes, 0, bytes.Length);
                                }
                            }

                            // The entry gets the source file's last write time, not the time the
                            // temp file was made.
                            ZipUtils.AddZipEntryFromStream(tempFileName, zipName, File.GetLastWriteTime(file), oZipStream);
                            File.Delete(tempFileName);
                        }
                        // Finish writes the zip's central directory; without it the archive could
                        // not be read back.
                        oZipStream.Finish();
                    }
                }
                // SyncToCaltarex posts the Key, the zip path, and archives by the Value, the
                // source path or "*".
                zipFileNames.Add(new KeyValuePair<string, string>(tmpFileName, key));
            }
            log.Debug("\tFinished zipping");
            return zipFileNames.ToArray();
        }

        /// <summary>
        /// Builds a URI that carries only the auth and version parameters.
        /// </summary>
        private static Uri ConstructUri(string atom)
        {
            return ConstructUri(atom, new Dictionary<string, string>());
        }

        /// <summary>
        /// Adds auth and rest.version to the caller's dictionary, overwriting any entries with
        /// those keys. It then writes RestURL + "/" + atom + "?" followed by each key=value and a
        /// trailing '&amp;'. With atom "mrf" the result has the form
        /// RestURL/mrf?auth=&lt;token&gt;&amp;rest.version=CaltaTix: &lt;version&gt;&amp;, with the
        /// pairs in the dictionary's enumeration order. Keys and values are appended as they stand.
        /// </summary>
        private static Uri ConstructUri(string atom, IDictionary<string, string> parameters)
        {
            parameters["auth"] = Properties.Settings.Default.Token;
            parameters["rest.version"] = string.Format("CaltaTix: {0}", Program.Version);
            StringBuilder builder = new StringBuilder(Properties.Settings.Default.RestURL);
            builder.Append("/").Append(atom).Append("?");
            foreach (string key in parameters.Keys)
            {
                builder.Append(key).Append("=").Append(parameters[key]).Append("&");
            }
            log.DebugFormat("Constructed URI for atom: {0}", atom);
            return new Uri(builder.ToString());
        }

        /// <summary>
        /// Joins the text of /error/message and /error/description with " - ", e.g. "Bad request -
        /// Missing filename". A missing node contributes an empty string, so an error document with
        /// neither node gives " - ". The whole document is logged at debug level first.
        /// </summary>
        public static string ErrorFromXml(XmlDocument xml)
        {
            log.Debug(xml.OuterXml);
            StringBuilder builder = new StringBuilder();
            XmlNode node = xml.SelectSingleNode("/error/message");
            string t = "";
            if (null != node)
            {
                t = node.InnerText;
            }
            builder.Append(t).Append(" - ");

            node = xml.SelectSingleNode("/error/description");
            t = "";
            if (null != node)
            {
                t = node.InnerText;
            }
            builder.Append(t);

            return builder.ToString();
        }

        /// <summary>
        /// Builds the upload body: a meter-reading-file root holding filename, comment and
        /// binary-data, the last being the whole file at dataFileName, read into memory and
        /// base64-encoded. filename is the name the server is given, which can differ from
        /// dataFileName, as with the temp zips sent as "tu-sync.zip".
        /// </summary>
        private static XmlDocument PostDocument(string filename, string comment, string dataFileName)
        {
            XmlDocument xml = new XmlDocument();
            XmlElement documentElt = xml.CreateElement("meter-reading-file");
            XmlElement elt = xml.CreateElement("filename");
            elt.AppendChild(xml.CreateTextNode(filename));
            documentElt.AppendChild(elt);

            elt = xml.CreateElement("comment");
            elt.AppendChild(xml.CreateTextNode(comment));
            documentElt.AppendChild(elt);

            elt = xml.CreateElement("binary-data");
            // Base64 text never contains "]]>", so the payload cannot end the CDATA section early.
            elt.AppendChild(xml.CreateCDataSection(Convert.ToBase64String(File.ReadAllBytes(dataFileName))));
            documentElt.AppendChild(elt);

            xml.AppendChild(documentElt);
            return xml;
        }

        /// <summary>
        /// UI entry point: fetches AckUrl with the token appended directly, saving into
        /// DownloadFolder or, when that is empty, Folder. fromUi is true and ack is false, so the
        /// JSON path runs and acking follows the Ack setting; retryAfterFail 1 allows one retry.
        /// The result is stored in SyncResult.
        /// </summary>
        public static void DownloadFromCaltarex(ProgressReporter reporter)
        {
            string url = Properties.Settings.Default.AckUrl + Properties.Settings.Default.Token;
            string location = !String.IsNullOrEmpty(Properties.Settings.Default.DownloadFolder) ? Properties.Settings.Default.DownloadFolder : Properties.Settings.Default.Folder;
            SyncResult = DownloadFromCaltarex(reporter, url, location, null, false, true, 1);
        }

        /// <summary>
        /// Fetches url and either saves the response as one file, when ack and fromUi are both
        /// false, or reads it as a JSON list of entries. For each entry it downloads the file,
        /// places it, acks it when required and renames it from ".tmp" to its final name. Failures
        /// inside the JSON path retry the whole list request while attempts remain, and other
        /// failures end the call. Returns SyncResult, or an error string built directly in the
        /// retry branches.
        /// </summary>
        public static string DownloadFromCaltarex(ProgressReporter reporter, string url, string location, string outputFilename, bool ack, bool fromUi, int retryAfterFail)
        {
            SyncResult = null;
            // loops counts failed attempts and is shared by the JSON retries and the ack retries
            // within one call, so attempts used while acking leave fewer for downloading. A
            // failure retries while loops <= min(retryAfterFail, 5): retryAfterFail 1 allows one
            // retry, two attempts in all; 5 or more allows at most six attempts; 0 or less allows
            // no retry.
            int loops = 1;
            // hasCompleted ends the outer loop; a retry leaves it false and uses continue to go
            // round again.
            bool hasCompleted = false;

            reporter.ReportProgress("Downloading url " + url);
            try
            {
                do
                {
                    // The proxy is installed again on each pass, before the list request.
                    ConfigureProxy();
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    // 300000 ms is five minutes.
                    req.Timeout = 300000;
                    HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
                    string fileToSave = outputFilename;

                    // An empty location is filled from DownloadFolder, else Folder; when Folder is
                    // empty, location stays as passed.
                    if (!String.IsNullOrEmpty(Properties.Settings.Default.Folder) && String.IsNullOrEmpty(location))
                    {
                        location = !String.IsNullOrEmpty(Properties.Settings.Default.DownloadFolder) ? Properties.Settings.Default.DownloadFolder : Properties.Settings.Default.Folder;
                    }

                    // Without outputFilename, the name comes from Content-Disposition, then
                    // Location, then the URL. For example, 'attachment; filename="reads.csv"'
                    // gives reads.csv, and Path.GetFileName drops any folder part the header
                    // carries.
                    if (String.IsNullOrEmpty(fileToSave))
                    {
                        string filename = "caltarexdownload-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        if (null != rsp.Headers["Content-Disposition"])
                        {
                            fileToSave = Path.GetFileName(rsp.Headers["Content-Disposition"].Replace("attachment; filename=", "").Replace("\"", ""));
                        }
                        else if (null != rsp.Headers["Location"])
                        {
                            fileToSave = Path.GetFileName(rsp.Headers["Location"]);
                        }
                        else
                        {
                            // A URL whose last segment carries a query with '=' and '&' gives no
                            // usable name, so a timestamped name is used, e.g.
                            // "caltarexdownload-20240101-120000".
                            fileToSave = Path.GetFileName(url).Contains("?") && Path.GetFileName(url).Contains("=") && Path.GetFileName(url).Contains("&") ? filename : Path.GetFileName(rsp.ResponseUri.ToString());
                        }
                    }


                    // Direct mode writes the body to location under fileToSave, replacing any file
                    // of that name. Errors here reach the outer catch, so this mode has no
                    // retries.
                    if (ack == false && fromUi == false)
                    {
                        reporter.ReportProgress("Downloading file " + fileToSave + " to " + location);
                        using (Stream origStm = rsp.GetResponseStream())
                        using (FileStream stm = File.Create(Path.Combine(location, fileToSave)))
                        {
                            CopyStream(origStm, stm);
                            hasCompleted = true;
                        }
                        reporter.ReportProgress("Downloaded");
                    }
                    else
                    {
                        reporter.ReportProgress("Downloading JSON");
                        //Temp folder for the ack:
                        string workingFolder = Path.Combine(Environment.CurrentDirectory, "working");
                        JsonSerializer serializer = new JsonSerializer();
                        try
                        {
                            using (Stream origStm = rsp.GetResponseStream())
                            using (StreamReader sr = new StreamReader(origStm))
                            using (JsonTextReader reader = new JsonTextReader(sr))
                            {
                                //Starting at the root
                                JObject json = (JObject)serializer.Deserialize(reader);

                                // An empty object means there is nothing to fetch; the loops below
                                // find no entries, and the message stays in SyncResult.
                                if (json.ToString().Equals("{}"))
                                {
                                    SyncResult = "No available downloads";
                                }

                                // The traversal expects a root property holding an array of entry
                                // objects, in a shape such as
                                // {"files":[{"download":"/d/1","ack":"/a/1","type":"zip"}]}. Each
                                // entry's download, ack and type values are picked out by name,
                                // and other properties are ignored.
                                foreach (JToken rootProperty in json.Children())
                                {
                                    foreach (JToken entryList in rootProperty.Children())
                                    {
                                        foreach (JToken entry in entryList.Children())
                                        {
                                            string ackLink = null, downloadLink = null, type = null;
                                            foreach (var property in entry.Children())
                                            {
                                                if (property is JProperty)
                                                {
                                                    var p = property as JProperty;
                                                    switch (p.Name)
                                                    {
                                                        case "ack":
                                                            ackLink = p.Value.ToString();
                                                            break;
                                                        case "download":
                                                            downloadLink = p.Value.ToString();
                                                            break;
                                                        case "type":
                                                            type = p.Value.ToString();
                                                            break;
                                                    }
                                                }
                                            }

                                            // An entry without a download link ends the whole
                                            // call: entries before it are already handled, and
                                            // those after it are not.
                                            if (String.IsNullOrEmpty(downloadLink))
                                            {
                                                log.ErrorFormat("Huh?, we got no sownload link in the JSON response");
                                                return SyncResult;
                                            }

                                            Dictionary<string, string> dictionary = new Dictionary<string, string>();
                                            string fileFolder = location;

                                            // Links are relative and are joined to BaseURL; each
                                            // file request has a 600000 ms (ten-minute) timeout.
                                            string downloadUrl = Properties.Settings.Default.BaseURL + downloadLink;

                                            req = (HttpWebRequest)WebRequest.Create(downloadUrl);
                                            req.Timeout = 600000;
                                            rsp = (HttpWebResponse)req.GetResponse();
                                            string disposition = rsp.GetResponseHeader("content-disposition");
                                            System.Net.Mime.ContentDisposition contentDisposition = new System.Net.Mime.ContentDisposition(disposition);
                                            // When the header has no filename parameter,
                                            // fileToSave keeps its previous value, which may be
                                            // the name chosen for an earlier entry.
                                            string fileNameFromServer = contentDisposition.FileName;

                                            if (fileNameFromServer != null)
                                            {
                                                fileToSave = Path.GetFileName(fileNameFromServer);
                                            }

                                            using (Stream downloadStm = rsp.GetResponseStream())
                                            {
                                                //If we need to unzip the downloaded file, save it to the current directory first, otherwise save it as a temp file in the target location
                                                bool unzip = Properties.Settings.Default.Unzip && type != null && type.Equals("zip");

                                                // A zip goes to the current directory under its own
                                                // name so it can be extracted. Any other file goes
                                                // to location with ".tmp" appended and keeps that
                                                // suffix until the ack step decides whether to
                                                // rename it.
                                                using (FileStream stm = File.Create(Path.Combine(unzip ? Environment.CurrentDirectory : location, fileToSave + (unzip ? "" : ".tmp"))))
                                                {
                                                    CopyStream(downloadStm, stm);
                                                }

                                                //If the settings file contains any mappings of filename conditions to folders, get those into a dictionary first.
                                                Dictionary<string, string> filenamesToFolders = new Dictionary<string, string>();

                                                // MaskToFolder is a JSON object mapping a file-name
                                                // suffix to a folder, e.g. {".csv": "<folder>"}. It
                                                // is parsed again for each entry, and a null result
                                                // leaves the map empty, so every file goes to
                                                // location.
                                                Dictionary<string, string> tempDictionary =
                                                    JsonConvert.DeserializeObject<Dictionary<string, string>>(
                                                        Properties.Settings.Default.MaskToFolder);
                                                if (tempDictionary != null)
                                                {
                                                    filenamesToFolders = tempDictionary;
                                                }

                                                if (unzip)
                                                {
                                                    using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(Path.Combine(Environment.CurrentDirectory, fileToSave))))
                                                    {
                                                        // The working folder under the current directory
                                                        // holds extracted files until the zip is closed.
                                                        if (!Directory.Exists(workingFolder))
                                                        {
                                                            Directory.CreateDirectory(workingFolder);
                                                        }

                                                        // Each file entry is extracted into the working folder
                                                        // under its bare file name, which drops any
                                                        // directory part stored in the zip; a name taken by
                                                        // an earlier entry gets a "-n" suffix.
                                                        for (ZipEntry ze; (ze = zipInputStream.GetNextEntry()) != null; )
                                                        {
                                                            // Directory entries carry no data; the files inside
                                                            // them arrive as separate entries.
                                                            if (ze.IsDirectory) continue;
                                                            //If this zipped file matches one of the masks we have in the dictionary, extract it to the correct folder
                                                            string filename = Path.GetFileName(ze.Name);
                                                            string matchedFolder = null, targetFolder = null;
                                                            // The longest matching suffix wins: with masks
                                                            // ".csv" and "_rd.csv", the name "x_rd.csv" goes to
                                                            // the "_rd.csv" folder. Matching is case-sensitive.
                                                            foreach (string filemask in filenamesToFolders.Keys)
                                                            {
                                                                if (filename.EndsWith(filemask))
                                                                {
                                                                    if (matchedFolder == null || filemask.Length > matchedFolder.Length)
                                                                        matchedFolder = filemask;
                                                                }
                                                            }
                                                            if (!String.IsNullOrEmpty(matchedFolder))
                                                            {
                                                                filenamesToFolders.TryGetValue(matchedFolder, out targetFolder);
                                                            }

                                                            //Otherwise send to the default folder for unmatched files.
                                                            filename = GetUniqueFileNameForFolder(workingFolder, filename);
                                                            // dictionary maps each working-folder name to its
                                                            // destination, the matched folder or else location.
                                                            dictionary.Add(filename, targetFolder ?? location);

                                                            using (FileStream stm = File.Create(Path.Combine(
                                                                workingFolder, filename)))
                                                            {
                                                                //use a small buffer
                                                                int size = 2048;
                                                                // Read returns 0 at the end of the current entry,
                                                                // which ends this loop; GetNextEntry then moves to
                                                                // the next entry.
                                                                byte[] data = new byte[size];
                                                                while (true)
                                                                {
                                                                    size = zipInputStream.Read(data, 0, data.Length);
                                                                    if (size > 0)
                                                                    {
                                                                        stm.Write(data, 0, size);
                                                                    }
                                                                    else
                                                                    {
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        //Since we can't move the files while still in the zip stream, 
                                                        //once the zip is closed move the files to their correct location
                                                        foreach (string filename in dictionary.Keys)
                                                        {
                                                            // Each extracted file is copied to its destination
                                                            // with ".tmp" appended, replacing any file of that
                                                            // name, and the working copy is then deleted.
                                                            string file = Path.Combine(workingFolder, filename);
                                                            string destination;
                                                            dictionary.TryGetValue(filename, out destination);
                                                            File.Copy(file, Path.Combine(destination, filename + ".tmp"), true);
                                                            File.Delete(file);
                                                        }
                                                    }

                                                    //Delete the zip file after its been extracted.
                                                    if (File.Exists(Path.Combine(Environment.CurrentDirectory, fileToSave)))
                                                    {
                                                        // This runs after the zip stream's using block has
                                                        // ended, so the downloaded archive can be deleted.
                                                        File.Delete(Path.Combine(Environment.CurrentDirectory, fileToSave));
                                                    }
                                                }
                                                //Or just move it to the folder which matches the expression.
                                                else
                                                {
                                                    // Same longest-suffix rule as for zip entries,
                                                    // applied to the downloaded file's name.
                                                    string matchedFolder = null, targetFolder = null;
                                                    foreach (string filemask in filenamesToFolders.Keys)
                                                    {
                                                        if (fileToSave.EndsWith(filemask))
                                                        {
                                                            if (matchedFolder == null || filemask.Length > matchedFolder.Length)
                                                                matchedFolder = filemask;
                                                        }
                                                    }
                                                    if (!String.IsNullOrEmpty(matchedFolder))
                                                    {
                                                        filenamesToFolders.TryGetValue(matchedFolder, out targetFolder);
                                                    }
                                                    // If no mask matches, the file stays in location.
                                                    // When a mask matches, fileFolder is updated so the
                                                    // later rename looks in the right folder.
                                                    if (targetFolder != null)
                                                    {
                                                        File.Move(Path.Combine(location, fileToSave + ".tmp"), Path.Combine(targetFolder, fileToSave + ".tmp"));
                                                        fileFolder = targetFolder;
                                                    }
                                                }

                                                //Ack it, assuming there's anything to ack
                                                if (String.IsNullOrEmpty(ackLink) && (ack || (fromUi && Properties.Settings.Default.Ack)))
                                                {
                                                    log.ErrorFormat("Huh? we got no ack link in the JSON response" );
                                                    reporter.ReportProgress("Downloaded");
                                                    return SyncResult;
                                                }

                                                // Starts true so that, when no ack is required, the
                                                // rename below still runs.
                                                bool hasSucceeded = true;
                                                if ((ack || (fromUi && Properties.Settings.Default.Ack)))
                                                {
                                                    // Acks with a GET to BaseURL + ackLink; only a 200
                                                    // response counts as success.
                                                    do
                                                    {
                                                        try
                                                        {
                                                            reporter.ReportProgress("Sending ACK request");
                                                            string ackUrl = Properties.Settings.Default.BaseURL + ackLink;
                                                            req = (HttpWebRequest)WebRequest.Create(ackUrl);
                                                            rsp = (HttpWebResponse)req.GetResponse();
                                                            hasSucceeded = rsp.StatusCode == HttpStatusCode.OK;
                                                            if (rsp.StatusCode != HttpStatusCode.OK)
                                                            {
                                                                // Each non-OK response uses one attempt, up to
                                                                // min(retryAfterFail, 5). After the last attempt the
                                                                // error is recorded in SyncResult and the loop ends
                                                                // with hasSucceeded false, so nothing is renamed.
                                                                if (loops <= Math.Min(retryAfterFail, 5))
                                                                {
                                                                    reporter.ReportProgress("Acking, Attempt: " + loops);
                                                                    loops++;
                                                                    rsp.Close();
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    SyncResult = "error acking + " + rsp.StatusCode;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // An exception, e.g. a WebException for an error
                                                            // status, is retried while attempts remain. continue
                                                            // in a do-while jumps to the while test, and
                                                            // hasSucceeded is false there, so another attempt
                                                            // runs. Once attempts run out, the call returns the
                                                            // error text at once, and the files keep their
                                                            // ".tmp" names.
                                                            if (loops <= Math.Min(retryAfterFail, 5))
                                                            {
                                                                reporter.ReportProgress("Acking, Attempt: " + loops);
                                                                loops++;
                                                                hasSucceeded = false;
                                                                continue;
                                                            }
                                                            else
                                                                return String.Format("Error while acking file: {0}", ex.Message);
                                                        }
                                                    } while (!hasSucceeded);
                                                    // Frees the ack's connection; an unclosed response holds one.
                                                    rsp.Close();
                                                }

                                                //Lastly if its either been acked, or the app hasn't been told to ack we should move the file down now
                                                if (hasSucceeded)
                                                {
                                                    // Each .tmp file is renamed to its own name, or to
                                                    // name-1.ext and so on when that name is taken in
                                                    // the destination; e.g. a second reads.csv becomes
                                                    // reads-1.csv.
                                                    if (unzip)
                                                    {
                                                        foreach (string filename in dictionary.Keys)
                                                        {
                                                            string destination;
                                                            dictionary.TryGetValue(filename, out destination);
                                                            File.Move(Path.Combine(destination, filename + ".tmp"), Path.Combine(destination, GetUniqueFileNameForFolder(destination, filename)));
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // fileFolder is location, or the folder the mask
                                                        // step moved the file to.
                                                        File.Move(Path.Combine(fileFolder, fileToSave + ".tmp"), Path.Combine(fileFolder, GetUniqueFileNameForFolder(fileFolder, fileToSave)));

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Closes whichever response rsp last refers to: the last ack or
                                // file response, or the list response when there were no entries.
                                rsp.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the JSON path lands here, including a failed file
                            // request or a failed file operation.
                            log.Error(ex.Message, ex);
                            //Clear out the working folder if the download fails. Better to start again, than have a corrupt file.
                            if (Directory.Exists(workingFolder))
                            {
                                string[] files = Directory.GetFiles(workingFolder);
                                foreach (string file in files)
                                {
                                    File.Delete(file);
                                }
                            }

                            // continue jumps to the outer while test; hasCompleted is still false,
                            // so the list is requested again from the start. When attempts are
                            // used up, the error text is returned without being stored in
                            // SyncResult.
                            if (loops <= Math.Min(retryAfterFail, 5))
                            {
                                reporter.ReportProgress("Downloading JSON, Attempt: " + loops);
                                loops++;
                                continue;
                            }
                            else
                            {
                                reporter.ReportProgress(String.Format("Unable to complete download: {0}", ex.Message));
                                return String.Format("Error while downloading file: {0}", ex.Message);
                            }
                        }
                        // Reached after all entries have been handled, or when the list had none.
                        hasCompleted = true;
                        reporter.ReportProgress("Downloaded");
                    }
                } while (!hasCompleted);
            }
            catch (Exception ex)
            {
                // Failures outside the inner try, such as proxy setup, the list request itself or
                // the direct-mode save, end the call here without a retry.
                SyncResult = String.Format("Error while downloading file: {0}", ex.Message);
                reporter.ReportProgress(String.Format("Unable to complete download: {0}", ex.Message));
                log.Error(ex.Message, ex);
            }
            return SyncResult;
        }

        /// <summary>
        /// Uploads every file in Folder that matches FilesToInclude to the "mrf" atom, then
        /// archives the accepted ones when Archive is set. With doNotZip each file is posted as it
        /// is under its own name; otherwise ZipFiles bundles the files, one zip per file or one zip
        /// for all, and each zip is posted as "tu-sync.zip". A response with an /error root records
        /// its message in SyncResult and skips that item, so the return is null when all succeed
        /// and the last error otherwise. An exception stops the remaining uploads.
        /// </summary>
        public static string SyncToCaltarex(ProgressReporter reporter, bool doNotZip)
        {
            SyncResult = null;
            try
            {
                ConfigureProxy();
                // Holds the paths, or the "*" key, of the uploads the server accepted.
                List<string> archiveFileNames = new List<string>();
                List<string> fileNames = FindFiles(Properties.Settings.Default.Folder);

                XmlDocument doc;
                HttpWebResponse rsp;

                if (doNotZip)
                {
                    foreach (string fileName in fileNames)
                    {
                        doc = PostDocument(Path.GetFileName(fileName), "", fileName);

                        reporter.ReportProgress("Transferring file");
                        // The using disposes the response even when continue skips the rest of the
                        // iteration.
                        using (rsp = Post("mrf", doc))
                        {
                            doc = new XmlDocument();
                            doc.Load(rsp.GetResponseStream());
                            if (doc.SelectSingleNode("/error") != null)
                            {
                                SyncResult = ErrorFromXml(doc);
                                log.ErrorFormat("Error syncing to Caltarex: {0}", SyncResult);
                                continue;
                            }
                        }
                        archiveFileNames.Add(fileName);
                    }
                }
                else
                {
                    reporter.ReportProgress("Zipping files");

                    // IndividualFiles chooses between one zip per file and one zip for all files.
                    KeyValuePair<string, string>[] zipFileNames = ZipFiles(fileNames, Properties.Settings.Default.IndividualFiles);

                    if (zipFileNames == null || zipFileNames.Length == 0)
                    {
                        log.Debug("No files to zip up");
                        // No matching files were found: ZipFiles returned null, and nothing is
                        // sent.
                        return null;
                    }

                    reporter.ReportProgress("Creating document(s)");

                    foreach (KeyValuePair<string, string> pair in zipFileNames)
                    {
                        string fname = pair.Key;

                        doc = PostDocument("tu-sync.zip", "", fname);

                        reporter.ReportProgress("Transferring file");
                        using (rsp = Post("mrf", doc))
                        {
                            doc = new XmlDocument();
                            doc.Load(rsp.GetResponseStream());
                            if (doc.SelectSingleNode("/error") != null)
                            {
                                SyncResult = ErrorFromXml(doc);
                                log.ErrorFormat("Error syncing to Caltarex: {0}", SyncResult);
                                continue;
                            }
                        }
                        // pair.Value is the source path, or "*" for a batch zip.
                        archiveFileNames.Add(pair.Value);
                        // The temp zip is deleted once the server has accepted it.
                        File.Delete(fname);
                    }
                }

                // A successful batch upload leaves the single key "*", which expands here to every
                // file found; if the batch failed, the list is empty and nothing is archived.
                if (archiveFileNames.Count == 1 && archiveFileNames[0] == "*")
                {
                    log.Debug("Archiving all files");
                    archiveFileNames = fileNames;
                }

                if (Properties.Settings.Default.Archive && archiveFileNames.Count > 0)
                {
                    // Archived files move into a subfolder, so FindFiles, which lists only
                    // top-level files, does not pick them up on the next sync.
                    ArchiveFiles(archiveFileNames);
                }

            }
            catch (Exception ex)
            {
                SyncResult = String.Format("Error while syncing file: {0}", ex.Message);
                log.Error(SyncResult, ex);
            }
            return SyncResult;
        }

        /// <summary>
        /// Sends the current log file, the file of the root logger's first FileAppender, zipped as
        /// an upload is, to the "logs" atom.
        /// </summary>
        public static string UploadLogs(ProgressReporter reporter)
        {
            // The result stays null unless the server or an exception reports an error.
            SyncResult = null;
            try
            {
                ConfigureProxy();
                string logFile = null;
                // Takes the first FileAppender on the root logger. With none, logFile stays null
                // and the path calls below throw, which the catch turns into the error message.
                foreach (IAppender a in ((Hierarchy)LogManager.GetRepository()).Root.Appenders)
                {
                    if (a is FileAppender)
                    {
                        logFile = ((FileAppender)a).File;
                        break;
                    }
                }

                // log4net keeps the log open for writing, so it is copied with a sharing read
                // before it is zipped.
                string logCopy = Path.Combine(Path.GetTempPath(), Path.GetFileName(logFile));
                using (FileStream input = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (FileStream output = File.Create(logCopy))
                {
                    CopyStream(input, output);
                }

                reporter.ReportProgress("Zipping logs");
                // A single-file batch zip: the one pair's Key is the temp zip path, which holds
                // the log bz2-compressed inside.
                string zipFile = ZipFiles(new List<string> { logCopy }, false)[0].Key;
                File.Delete(logCopy);
                // The copy is not needed once it is zipped; the zip is posted as "logs.zip" to the
                // "logs" atom.
                XmlDocument doc = PostDocument("logs.zip", "", zipFile);

                reporter.ReportProgress("Transferring logs");
                using (HttpWebResponse rsp = Post("logs", doc))
                {
                    doc = new XmlDocument();
                    doc.Load(rsp.GetResponseStream());
                    if (doc.SelectSingleNode("/error") != null)
                    {
                        SyncResult = ErrorFromXml(doc);
                        log.ErrorFormat("Error sending logs to Caltarex: {0}", SyncResult);
                    }
                }
                // The temp zip is deleted whether or not the server reported an error.
                File.Delete(zipFile);
                reporter.ReportProgress("Logs sent");
            }
            catch (Exception ex)
            {
                SyncResult = String.Format("Error while sending logs: {0}", ex.Message);
                log.Error(SyncResult, ex);
            }
            return SyncResult;
        }

        /// <summary>
        /// Moves each file into Folder\archives, creating that folder if needed, and appends one
        /// timestamp shared by the whole call, giving names of the form name.yyyyMMddHHmmss. Files
        /// archived in runs at least a second apart therefore get distinct names.
        /// </summary>
        private static void ArchiveFiles(IEnumerable<string> files)
        {
            string folder = Path.Combine(Properties.Settings.Default.Folder, "archives");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            string tmstmp = DateTime.Now.ToString("yyyyMMddHHmmss");

            foreach (string filename in files)
            {
                string unique = Path.Combine(folder, Path.GetFileName(filename) + "." + tmstmp);
                // File.Move throws when the destination already exists, and that exception reaches
                // SyncToCaltarex's catch.
                File.Move(filename, unique);
            }
        }

        /// <summary>
        /// Returns filename when no such file is in path; otherwise it tries fname-1.ext,
        /// fname-2.ext and so on, putting the number before the last extension, e.g. a.tar.gz gives
        /// a.tar-1.gz. The loop stops once counter reaches 10, so -9 is the last suffix tried.
        /// </summary>
        private static string GetUniqueFileNameForFolder(string path, string filename)
        {
            int counter = 1;
            string uniqueFilename = filename;
            string fname = Path.GetFileNameWithoutExtension(filename);
            string ext = Path.GetExtension(filename);
            while ((File.Exists(Path.Combine(path, uniqueFilename)) && (counter < 10)))
            {
                uniqueFilename = fname + '-' + counter++ + ext;
            }

            log.Debug("Filename: " + filename + " Unique filename for folder: " + uniqueFilename);

            return uniqueFilename;
        }

        /// <summary>
        /// Checks connectivity with a GET to the "close-session" atom, which carries the auth
        /// token. A 200 response whose body has an /error root stores that error in SyncResult. Any
        /// exception, including a proxy setup failure or a WebException, stores "Error while
        /// syncing: ..." instead. The caller reads SyncResult, which stays null on success.
        /// </summary>
        public static void TestComms()
        {
            SyncResult = null;
            try
            {
                ConfigureProxy();
                XmlDocument doc = new XmlDocument();

                using (HttpWebResponse rsp = Get("close-session"))
                {
                    log.DebugFormat("Testing comms, status code {0}", rsp.StatusCode);
                    if (rsp.StatusCode == HttpStatusCode.OK)
                    {
                        // The body is parsed only for a 200 response.
                        doc.Load(rsp.GetResponseStream());
                        if (doc.SelectSingleNode("/error") != null)
                        {
                            SyncResult = ErrorFromXml(doc);
                            log.Error(SyncResult);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                SyncResult = "Error while syncing: " + ex.Message;
                log.Error(SyncResult);
            }
        }

        /// <summary>
        /// Copies input to output in 32 KB chunks until Read returns 0. It neither flushes nor
        /// closes either stream; both stay with the caller.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32 * 1024];
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }


    }


}
