using System.Text.Json;

namespace Work.Storage;

/// <summary>
/// Moves everything there is to keep from a local database into the server
/// one, so no work is lost.
///
/// Nothing is deleted. All the local database keeps is the marker that it
/// has been brought over.
/// </summary>
public static class Migration
{
    public static async Task<ImportResult> MoveAsync(LocalStore local, IWorkStore server)
    {
        // Check before reading anything: reading the whole file into memory
        // for every signed-in account, only to answer no, is no way to say so.
        if (!server.Can("import"))
            throw new StoreException("Only an administrator of the server can bring data into it. Sign in as one.", 403);

        var exported = await local.ExportAsync();
        var result = await server.ImportAsync(exported);
        // Marked only after the import returns, so a failed import throws first and leaves the
        // local file unmarked, ready to be tried again.
        local.MarkMigrated(server.Where);
        return result;
    }
}
