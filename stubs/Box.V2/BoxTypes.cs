// Stand-in for the Box .NET SDK's configuration, session, model and error types, with only the
// members that MainViewModel and MainWindow use. Own code, written from those calls.
using System;
using System.Collections.Generic;

namespace Box.V2.Config
{
    public interface IBoxConfig
    {
        Uri AuthCodeUri { get; }
    }

    public class BoxConfig : IBoxConfig
    {
        /// <summary>
        /// Sign-in stand-in: the page to show is the redirect itself, with a code, as though the
        /// user had allowed access at once.
        /// </summary>
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri)
        {
            AuthCodeUri = new UriBuilder(redirectUri) { Query = "code=" + Guid.NewGuid().ToString("N") }.Uri;
        }

        public Uri AuthCodeUri { get; private set; }
    }
}

namespace Box.V2.Auth
{
    public class OAuthSession
    {
    }
}

namespace Box.V2.Models
{
    public class BoxItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class BoxFolder : BoxItem
    {
    }

    public class BoxCollection<T>
    {
        public List<T> Entries { get; set; }
    }

    public class BoxRequestEntity
    {
        public string Id { get; set; }
    }

    public class BoxFolderRequest
    {
        public string Name { get; set; }

        public BoxRequestEntity Parent { get; set; }
    }
}

namespace Box.V2.Exceptions
{
    public class BoxException : Exception
    {
        public BoxException(string message) : base(message)
        {
        }

        public object Error { get; set; }
    }

    public class BoxConflictError<T>
    {
        public BoxConflictError()
        {
            ContextInfo = new BoxConflictContext<T>();
        }

        public BoxConflictContext<T> ContextInfo { get; private set; }
    }

    public class BoxConflictContext<T>
    {
        public BoxConflictContext()
        {
            Conflicts = new List<T>();
        }

        public List<T> Conflicts { get; private set; }
    }
}
