/*
 * Maps assembly-scheme XML URIs to embedded resource streams. ResolveUri screens requests before
 * the base resolver runs. GetEntity then reads the resource from the entry assembly when its name
 * matches the stored name, or else from an executable loaded under that name.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;

namespace XmlResolvers
{
	public class AssemblyResolver: XmlUrlResolver
	{
		private String assemblyfilename;

		public AssemblyResolver(string assemblyname): base()
		{
			this.assemblyfilename = assemblyname;
		}

		public override Uri ResolveUri(Uri baseUri, string relativeUri)
		{
			if((baseUri != null) && (!(baseUri.Scheme.Equals("assembly")))
				|| (!(relativeUri.Contains("assembly://"))))
				throw new XmlException("The assembly schema must be used with the resource name. e.g. assembly://myschema.xsd");

			return base.ResolveUri(baseUri, relativeUri);
		}


		public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
		{
			Stream resourceStream = null;
			AssemblyName appName = Assembly.GetEntryAssembly().GetName();
			// Without a query, as in assembly://myschema.xsd, the resource name is the host as written.
			String resourcename = absoluteUri.Query.Length > 0 ? absoluteUri.Query.Substring(1) : absoluteUri.OriginalString.Substring(absoluteUri.OriginalString.IndexOf("//") + 2);
					
			if (appName.Name == this.assemblyfilename)
			{
				String name = assemblyfilename + "." + resourcename;
				resourceStream = Assembly.GetEntryAssembly().GetManifestResourceStream(name);
			}
			else
			{
				String name = assemblyfilename + "." + resourcename;
				// The stored name plus ".exe" is read as a file path to find the assembly.
				Assembly a = Assembly.Load(AssemblyName.GetAssemblyName(assemblyfilename + ".exe"));
				resourceStream = a.GetManifestResourceStream(name);
			}

			return resourceStream;
		}
	}

	


	internal interface IResourceRequest
	{
		Uri RequestUri { get; }
	}
}
