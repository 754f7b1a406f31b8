namespace XmlResolvers
{
    using System;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Reflection.Emit;

    internal class ResourceRequestCreator : IWebRequestCreate
    {
        public WebRequest Create(Uri uri)
        {
            return new ResourceRequest(uri);
        }

        public ResourceRequestCreator()
        {
            // "res:" rather than "res://", which the framework stores as "res:///" and so never matches.
            WebRequest.RegisterPrefix("res:", this);
        }
    }


    internal class ResourceRequest : WebRequest
    {
        private Uri _uri;
        private String assemblyfilename;

        public ResourceRequest(Uri uri)
        {
            _uri = uri;
        }

        public override Uri RequestUri
        {
            get { return _uri; }
        }

        public override WebResponse GetResponse()
        {
            return new ResourceResponse(GetRequestStream());
        }

        /// <summary>
        /// Resolves the resource from the URI host as written (Uri lowercases Host), which names the
        /// assembly, and the query, which names the resource; returns null when no such resource exists.
        /// </summary>
        public override System.IO.Stream GetRequestStream()
        {
            Stream resourceStream = null;
            assemblyfilename = _uri.OriginalString.Substring(_uri.OriginalString.IndexOf("//") + 2, _uri.Host.Length);

            AssemblyName appName = Assembly.GetEntryAssembly().GetName();
            if (appName.Name == assemblyfilename)
            {
                String name = assemblyfilename + "." + RequestUri.Query.Substring(_uri.Query.IndexOf('?') + 1);
                resourceStream = Assembly.GetEntryAssembly().GetManifestResourceStream(name);
            }
            else
            {
                String name = assemblyfilename + "." + RequestUri.Query.Substring(RequestUri.Query.IndexOf('?') + 1);
                // The companion assembly is found by file name, host plus ".exe", relative to the
                // working directory.
                Assembly a = Assembly.Load(AssemblyName.GetAssemblyName(assemblyfilename + ".exe"));
                resourceStream = a.GetManifestResourceStream(name);
            }

            return resourceStream;
        }




    }


    internal class ResourceResponse : WebResponse
    {
        private Stream _stream;

        public ResourceResponse(Stream stream)
        {
            _stream = stream;
        }

        public override Stream GetResponseStream()
        {
            return _stream;
        }
    }

}
