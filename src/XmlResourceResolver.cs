using System.IO;
using System.Reflection;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System;
using System.Security.Permissions;
using System.Security;
using System.Collections;
using System.Text;

using System.Data.SqlTypes;


// A custom implementation of XmlResolver, with additional resource capabilities
namespace XmlResolvers {
    internal class XmlResourceResolver: XmlUrlResolver {
        /// <summary>
        /// Directory prefix for cached files; CacheStream concatenates it with the file name and
        /// adds no separator.
        /// </summary>
        private string cacheLocation;

        /// <summary>
        /// Set only through the write-only ConnectionInfo property and used to build the connection
        /// in the db branch.
        /// </summary>
        private string ConnectionString;
        /// <summary>
        /// Maps a URI's AbsoluteUri string to the path of its cached file; only CacheStream adds
        /// entries, and GetEntity consults it when caching is on.
        /// </summary>
        private System.Collections.Hashtable uriTable = new System.Collections.Hashtable();
        /// <summary>
        /// When true, entities from the base resolver are copied to disk and later requests for the
        /// same URI are served from that copy.
        /// </summary>
        private bool CacheStreams;

        public string CacheLocation {
            get {return cacheLocation;}
            set {cacheLocation = value;}
        }

        public string ConnectionInfo {
            set {ConnectionString = value;}
        }

        public bool CanCacheStreams {
            get {return CacheStreams;}
            set {CacheStreams = value;}
        }

        public override Object GetEntity(Uri absoluteUri, String role, System.Type ofObjectToReturn) {
            Stream returnStream = null;
            string absoluteUriString = absoluteUri.OriginalString;
            int slashesPosition = absoluteUriString.LastIndexOf("//")+2;
            int slashPosition = absoluteUriString.LastIndexOf("/")+1;
            int questionMarkPosition = absoluteUriString.IndexOf('?');

            Console.WriteLine("Attempting to retrieve: {0}", absoluteUri);

            // The cache lookup runs before the scheme switch, so any cached URI is served from
            // disk whatever its scheme; the key is the AbsoluteUri form that CacheStream stores.
            if (CacheStreams && uriTable.Contains(absoluteUri.AbsoluteUri)) {

                Console.WriteLine("Reading file: " +  uriTable[absoluteUri.AbsoluteUri] + " from file cache with absolute uri " + absoluteUri);
                Console.WriteLine();

                return new FileStream((string) uriTable[absoluteUri.AbsoluteUri], FileMode.Open, FileAccess.Read, FileShare.Read) ;
            }
            else {
                //Schema is res://assemblyname?schemaname
                //Schema is db://schemaname?id
                switch(absoluteUri.Scheme) {
                    case "res": {
                        // grab the assembly name and the resource name from the uri
                        Assembly asm = null;
                        string assemblyname = absoluteUriString.Substring(slashPosition, (questionMarkPosition - slashPosition));

                        try {
                            // Compares case-insensitively with the entry assembly's simple name;
                            // any other name is loaded from a file named the assembly name plus
                            // .exe.
                            if (String.Compare(Assembly.GetEntryAssembly().GetName().Name, assemblyname, true) == 0)
                                asm = Assembly.GetEntryAssembly();
                            else
                                asm = Assembly.Load(AssemblyName.GetAssemblyName(assemblyname + ".exe"));
                                     
                            // Resource names are formed as assembly name, a dot, then the query
                            // text, e.g. XmlResolvers.books.xml; GetManifestResourceStream returns
                            // null when no such resource exists.
                            string resourcename = assemblyname + "." + (absoluteUri.Query.Substring(absoluteUri.Query.IndexOf('?')+1));
                            returnStream = asm.GetManifestResourceStream(resourcename);
                        }
                        catch(Exception ex) {
                            Console.Out.WriteLine(ex.Message);
                        }

                        return returnStream;
                    }

                    case "db": {
                        //at this point we are sure it is a db uri scheme Get everything from the rest of the string

                        SqlDataReader dr = null;
                        MemoryStream ms = null;
                        string querystring = string.Empty;

                        //db://xmldoc/document?1
                        // First: name of table
                        string tablename = absoluteUriString.Substring(slashesPosition, ((slashPosition - 1) - slashesPosition)); 
                
                        //db://xmldoc/document?1
                        // Second: column name that contains the Xml document
                        string columnname = absoluteUriString.Substring(slashPosition, (questionMarkPosition - slashPosition));
  
                        //db://xmldoc/document?1
                        // Third: primary key of row to get
                        string databaserowid = absoluteUri.Query.Substring(absoluteUri.Query.IndexOf('?')+1);

                        // The connection is opened only after a known table and column have
                        // matched, and the finally block below disposes it.
                        SqlConnection connection = new SqlConnection(ConnectionString);
                        //make sure to close resources

                        try {
                            // Table and column names go into the SQL text, so only the fixed names
                            // in these switches are accepted. Anything else throws
                            // SecurityException, which the catch prints, and ms stays null as the
                            // return value.
                            switch (tablename) {
                                case "xmlschema": {
                                    // return Xml Schema files
                                    switch (columnname) {
                                        case "xsdschema": {
                                            // Xml Schema to be used for validation
                                            querystring = "SELECT " + columnname + " FROM " + tablename + " WHERE namespaces = @name";
                                            break;
                                        }
                                        default: {
                                            throw new SecurityException("Security SQL Injection: Invalid column name used");
                                        } //default
                                    } //switch
                                
                                    SqlCommand commandrel = new SqlCommand (querystring, connection);
                                    commandrel.Parameters.Add(new SqlParameter("@name", databaserowid));
                                    Console.WriteLine(commandrel.CommandText);
                                    connection.Open();
                                    dr = commandrel.ExecuteReader();
                                
                                    // Each row replaces ms, so with several matching rows only the
                                    // last is returned, and with none ms stays null; the column
                                    // text is UTF-8 encoded into a stream positioned at its start.
                                    while (dr.Read()) {
                                        UTF8Encoding u = new UTF8Encoding();
                                        byte[] resultsarr = u.GetBytes(dr[columnname].ToString());
                                        ms = new MemoryStream(resultsarr, 0, resultsarr.Length);
                                    } //while
                                    break;
                                } //xmlschema
                                case "xmldoc":
                                case "xmlschemaxmlcol": {
                                    //get relational xml data
                                    switch (columnname) {
                                        case "document": {
                                            querystring = "SELECT " + columnname + " FROM " + tablename + " WHERE id = @name";
                                            break;
                                        }
                                        case "xsdschema": {
                                            querystring = "SELECT " + columnname + " FROM " + tablename + " WHERE namespaces = @name";
                                            break;
                                        } //case
                                        default: {
                                            throw new SecurityException("Security SQL Injection: Invalid column name used");
                                        }//default
                                    } //switch

                                    SqlCommand command = new SqlCommand (querystring, connection);
                                    command.Parameters.Add(new SqlParameter("@name", databaserowid));

                                    Console.WriteLine(command.CommandText);
                                    connection.Open();
                                    dr = command.ExecuteReader();

                                    // As in the schema branch, the last row wins; here the column
                                    // is read as SqlXml from ordinal 0, the only selected column,
                                    // rather than as plain text.
                                    while (dr.Read()) {
                                        Console.WriteLine(dr[columnname].ToString());
                                        SqlXml sx = dr.GetSqlXml(0);
                                        // The string length is only an initial capacity; the
                                        // MemoryStream grows as the writer needs.
                                        ms = new MemoryStream(dr[columnname].ToString().Length);
                                        XmlTextWriter xw = new XmlTextWriter(ms,System.Text.Encoding.Unicode);
                                        // WriteNode with false copies the XML without adding
                                        // schema default attributes, and the Flush is needed
                                        // before the Seek so buffered output reaches the stream.
                                        xw.WriteNode(sx.CreateReader(),false);
                                        xw.Flush();
                                        // Rewinds so the caller's reader starts at the first byte
                                        // written in UTF-16.
                                        ms.Seek(0,SeekOrigin.Begin);
                                    } //while
                                    break;
                                }//xmldoc
                                default: {
                                    throw new SecurityException("Security SQL Injection: Invalid column name used");
                                }//default
                            } //switch
                        }
                        catch (Exception ex) {
                            Console.Out.WriteLine(ex.Message);
                        }
                        finally {
                            // The returned MemoryStream does not depend on the reader or
                            // connection, so it stays readable after both are closed here.
                            if (dr != null)
                                dr.Close();
                            if (connection != null)
                                connection.Dispose();
                        }
                    
                        return ms;
                    }

                    default: {
                        // Schemes such as http and file go to XmlUrlResolver. If caching throws,
                        // the message is printed and the stream from the base resolver is returned
                        // instead of a file copy.
                        returnStream = (Stream) base.GetEntity(absoluteUri, role, ofObjectToReturn);//Stay with what the base returns

                        try {
                            // enter a new caching entity here
                            if (CacheStreams)
                                returnStream = CacheStream(returnStream, absoluteUri);

                        }
                        catch(Exception ex) {
                            Console.Out.WriteLine(ex.Message);
                        }

                        return returnStream;
                    }
                } //switch
            } //if (not found in uriTable)
        }

        /// <summary>
        /// Copies the stream as text into CacheLocation plus the last segment of the URI path,
        /// records the mapping in uriTable, and returns a new read-only stream on that file. For a
        /// path /a/b.xsd the file is CacheLocation plus b.xsd.
        /// </summary>
        private FileStream CacheStream(Stream inputStream, Uri absoluteUri) {
            // get filename from absoluteuriString
            string absoluteUriString = absoluteUri.AbsolutePath;
            int fileSlash = absoluteUriString.LastIndexOf("/");
            
            // A slash at position 0 is the only slash, so a one-segment path keeps its leading
            // slash: /b.xsd becomes CacheLocation plus /b.xsd.
            if (fileSlash > 0)
                absoluteUriString = absoluteUriString.Substring(fileSlash+1);

            absoluteUriString = cacheLocation + absoluteUriString;

            Console.WriteLine("Caching file: " + absoluteUriString);
            Console.WriteLine();

            // FileMode.Create overwrites an existing file of that name, so two URIs ending in the
            // same segment share one cache file.
            FileStream fs = new FileStream(absoluteUriString, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            StreamReader sr = new StreamReader(inputStream);
            StreamWriter sw = new StreamWriter(fs);

            // The content is decoded by StreamReader and re-encoded by StreamWriter's default
            // UTF-8, not copied byte for byte.
            sw.Write(sr.ReadToEnd());
            // GetEntity calls this only when the URI is not yet in the table, so in sequential use
            // Add never meets a duplicate key.
            uriTable.Add(absoluteUri.AbsoluteUri, absoluteUriString);

            // Closing the writer flushes the data to disk before the file is reopened below;
            // closing the reader also closes the input stream.
            sw.Close();
            sr.Close();

            return new FileStream(absoluteUriString, FileMode.Open, FileAccess.Read, FileShare.Read) ;
        }
    }

    // Builds a XmlDynamicResolver around scheme based references to other XmlResolvers
    internal class XmlDynamicResolver: XmlResolver {
        /// <summary>
        /// Keys are the scheme strings given to Add, looked up by Uri.Scheme, which is always
        /// lower-case.
        /// </summary>
        private Hashtable resolverCollection = new Hashtable();
    
        public void Add(string scheme, XmlResolver resolver) {
            //       res: res       -- non-caching resource
            //       db:  db        -- db resource
            //       fil: file      -- local file
            //       http:  http    -- http resolver

            resolverCollection.Add(scheme, resolver);
        }

        /// <summary>
        /// Setting credentials is rejected; each registered resolver keeps its own.
        /// </summary>
        public override System.Net.ICredentials Credentials {
            set {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// A scheme with no registered resolver gets null from the Hashtable, and the call on it
        /// then throws NullReferenceException.
        /// </summary>
        public override Object GetEntity(Uri absoluteUri, String role, System.Type ofObjectToReturn) {
            Console.WriteLine("Attempting to retrieve: {0}", absoluteUri);
            System.Xml.XmlResolver currentresolver = (System.Xml.XmlResolver) resolverCollection[absoluteUri.Scheme];

            return currentresolver.GetEntity(absoluteUri, role, ofObjectToReturn);
        }

        /// <summary>
        /// With no base URI the relative string is parsed as an absolute URI only to find its
        /// scheme; the chosen resolver then performs the actual combination with the original
        /// arguments.
        /// </summary>
        public override System.Uri ResolveUri(Uri baseUri, string relativeUri) {
            Uri schemeUri = baseUri;

            if (schemeUri == null) {
                schemeUri = new Uri(relativeUri, true);
            }

            System.Xml.XmlResolver currentresolver = (System.Xml.XmlResolver) resolverCollection[schemeUri.Scheme];

            return currentresolver.ResolveUri(baseUri, relativeUri);
        }
    } //class
}
