/*
 * Runs the XmlResolvers program's jobs by reflection, captures what they write to the console and
 * checks it for expected text. xUnit builds a new instance for each test, so every test starts
 * from a SQLite database rebuilt by the constructor through the sqlite3 tool. Some tests change
 * that database or read documents directly through the program's resolvers. The network test
 * starts a local Python web server and sends HTTP traffic to it through the proxy variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using XmlResolvers;
using Xunit;

// Runs Program's jobs in the test's working directory, the build's output folder, which holds
// XmlResolvers.exe, XmlCachingResolver.exe and the database made anew for each test.
public class ProgramTests {
    /// <summary>
    /// The assembly that holds AssemblyResolver is the program under test. Its non-public types are
    /// reached from it by name.
    /// </summary>
    static readonly Assembly program = typeof(AssemblyResolver).Assembly;

    public ProgramTests() {
        // The old file is deleted first so that .read builds the tables in an empty file rather
        // than adding to a database left by an earlier test.
        File.Delete("xmlschemarepository.db");
        Run("sqlite3", "xmlschemarepository.db \".read xmlschemarepository.sql\"");
    }

    static Process Run(string command, string arguments, bool wait = true) {
        // Standard output is redirected only when wait is false, so the caller can read from a
        // process that is still running. Otherwise the call blocks until the process exits.
        Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = !wait });
        if (wait)
            process.WaitForExit();
        return process;
    }

    static string Job(string name) {
        StringWriter output = new StringWriter();
        // Everything the job writes goes to this writer and is returned as text. The writer is not
        // reset afterwards, so later writes also land here until another test replaces it.
        Console.SetOut(output);
        // Jobs are private static methods that take no arguments, so they are invoked with no
        // target and no parameters.
        program.GetType("XmlResolvers.Program").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        return output.ToString();
    }

    static XmlResolver ResourceResolver() {
        // Passing true lets the non-public parameterless constructor be used.
        return (XmlResolver) Activator.CreateInstance(program.GetType("XmlResolvers.XmlResourceResolver"), true);
    }

    [Fact]
    public void Job1_SchemaFromXmlColumn() {
        Assert.Contains("Schema with targetNamespace : bookstore.books.com", Job("LoadXmlSchemaFromDatabase"));
    }

    [Fact]
    public void Job2_DocumentFromOtherProgramsResources() {
        string output = Job("LoadXmlFromOtherAssemblyResource");
        Assert.Contains("Book price 21.50", output);
        Assert.Contains("Book price 34.00", output);

        // The same address through the res web request that ResourceRequestCreator registers.
        Activator.CreateInstance(program.GetType("XmlResolvers.ResourceRequestCreator"), true);
        XmlTextReader reader = new XmlTextReader("res://XmlCachingResolver?books.xml") { XmlResolver = new XmlUrlResolver() };
        reader.ReadToFollowing("price");
        Assert.Equal("21.50", reader.ReadElementString());
    }

    [Fact]
    public void Job3_ValidationAgainstResourceSchema() {
        string output = Job("LoadXmlandSchemaFromAssemblyResource");
        Assert.Contains("res://xmlresolvers/?books.xsd", output);
        Assert.DoesNotContain("Error: ", output);
        Assert.DoesNotContain("Warning: ", output);

        // A document that breaks the same schema is reported through Program's handler.
        StringWriter errors = new StringWriter();
        Console.SetOut(errors);
        XmlResolver resolver = ResourceResolver();
        XmlValidatingReader reader = new XmlValidatingReader(new XmlTextReader(new StringReader(
            "<bookstore xmlns='bookstore.books.com'><book><title>T</title><cost>1</cost></book></bookstore>")));
        // The schema is read through the resource resolver so that the res address resolves to the
        // schema embedded in the program.
        reader.Schemas.Add("bookstore.books.com", new XmlTextReader("res://XmlResolvers?books.xsd") { XmlResolver = resolver });
        // Program's private handler is bound as a delegate so that its messages go to the errors
        // writer.
        reader.ValidationEventHandler += (ValidationEventHandler) Delegate.CreateDelegate(typeof(ValidationEventHandler),
            program.GetType("XmlResolvers.Program").GetMethod("validReader_ValidationEventHandler", BindingFlags.NonPublic | BindingFlags.Static));
        // Reading to the end drives validation, and the handler is called from Read when the
        // title/cost book breaks the schema.
        while (reader.Read()) {}
        Assert.Contains("Error: ", errors.ToString());
    }

    [Fact]
    public void Job4_ValidationAgainstDatabaseSchema() {
        string output = Job("LoadXmlFromAssemblyResourceandSchemaFromDatabase");
        Assert.Contains("SELECT xsdschema FROM xmlschema WHERE namespaces = @name", output);
        Assert.DoesNotContain("Error: ", output);

        // Renaming price to cost in the stored schema makes the same document fail. This shows the
        // job takes its schema from the database.
        Run("sqlite3", "xmlschemarepository.db \"UPDATE xmlschema SET xsdschema = replace(xsdschema, 'price', 'cost')\"");
        Assert.Contains("Error: ", Job("LoadXmlFromAssemblyResourceandSchemaFromDatabase"));
    }

    [Fact]
    public void Job5_DocumentFromDatabase() {
        string output = Job("LoadXmlFromDatabase");
        Assert.Contains("<title>Rows and Roots</title>", output);
        Assert.Contains("Book price 15.25", output);
        Assert.Contains("Book price 19.75", output);
    }

    [Fact]
    public void Job6_NetworkDocumentCachedToDisk() {
        Process server = Run("python3", "../../../../stubs/webserver.py 8232", false);
        try {
            // Waits for the server's first line of output before any request is made.
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:8232");
            string output = Job("LoadXmlFromNetworkandCache");
            Assert.Matches(@"Caching file: .*XMLSchema\.xsd", output);
            Assert.Matches(@"Reading file: .*XMLSchema\.xsd from file cache with absolute uri http://www.w3.org/2001/XMLSchema.xsd", output);
        }
        finally {
            // Killing the server in finally ends it even when an assertion fails.
            server.Kill();
        }
    }

    [Fact]
    public void Job7_ResolverChosenByScheme() {
        Assert.Contains("Book price 8.99", Job("LoadXmlWithDynamicResolver"));
    }

    [Fact]
    public void Job8_AssemblyResolverReadsResourceAndRefusesOtherAddresses() {
        XmlTextReader reader = new XmlTextReader("assembly://XmlResolvers?books.xml") { XmlResolver = new AssemblyResolver("XmlResolvers") };
        reader.ReadToFollowing("price");
        Assert.Equal("8.99", reader.ReadElementString());

        // Without a query, the resource is named where the assembly name stands otherwise.
        reader = new XmlTextReader("assembly://books.xml") { XmlResolver = new AssemblyResolver("XmlResolvers") };
        reader.ReadToFollowing("price");
        Assert.Equal("8.99", reader.ReadElementString());

        reader = new XmlTextReader("res://XmlResolvers?books.xml") { XmlResolver = new AssemblyResolver("XmlResolvers") };
        // The res scheme is not accepted by AssemblyResolver, so the first Read throws.
        Assert.Throws<XmlException>(() => reader.Read());
    }

    [Fact]
    public void DatabaseAddressOutsideTheListsIsRefused() {
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        XmlResolver resolver = ResourceResolver();
        // Both addresses name columns outside the allowed lists. Each one returns null and writes
        // one message, which gives the count of 2 below.
        Assert.Null(resolver.GetEntity(new Uri("db://xmlschema/document?1"), null, typeof(Stream)));
        Assert.Null(resolver.GetEntity(new Uri("db://sqlite_master/sql?1"), null, typeof(Stream)));
        Assert.Equal(2, Regex.Matches(output.ToString(), "Security SQL Injection: Invalid column name used").Count);
    }
}
