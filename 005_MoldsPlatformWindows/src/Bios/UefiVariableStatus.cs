/*
 * Gives five outcomes for a UEFI variable check, including AccessDenied and NotUefi.
 */
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Bios;

public enum UefiVariableStatus { Present, Absent, AccessDenied, NotUefi, Unknown }
