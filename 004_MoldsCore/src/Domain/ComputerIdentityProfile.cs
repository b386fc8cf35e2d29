using System;

namespace Molds.Core.Domain;
/// <summary>
/// Describes the broad platform identity and host-only account context that guides project selection.
/// </summary>
/// <param name="Manufacturer">System or board manufacturer reported by the platform.</param>
/// <param name="Model">Model reported by the platform.</param>
/// <param name="ChassisType">Chassis classification reported by the platform.</param>
/// <param name="IsPortable">Whether the platform is known to be portable, when evidence exists.</param>
/// <param name="AccountType">High-level non-identifying account class for host personalization.</param>
public sealed record ComputerIdentityProfile(
	string? Manufacturer,
	string? Model,
	string? ChassisType,
	bool? IsPortable,
	string? AccountType)
{
	/// <summary>
	/// Gets the product family, when one is known.
	/// </summary>
	public string? SystemFamily { get; init; }
}

/// <summary>
/// Describes the processor and cache facts used to size and schedule local hardware work.
/// </summary>
/// <param name="Manufacturer">Processor manufacturer, when one is reported.</param>
/// <param name="PhysicalCoreCount">Physical core count, when reported.</param>
/// <param name="LogicalProcessorCount">Logical processor count.</param>
/// <param name="MaximumClockMegahertz">Maximum processor clock, when reported.</param>
public sealed record ProcessorTopologyProfile(
	string? Manufacturer,
	int? PhysicalCoreCount,
	int LogicalProcessorCount,
	uint? MaximumClockMegahertz)
{
	/// <summary>
	/// Gets the reported performance-core count on hybrid processors.
	/// </summary>
	public int? PerformanceCoreCount { get; init; }

	/// <summary>
	/// Gets the reported efficiency-core count on hybrid processors.
	/// </summary>
	public int? EfficiencyCoreCount { get; init; }

	/// <summary>
	/// Indicates whether the hybrid core classes were read.
	/// </summary>
	public bool CoreClassesRead { get; init; }

	/// <summary>
	/// Gets the L2 cache size in kibibytes.
	/// </summary>
	public uint? L2CacheKilobytes { get; init; }

	/// <summary>
	/// Gets the L3 cache size in kibibytes.
	/// </summary>
	public uint? L3CacheKilobytes { get; init; }
}

/// <summary>
/// Describes non-identifying firmware metadata without treating it as install authorization.
/// </summary>
/// <param name="MotherboardManufacturer">Baseboard manufacturer string, when present.</param>
/// <param name="MotherboardProduct">Baseboard product string, when present.</param>
/// <param name="MotherboardVersion">Baseboard version string, when present.</param>
/// <param name="BiosManufacturer">BIOS manufacturer, when present.</param>
/// <param name="BiosVersion">BIOS version string, when present.</param>
/// <param name="BiosReleaseDate">BIOS release date, when known.</param>
public sealed record FirmwareProfile(
	string? MotherboardManufacturer,
	string? MotherboardProduct,
	string? MotherboardVersion,
	string? BiosManufacturer,
	string? BiosVersion,
	DateTimeOffset? BiosReleaseDate)
{
	/// <summary>
	/// Gets the firmware boot mode.
	/// </summary>
	public string? BootMode { get; init; }
}

/// <summary>
/// Describes coarse power evidence used only to shape developer scheduling guidance.
/// </summary>
/// <param name="HasBattery">Whether battery hardware was observed.</param>
/// <param name="IsOnExternalPower">Whether external power is connected.</param>
/// <param name="BatteryPercent">Battery percentage, when reported by the platform.</param>
public sealed record PowerSourceProfile(bool HasBattery, bool IsOnExternalPower, int? BatteryPercent);
