using System;
using System.IO;
using System.IO.Compression;
using System.Formats.Tar;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TalneTra.Platform.Updates;

/// <summary>
/// Downloads an update, checks it against the manifest and replaces the running executable.
/// </summary>
public sealed class UpdateInstaller
{
    private readonly HttpClient http;

    /// <summary>
    /// The file a replaced executable is kept under while the new one is in place, so the previous
    /// version can be started again when it is not compatible with the rest.
    /// </summary>
    public const string PreviousSuffix = ".previous";

    public UpdateInstaller(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// Downloads the package of an update, checks its size and hash against the manifest and extracts the
    /// executable out of it, so nothing is installed that the manifest does not vouch for.
    /// </summary>
    public async Task<PreparedUpdate> Prepare(AvailableUpdate update, string workFolder, string executableName, IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(workFolder);

        // Only the file name of the published name is used, so a name with folders in it cannot
        // put the download outside the work folder.
        var archive   = Path.Combine(workFolder, Path.GetFileName(update.File.Name));
        await Download(update, archive, progress, cancellation);

        await using (var check = File.OpenRead(archive))
        {
            // The hash is read to the end of the stream, so its length afterwards is the number of
            // bytes that were actually downloaded.
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, cancellation));

            // Both size and hash must match; the hash is compared without regard to case, so an
            // upper-case manifest value also passes.
            if (check.Length != update.File.Size || !string.Equals(hash, update.File.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(UpdateError.BadArchive, "The downloaded archive is not the published one.");
        }

        // The ".new" suffix keeps the extracted file apart from any executable of the same name in
        // the work folder.
        var executable = Path.Combine(workFolder, executableName + ".new");
        // Anything not ending in ".zip" is read as a gzip-compressed tar, so an archive of another
        // kind fails while it is being read.
        var found      = archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                       ? ExtractFromZip(archive, executableName, executable)
                       : await ExtractFromTar(archive, executableName, executable, cancellation);

        if (!found)
            throw new UpdateException(UpdateError.BadArchive, "The archive has no " + executableName + '.');

        return new PreparedUpdate(update.Version, executable);
    }

    private async Task Download(AvailableUpdate update, string target, IProgress<double>? progress, CancellationToken cancellation)
    {
        try
        {
            // Headers only, so the body streams to disk in chunks instead of being held in memory.
            using var response = await http.GetAsync(update.Download, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();

            await using var source      = await response.Content.ReadAsStreamAsync(cancellation);
            await using var destination = File.Create(target);

            var buffer = new byte[81920];
            var copied = 0L;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellation);

                copied += read;
                // Progress is a fraction from 0 to 1, capped at 1 when more bytes arrive than the
                // manifest says; with a size of 0 it stays at 0.
                progress?.Report(update.File.Size > 0 ? Math.Min(1, copied / (double) update.File.Size) : 0);
            }
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException(UpdateError.Network, "The new version cannot be downloaded.", ex);
        }
        catch (TaskCanceledException ex) when (!cancellation.IsCancellationRequested)
        {
            throw new UpdateException(UpdateError.Network, "The update site does not answer.", ex);
        }
    }

    private static bool ExtractFromZip(string archive, string executableName, string target)
    {
        using var zip   = ZipFile.OpenRead(archive);
        // The first entry with that exact file name wins, in whatever folder of the archive it is;
        // the match is case-sensitive.
        var       entry = zip.Entries.FirstOrDefault(candidate => candidate.Name == executableName);

        entry?.ExtractToFile(target, overwrite: true);

        return entry != null;
    }

    private static async Task<bool> ExtractFromTar(string archive, string executableName, string target, CancellationToken cancellation)
    {
        await using var source  = File.OpenRead(archive);
        await using var gzip    = new GZipStream(source, CompressionMode.Decompress);
        await using var entries = new TarReader(gzip, leaveOpen: false);

        while (await entries.GetNextEntryAsync(copyData: false, cancellation) is { } entry)
        {
            // Only regular files count, so a link or a folder named like the executable is passed
            // over.
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile) || Path.GetFileName(entry.Name) != executableName)
                continue;

            await entry.ExtractToFileAsync(target, overwrite: true, cancellation);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces the running executable with the extracted one, keeping the previous one so that the
    /// replacement can be undone. Outside Windows the new file takes the old file's Unix mode.
    /// </summary>
    public static void Install(PreparedUpdate update, string runningExecutable)
    {
        var previous = runningExecutable + PreviousSuffix;

        try
        {
            // An older kept executable is dropped first, because File.Move fails when its target
            // exists.
            File.Delete(previous);
            File.Move(runningExecutable, previous);

            try
            {
                File.Move(update.NewExecutable, runningExecutable);
            }
            catch
            {
                // The old executable is put back when the new one cannot take its place, so the
                // program is never left without an executable.
                File.Move(previous, runningExecutable);

                throw;
            }

            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(runningExecutable, File.GetUnixFileMode(previous));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new UpdateException(UpdateError.CannotInstall, runningExecutable + " cannot be replaced.", ex);
        }
    }

    /// <summary>Whether an executable kept from a previous version is there to be started instead.</summary>
    public static bool CanRollBack(string runningExecutable)
    {
        return File.Exists(runningExecutable + PreviousSuffix);
    }

    /// <summary>
    /// Makes the executable kept from a previous version the one that is started, and keeps the incompatible
    /// one as well for the next attempt.
    /// </summary>
    public static void RollBack(string runningExecutable)
    {
        var previous = runningExecutable + PreviousSuffix;
        // A third name is needed because the two files trade places and a move cannot overwrite.
        var replaced = runningExecutable + ".swap";

        try
        {
            File.Delete(replaced);
            File.Move(runningExecutable, replaced);

            try
            {
                File.Move(previous, runningExecutable);
            }
            catch
            {
                // The incompatible executable is moved back when the kept one cannot be, so
                // something can always be started.
                File.Move(replaced, runningExecutable);

                throw;
            }

            // The incompatible version becomes the kept one, so CanRollBack stays true and a
            // second roll back swaps them again.
            File.Move(replaced, previous);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new UpdateException(UpdateError.CannotInstall, runningExecutable + " cannot be rolled back.", ex);
        }
    }
}
