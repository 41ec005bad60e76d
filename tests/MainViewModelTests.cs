/*
 * Tests MainViewModel against the folder-backed client. Each test uses SignIn to build a fresh
 * temporary account folder, point BOX_ROOT at it and sign in. The tests then check sign-in, folder
 * listing and table export through Items, the exported CSV text and the Media folder's contents.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Box.V2.Exceptions;
using Box.V2.Models;
using Box.V2.Samples.WPF.ViewModels;
using Xunit;

// All tests point BOX_ROOT, which the process shares, at their own account folder: they run one at a time.
public class MainViewModelTests
{
    /// <summary>
    /// Export output sits beside the test binary. Export deletes it first, so each check sees only
    /// the latest export.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

    /// <summary>
    /// Lays the files, given as path and content pairs (a path ending in / is an empty folder), in a
    /// fresh account folder and signs in to it.
    /// </summary>
    private static async Task<MainViewModel> SignIn(params string[] files)
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(root);
        // Arguments come as path and content pairs, hence the step of two. For
        // "__EpiInfo/Visits/", GetDirectoryName drops only the trailing separator, so the folder
        // itself is created and no file is written.
        for (int i = 0; i < files.Length; i += 2)
        {
            string path = Path.Combine(root, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!files[i].EndsWith("/"))
                File.WriteAllText(path, files[i + 1]);
        }
        // BoxClient reads BOX_ROOT only in its constructor, so the variable is set before the view
        // model is built.
        Environment.SetEnvironmentVariable("BOX_ROOT", root);
        MainViewModel viewModel = new MainViewModel();
        // BoxAuth accepts any code that is not empty.
        await viewModel.Init("code");
        return viewModel;
    }

    private static BoxFolder Table(MainViewModel viewModel, string name)
    {
        return (BoxFolder)viewModel.Items.Single(item => item.Name == name);
    }

    [Fact]
    public async Task SignInListsTheTablesAndCreatesTheRootFolder()
    {
        // The folders are laid out Visits then Survey, but the listing sorts names ordinally, so
        // Survey comes first.
        MainViewModel viewModel = await SignIn("__EpiInfo/Visits/", "", "__EpiInfo/Survey/", "");
        Assert.True(viewModel.IsLoggedIn);
        Assert.Equal(new[] { "Survey", "Visits" }, viewModel.Items.Select(item => item.Name));

        // An empty account lists nothing, yet signing in leaves a __EpiInfo folder behind.
        viewModel = await SignIn();
        Assert.True(viewModel.IsLoggedIn);
        Assert.Empty(viewModel.Items);
        Assert.True(Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("BOX_ROOT"), "__EpiInfo")));

        // An empty code makes AuthenticateAsync throw invalid_grant, and the view model stays
        // signed out.
        viewModel = new MainViewModel();
        BoxException refused = await Assert.ThrowsAsync<BoxException>(() => viewModel.Init(""));
        Assert.Equal("invalid_grant", refused.Message);
        Assert.False(viewModel.IsLoggedIn);
    }

    [Fact]
    public async Task OpeningAFolderListsItsRecords()
    {
        // The files are written 2.json then 1.json; the expected order again comes from the
        // ordinal sort.
        MainViewModel viewModel = await SignIn("__EpiInfo/Survey/2.json", "{}", "__EpiInfo/Survey/1.json", "{}");
        await viewModel.GetFolderItemsAsync(Table(viewModel, "Survey").Id);
        Assert.Equal(new[] { "1.json", "2.json" }, viewModel.Items.Select(item => item.Name));
    }

    [Fact]
    public async Task ExportWritesTheCsvAndDownloadsTheTablesMedia()
    {
        // Expected CSV: columns in order of first appearance, so Score comes last. "Ann, Lee" is
        // quoted for its comma, the inner quotes are doubled, "=SUM(A1)" gets a leading
        // apostrophe, and the photo URL becomes a HYPERLINK to media\ann.jpg. Record 3, whose Name
        // is an object, yields no row.
        MainViewModel viewModel = await SignIn(
            "__EpiInfo/Survey/1.json", "{\"Name\":\"Ann, Lee\",\"Note\":\"say \\\"hi\\\"\",\"Sum\":\"=SUM(A1)\",\"Photo\":\"https://box/EpiInfo/Survey/ann.jpg\"}",
            "__EpiInfo/Survey/2.json", "{\"Name\":\"Bob\",\"Score\":\"-3.5\"}",
            "__EpiInfo/Survey/3.json", "{\"Name\":{\"First\":\"Cy\"}}",
            "__EpiInfo/Visits/1.json", "{\"Place\":\"Home\"}",
            "__EpiInfoPhotos/Survey/ann.jpg", "photo",
            "__EpiInfoPhotos/Visits/home.jpg", "photo",
            "__EpiInfoMedia/Survey/clip.mp3", "sound");

        await Export(viewModel, "Survey");
        string newLine = Environment.NewLine;
        Assert.Equal(
            "Name,Note,Sum,Photo,Score" + newLine
            + "\"Ann, Lee\",\"say \"\"hi\"\"\",'=SUM(A1),\"=HYPERLINK(\"\"media\\ann.jpg\"\",\"\"<CLICK HERE>\"\")\"," + newLine
            + "Bob,,,,-3.5" + newLine,
            File.ReadAllText(Directory.GetFiles(DataFolder, "*.csv").Single()));
        // Survey's photo and its media file are downloaded.
        Assert.Equal(new[] { "ann.jpg", "clip.mp3" }, Directory.GetFiles(Path.Combine(DataFolder, "Media")).Select(Path.GetFileName).OrderBy(name => name));

        await Export(viewModel, "Visits");
        Assert.Equal("Place" + newLine + "Home" + newLine, File.ReadAllText(Directory.GetFiles(DataFolder, "*.csv").Single()));
        Assert.Empty(Directory.GetFiles(Path.Combine(DataFolder, "Media")));
    }

    /// <summary>
    /// Exports the table into an empty Data folder. Opening the CSV is the desktop's part: under
    /// Mono on Linux, Process.Start of a document throws Win32Exception, and only that passes.
    /// </summary>
    private static async Task Export(MainViewModel viewModel, string table)
    {
        // Clearing Data means GetFiles("*.csv").Single() finds only this export's file.
        if (Directory.Exists(DataFolder))
            Directory.Delete(DataFolder, true);
        Exception opening = await Record.ExceptionAsync(() => viewModel.GetData(Table(viewModel, table)));
        Assert.True(opening == null || opening is Win32Exception, opening?.ToString());
    }
}
