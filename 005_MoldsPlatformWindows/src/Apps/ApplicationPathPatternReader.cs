/*
 * Expands absolute path patterns, with environment variables resolved first, one segment at a
 * time, and matches `*`/`?` segments against directory listings. Any attribute read that reports a
 * reparse point throws. Attribute reads and listings come through injected delegates, so Expand,
 * IsDirectory/IsFile and the preview walk all reach the file system the same way. The preview runs
 * a bounded breadth-first walk below a normalized root. It re-expands each queued directory before
 * and after listing it and records read failures as issues instead of throwing. With an
 * observation callback, each branch also carries before/after records that must be equal.
 */
using System.IO.Enumeration;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Expands an application path pattern into existing paths below its absolute root. Links/reparse points are
/// rejected, and cancellation is polled between every read and every branch transition.
/// </summary>
internal sealed class ApplicationPathPatternReader
{
	/// <summary>
	/// Reads one path's attributes. ReadOptional treats FileNotFoundException and
	/// DirectoryNotFoundException as "absent", and every other exception propagates.
	/// </summary>
	private readonly Func<string, FileAttributes> _readAttributes;
	/// <summary>
	/// Lists one directory. The preview requires each returned entry to be fully qualified and
	/// directly inside the listed directory.
	/// </summary>
	private readonly Func<string, IEnumerable<string>> _enumerateEntries;
	private readonly Func<string, string> _expandPattern;

	public ApplicationPathPatternReader(Func<string, FileAttributes> readAttributes,
		Func<string, IEnumerable<string>> enumerateEntries, Func<string, string>? expandPattern = null)
	{
		_readAttributes = readAttributes;
		_enumerateEntries = enumerateEntries;
		// With the default expander, %VAR% tokens are resolved before the root checks in Expand.
		_expandPattern = expandPattern ?? Environment.ExpandEnvironmentVariables;
	}

	/// <summary>
	/// Concatenates the Expand results in pattern order and keeps duplicates across patterns. A
	/// pattern that throws aborts the whole call, so no partial list is returned.
	/// </summary>
	internal IReadOnlyList<string> ExpandAll(IEnumerable<string> patterns,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		List<string> paths = [];
		foreach (string pattern in patterns)
		{
			cancellationToken.ThrowIfCancellationRequested();
			paths.AddRange(Expand(pattern, cancellationToken));
		}
		cancellationToken.ThrowIfCancellationRequested();
		return paths;
	}

	/// <summary>
	/// Keeps a list of branches and narrows it per segment. For C:\A\*\b.exe the steps are: root
	/// C:\, then C:\A if it is a directory, then each directory in C:\A matching *, then each
	/// existing b.exe, which may be a file or a directory because it is last.
	/// </summary>
	internal IReadOnlyList<string> Expand(string pattern, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		string expandedPattern = _expandPattern(pattern);
		// For a drive-relative "C:Apps" the root is "C:", which IsPathFullyQualified rejects.
		string? root = Path.GetPathRoot(expandedPattern);
		if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(expandedPattern))
		{
			throw new InvalidDataException("An application path pattern has no absolute root.");
		}

		// The root is cut off before splitting, and RemoveEmptyEntries collapses doubled
		// separators, so "C:\A\\b" yields A and b.
		string[] segments = expandedPattern[root.Length..]
			.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
				StringSplitOptions.RemoveEmptyEntries);
		// Rejecting "." and ".." keeps every produced path below the branches actually walked.
		if (segments.Any(segment => segment is "." or ".."))
		{
			throw new InvalidDataException("An application path pattern contains an unqualified relative segment.");
		}

		// A missing root yields an empty result, while an existing root that is not a directory
		// throws in EnsureDirectory.
		FileAttributes? rootAttributes = ReadOptional(root);
		cancellationToken.ThrowIfCancellationRequested();
		if (!rootAttributes.HasValue)
		{
			return [];
		}
		EnsureDirectory(rootAttributes.Value);

		List<string> branches = [root];
		for (int index = 0; index < segments.Length; index++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			string segment = segments[index];
			bool isLast = index == segments.Length - 1;
			// Literal segments are probed directly without listing the branch.
			bool isPattern = segment.Contains('*') || segment.Contains('?');
			List<string> nextBranches = [];
			foreach (string branch in branches)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Every branch is re-read at each step, so one that vanished or became a file
				// since it was added throws IOException instead of being skipped.
				EnsureDirectory(ReadRequired(branch));
				cancellationToken.ThrowIfCancellationRequested();

				if (!isPattern)
				{
					string candidate = Path.Combine(branch, segment);
					FileAttributes? candidateAttributes = ReadOptional(candidate);
					cancellationToken.ThrowIfCancellationRequested();
					// A missing literal candidate is dropped silently. An intermediate one must be
					// a directory, but the last may be either.
					if (candidateAttributes.HasValue && (isLast || IsDirectory(candidateAttributes.Value)))
					{
						nextBranches.Add(candidate);
					}
					continue;
				}

				// Always classify the existing branch, including a final `*` node, before reporting whether
				// entries were matched.
				foreach (string entry in ReadCompleteBranch(branch, cancellationToken)
					.Where(entry => FileSystemName.MatchesSimpleExpression(segment.AsSpan(),
						Path.GetFileName(entry).AsSpan(), ignoreCase: true)))
				{
					cancellationToken.ThrowIfCancellationRequested();
					// ReadRequired is used here, so a matched entry that disappears between
					// listing and reading throws.
					FileAttributes entryAttributes = ReadRequired(entry);
					cancellationToken.ThrowIfCancellationRequested();
					if (isLast || IsDirectory(entryAttributes))
					{
						nextBranches.Add(entry);
					}
				}
			}
			// If no branch survives, the remaining segments loop over an empty list and the result
			// is empty.
			branches = nextBranches;
		}

		cancellationToken.ThrowIfCancellationRequested();
		return branches;
	}

	/// <summary>
	/// Buffers the whole listing before any matching, so matching never runs on a partial listing.
	/// The using block disposes the enumerator even when cancellation throws.
	/// </summary>
	private IReadOnlyList<string> ReadCompleteBranch(string directory, CancellationToken cancellationToken)
	{
		List<string> entries = [];
		using (IEnumerator<string> enumerator = _enumerateEntries(directory).GetEnumerator())
		{
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				bool hasEntry = enumerator.MoveNext();
				cancellationToken.ThrowIfCancellationRequested();
				if (!hasEntry)
				{
					break;
				}
				string entry = enumerator.Current;
				cancellationToken.ThrowIfCancellationRequested();
				entries.Add(entry);
			}
		}

		// The directory must still be a directory once its complete entry list has been read.
		cancellationToken.ThrowIfCancellationRequested();
		EnsureDirectory(ReadRequired(directory));
		cancellationToken.ThrowIfCancellationRequested();
		return entries;
	}

	/// <summary>
	/// Throws IOException if the path is missing and rejects reparse points, exactly like the
	/// expansion reads.
	/// </summary>
	internal bool IsDirectory(string selectedPath)
	{
		return IsDirectory(ReadRequired(selectedPath));
	}

	internal bool IsFile(string selectedPath)
	{
		// Anything not flagged as a directory counts as a file.
		return !IsDirectory(ReadRequired(selectedPath));
	}

	/// <summary>
	/// The reparse check runs before returning, so a link is an error rather than "absent".
	/// </summary>
	private FileAttributes? ReadOptional(string path)
	{
		try
		{
			FileAttributes attributes = _readAttributes(path);
			RejectReparsePoint(attributes);
			return attributes;
		}
		catch (FileNotFoundException)
		{
			return null;
		}
		catch (DirectoryNotFoundException)
		{
			return null;
		}
	}

	private FileAttributes ReadRequired(string path)
	{
		return ReadOptional(path)
			?? throw new IOException("An already selected application path disappeared during preparation. Selection is incomplete.");
	}

	private static bool IsDirectory(FileAttributes attributes) => (attributes & FileAttributes.Directory) != 0;

	private static void EnsureDirectory(FileAttributes attributes)
	{
		if (!IsDirectory(attributes))
		{
			throw new IOException("An application path branch changed type during preparation.");
		}
	}

	private static void RejectReparsePoint(FileAttributes attributes)
	{
		if ((attributes & FileAttributes.ReparsePoint) != 0)
		{
			throw new IOException("An application path contains a link/reparse point outside the qualified selection scope.");
		}
	}

	/// <summary>
	/// Requires no wildcard or '%', an absolute path and no dot segments, so the later Expand calls
	/// see a literal path.
	/// </summary>
	internal static string NormalizePreviewRoot(string selectedRoot)
	{
		if (string.IsNullOrWhiteSpace(selectedRoot) || selectedRoot.IndexOfAny(['*', '?', '%']) >= 0
			|| !Path.IsPathFullyQualified(selectedRoot)
			|| selectedRoot.Split(['\\', '/']).Any(part => part is "." or ".."))
		{
			throw new ArgumentException("A preview requires an explicit absolute directory.", nameof(selectedRoot));
		}
		// For example, "D:\Tools\" becomes "D:\Tools".
		string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedRoot));
		// For "D:\" both sides compare equal, so bare drive and share roots are refused while
		// "D:\Tools" passes.
		if (string.Equals(fullRoot, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(fullRoot)!),
			StringComparison.OrdinalIgnoreCase))
		{
			throw new ArgumentException("A drive/share root is not a bounded preview scope.", nameof(selectedRoot));
		}
		return fullRoot;
	}

	/// <summary>
	/// Enumerates and stats through the same calls as pattern expansion. The supplied root is first
	/// normalized as an explicit absolute no-wildcard scope; paths are reported only relative to it.
	/// </summary>
	internal ApplicationDirectoryPreview PreviewDirectory(string selectedRoot, string filePattern,
		ApplicationDirectoryPreviewLimits limits, CancellationToken cancellationToken = default)
	{
		return PreviewDirectoryCore(selectedRoot, filePattern, limits, null, cancellationToken);
	}

	internal ApplicationDirectoryPreview PreviewDirectoryWithIdentity(string selectedRoot, string filePattern,
		ApplicationDirectoryPreviewLimits limits,
		Func<string, CancellationToken, ApplicationDirectoryFileBinding> observeDirectory,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(observeDirectory);
		return PreviewDirectoryCore(selectedRoot, filePattern, limits, observeDirectory, cancellationToken);
	}

	private ApplicationDirectoryPreview PreviewDirectoryCore(string selectedRoot, string filePattern,
		ApplicationDirectoryPreviewLimits limits,
		Func<string, CancellationToken, ApplicationDirectoryFileBinding>? observeDirectory,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(limits);
		// MaxDepth 0 lists only the root and reports each subdirectory there as DepthLimit.
		if (limits.MaxEntries is < 1 or > 100_000
			|| limits.MaxDirectories is < 1 or > 4096
			|| limits.MaxDepth is < 0 or > 32)
		{
			throw new ArgumentOutOfRangeException(nameof(limits));
		}
		// Must be a single file name: no separators, no drive colon and no dot names.
		if (string.IsNullOrWhiteSpace(filePattern) || filePattern.IndexOfAny(['\\', '/', ':']) >= 0
			|| filePattern is "." or "..")
		{
			throw new ArgumentException("A preview requires one filename pattern.", nameof(filePattern));
		}

		string root = NormalizePreviewRoot(selectedRoot);
		cancellationToken.ThrowIfCancellationRequested();
		List<ApplicationDirectoryPreviewEntry> matches = [];
		List<ApplicationDirectoryPreviewIssue> issues = [];
		List<ApplicationDirectoryPreviewBranch> branches = [];
		int entryCount = 0;
		int directoryCount = 0;
		try
		{
			// On a literal root, Expand returns either nothing (the root is missing) or the root
			// itself.
			IReadOnlyList<string> roots = Expand(root, cancellationToken);
			if (roots.Count == 0)
			{
				return new ApplicationDirectoryPreview(IsComplete: true, RootAbsent: true, 0, 0,
					[], []);
			}
			// A root that is a file is reported as a preview issue rather than thrown.
			EnsureDirectory(ReadRequired(root));
		}
		catch (Exception exception) when (IsPreviewReadError(exception))
		{
			// The issue path "." denotes the root, and IsComplete is false.
			return new ApplicationDirectoryPreview(false, false, 0, 0, [],
				[new ApplicationDirectoryPreviewIssue(".", exception.GetType().Name)]);
		}

		cancellationToken.ThrowIfCancellationRequested();
		Queue<(string Path, int Depth)> directories = new();
		// Case-insensitive set of full paths already handled. It stops the same child from being
		// processed twice.
		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { root };
		directories.Enqueue((root, 0));
		bool exhausted = false;
		// Breadth-first walk. `exhausted`, set by the entry limit, ends the whole walk and not
		// just the branch.
		while (directories.Count > 0 && !exhausted)
		{
			cancellationToken.ThrowIfCancellationRequested();
			(string directory, int depth) = directories.Dequeue();
			string displayPath = Path.GetRelativePath(root, directory);
			// Checked at dequeue time, so the remaining queued directories are dropped under one
			// issue.
			if (directoryCount >= limits.MaxDirectories)
			{
				issues.Add(new ApplicationDirectoryPreviewIssue(displayPath, "DirectoryLimit"));
				break;
			}

			// Classify only after the complete candidate set for its branch is available. If iteration throws,
			// no partial subset from that branch is emitted.
			List<ApplicationDirectoryPreviewEntry> branchMatches = [];
			List<string> branchChildDirectories = [];
			List<ApplicationDirectoryPreviewEntry> branchBoundaryEntries = [];
			try
			{
				IReadOnlyList<string> expandedBranch = Expand(directory, cancellationToken);
				// Re-validate the queued branch before enumerating it.
				if (expandedBranch.Count != 1)
				{
					throw new IOException("A queued directory disappeared.");
				}
				EnsureDirectory(ReadRequired(directory));
				cancellationToken.ThrowIfCancellationRequested();
				// The observation is taken after revalidation and before listing, and is validated
				// immediately.
				ApplicationDirectoryFileBinding? directoryBefore = observeDirectory?.Invoke(directory,
					cancellationToken);
				if (observeDirectory is not null)
				{
					(directoryBefore ?? throw new InvalidDataException("Directory observation is missing.")).Validate(directory);
				}
				cancellationToken.ThrowIfCancellationRequested();
				// Counted before listing, so a branch that fails mid-listing still uses up the
				// directory budget.
				directoryCount++;
				using (IEnumerator<string> enumerator = _enumerateEntries(directory).GetEnumerator())
				{
					while (true)
					{
						cancellationToken.ThrowIfCancellationRequested();
						bool hasCandidate = enumerator.MoveNext();
						cancellationToken.ThrowIfCancellationRequested();
						if (!hasCandidate)
						{
							break;
						}
						// The limit is tested only when another candidate exists. With MaxEntries
						// 3, a listing of exactly 3 entries raises no issue, but a fourth raises
						// EntryLimit.
						if (entryCount >= limits.MaxEntries)
						{
							issues.Add(new ApplicationDirectoryPreviewIssue(displayPath, "EntryLimit"));
							exhausted = true;
							break;
						}
						string candidate = enumerator.Current;
						cancellationToken.ThrowIfCancellationRequested();
						// Counts duplicates, failed reads and entries of branches later discarded.
						entryCount++;
						string fullPath = Path.GetFullPath(candidate);
						// An entry that is not fully qualified, not a direct child, or has dot
						// segments fails the whole branch as an InvalidDataException issue.
						if (!Path.IsPathFullyQualified(candidate)
							|| !string.Equals(Path.GetDirectoryName(fullPath), directory, StringComparison.OrdinalIgnoreCase)
							|| candidate.Split(['\\', '/']).Any(part => part is "." or ".."))
						{
							throw new InvalidDataException("A preview entry is outside its enumerated branch.");
						}
						string relative = Path.GetRelativePath(root, fullPath);
						if (!seen.Add(fullPath))
						{
							// A path already seen is reported as a duplicate and not processed again.
							issues.Add(new ApplicationDirectoryPreviewIssue(relative, "DuplicateEntry"));
							continue;
						}
						try
						{
							// A read failure here becomes an issue for this entry only, and the
							// listing continues.
							FileAttributes attributes = ReadRequired(fullPath);
							cancellationToken.ThrowIfCancellationRequested();
							if (observeDirectory is not null)
							{
								// Boundary evidence covers every child of the selected directory, not
								// only filenames that match the file filter.
								branchBoundaryEntries.Add(new ApplicationDirectoryPreviewEntry(relative, attributes));
							}
							if (IsDirectory(attributes))
							{
								// The root is depth 0, so a directory found at depth MaxDepth is
								// reported rather than queued.
								if (depth >= limits.MaxDepth)
								{
									issues.Add(new ApplicationDirectoryPreviewIssue(relative, "DepthLimit"));
								}
								else
								{
									branchChildDirectories.Add(fullPath);
								}
							}
							else if (FileSystemName.MatchesSimpleExpression(filePattern.AsSpan(),
								Path.GetFileName(fullPath).AsSpan(), ignoreCase: true))
							{
								// Files match case-insensitively with simple wildcard rules, and
								// directories are never added as matches.
								branchMatches.Add(new ApplicationDirectoryPreviewEntry(relative, attributes));
							}
						}
						catch (Exception exception) when (IsPreviewReadError(exception))
						{
							issues.Add(new ApplicationDirectoryPreviewIssue(relative, exception.GetType().Name));
						}
					}
				}
				cancellationToken.ThrowIfCancellationRequested();
				// Re-checks after listing that the directory still exists as the same single
				// directory.
				IReadOnlyList<string> closingBranch = Expand(directory, cancellationToken);
				if (closingBranch.Count != 1)
				{
					throw new IOException("The enumerated directory disappeared.");
				}
				EnsureDirectory(ReadRequired(directory));
				cancellationToken.ThrowIfCancellationRequested();
				ApplicationDirectoryFileBinding? directoryAfter = observeDirectory?.Invoke(directory, cancellationToken);
				if (observeDirectory is not null)
				{
					(directoryAfter ?? throw new InvalidDataException("Directory observation is missing.")).Validate(directory);
					// Records are compared by value, and any difference discards the branch.
					if (directoryBefore != directoryAfter)
					{
						throw new InvalidDataException("Directory identity or metadata changed across enumeration.");
					}
				}
				cancellationToken.ThrowIfCancellationRequested();
				if (observeDirectory is not null)
				{
					branches.Add(new ApplicationDirectoryPreviewBranch(displayPath,
						Array.AsReadOnly(branchBoundaryEntries.ToArray()), directoryBefore, directoryAfter));
				}
				// Matches and children are committed only after all closing checks. A failed
				// branch contributes none, though its counts and per-entry issues remain.
				matches.AddRange(branchMatches);
				foreach (string child in branchChildDirectories)
				{
					directories.Enqueue((child, depth + 1));
				}
			}
			catch (Exception exception) when (IsPreviewReadError(exception))
			{
				// Records a branch-level failure under its relative path and continues with the
				// next queued directory.
				issues.Add(new ApplicationDirectoryPreviewIssue(displayPath, exception.GetType().Name));
			}
		}

		cancellationToken.ThrowIfCancellationRequested();
		// Any issue, including duplicates and limits, makes IsComplete false.
		return new ApplicationDirectoryPreview(issues.Count == 0, false, entryCount, directoryCount,
			matches.ToArray(), issues.ToArray())
		{
			Branches = Array.AsReadOnly(branches.ToArray())
		};
	}

	/// <summary>
	/// ArgumentException is included, so malformed path strings become issues.
	/// OperationCanceledException is not listed and propagates.
	/// </summary>
	private static bool IsPreviewReadError(Exception exception) => exception is IOException or
		InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException
		or ArgumentException;
}
