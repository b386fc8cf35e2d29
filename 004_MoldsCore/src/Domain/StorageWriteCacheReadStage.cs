/*
 * Stages of a storage write-cache read, from identity validation to Complete, with a device-number
 * read before and after the property query.
 */
namespace Molds.Core.Domain;

public enum StorageWriteCacheReadStage
{
    ValidateIdentity = 0,
    Acquisition = 1,
    OpenDevice = 2,
    ReadDeviceNumberBefore = 3,
    QueryProperty = 4,
    ReadDeviceNumberAfter = 5,
    Complete = 6,
}
