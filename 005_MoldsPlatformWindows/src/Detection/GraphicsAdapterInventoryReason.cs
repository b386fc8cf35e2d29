/*
 * Enumerates reason codes for building a graphics adapter inventory from two sources. FastRegistry
 * codes cover the registry pass. Detailed codes cover the provider pass and checks on each of its
 * records. The remaining codes cover combining the two sources: duplicate adjudication,
 * contradictory identity, an NVIDIA conflict between them, and whether detailed evidence was
 * applied.
 */
using System.Management;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Detection
{
    internal enum GraphicsAdapterInventoryReason
    {
        /// <summary>
        /// Members from here down to DetailedRecordIdentityMissing each start with the name of the
        /// source they describe.
        /// </summary>
        FastRegistryEnumerated,
        FastRegistryMissing,
        FastRegistryDetectionError,
        FastRegistryPartial,
        FastRegistryCountMismatch,
        DetailedProviderComplete,
        DetailedProviderMissing,
        DetailedProviderIncomplete,
        DetailedProviderAmbiguous,
        DetailedProviderDetectionError,
        DetailedStatusMissing,
        DetailedStatusMalformed,
        DetailedRawCountMissing,
        DetailedRawCountInvalid,
        DetailedPayloadMissing,
        DetailedRawCountMismatch,
        DetailedNullRecord,
        DetailedRecordNameMissing,
        DetailedRecordIdentityMissing,
        ExactDuplicatesAdjudicated,
        ContradictoryIdentity,
        FastDetailedNvidiaConflict,
        DetailedEvidenceApplied,
        DetailedEvidenceUnavailable
    }
}
