/*
 * Checks small support types: how server addresses are normalized or rejected, the text
 * ApiException gives for each error kind, the JSON an EntryPatch writes, and Settings saving,
 * reloading and falling back to defaults on a corrupt file.
 */
using OpenTrack.Api;
using OpenTrack.Store;
using OpenTrack.Support;

namespace OpenTrack.Tests;

public class SupportTests
{
    [Fact]
    public void ServerAddressesAreNormalized()
    {
        // Blank input gives the default server, and a bare host gets https and a trailing slash.
        // Plain http is accepted here for localhost but refused for another host, as are a host
        // containing a space and an ftp address.
        Assert.Equal(AppInfo.DefaultServer, ServerAddress.Normalize("  "));
        Assert.Equal("https://track.example.com/", ServerAddress.Normalize("track.example.com/").AbsoluteUri);
        Assert.Equal("http://localhost:5080/", ServerAddress.Normalize("http://localhost:5080").AbsoluteUri);
        Assert.Equal(ApiErrorKind.InvalidServer, Assert.Throws<ApiException>(() => ServerAddress.Normalize("http://track.example.com")).Kind);
        Assert.Equal(ApiErrorKind.InvalidServer, Assert.Throws<ApiException>(() => ServerAddress.Normalize("track example")).Kind);
        Assert.Equal(ApiErrorKind.InvalidServer, Assert.Throws<ApiException>(() => ServerAddress.Normalize("ftp://track.example.com")).Kind);
    }

    [Fact]
    public void ApiErrorsDescribeThemselvesPerKind()
    {
        // The field names come out sorted, with taskId and projectId shown as task and project:
        // "Missing fields: custom, project, task".
        var fields = new Dictionary<string, string[]> { ["taskId"] = ["x"], ["projectId"] = ["x"], ["custom"] = ["x"] };
        Assert.Equal("Missing fields: custom, project, task",
            new ApiException(ApiErrorKind.Server, "VALIDATION", "Missing fields", fields, 422).Describe());
        // Other server errors show the server's own message. A Network error shows serverMessage
        // when one is given and a generic line otherwise.
        Assert.Equal("Locked", new ApiException(ApiErrorKind.Server, "LOCKED", "Locked").Describe());
        Assert.Equal("Your session expired. Sign in again.", new ApiException(ApiErrorKind.Unauthenticated).Describe());
        Assert.Equal("The server answered with HTTP 502.", new ApiException(ApiErrorKind.Http, status: 502).Describe());
        Assert.Equal("offline", new ApiException(ApiErrorKind.Network, serverMessage: "offline").Describe());
        Assert.Equal("Could not reach the server.", new ApiException(ApiErrorKind.Network).Describe());
        Assert.Equal("That address is not an Open Track server.", new ApiException(ApiErrorKind.InvalidServer).Describe());
    }

    [Fact]
    public void EntryPatchSendsOnlyWhatWasSet()
    {
        // Properties that were never set are left out. An Optional holding null is written as an
        // explicit null.
        Assert.Equal("{}", new EntryPatch().ToJson());
        Assert.Equal("""{"taskId":null}""", new EntryPatch { TaskId = Optional<string>.Of(null!) }.ToJson());
        // Properties are written in the order description, projectId, tagIds, isBillable. An empty
        // tag list and false are still written because they were set.
        Assert.Equal("""{"description":"Write","projectId":"p1","tagIds":[],"isBillable":false}""",
            new EntryPatch { Description = "Write", ProjectId = Optional<string>.Of("p1"), TagIds = [], IsBillable = false }.ToJson());
    }

    [Fact]
    public void SettingsRoundTripAndACorruptFileGivesDefaults()
    {
        // The settings file sits in a new GUID-named folder that does not exist yet, so Load
        // starts with no file and Save has to create the folder.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        var settings = Settings.Load(path);
        settings.ServerUrl = "https://track.example.com";
        settings.WorkspaceId = "ws1";
        settings.CheckForUpdates = false;
        settings.SkippedVersion = "0.2.0";
        settings.Save();

        var loaded = Settings.Load(path);
        Assert.Equal(("https://track.example.com", "ws1", false, "0.2.0"),
            (loaded.ServerUrl, loaded.WorkspaceId, loaded.CheckForUpdates, loaded.SkippedVersion));

        // Unparsable JSON gives defaults, with no server and CheckForUpdates true, while Path
        // stays the file that was given.
        File.WriteAllText(path, "{ not json");
        var fallback = Settings.Load(path);
        Assert.Equal((null, true, path), (fallback.ServerUrl, fallback.CheckForUpdates, fallback.Path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
