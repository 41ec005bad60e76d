// Stand-in for the Box .NET SDK's client: a folder on this machine plays the Box account, and each
// call does its work on it at once. Own code, written from the calls that MainViewModel and MainWindow make.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Models;

namespace Box.V2
{
    public class BoxClient
    {
        /// <summary>
        /// The account is the folder that BOX_ROOT names, else "box" in the current directory.
        /// </summary>
        public BoxClient(IBoxConfig config)
        {
            string root = Environment.GetEnvironmentVariable("BOX_ROOT");
            root = Path.GetFullPath(String.IsNullOrEmpty(root) ? "box" : root);
            Auth = new BoxAuth();
            FoldersManager = new BoxFoldersManager(root);
            FilesManager = new BoxFilesManager(root);
        }

        public BoxAuth Auth { get; private set; }

        public BoxFoldersManager FoldersManager { get; private set; }

        public BoxFilesManager FilesManager { get; private set; }
    }

    /// <summary>
    /// Sign-in stand-in: any code that is not empty gives a session.
    /// </summary>
    public class BoxAuth
    {
        public Task<OAuthSession> AuthenticateAsync(string authCode)
        {
            if (String.IsNullOrEmpty(authCode))
                throw new BoxException("invalid_grant");
            return Task.FromResult(new OAuthSession());
        }
    }

    /// <summary>
    /// The root folder has id "0"; any other item's id is its path below the account folder, with '/'.
    /// </summary>
    public abstract class BoxManager
    {
        private readonly string _root;

        protected BoxManager(string root)
        {
            _root = root;
        }

        protected string PathOf(string id)
        {
            return id == "0" ? _root : Path.Combine(_root, id.Replace('/', Path.DirectorySeparatorChar));
        }

        protected static string ChildId(string parentId, string name)
        {
            return parentId == "0" ? name : parentId + "/" + name;
        }
    }

    public class BoxFoldersManager : BoxManager
    {
        public BoxFoldersManager(string root) : base(root) { }

        /// <summary>
        /// The folder's subfolders, then its files, each in name order, at most limit in all.
        /// </summary>
        public Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit)
        {
            DirectoryInfo folder = new DirectoryInfo(PathOf(id));
            var folders = folder.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal)
                .Select(d => (BoxItem)new BoxFolder { Id = ChildId(id, d.Name), Name = d.Name });
            var files = folder.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => new BoxItem { Id = ChildId(id, f.Name), Name = f.Name });
            return Task.FromResult(new BoxCollection<BoxItem> { Entries = folders.Concat(files).Take(limit).ToList() });
        }

        /// <summary>
        /// Makes the folder, or throws item_name_in_use with the item of that name, in any case, as the conflict.
        /// </summary>
        public Task<BoxFolder> CreateAsync(BoxFolderRequest request)
        {
            string parent = PathOf(request.Parent.Id);
            string existing = Directory.GetFileSystemEntries(parent).Select(Path.GetFileName)
                .FirstOrDefault(name => String.Equals(name, request.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                BoxConflictError<BoxFolder> conflict = new BoxConflictError<BoxFolder>();
                conflict.ContextInfo.Conflicts.Add(new BoxFolder { Id = ChildId(request.Parent.Id, existing), Name = existing });
                throw new BoxException("item_name_in_use") { Error = conflict };
            }
            Directory.CreateDirectory(Path.Combine(parent, request.Name));
            return Task.FromResult(new BoxFolder { Id = ChildId(request.Parent.Id, request.Name), Name = request.Name });
        }
    }

    public class BoxFilesManager : BoxManager
    {
        public BoxFilesManager(string root) : base(root) { }

        public Task<Stream> DownloadStreamAsync(string id)
        {
            return Task.FromResult<Stream>(File.OpenRead(PathOf(id)));
        }
    }
}
