using System;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Security;
using System.Security.Permissions;


namespace XmlResolvers {
    class Program {

        /// <summary>
        /// Shared by every database-backed loader and handed to each XmlResourceResolver through
        /// its write-only ConnectionInfo property before reading starts.
        /// </summary>
        static private string connectionInfo = "Server=dbserver.example\\SQLINSTANCE; Integrated Security=SSPI; Initial Catalog=xmlschemarepository";

        /// <summary>
        /// Each call creates its own readers and resolvers, so nothing carries from one
        /// demonstration to the next except this static connection string;
        /// LoadXmlSchemaFromDatabase runs both first and again later.
        /// </summary>
        static void Main(string[] args) {

            LoadXmlSchemaFromDatabase();

            // some reading
            LoadXmlFromOtherAssemblyResource();
 
            // some schema validation
            LoadXmlandSchemaFromAssemblyResource();

            // get the doc from a resource and validate against a schema from the database
            LoadXmlFromAssemblyResourceandSchemaFromDatabase();

            // these primitive components of schema validation from db can be combined together
            LoadXmlSchemaFromDatabase();

            // load xml from the database
            LoadXmlFromDatabase();

            // loads xml from nework and caches is to disk for future use
            LoadXmlFromNetworkandCache();

            // loads up our dynamic resolver and uses it
            LoadXmlWithDynamicResolver();         
        }

        /// <summary>
        /// Wraps an XmlUrlResolver in an XmlSecureResolver whose permission set holds only the read
        /// permission built here, then reads a file on that drive. Any exception raised while
        /// reading is caught and printed after a failure message; otherwise a success message is
        /// printed.
        /// </summary>
        public static void UseXmlSecureResolver() {
            // Setup permissions
            try {
                //File based permissions
                FileIOPermission fperm = new FileIOPermission(FileIOPermissionAccess.Read, @"c:\");
                // Deny places a stack-walk denial of this read access on calls made from this
                // method, separate from the permission set given to the resolver below.
                fperm.Deny();
                PermissionSet permissionSet = new PermissionSet(PermissionState.None);
                permissionSet.AddPermission(fperm);

                XmlTextReader reader = new XmlTextReader ("c:\\temp\\tmp.xml");
                reader.XmlResolver = new XmlSecureResolver(new XmlUrlResolver (), permissionSet);
               
                // Reading to the end forces every resolution and permission check, so a refusal
                // surfaces here as an exception for the catch below.
                while (reader.Read()) {}
                Console.WriteLine("Successful Read Access");
             }
             catch (Exception ex) {
                Console.WriteLine("Unsuccessful Read Access");
                Console.WriteLine(ex);
             }
        }

        private static void LoadXmlFromAssemblyResource()
        {
            XmlTextReader reader = new XmlTextReader("res://XmlResolvers?books.xml");
            XmlResourceResolver resolver = new XmlResourceResolver();
            reader.XmlResolver = resolver;
                                   
            while (reader.Read()){
                // ReadInnerXml moves the reader past the price end tag, so the loop resumes at the
                // following node.
                if (reader.IsStartElement("price"))
                    Console.WriteLine("Book price " + reader.ReadInnerXml());
            }
        }

        /// <summary>
        /// XmlCachingResolver does not match the entry assembly's name, so the resolver loads it
        /// from a file named XmlCachingResolver.exe and reads that assembly's
        /// XmlCachingResolver.books.xml resource.
        /// </summary>
        private static void LoadXmlFromOtherAssemblyResource()
        {
            XmlTextReader reader = new XmlTextReader("res://XmlCachingResolver?books.xml");
            XmlResourceResolver resolver = new XmlResourceResolver();
            reader.XmlResolver = resolver;
                                   
            while (reader.Read()){
                if (reader.IsStartElement("price"))
                    Console.WriteLine("Book price " + reader.ReadInnerXml());
            }
        }

        /// <summary>
        /// Validates books.xml against books.xsd, both taken from this assembly's resources through
        /// one shared resolver. Schema compile problems go to schemas_ValidationEventHandler, and
        /// instance problems go to validReader_ValidationEventHandler.
        /// </summary>
        private static void LoadXmlandSchemaFromAssemblyResource()
        {
            XmlTextReader reader = new XmlTextReader("res://XmlResolvers?books.xml");
            XmlResourceResolver resolver = new XmlResourceResolver();
            reader.XmlResolver = resolver;

            XmlSchemaCollection schemas = new XmlSchemaCollection();
            schemas.ValidationEventHandler +=new ValidationEventHandler(schemas_ValidationEventHandler);

            XmlTextReader schemaXsdReader = new XmlTextReader("res://XmlResolvers?books.xsd");
            schemaXsdReader.XmlResolver = resolver;

            // Add reads and compiles the schema at once, so the schema reader's resolver must
            // already be set when this runs.
            schemas.Add("bookstore.books.com", schemaXsdReader);

            XmlValidatingReader validReader = new XmlValidatingReader(reader);
            validReader.ValidationType = ValidationType.Schema;
            validReader.Schemas.Add(schemas);
            validReader.ValidationEventHandler += new ValidationEventHandler(validReader_ValidationEventHandler);

            // Validation happens only as nodes are read, so this empty loop is what raises the
            // validation events.
            while (validReader.Read()){
                //do nothing but read it
            }
            validReader.Close();
            schemaXsdReader.Close();
        } 

        /// <summary>
        /// Same validation as the resource-only version, but the schema comes from the db URI. The
        /// resolver takes its xmlschema table branch and selects the xsdschema column where
        /// namespaces equals bookstore.books.com. ConnectionInfo is set before the collection's Add
        /// makes the first request.
        /// </summary>
        private static void LoadXmlFromAssemblyResourceandSchemaFromDatabase() 
        {
            XmlTextReader reader = new XmlTextReader("res://XmlResolvers?books.xml");
            XmlResourceResolver resolver = new XmlResourceResolver();
            reader.XmlResolver = resolver;
            resolver.ConnectionInfo = connectionInfo;

            XmlSchemaCollection schemas = new XmlSchemaCollection();
            schemas.ValidationEventHandler +=new ValidationEventHandler(schemas_ValidationEventHandler);

            XmlTextReader schemaXsdReader = new XmlTextReader("db://xmlschema/xsdschema?bookstore.books.com");
            schemaXsdReader.XmlResolver = resolver;

            schemas.Add("bookstore.books.com", schemaXsdReader);

            XmlValidatingReader validReader = new XmlValidatingReader(reader);
            validReader.ValidationType = ValidationType.Schema;
            validReader.Schemas.Add(schemas);
            validReader.ValidationEventHandler += new ValidationEventHandler(validReader_ValidationEventHandler);

            while (validReader.Read()){
                //do nothing but read it
            }
        } 

        /// <summary>
        /// Reads a schema stored in the xsdschema column of xmlschemaxmlcol, which the resolver
        /// returns as re-serialized SqlXml. It prints the targetNamespace of each element whose
        /// qualified name is xs:schema.
        /// </summary>
        private static void LoadXmlSchemaFromDatabase() 
        {
            // We want to load a schema from a db using xml columns
            XmlTextReader reader = new XmlTextReader("db://xmlschemaxmlcol/xsdschema?bookstore.books.com");
            XmlResourceResolver resolver = new XmlResourceResolver();
            resolver.ConnectionInfo = connectionInfo;

            reader.XmlResolver = resolver;

            while (reader.Read()){
            
                // IsStartElement with one argument compares the qualified name, so a schema
                // written with a different prefix would not match.
                if (reader.IsStartElement("xs:schema"))
                {
                    // If the attribute is absent, MoveToAttribute leaves the reader on the
                    // element, whose Value is empty.
                    reader.MoveToAttribute("targetNamespace");

                    Console.WriteLine("Schema with targetNamespace : {0}", reader.Value);
                }
            }
        } //LoadXmlSchemaFromDatabase

        private static void LoadXmlFromDatabase()
        {
            // Selects the document column of table xmldoc for the row whose id is 1.
            XmlTextReader reader = new XmlTextReader("db://xmldoc/document?1");
            XmlResourceResolver resolver = new XmlResourceResolver();
            resolver.ConnectionInfo = connectionInfo;
            
            reader.XmlResolver = resolver;

            while (reader.Read()){
                if (reader.IsStartElement("price"))
                    Console.WriteLine("Book price " + reader.ReadInnerXml());
            }
        } //LoadXmlFromDatabase

        /// <summary>
        /// Reads the same http URI twice with one resolver that has caching on. The first pass goes
        /// through the base resolver, and CacheStream writes the content to CacheLocation plus the
        /// last path segment and records it in the resolver's table. The second pass finds the URI
        /// in that table and opens the cached file instead.
        /// </summary>
        private static void LoadXmlFromNetworkandCache()
        {
            // Document from network
            XmlTextReader reader = new XmlTextReader("http://www.w3.org/2001/XMLSchema.xsd");
            XmlResourceResolver resolver = new XmlResourceResolver();
            // The file name is appended directly to this value, so it must end with a path
            // separator.
            resolver.CacheLocation = @"C:\Documents and Settings\devuser\Visual Studio Projects\XmlResolvers\XmlResolvers\FileCache\";
            resolver.CanCacheStreams = true;
            reader.XmlResolver = resolver;
            
            while (reader.Read()){
                //do nothing
            }
            reader.Close();

            // Document from our newly created cache
            XmlTextReader cachereader = new XmlTextReader("http://www.w3.org/2001/XMLSchema.xsd");
            
            cachereader.XmlResolver = resolver;
            
            while (cachereader.Read()){
                //do nothing
            }
            cachereader.Close();
        }

        /// <summary>
        /// Routes each URI by scheme to a resolver registered in an XmlDynamicResolver; here the
        /// res URI is handled by the XmlResourceResolver added under "res".
        /// </summary>
        private static void LoadXmlWithDynamicResolver()
        {
            // Load up our dynamic resolver with XmlResourceResolvers for schemes
            XmlDynamicResolver resolver = new XmlDynamicResolver();
            // Each scheme can be added only once, because the underlying Hashtable throws on a
            // duplicate key.
            resolver.Add("db", new XmlResourceResolver());
            resolver.Add("res", new XmlResourceResolver());
            resolver.Add("file", new XmlUrlResolver());
            resolver.Add("http", new XmlUrlResolver());
            
            // Build our XmlTextReader with the resolver
            XmlTextReader reader = new XmlTextReader("res://XmlResolvers?books.xml");
            reader.XmlResolver = resolver;

            while (reader.Read()){
                if (reader.IsStartElement("price"))
                    Console.WriteLine("Book price " + reader.ReadInnerXml());
            }
        } //LoadXmlWithDynamicResolver

        /// <summary>
        /// Prints a Warning or Error prefix chosen by severity, then the message, for problems
        /// found in the instance document.
        /// </summary>
        private static void validReader_ValidationEventHandler(object sender, ValidationEventArgs args){
            if (args.Severity == XmlSeverityType.Warning)
                Console.Write("Warning: ");
            else
                if (args.Severity == XmlSeverityType.Error)
                    Console.Write("Error: ");

            Console.WriteLine(args.Message);
        }

        /// <summary>
        /// Same formatting as the instance handler, but attached to the schema collection, so it
        /// reports problems found while compiling the schema.
        /// </summary>
        private static void schemas_ValidationEventHandler(object sender, ValidationEventArgs args){
            if (args.Severity == XmlSeverityType.Warning)
                Console.Write("Warning: ");
            else
                if (args.Severity == XmlSeverityType.Error)
                Console.Write("Error: ");

            Console.WriteLine(args.Message);
        }


    } //class
} //namespace
