namespace Molds.Platform.Windows.Apps;

/// <summary>
/// FILE_INFO_BY_HANDLE_CLASS values of GetFileInformationByHandleEx that the acquired reads
/// record in their query steps.
/// </summary>
internal enum FileInfoByHandleClass
{
    FileStreamInfo = 7,
}
