using System.Text;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Security;

namespace Molds.Tests.Platform;

/// <summary>
/// The native write boundaries of the application recipes: a preference file and a service start
/// type are changed only from the exact original that was acquired, and the outcome is read back.
/// </summary>
public sealed class AppsTransportTests
{
    /// <summary>
    /// In-memory preference file session. Its reported size and write time follow Content, so both
    /// writes and outside edits show up in what ReadInformation returns.
    /// </summary>
    private sealed class MemoryFile(byte[] content) : IApplicationPreferenceFileSession
    {
        /// <summary>
        /// A public field, so a test can swap the bytes after acquisition to simulate an edit made
        /// elsewhere.
        /// </summary>
        public byte[] Content = content;
        public bool RefuseWrites;
        public int Writes;
        public bool Disposed;
        /// <summary>
        /// Advances by one per accepted write, so information read after a write never equals what
        /// was acquired before it.
        /// </summary>
        private long _writeTime = 100;

        private static WindowsTrustInformationStep Step(int informationClass) =>
            new(informationClass, 0, null, null!, true, 1, 2);

        /// <summary>
        /// Identity and the information steps are fixed. Only the length (taken from Content) and
        /// the write time vary between reads.
        /// </summary>
        public WindowsTrustFileInformationRead ReadInformation(CancellationToken token) => new(
            new WindowsTrustFileIdentity(1, 2, 3),
            new WindowsTrustStandardInformation(4096, Content.Length, 1, 0, 0),
            new WindowsTrustBasicInformation(10, 0, _writeTime, _writeTime, 0x20),
            [Step(18), Step(1), Step(0)], null, null, false, 1, 2);

        /// <summary>
        /// Slicing past the end throws, so a request for more bytes than the file holds fails here.
        /// </summary>
        public byte[] ReadExactBytes(int length) => Content[..length];

        public void WriteContent(ReadOnlySpan<byte> content)
        {
            // A refused write throws before any byte or counter changes.
            if (RefuseWrites) throw new IOException("The file is locked.");
            // Writes in place from offset zero without truncating. The buffer keeps the longer of
            // old and new, so a shorter replacement leaves the old tail until SetLength cuts it.
            // For example, the 34-byte Replacement over the 35-byte Original keeps the final
            // newline until SetLength(34).
            var buffer = new byte[Math.Max(Content.Length, content.Length)];
            Content.CopyTo(buffer, 0);
            content.CopyTo(buffer);
            (Content, _writeTime, Writes) = (buffer, _writeTime + 1, Writes + 1);
        }

        /// <summary>
        /// Array.Resize truncates, or pads with zeros.
        /// </summary>
        public void SetLength(int length) => Array.Resize(ref Content, length);

        public void FlushToDisk() { }

        /// <summary>
        /// Recorded so tests can check that the session is closed after Run.
        /// </summary>
        public void Dispose() => Disposed = true;
    }

    private static readonly byte[] Original = Encoding.UTF8.GetBytes("[General]\r\nEnableAutoUpdates=true\r\n");
    /// <summary>
    /// One byte shorter than Original (34 against 35 bytes) and without the trailing line break, so
    /// the test passes only if the file is truncated.
    /// </summary>
    private static readonly byte[] Replacement = Encoding.UTF8.GetBytes("[General]\r\nEnableAutoUpdates=false");

    [Fact]
    public void A_preference_is_written_from_its_acquired_original_and_read_back()
    {
        var file = new MemoryFile(Original.ToArray());
        // Acquired before Run. This is the baseline the file must still match when the write
        // begins.
        var expected = ApplicationPreferenceFileUpdate.Require(file.ReadInformation(CancellationToken.None));
        var notices = 0;

        var result = ApplicationPreferenceFileUpdate.Run(expected, Original, Replacement, () => file, () => notices++, CancellationToken.None);

        Assert.Equal(ApplicationPreferenceFileOutcome.WrittenAndObserved, result.Outcome);
        Assert.Equal(Replacement, file.Content);
        // Exactly one notice for one successful write.
        Assert.Equal(1, notices);
        Assert.True(file.Disposed);
    }

    [Fact]
    public void A_preference_changed_since_acquisition_or_refusing_the_write_never_reports_success()
    {
        var changed = new MemoryFile(Original.ToArray());
        var expected = ApplicationPreferenceFileUpdate.Require(changed.ReadInformation(CancellationToken.None));
        // "maybe" makes the content 36 bytes, so both the reported length and the bytes differ
        // from what was acquired.
        changed.Content = Encoding.UTF8.GetBytes("[General]\r\nEnableAutoUpdates=maybe\r\n");
        var notices = 0;

        var mismatch = ApplicationPreferenceFileUpdate.Run(expected, Original, Replacement, () => changed, () => notices++, CancellationToken.None);

        Assert.Equal(ApplicationPreferenceFileOutcome.OriginalMismatch, mismatch.Outcome);
        // A mismatch stops before any write and before the notice.
        Assert.Equal((0, 0), (notices, changed.Writes));

        // This fresh file still matches the acquisition from `changed`: same identity, same write
        // time and the same 35-byte length.
        var locked = new MemoryFile(Original.ToArray()) { RefuseWrites = true };
        var refused = ApplicationPreferenceFileUpdate.Run(expected, Original, Replacement, () => locked, () => { }, CancellationToken.None);

        // A refused write is never success. It is incomplete, with its single failure attributed
        // to the WriteContent stage, and the original bytes stay in place.
        Assert.Equal(ApplicationPreferenceFileOutcome.IncompleteAfterEntry, refused.Outcome);
        Assert.Equal("WriteContent", Assert.Single(refused.Failures).Stage);
        Assert.Equal(Original, locked.Content);
    }

    /// <summary>
    /// Service session whose configuration changes only on an accepted write. Every call is
    /// counted, accepted or not.
    /// </summary>
    private sealed class FakeService(uint startType, bool acceptWrite) : IServiceStartTypeSession
    {
        /// <summary>
        /// Only StartType varies between rows. The other two scalars equal the expected
        /// configuration the test passes.
        /// </summary>
        public ServiceConfigurationScalars Configuration = new(0x10, startType, 1);
        public int Writes;

        public ServiceConfigurationAcquisition ReadConfiguration() =>
            new(ServiceConfigurationReadStage.Complete, Configuration, null);

        public ServiceStartTypeWriteResult ChangeStartType(uint requested)
        {
            Writes++;
            if (!acceptWrite) return new(false, 5);
            Configuration = Configuration with { StartType = requested };
            return new(true, null);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Rows: a matching start type is changed to 4 with one write. A different current type is a
    /// mismatch with no write. A type already at the request is left alone. A refused write counts
    /// as attempted and leaves the type at 2.
    /// </summary>
    [Theory]
    [InlineData(2u, 2u, true, "AppliedScalarReadback", 1, 4u)]
    [InlineData(3u, 2u, true, "OriginalMismatch", 0, 3u)]
    [InlineData(4u, 4u, true, "AlreadyRequested", 0, 4u)]
    [InlineData(2u, 2u, false, "IncompleteAfterEntry", 1, 2u)]
    public void A_start_type_changes_only_from_the_expected_configuration(
        uint current, uint expected, bool acceptWrite, string outcome, int writes, uint after)
    {
        var service = new FakeService(current, acceptWrite);

        // The factory ignores the service name and always returns the fake.
        var observation = WindowsServiceStartTypeTransport.Change(
            "TestUpdater", new ServiceConfigurationScalars(0x10, expected, 1), 4u, _ => service, CancellationToken.None);

        Assert.Equal(Enum.Parse<ServiceStartTypeChangeOutcome>(outcome), observation.Outcome);
        Assert.Equal((writes, after), (service.Writes, service.Configuration.StartType));
    }
}
