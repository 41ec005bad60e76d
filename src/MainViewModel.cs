/*
 * Signs in to Box with an authorization code, then makes sure a top-level folder exists and lists
 * its contents into Items for the bound view. GetData downloads every file in a chosen folder and
 * reads each one as a flat JSON object. It merges their keys into one header and writes a CSV
 * under Data in the application directory. If any value points at a media path, it then downloads
 * the matching photo and media subfolders into Data\Media and opens the CSV. RootFolderId is
 * cached across calls, while GetMediaTable and GetPhotoTable reset and fill MediaFolderId and
 * PhotoFolderId just before DownloadMedia reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Models;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Box.V2.Samples.WPF.ViewModels
{
    /// <summary>
    /// View model that holds the Box client and session state and exposes the folder listing and
    /// login flag for binding.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
       
        public const string ClientId = "YOUR_CLIENT_ID";   // EpiInfo Server Box Application
        public const string ClientSecret = "YOUR_CLIENT_SECRET";   // EpiInfo Server Box Application
        
        /// <summary>
        /// Stays null until the first GetTables call, then keeps the resolved id so later calls
        /// skip folder creation.
        /// </summary>
        private string RootFolderId;  // Directory where Epi Info files will be uploaded
        private string MediaFolderId; // Directory where Epi Info Media will be uploaded
        private string PhotoFolderId; // Directory where Epi Info photos will be uploaded


        /// <summary>
        /// Passed to BoxConfig together with the client id and secret when the client is built.
        /// </summary>
        public Uri RedirectUri = new Uri("https://boxsdk");

        #region Fields
        /// <summary>
        /// Created non-null so that GetTables and GetFolderItemsAsync can Clear and Add before any
        /// view assigns the property.
        /// </summary>
        private ObservableCollection<BoxItem> _items = new ObservableCollection<BoxItem>();

        private bool _isLoggedIn = false;
        #endregion

        /// <summary>
        /// Only builds the configuration and client; no network call happens until Init.
        /// </summary>
        public MainViewModel()
        {
            Config = new BoxConfig(ClientId, ClientSecret, RedirectUri);
            Client = new BoxClient(Config);
        }

        /// <summary>
        /// If AuthenticateAsync throws, the exception leaves before IsLoggedIn is set, so the flag
        /// stays false. The first listing runs through ExecuteCommand so that a rejected grant is
        /// turned into a logged-out state.
        /// </summary>
        public async Task Init(string authCode)
        {
            var session = await Client.Auth.AuthenticateAsync(authCode);
            AsyncDelegateCommand cmd = new AsyncDelegateCommand(async _ =>
            {
                await GetTables();
            });
            // Set before the listing, so that an invalid_grant from it clears it again.
            IsLoggedIn = true;
            await ExecuteCommand(cmd);
        }

        #region BoundProperties

        /// <summary>
        /// Gets or sets the collection of BoxItem
        /// </summary>
        public ObservableCollection<BoxItem> Items
        {
            get { return _items; }
            set
            {
                // Replacing the collection needs this notification; Clear and Add elsewhere rely
                // on the collection's own change events instead.
                this._items = value;
                this.PropertyChangedAsync("Items");
            }
        }

        /// <summary>
        /// Gets or sets the Box configuration
        /// </summary>
        public IBoxConfig Config { get; set; }

        /// <summary>
        /// Gets or sets the BoxClient
        /// </summary>
        public BoxClient Client { get; set; }

        /// <summary>
        /// Gets or sets whether or not the user is logged in to their account.
        /// </summary>
        public bool IsLoggedIn
        {
            get { return _isLoggedIn; }
            set
            {
                // Raises the change event only on a real change, so repeated assignments of the
                // same value stay silent.
                if (_isLoggedIn != value)
                {
                    _isLoggedIn = value;
                    this.PropertyChangedAsync("IsLoggedIn");
                }
            }
        }

        #endregion

        public async Task GetData(BoxFolder folder)
        {
            // Asks for up to Int32.MaxValue entries so an export is not cut at the 100 used for
            // the on-screen listings.
            BoxCollection<BoxItem> _FolderCollection = await Client.FoldersManager.GetFolderItemsAsync(folder.Id, Int32.MaxValue);

           //Convert each json file into a dictionary
            List<Dictionary<string, string>> DataFrames = new List<Dictionary<string, string>>();
            foreach (BoxItem _FolderItem in _FolderCollection.Entries)
            {
                StringBuilder _BoxFileContent = new StringBuilder();
                
                using (System.IO.Stream _BoxFileContent_Stream = await Client.FilesManager.DownloadStreamAsync(_FolderItem.Id))
                using (StreamReader _StreamReader = new StreamReader(_BoxFileContent_Stream))
                {
                    _BoxFileContent.Append(_StreamReader.ReadToEnd());
                }

                try
                {
                    // Content that does not deserialize into a string-to-string map throws here
                    // and is left out, so rows come only from files that parse.
                    DataFrames.Add(JsonConvert.DeserializeObject<Dictionary<string, string>>(_BoxFileContent.ToString()));
                }
                catch (Exception e)
                {
                }
            }
            
            //Get list of column names
            if (DataFrames.Count > 0)
            {
                // Columns keep first-seen order across files: {id,name} then {name,age} gives
                // id,name,age.
                List<string> ColNames = new List<string>();

                for (int i = 0; i < DataFrames.Count; i++)
                {
                    for (int j = 0; j < DataFrames[i].Keys.Count; j++)
                    {
                        if (!ColNames.Contains(DataFrames[i].Keys.ElementAt<string>(j)))
                        {
                            ColNames.Add(DataFrames[i].Keys.ElementAt<string>(j));
                        }
                    }
                }

                //Create the csv file for output
                bool mediaLink = false;
                StringBuilder _newCSVContent = new StringBuilder();
                // Header row: a comma follows every name except the last, which ends the line.
                for (int i = 0; i < ColNames.Count; i++)
                {
                    _newCSVContent.Append(CsvField(ColNames[i]));
                    if (i < ColNames.Count - 1)
                        _newCSVContent.Append(",");
                    else
                        _newCSVContent.Append(Environment.NewLine);
                }
                for(int i = 0; i < DataFrames.Count; i++)
                {
                    for (int j = 0; j < ColNames.Count; j++)
                    {
                        try
                        {
                            // A row without this key makes the indexer throw, and the catch leaves
                            // the cell empty. The comma below is still appended, so later columns
                            // stay aligned. A null value throws on ToLower and ends the same way.
                            if (DataFrames[i][ColNames[j]].ToLower().Contains("/epiinfo/"))
                            {
                                mediaLink = true;
                                // The text after the last slash is the file name; for example
                                // "x/photos/a.jpg" gives "a.jpg".
                                string[] fileNameArr = DataFrames[i][ColNames[j]].Split(new char[] { '/' });
                                string fileName = fileNameArr[fileNameArr.Length - 1];
                                // The cell becomes a quoted formula
                                // =HYPERLINK("media\a.jpg","<CLICK HERE>") relative to the CSV,
                                // pointing where DownloadMedia saves files. Each quote in the name
                                // becomes four: CSV unquoting halves them to two, and the formula
                                // string literal halves them again to one.
                                _newCSVContent.Append("\"=HYPERLINK(\"\"media\\" + fileName.Replace("\"", "\"\"\"\"") + "\"\",\"\"<CLICK HERE>\"\")\"");
                            }
                            else
                            {
                                _newCSVContent.Append(CsvField(DataFrames[i][ColNames[j]]));
                            }
                        }
                        catch (Exception e)
                        {

                        }
                        
                        
                        if (j < ColNames.Count - 1)
                            _newCSVContent.Append(",");
                    }
                    _newCSVContent.Append(Environment.NewLine);
                }
                

                //Save csv within app dir
                try
                {
                    // Data\Media sits under Data, where the CSV is written, so the relative
                    // hyperlinks resolve; CreateDirectory accepts folders that already exist.
                    System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + "\\Data\\");
                    System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + "\\Data\\Media\\");
                }
                catch (Exception e)
                {

                }

                // The file name comes from the current local time. Spaces, slashes and colons are
                // replaced, but the format follows the machine's culture, so other characters pass
                // through as they are. A name already taken, by an export within the same second,
                // gets a number added.
                string newFileName = System.AppDomain.CurrentDomain.BaseDirectory + "\\Data\\" + DateTime.Now.ToString().Replace(" ", "_").Replace("/", "-").Replace(":", "-");
                string newFullFilename = newFileName + ".csv";
                // If name.csv exists, the loop tries name_2.csv, then name_3.csv, and so on until
                // a free name is found.
                for (int n = 2; System.IO.File.Exists(newFullFilename); n++)
                    newFullFilename = newFileName + "_" + n + ".csv";
                // The loop above picked a name that does not exist yet, so this creates a new file
                // rather than adding to an old one.
                System.IO.File.AppendAllText(newFullFilename, _newCSVContent.ToString());


                //Download media files
                if(mediaLink)
                    await DownloadMedia(folder.Name);

                //Open the csv file
                System.Diagnostics.Process.Start(newFullFilename);
            }
        }

        /// <summary>
        /// Both lookups must finish before the checks below, because they reset and then fill the
        /// folder ids. Files land in Data\Media under their Box names, and File.Create overwrites
        /// any existing file. When a photo and a media item share a name, the media copy, written
        /// later, is the one kept.
        /// </summary>
        private async Task DownloadMedia(string folderName)
        {
            //look for the Media and Photo folders matching the data folder
            await GetMediaTable(folderName);
            await GetPhotoTable(folderName);

            //Get Photos
            if (!this.PhotoFolderId.Equals(String.Empty))
            {
                BoxCollection<BoxItem> _PhotoFolderItemsCollection = await Client.FoldersManager.GetFolderItemsAsync(this.PhotoFolderId, Int32.MaxValue);
                foreach (BoxItem _PhotoItem in _PhotoFolderItemsCollection.Entries)
                {
                    using (System.IO.Stream _BoxFileContent_Stream = await Client.FilesManager.DownloadStreamAsync(_PhotoItem.Id))
                    using (var fileStream = System.IO.File.Create(System.AppDomain.CurrentDomain.BaseDirectory + "\\Data\\Media\\" + _PhotoItem.Name))
                    {
                        CopyStream(_BoxFileContent_Stream, fileStream);
                    }
                }
            }

            //Get Media
            if (!this.MediaFolderId.Equals(String.Empty))
            {
                BoxCollection<BoxItem> _MediaFolderItemsCollection = await Client.FoldersManager.GetFolderItemsAsync(this.MediaFolderId, Int32.MaxValue);
                foreach (BoxItem _MediaItem in _MediaFolderItemsCollection.Entries)
                {
                    using (System.IO.Stream _BoxFileContent_Stream = await Client.FilesManager.DownloadStreamAsync(_MediaItem.Id))
                    using (var fileStream = System.IO.File.Create(System.AppDomain.CurrentDomain.BaseDirectory + "\\Data\\Media\\" + _MediaItem.Name))
                    {
                        CopyStream(_BoxFileContent_Stream, fileStream);
                    }
                }
            }

        }

        /// <summary>
        /// Null becomes an empty cell. A value starting with =, +, -, @, tab or CR gets a leading
        /// apostrophe so spreadsheets show it as text, unless it parses as an invariant-culture
        /// number. For example, "-3.5" stays as it is, while "=SUM(A1)" becomes "'=SUM(A1)". Values
        /// containing a comma, quote, CR or LF are wrapped in quotes with inner quotes doubled:
        /// a,"b" becomes "a,""b""".
        /// </summary>
        private static string CsvField(string value)
        {
            if (value == null)
                return string.Empty;
            double number;
            if (value.Length > 0 && "=+-@\t\r".IndexOf(value[0]) >= 0
                && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                value = "'" + value;
            if (value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Copies in 8192-byte chunks until Read returns 0 at end of stream, writing only the bytes
        /// actually read so the last partial chunk is exact.
        /// </summary>
        private void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            byte[] buffer = new byte[8192];

            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Gets and populates the table data.
        /// </summary>
        public async Task GetTables()
        {
            //create root dir, if it already exists assign RootFolderId
            if (String.IsNullOrEmpty(this.RootFolderId))
            {
                // Created under id "0", the account root; a conflict means the folder already
                // exists.
                BoxFolderRequest rootRequest = new BoxFolderRequest()
                {
                    Name = "__EpiInfo",
                    Parent = new BoxRequestEntity() { Id = "0" } //Root directory id is 0
                };

                try
                {
                    BoxFolder _RootFolder = await this.Client.FoldersManager.CreateAsync(rootRequest);
                    this.RootFolderId = _RootFolder.Id;
                }
                catch (BoxException e) when (e.Error is BoxConflictError<BoxFolder>)   // BoxFolder already exists, get RootFolderId    
                {
                    // The conflict error carries the existing folder, and its first entry supplies
                    // the id.
                    this.RootFolderId = ((BoxConflictError<BoxFolder>)e.Error).ContextInfo.Conflicts[0].Id;
                }
            }

            // Capped at 100 entries, so a larger folder shows only its first 100 items.
            BoxCollection<BoxItem> folderItems = await this.Client.FoldersManager.GetFolderItemsAsync(RootFolderId, 100);

            // Clears and refills the same collection instance, so bound views update through
            // collection events.
            this.Items.Clear();

            foreach (var fi in folderItems.Entries)
            {
                this.Items.Add(fi);
            }

        }

        /// <summary>
        /// The reset comes first so that a folder id left from an earlier export is not reused when
        /// nothing matches. Unlike RootFolderId, the top-level folder is created or found again on
        /// every call. Matching ignores case and stops at the first subfolder whose name equals the
        /// data folder's.
        /// </summary>
        private async Task GetMediaTable(string folderName)
        {
            this.MediaFolderId = String.Empty;

            BoxFolderRequest rootRequest = new BoxFolderRequest()
            {
                Name = "__EpiInfoMedia",
                Parent = new BoxRequestEntity() { Id = "0" } //Root directory id is 0
            };

            //create media folder, if it already exists, assign mediaFolderId
            string mediaFolderId = string.Empty;
            try
            {
                BoxFolder _MediaFolder = await this.Client.FoldersManager.CreateAsync(rootRequest);
                mediaFolderId = _MediaFolder.Id;
            }
            catch (BoxException e) when (e.Error is BoxConflictError<BoxFolder>)   // BoxFolder already exists, get mediaFolderId    
            {
                 mediaFolderId = ((BoxConflictError<BoxFolder>)e.Error).ContextInfo.Conflicts[0].Id;
            }

            BoxCollection<BoxItem> dataFolders = await this.Client.FoldersManager.GetFolderItemsAsync(mediaFolderId, Int32.MaxValue);
            foreach (BoxItem folder in dataFolders.Entries)
            {
                if (folder.Name.ToLower().Equals(folderName.ToLower()))
                {
                    this.MediaFolderId = folder.Id;
                    break;
                }
            }
        }

        /// <summary>
        /// Same steps as GetMediaTable, applied to the photos folder and PhotoFolderId.
        /// </summary>
        private async Task GetPhotoTable(string folderName)
        {
            this.PhotoFolderId = String.Empty;

            BoxFolderRequest rootRequest = new BoxFolderRequest()
            {
                Name = "__EpiInfoPhotos",
                Parent = new BoxRequestEntity() { Id = "0" } //Root directory id is 0
            };

            //create photo folder, if it already exists, assign photoFolderId
            string photoFolderId = string.Empty;
            try
            {
                BoxFolder _PhotoFolder = await this.Client.FoldersManager.CreateAsync(rootRequest);
                photoFolderId = _PhotoFolder.Id;
            }
            catch (BoxException e) when (e.Error is BoxConflictError<BoxFolder>)   // BoxFolder already exists, get photoFolderId    
            {
                photoFolderId = ((BoxConflictError<BoxFolder>)e.Error).ContextInfo.Conflicts[0].Id;
            }

            BoxCollection<BoxItem> dataFolders = await this.Client.FoldersManager.GetFolderItemsAsync(photoFolderId, Int32.MaxValue);
            foreach (BoxItem folder in dataFolders.Entries)
            {
                if (folder.Name.ToLower().Equals(folderName.ToLower()))
                {
                    this.PhotoFolderId = folder.Id;
                    break;
                }
            }
        }

        public async Task GetFolderItemsAsync(string id)
        {
            // Clears before the await, so the view empties while the new listing loads; the
            // listing is capped at 100 entries.
            this.Items.Clear();
            var folderItems = await this.Client.FoldersManager.GetFolderItemsAsync(id, 100);

            foreach (var fi in folderItems.Entries)
            {
                this.Items.Add(fi);
            }
        }

        /// <summary>
        /// Only a BoxException whose message is exactly "invalid_grant" logs the user out; other
        /// BoxExceptions end here with no change, and other exception types propagate.
        /// </summary>
        private async Task ExecuteCommand(AsyncDelegateCommand cmd)
        {
            try
            {
                await cmd.ExecuteAsync(null);
            }
            catch (BoxException e)
            {
                if (e.Message.Equals("invalid_grant"))
                {
                    IsLoggedIn = false;
                }
            }
        }
    }
}
