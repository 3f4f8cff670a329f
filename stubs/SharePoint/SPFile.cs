// Stand-in for SharePoint's files and folders: a web's files, by their web-relative URL, with their bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPUser
    {
        internal SPUser(string name) { Name = name; }

        public string Name { get; private set; }

        /// <summary>The user of the current request, or the system account outside one.</summary>
        internal static SPUser Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                if (context != null && context.User != null && context.User.Identity.IsAuthenticated)
                    return new SPUser(context.User.Identity.Name);
                return new SPUser("System Account");
            }
        }
    }

    public class SPFile
    {
        internal byte[] Content;

        internal SPFile(SPWeb web, string url) { Web = web; Url = url; }

        public SPWeb Web { get; private set; }

        /// <summary>The URL relative to its web.</summary>
        public string Url { get; private set; }
        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string ServerRelativeUrl { get { return Web.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public DateTime TimeLastModified { get; internal set; }
        public SPUser ModifiedBy { get; internal set; }

        public byte[] OpenBinary() { return (byte[])Content.Clone(); }

        internal static SPFile Load(XElement element, SPWeb web)
        {
            SPFile file = new SPFile(web, (string)element.Attribute("Url"));
            file.TimeLastModified = (DateTime?)element.Attribute("TimeLastModified") ?? DateTime.Now;
            file.ModifiedBy = new SPUser((string)element.Attribute("ModifiedBy") ?? "System Account");
            file.Content = element.Attribute("Text") != null ? Encoding.UTF8.GetBytes((string)element.Attribute("Text")) : Convert.FromBase64String(element.Value);
            return file;
        }

        internal XElement Save()
        {
            return new XElement("File", new XAttribute("Url", Url), new XAttribute("TimeLastModified", TimeLastModified),
                new XAttribute("ModifiedBy", ModifiedBy.Name), Convert.ToBase64String(Content));
        }
    }

    public class SPFolder
    {
        private readonly SPWeb web;

        internal SPFolder(SPWeb web, string url) { this.web = web; Files = new SPFileCollection(web, url); Url = url; }

        /// <summary>The URL relative to its web; "" for the root folder.</summary>
        public string Url { get; private set; }
        public string ServerRelativeUrl { get { return web.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public SPFileCollection Files { get; private set; }
    }

    public class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPWeb web;
        private readonly string folder;

        internal SPFileCollection(SPWeb web, string folder) { this.web = web; this.folder = folder; }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            MemoryStream content = new MemoryStream();
            file.CopyTo(content);
            return Add(urlOfFile, content.ToArray(), overwrite);
        }

        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            string url = (folder.Length > 0 ? folder + "/" : "") + urlOfFile;
            SPFile existing = web.FindFile(url);
            if (existing != null && !overwrite)
                throw new SPException("A file with the name " + url + " already exists.");
            if (existing != null)
                web.StoredFiles.Remove(existing);
            SPFile added = new SPFile(web, url);
            added.Content = (byte[])file.Clone();
            added.TimeLastModified = DateTime.Now;
            added.ModifiedBy = SPUser.Current;
            web.StoredFiles.Add(added);
            return added;
        }

        public IEnumerator<SPFile> GetEnumerator()
        {
            List<SPFile> files = new List<SPFile>();
            foreach (SPFile file in web.StoredFiles)
                if (file.Url.Substring(0, Math.Max(0, file.Url.LastIndexOf('/'))) == folder)
                    files.Add(file);
            return files.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }
}
