using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TalneTra.Platform.Updates;

/// <summary>Update for the current program: checking, downloading, replacing, restarting.</summary>
public sealed class ProgramUpdater
{
	private readonly UpdateChecker _checker;
	private readonly UpdateInstaller _installer;
	private readonly InstalledProgram _installed;
	private readonly string? _runningExecutable;
	private readonly string _workFolder;

	/// <summary>
	/// runningExecutable may be null; CanUpdate is then false and Install throws.
	/// </summary>
	public ProgramUpdater(UpdateChecker checker, UpdateInstaller installer, InstalledProgram program,
		string? runningExecutable, string workFolder) =>
		(_checker, _installer, _installed, _runningExecutable, _workFolder) =
		(checker, installer, program, runningExecutable, workFolder);

	/// <summary>True when this running program was installed as a release.</summary>
	public bool CanUpdate => _installed.Flavour is not null && _runningExecutable is not null;

	/// <summary>The updater for this running program: what it is, where it lives, from where it is upgraded.</summary>
	public static ProgramUpdater ForThisProgram(string product, HttpClient http, string workFolder) => new(
		new UpdateChecker(http, TalneTraSite.Manifest, TalneTraSite.ReleaseKey),
		new UpdateInstaller(http),
		InstalledProgram.Current(product), Environment.ProcessPath, workFolder);

	/// <summary>The newer version, or null when there is nothing to update to (or it can not be updated).</summary>
	public Task<AvailableUpdate?> Check(CancellationToken cancellation = default) =>
		CanUpdate ? _checker.Check(_installed, cancellation) : Task.FromResult<AvailableUpdate?>(null);

	/// <summary>
	/// A published <paramref name="package"/> that is newer than the <paramref name="currentVersion"/> this
	/// program has, and its bytes; null when the package is up to date, or the program is
	/// not one that can be updated.
	/// </summary>
	public async Task<(DataPackage Package, byte[] Bytes)?> DownloadNewerData(
		string package, string currentVersion, CancellationToken cancellation = default)
	{
		// CheckData is only called when CanUpdate holds; otherwise newest is null and no request
		// is made, the same result as an up-to-date package.
		DataPackage? newest = CanUpdate ? await _checker.CheckData(package, currentVersion, cancellation) : null;
		if (newest is null)
			return null;
		// The bytes are downloaded only for a package the checker reported as newer.
		byte[] bytes = await _checker.DownloadData(newest, cancellation);
		return (newest, bytes);
	}

	/// <summary>Prepares and installs the update; returns the running program's path.</summary>
	public async Task<string> Install(AvailableUpdate update, IProgress<double>? progress = null,
		CancellationToken cancellation = default)
	{
		// Environment.ProcessPath can be null, so an updater built by ForThisProgram may have no
		// path to replace; this fails before anything is downloaded or staged.
		string running = _runningExecutable
			?? throw new InvalidOperationException("This program cannot replace itself.");
		// The staged file is given the running executable's own file name, so the installer can
		// put it in place under the same name.
		PreparedUpdate staged = await _installer.Prepare(update, _workFolder, Path.GetFileName(running), progress, cancellation);
		// Install runs only after Prepare has finished; a failed or cancelled download throws
		// before the running program is touched.
		UpdateInstaller.Install(staged, running);
		return running;
	}

	/// <summary>Starts this program again — meant right after <see cref="Install"/>.</summary>
	public static void Start(string executable) =>
		Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false });
}
