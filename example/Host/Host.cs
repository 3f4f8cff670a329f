// The host example: plays SharePoint's part for the Weltevik solutions on the stand-in farm.
// mono Host.exe <content.xml> <command> ...   (see README.md)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.StsAdmin;

namespace Weltevik.Host
{
    /// <summary>
    /// Static members run in the program's own application domain and drive the commands. An
    /// instance is created by ApplicationHost.CreateApplicationHost inside a web application's
    /// ASP.NET domain and is called from here through a remoting proxy, which is why the class
    /// derives from MarshalByRefObject while Form and Response are serializable and cross that
    /// boundary as copies.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        /// <summary>
        /// Static fields exist once per application domain, so in the ASP.NET domain this holds the
        /// web application's folder instead; the instance methods therefore get the hive path
        /// through Start and never read this field.
        /// </summary>
        static readonly string HostFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Exit codes are 2 for a usage error or unknown command, 1 for a failed request or
        /// operation, and otherwise what the command returns. args[0] is the content file and
        /// args[1] the command; get, post and serve read args[2] as the URL or the port.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Host.exe <content.xml> get|post <url> [name=value ...] | stsadm -o <operation> [-key value ...]");
                return 2;
            }
            string contentFile = Path.GetFullPath(args[0]);
            // The stand-in reads the field types registered in the hive (TEMPLATE/XML/fldtypes*.xml).
            Environment.SetEnvironmentVariable("SHAREPOINT_HIVE", Path.Combine(HostFolder, "hive"));
            // Open also makes this farm SPFarm.Local, which Lookup, FeatureParent and the timer's
            // content service rely on.
            SPFarm farm = SPFarm.Open(contentFile);
            switch (args[1])
            {
                case "get":
                case "post":
                    return Request(farm, args[1], new Uri(args[2]), args);
                case "stsadm":
                    return Stsadm(farm, args);
                case "timer":
                    return Timer(farm);
                case "serve":
                    return Serve(farm, int.Parse(args[2]));
            }
            Console.WriteLine("Unknown command: " + args[1]);
            return 2;
        }

        // One request through ASP.NET, in its own application domain on the web application's folder.
        static int Request(SPFarm farm, string verb, Uri url, string[] args)
        {
            // The web application comes from the URL; Start then deploys the assemblies and starts
            // a fresh ASP.NET domain for this one request.
            SPWebApplication webApp = SPWebApplication.Lookup(url);
            if (webApp == null)
            {
                Console.WriteLine("No web application at " + url);
                return 1;
            }
            Host host = Start(farm, webApp);
            // Arguments "Name: value" are request headers, as a browser sends them.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> rest = new List<string>();
            foreach (string arg in args)
            {
                // Example: "LOGON_USER: user1" becomes a header, while "Title=A" and "+" stay in
                // rest in their order, so rest keeps the content file, command and URL at indexes
                // 0 to 2 and the form steps from index 3.
                Match header = Regex.Match(arg, "^([A-Za-z][A-Za-z_-]*): (.*)$");
                if (header.Success) headers[header.Groups[1].Value] = header.Groups[2].Value;
                else rest.Add(arg);
            }
            args = rest.ToArray();
            string cookies;
            // Cookie is taken out of the headers and passed on its own. The worker answers a known
            // header from the Form's headers first, so leaving it there would hide the cookies
            // that later steps add from each response.
            headers.TryGetValue("Cookie", out cookies);
            headers.Remove("Cookie");
            Form get = new Form(new byte[0], null);
            foreach (KeyValuePair<string, string> header in headers)
                get.Headers[header.Key] = header.Value;
            // Even a post begins with a GET, so the first step has the page's hidden fields to
            // send back.
            Response response = host.Process("GET", url, get, cookies ?? "");
            // Each step ("+" between them) posts the last page's hidden fields back with the given ones.
            for (int i = 3; verb == "post" && i <= args.Length; i++)
            {
                // Trace for rest [file, post, url, Title=A, +, Title=B]: i=3 reads Title=A and
                // stops at the + at 4. The outer i++ moves to 5, which reads Title=B and stops at
                // 6, and then i=7 exceeds the length. With no fields at all (length 3), one POST
                // of only the hidden fields is still sent.
                NameValueCollection fields = new NameValueCollection();
                // Only double-quoted hidden inputs are found. A missing value attribute gives an
                // empty value, and a later input with the same name replaces an earlier one.
                foreach (Match input in Regex.Matches(response.Body, "<input[^>]*type=\"hidden\"[^>]*>"))
                {
                    string name = Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value;
                    // Values are HTML-escaped in the markup, so they are decoded here before Form
                    // encodes them again for the body.
                    fields[name] = HttpUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value);
                }
                for (; i < args.Length && args[i] != "+"; i++)
                {
                    string[] pair = args[i].Split(new char[] { '=' }, 2);
                    // A given field replaces a hidden one of the same name; a field with no '=' is
                    // sent empty.
                    fields[pair[0]] = pair.Length > 1 ? pair[1] : "";
                }
                Form form = Form(fields);
                foreach (KeyValuePair<string, string> header in headers)
                    form.Headers[header.Key] = header.Value;
                // The Cookie header given on the command line is sent together with the cookies
                // set by the previous response (see Worker.SendUnknownResponseHeader).
                response = host.Process("POST", url, form, (cookies == null ? "" : cookies + "; ") + response.Cookies);
            }
            Console.WriteLine("HTTP " + response.Status + " " + response.StatusText);
            foreach (string header in response.Headers)
                Console.WriteLine(header);
            Console.WriteLine();
            Console.WriteLine(response.Body);
            return 0;
        }

        // The form as a browser sends it: urlencoded, or multipart when a field names a file (name=@path; name=@ for no file).
        static Form Form(NameValueCollection fields)
        {
            // One '@' value anywhere makes the whole body multipart; otherwise it is urlencoded.
            // For example, a=1 and b=x y give "a=1&b=x+y&", with each pair followed by '&'.
            bool files = false;
            foreach (string name in fields)
                files |= fields[name].StartsWith("@");
            MemoryStream body = new MemoryStream();
            // A fresh GUID keeps the boundary from occurring in the posted content.
            string boundary = "----WeltevikHost" + Guid.NewGuid().ToString("N");
            foreach (string name in fields)
            {
                string value = fields[name];
                if (!files)
                    Write(body, HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value) + "&");
                else if (!value.StartsWith("@"))
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + value + "\r\n");
                else
                {
                    // For "@" alone the path is empty, so the part gets filename="" and no bytes,
                    // as a browser sends a file input left empty.
                    string path = value.Substring(1);
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"; filename=\"" + Path.GetFileName(path)
                        + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    if (path.Length > 0)
                        body.Write(File.ReadAllBytes(path), 0, (int)new FileInfo(path).Length);
                    Write(body, "\r\n");
                }
            }
            // Only a multipart body gets the closing boundary.
            if (files)
                Write(body, "--" + boundary + "--\r\n");
            return new Form(body.ToArray(), files ? "multipart/form-data; boundary=" + boundary : "application/x-www-form-urlencoded");
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // stsadm -o <operation> -key value ...: the built-in feature operations.
        static int Stsadm(SPFarm farm, string[] args)
        {
            string operation = null;
            StringDictionary keyValues = new StringDictionary();
            for (int i = 2; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-")) continue;
                string key = args[i].Substring(1);
                string value = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : "";
                if (key == "o") operation = value;
                else keyValues[key] = value;
            }
            // Feature operations are handled here rather than by an extension. The feature.xml
            // under the hive's FEATURES/<name> names the receiver's assembly and class, and the
            // receiver is created even when its constructor is not public.
            if (operation == "activatefeature" || operation == "deactivatefeature")
            {
                XElement feature = XElement.Load(Path.Combine(HostFolder, "hive/TEMPLATE/FEATURES/" + keyValues["name"] + "/feature.xml"));
                Type receiverType = Assembly.Load((string)feature.Attribute("ReceiverAssembly")).GetType((string)feature.Attribute("ReceiverClass"), true);
                SPFeatureReceiver receiver = (SPFeatureReceiver)Activator.CreateInstance(receiverType, true);
                SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties();
                // The feature's Scope attribute picks the parent from the -url value; see
                // FeatureParent.
                properties.Feature = new SPFeature(FeatureParent((string)feature.Attribute("Scope"), keyValues["url"]));
                properties.Definition = new SPFeatureDefinition();
                properties.Definition.RootDirectory = Path.Combine(HostFolder, "hive/TEMPLATE/FEATURES/" + keyValues["name"]);
                // Farm and WebApplication scopes give no web. Element manifests are therefore
                // provisioned only for Site and Web features, and only on activation, before the
                // receiver runs so that FeatureActivated finds them. Deactivation calls only the
                // receiver.
                SPWeb web = properties.Feature.Parent is SPSite ? ((SPSite)properties.Feature.Parent).RootWeb : properties.Feature.Parent as SPWeb;
                foreach (XElement manifest in feature.Descendants(feature.Name.Namespace + "ElementManifest"))
                    if (operation == "activatefeature" && web != null)
                        web.ProvisionElements(XElement.Load(Path.Combine(HostFolder, "hive/TEMPLATE/FEATURES/" + keyValues["name"] + "/" + (string)manifest.Attribute("Location"))));
                if (operation == "activatefeature")
                    receiver.FeatureActivated(properties);
                else
                    receiver.FeatureDeactivating(properties);
                // Saving after the receiver writes its changes and the provisioned elements to the
                // content file.
                farm.Save();
                Console.WriteLine("Operation completed successfully.");
                return 0;
            }
            // Any other operation is looked up in the hive's CONFIG/stsadmcommands.*.xml files.
            // The first command element whose name attribute matches is created from its
            // assembly-qualified class attribute and run.
            foreach (string file in Directory.GetFiles(Path.Combine(HostFolder, "hive/CONFIG"), "stsadmcommands.*.xml"))
                foreach (XElement command in XElement.Load(file).Elements("command"))
                    if ((string)command.Attribute("name") == operation)
                    {
                        ISPStsadmCommand extension = (ISPStsadmCommand)Activator.CreateInstance(Type.GetType((string)command.Attribute("class"), true));
                        string output;
                        int result;
                        try
                        {
                            result = extension.Run(operation, keyValues, out output);
                        }
                        catch (Exception e)
                        {
                            // stsadm prints what went wrong and fails.
                            output = e.Message;
                            result = -1;
                        }
                        // Output and code are printed, and the farm saved, whether Run returned or
                        // threw. Any nonzero code, including -1 from an exception, exits with 1.
                        Console.WriteLine(output);
                        Console.WriteLine("Return code: " + result);
                        farm.Save();
                        return result == 0 ? 0 : 1;
                    }
            Console.WriteLine("Command line error. Unknown operation: " + operation);
            return 1;
        }

        /// <summary>
        /// Farm gives the farm Main opened, WebApplication looks the URL up, and Site opens the
        /// site. Any other scope, Web or none, opens the web at the URL.
        /// </summary>
        static object FeatureParent(string scope, string url)
        {
            switch (scope)
            {
                case "Farm": return SPFarm.Local;
                case "WebApplication": return SPWebApplication.Lookup(new Uri(url));
                case "Site": return new SPSite(url);
                default: return new SPSite(url).OpenWeb();
            }
        }

        // timer: runs every due job once, as the timer service does; a one-time job is done after its run.
        static int Timer(SPFarm farm)
        {
            // Only the web applications' job definitions are visited, and a job without a schedule
            // never runs.
            foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
                foreach (SPJobDefinition job in webApp.JobDefinitions)
                {
                    // The time is taken before the run and stored as LastRunTime, so the next
                    // IsDue check measures from the start of this run.
                    DateTime now = DateTime.Now;
                    if (job.Schedule == null || !job.Schedule.IsDue(job.LastRunTime, now)) continue;
                    Console.WriteLine("Running " + job.Name + " (" + job.Title + ")");
                    job.Execute(Guid.Empty);
                    job.LastRunTime = now;
                    if (job.Schedule is SPOneTimeSchedule)
                        job.Delete();
                }
            // One save covers every job's run time and any deletions.
            farm.Save();
            return 0;
        }

        // serve <port>: the farm's requests over HTTP on 127.0.0.1, one at a time, until stopped.
        static int Serve(SPFarm farm, int port)
        {
            // GetContext blocks for one request, and the loop handles that request fully before
            // taking the next, so requests never run at the same time.
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // There is one ASP.NET domain per web application, started on its first request and
            // then kept. Process reopens the content file each time, so it still sees changes
            // saved by other commands.
            Dictionary<SPWebApplication, Host> hosts = new Dictionary<SPWebApplication, Host>();
            Console.WriteLine("Serving on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    SPWebApplication webApp = SPWebApplication.Lookup(context.Request.Url);
                    if (webApp == null)
                    {
                        context.Response.StatusCode = 404;
                        // continue leaves the try, so the finally block still closes the response
                        // with its 404.
                        continue;
                    }
                    if (!hosts.ContainsKey(webApp))
                        hosts[webApp] = Start(farm, webApp);
                    MemoryStream input = new MemoryStream();
                    context.Request.InputStream.CopyTo(input);
                    Form form = new Form(input.ToArray(), context.Request.ContentType);
                    // Content-Type, Content-Length and Host are left out because the worker builds
                    // them from the Form, the body length and the URL.
                    foreach (string name in context.Request.Headers)
                        if (name != "Content-Type" && name != "Content-Length" && name != "Host")
                            form.Headers[name] = context.Request.Headers[name];
                    Response response;
                    try
                    {
                        response = hosts[webApp].Process(context.Request.HttpMethod, context.Request.Url, form, context.Request.Headers["Cookie"] ?? "");
                    }
                    catch (AppDomainUnloadedException)
                    {
                        // ASP.NET restarts the application when its bin or web.config changes.
                        hosts[webApp] = Start(farm, webApp);
                        // The request is retried once in a new domain; a second failure falls to
                        // the outer catch as a 500.
                        response = hosts[webApp].Process(context.Request.HttpMethod, context.Request.Url, form, context.Request.Headers["Cookie"] ?? "");
                    }
                    context.Response.StatusCode = response.Status;
                    foreach (string header in response.Headers)
                    {
                        // Headers arrive as "Name: value" strings. Content-Type and Location go
                        // through their own listener properties, and Content-Length is dropped
                        // because ContentLength64 below is set from the bytes actually sent.
                        string[] pair = header.Split(new[] { ": " }, 2, StringSplitOptions.None);
                        if (pair[0] == "Content-Type") context.Response.ContentType = pair[1];
                        else if (pair[0] == "Location") context.Response.RedirectLocation = pair[1];
                        else if (pair[0] != "Content-Length") context.Response.Headers.Add(pair[0], pair[1]);
                    }
                    context.Response.ContentLength64 = response.Data.Length;
                    context.Response.OutputStream.Write(response.Data, 0, response.Data.Length);
                }
                catch (Exception e)
                {
                    // Any failure, including one in Start or Deploy, is printed and answered with
                    // 500.
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        // The web application's ASP.NET, in its own application domain on its folder.
        static Host Start(SPFarm farm, SPWebApplication webApp)
        {
            string folder = webApp.IisSettings[SPUrlZone.Default].Path.FullName;
            // The assemblies must be in bin before CreateApplicationHost, which loads the Host
            // type inside the new domain from the application's own folders.
            Deploy(folder);
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", folder);
            // This is a remoting call: the instance in the new domain gets the content file and
            // hive paths, since its own HostFolder would be the application folder.
            host.Start(farm.ContentFile, Path.Combine(HostFolder, "hive"));
            return host;
        }

        // Puts the solution's assemblies into the web application's bin, as a solution deployment does.
        static void Deploy(string folder)
        {
            string bin = Path.Combine(folder, "bin");
            Directory.CreateDirectory(bin);
            foreach (string file in Directory.GetFiles(HostFolder))
            {
                // SharePoint keeps the application pages' assembly in _app_bin, not bin.
                if (!file.EndsWith(".dll") && !file.EndsWith(".exe") || file.EndsWith(SPWebConfigModification.ApplicationPagesAssembly)) continue;
                string target = Path.Combine(bin, Path.GetFileName(file));
                // Only a missing file, or one whose write time differs, is copied, so unchanged
                // assemblies in bin are left alone.
                if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) != File.GetLastWriteTimeUtc(file))
                    File.Copy(file, target, true);
            }
        }

        // In the ASP.NET domain from here on.
        string hive, contentFile;

        /// <summary>
        /// A null lease never expires, so the proxies Serve keeps stay usable however long the
        /// server waits between requests.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>
        /// Called once on the instance in the ASP.NET domain, before any Process. Example:
        /// application folder /srv/app/ and hive /opt/host/hive give the relative
        /// "../../opt/host/hive/", so hive is "/srv/app/../../opt/host/hive/". The appended slash
        /// makes the hive count as a folder, and unescaping turns %20 back into spaces.
        /// </summary>
        public void Start(string contentFile, string hiveFolder)
        {
            // Mono names a page outside the application's folder "~/<file name>", and resolves its relative links from the root:
            // the hive is named from the application's folder, so a page from it keeps its own virtual path.
            hive = HttpRuntime.AppDomainAppPath + Uri.UnescapeDataString(new Uri(HttpRuntime.AppDomainAppPath).MakeRelativeUri(new Uri(hiveFolder + "/")).ToString());
            this.contentFile = contentFile;
            // Mono's own provider drops the control adapters of App_Browsers; this one keeps them.
            HttpCapabilitiesBase.BrowserCapabilitiesProvider = new BrowserCapabilities();
        }

        // One request on the farm as the content file holds it now; a file stored in the farm is sent as it is.
        public Response Process(string verb, Uri url, Form body, string cookies)
        {
            // The farm is loaded afresh for each request and becomes SPFarm.Local in this domain.
            // What the page changes is saved below, and what other commands saved is seen.
            SPFarm farm = SPFarm.Open(contentFile);
            Response response = new Response();
            // SharePoint runs each request in the culture of its web's locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo(1033);
            // Until a web is found the culture stays 1033, and a request with no site at its URL
            // runs in it.
            try
            {
                SPWeb web = new SPSite(url.ToString()).OpenWeb();
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = web.Locale;
                // A web's URL opens its welcome page.
                if (url.AbsolutePath.TrimEnd('/') == web.ServerRelativeUrl.TrimEnd('/') && web.RootFolder.WelcomePage != null)
                    url = new Uri(url, web.ServerRelativeUrl.TrimEnd('/') + "/" + web.RootFolder.WelcomePage + url.Query);
                // After the welcome-page step (for example, /sub/?x=1 with welcome page
                // Pages/default.aspx becomes /sub/Pages/default.aspx?x=1), the file is looked up
                // by its unescaped path.
                SPFile file = web.GetFile(Uri.UnescapeDataString(url.AbsolutePath));
                // .aspx files go on to ASP.NET so that they are compiled (see MapToFarm). Any
                // other stored file is answered here with a MIME type from its name; Data carries
                // its exact bytes, while Body is only their UTF-8 reading.
                if (file.Exists && !file.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                {
                    response.Status = 200;
                    response.StatusText = "OK";
                    response.Headers.Add("Content-Type: " + MimeMapping.GetMimeMapping(file.Name));
                    response.Data = file.OpenBinary();
                    response.Body = Encoding.UTF8.GetString(response.Data);
                    return response;
                }
            }
            catch (FileNotFoundException)
            {
            }
            // A missing site or file also ends up here, through the empty catch. ASP.NET then
            // serves the hive, a farm page or the application folder through the worker's MapPath.
            Worker worker = new Worker(verb, url, body, cookies, hive, response, this);
            HttpRuntime.ProcessRequest(worker);
            // ProcessRequest may return before the request has finished; EndOfRequest sets Done
            // once the response is complete.
            worker.Done.WaitOne();
            // Saves whatever the page changed in the farm loaded above.
            farm.Save();
            return response;
        }

        // A page stored in the farm, written to a folder of its own so that ASP.NET compiles it as a file; null when there is none.
        internal string MapToFarm(Uri url, string virtualPath)
        {
            try
            {
                // The web is found from the URL combined with the virtual path, so a page under a
                // subsite opens that subsite.
                SPWeb web = new SPSite(new Uri(url, virtualPath).ToString()).OpenWeb();
                SPFile file = web.GetFile(virtualPath);
                if (!file.Exists) return ListForm(web, virtualPath);
                // Example: an application-path hash of 123 and virtualPath /sub/default.aspx give
                // 123/sub/default.aspx under the temp folder's farm pages folder. Masking the sign
                // bit keeps the number non-negative, and the hash keeps different applications'
                // pages apart.
                string path = Path.Combine(Path.Combine(Path.GetTempPath(), "weltevik-farm-pages"), (HttpRuntime.AppDomainAppPath.GetHashCode() & 0x7fffffff) + virtualPath);
                byte[] content = file.OpenBinary();
                // The file is rewritten only when its bytes differ from the stored page, so an
                // unchanged page keeps its file and write time.
                if (!File.Exists(path) || !((System.Collections.IStructuralEquatable)content).Equals(File.ReadAllBytes(path), EqualityComparer<byte>.Default))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, content);
                }
                return path;
            }
            catch (FileNotFoundException)
            {
                // With no site at the URL, the worker falls back to the application folder.
                return null;
            }
        }

        // A list's NewForm.aspx, EditForm.aspx and DispForm.aspx: the hive's TEMPLATE/Pages/form.aspx, as SharePoint provisions them
        // (unless the web application's folder has a page of its own there).
        string ListForm(SPWeb web, string virtualPath)
        {
            // A page in the application's own folder at that path takes precedence, and any path
            // not ending in one of the three form names gets null.
            if (!Regex.IsMatch(virtualPath, "/(New|Edit|Disp)Form\\.aspx$", RegexOptions.IgnoreCase)
                || File.Exists(Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/')))) return null;
            // The first list whose root folder contains the path gets the shared template, and all
            // three forms map to the one file.
            foreach (SPList list in web.Lists)
                if (virtualPath.StartsWith(list.RootFolder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(hive, "TEMPLATE/Pages/form.aspx");
            return null;
        }

        // Maps a virtual path to the hive, as SharePoint's /_layouts/, /_controltemplates/, /_admin/ and /_vti_bin/ virtual folders do.
        internal static string MapToHive(string hive, string virtualPath)
        {
            // The first folder found anywhere in the path wins, matched without regard to case;
            // null sends the worker on to MapToFarm.
            string[][] folders = { new[] { "/_layouts/", "TEMPLATE/LAYOUTS" }, new[] { "/_controltemplates/", "TEMPLATE/CONTROLTEMPLATES" },
                new[] { "/_admin/", "TEMPLATE/ADMIN" }, new[] { "/_vti_bin/", "ISAPI" } };
            foreach (string[] folder in folders)
            {
                // Under every web: /sub/_layouts/ is the hive's LAYOUTS too.
                int at = virtualPath.IndexOf(folder[0], StringComparison.OrdinalIgnoreCase);
                // Example: /sub/_layouts/images/x.png gives <hive>/TEMPLATE/LAYOUTS/images/x.png.
                // The leading slash is trimmed because Path.Combine would otherwise return the
                // rooted second part alone.
                if (at >= 0)
                    return Path.Combine(Path.Combine(hive, folder[1]), virtualPath.Substring(at + folder[0].Length).TrimStart('/'));
            }
            return null;
        }
    }

    /// <summary>What a request sends besides its URL: the body, its content type, and other headers.</summary>
    [Serializable]
    public class Form
    {
        /// <summary>
        /// Request passes an empty body with no content type for its GET, and Serve passes the
        /// listener's bytes and content type.
        /// </summary>
        public Form(byte[] body, string contentType) { Body = body; ContentType = contentType; }

        public readonly byte[] Body;
        public readonly string ContentType;
        /// <summary>
        /// Case-insensitive, like HTTP header names. Entries here win over the worker's defaults,
        /// and the LOGON_USER pseudo-header is read as the logged-on user rather than sent as a
        /// header.
        /// </summary>
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filled by the worker in the ASP.NET domain and returned to the caller as a serialized copy.
    /// Headers hold "Name: value" lines, and Cookies collects the name=value part of each
    /// Set-Cookie, each followed by "; ", ready to send back as a Cookie header.
    /// </summary>
    [Serializable]
    public class Response
    {
        public int Status;
        public string StatusText;
        public List<string> Headers = new List<string>();
        public string Cookies = "";
        public string Body;
        public byte[] Data;
    }

    /// <summary>
    /// Feeds one request into HttpRuntime and gathers everything ASP.NET sends into the shared
    /// Response. The request line, headers and body come from the constructor's arguments rather
    /// than from a connection.
    /// </summary>
    class Worker : SimpleWorkerRequest
    {
        readonly string verb, page, cookies, hive;
        readonly Uri url;
        readonly Form body;
        readonly MemoryStream output = new MemoryStream();
        public readonly Response Response;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        readonly Host host;

        /// <summary>
        /// The base request gets the path without its leading slash, the query without '?', and a
        /// discarding writer, since every Send method is overridden.
        /// </summary>
        public Worker(string verb, Uri url, Form body, string cookies, string hive, Response response, Host host)
            : base(url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.verb = verb;
            this.url = url;
            // A folder's default document, as IIS serves it.
            this.page = url.AbsolutePath.TrimStart('/') + (url.AbsolutePath.EndsWith("/") ? "default.aspx" : "");
            // Example for page: /sub/ becomes sub/default.aspx, so GetFilePath answers
            // /sub/default.aspx. A null Form becomes an empty one.
            this.body = body ?? new Form(new byte[0], null);
            this.cookies = cookies;
            this.hive = hive;
            Response = response;
            this.host = host;
        }

        public override string GetUriPath() { return "/" + page; }
        public override string GetFilePath() { return "/" + page; }
        /// <summary>
        /// There is no path info: the whole path is taken as the file.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetHttpVerbName() { return verb; }
        public override string GetServerName() { return url.Host; }
        public override int GetLocalPort() { return url.Port; }
        public override bool IsSecure() { return url.Scheme == Uri.UriSchemeHttps; }
        public override byte[] GetPreloadedEntityBody() { return body.Body; }
        /// <summary>
        /// The whole body is handed over at once, so ASP.NET reads no more of it.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string MapPath(string virtualPath)
        {
            // Hive folders come first, then pages stored in the farm, then the application folder.
            return Host.MapToHive(hive, virtualPath) ?? host.MapToFarm(url, virtualPath) ?? base.MapPath(virtualPath);
        }

        public override string GetFilePathTranslated()
        {
            // The requested page is looked up in the same order, ending in the application folder.
            return Host.MapToHive(hive, "/" + page) ?? host.MapToFarm(url, "/" + page) ?? Path.Combine(GetAppPathTranslated(), page);
        }

        // The user IIS authenticated, from the pseudo-header LOGON_USER.
        public override string GetServerVariable(string name)
        {
            string value;
            // AUTH_USER is answered the same way. With no pseudo-header both are empty, as for an
            // anonymous request.
            if (name == "LOGON_USER" || name == "AUTH_USER")
                return body.Headers.TryGetValue("LOGON_USER", out value) ? value : "";
            return base.GetServerVariable(name);
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return body.Headers.TryGetValue(name, out value) ? value : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            // Known headers are answered by GetKnownRequestHeader, and LOGON_USER is kept out so
            // it never reaches the page as a header.
            List<string[]> headers = new List<string[]>();
            foreach (KeyValuePair<string, string> header in body.Headers)
                if (GetKnownRequestHeaderIndex(header.Key) < 0 && header.Key != "LOGON_USER")
                    headers.Add(new[] { header.Key, header.Value });
            return headers.ToArray();
        }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            // A header given with the request wins over the defaults below.
            if (body.Headers.TryGetValue(GetKnownRequestHeaderName(index), out value))
                return value;
            switch (index)
            {
                case HeaderUserAgent: return "Mozilla/5.0 (Weltevik Host)";
                case HeaderHost: return url.Authority;
                case HeaderCookie: return cookies;
                case HeaderContentType: return body.ContentType;
                // Content-Length is sent only for POST; other verbs report none even with a body.
                case HeaderContentLength: return verb == "POST" ? body.Body.Length.ToString() : null;
            }
            return null;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Response.Status = statusCode;
            Response.StatusText = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Response.Headers.Add(name + ": " + value);
            // Example: "ASP.NET_SessionId=abc; path=/; HttpOnly" adds "ASP.NET_SessionId=abc; " to
            // Cookies.
            if (name == "Set-Cookie")
                Response.Cookies += value.Split(';')[0] + "; ";
        }

        /// <summary>
        /// Output is collected in memory until EndOfRequest.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            byte[] data = File.ReadAllBytes(filename);
            // A negative length means the rest of the file: a 100-byte file at offset 10 gives 90
            // bytes.
            output.Write(data, (int)offset, (int)(length < 0 ? data.Length - offset : length));
        }

        public override void EndOfRequest()
        {
            // Done is set only after Data and Body are filled, so Process returns a complete
            // response.
            Response.Data = output.ToArray();
            Response.Body = Encoding.UTF8.GetString(Response.Data);
            Done.Set();
        }
    }

    class BrowserCapabilities : HttpCapabilitiesProvider
    {
        public override HttpBrowserCapabilities GetBrowserCapabilities(HttpRequest request)
        {
            // Browser capabilities come straight from ASP.NET's configuration-based lookup for
            // this request, with no configuration key.
            return (HttpBrowserCapabilities)HttpCapabilitiesBase.GetConfigCapabilities(null, request);
        }
    }
}
