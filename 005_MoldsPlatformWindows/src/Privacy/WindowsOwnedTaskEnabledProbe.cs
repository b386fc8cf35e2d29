/*
 * Builds the plan for a per-probe Windows scheduled task and records what was later seen of it. A
 * plan takes a GUID and derives the task name and a root-level path from it. It also hashes the
 * context and the executable path, and renders Task Scheduler XML that runs the executable under
 * the given account SID at least privilege. RequireCreatedSelection passes only after
 * AcknowledgeCreation and before CloseSelection. A frame wraps a read-back task state with hashes
 * of its XML, and the two records hold delete and absence results.
 */
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Privacy;

internal sealed record OwnedTaskEnabledProbeExecutionContext(
    string AccountSid,
    string MachineNameSha256,
    string OperatingSystemVersion,
    string ProcessArchitecture,
    bool Is64BitProcess);

internal sealed class OwnedTaskEnabledProbePlan
{
    /// <summary>
    /// Set once, by AcknowledgeCreation and CloseSelection respectively; nothing in the class
    /// clears them.
    /// </summary>
    private bool _created;
    private bool _closed;

    internal OwnedTaskEnabledProbePlan(Guid id, string executablePath, OwnedTaskEnabledProbeExecutionContext actor)
    {
        ProbeId = id;
        // Format "N" gives 32 hex digits with no hyphens, so the name is the prefix plus those
        // digits and the path places it directly under the root folder.
        TaskName = "MOLDS.TaskEnabledProbe." + id.ToString("N");
        TaskPath = "\\" + TaskName;
        ExecutablePath = executablePath;
        AccountSid = actor.AccountSid;
        ContextSha256 = WindowsOwnedTaskEnabledProbe.ContextFingerprint(actor);
        BinaryPathSha256 = Hash(executablePath);
        RegistrationXml = CreateXml();
    }

    public Guid ProbeId { get; }
    public string TaskName { get; }
    public string TaskPath { get; }
    public string ContextSha256 { get; }
    public string BinaryPathSha256 { get; }
    internal string SurfaceId => "owned.task-enabled." + ProbeId.ToString("N");
    internal string ExecutablePath { get; }
    internal string AccountSid { get; }
    internal string RegistrationXml { get; }

    internal void AcknowledgeCreation() => _created = true;

    internal void CloseSelection() => _closed = true;

    internal void RequireCreatedSelection()
    {
        // Rechecks the name and path against ProbeId as well as the flags; an empty GUID fails
        // even after acknowledgement.
        if (!_created ||
            _closed ||
            ProbeId == Guid.Empty ||
            TaskName != "MOLDS.TaskEnabledProbe." + ProbeId.ToString("N") ||
            TaskPath != "\\" + TaskName)
        {
            throw new InvalidDataException("Only the live plan whose exclusive own-task creation completed may select this probe.");
        }
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private string CreateXml()
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // The task has an empty Triggers element and AllowStartOnDemand false, a one-minute time
        // limit and IgnoreNew for overlapping runs; the Actions Context names the Principal id.
        return new XDocument(new XElement(ns + "Task", new XAttribute("version", "1.2"),
            new XElement(ns + "RegistrationInfo", new XElement(ns + "Description", "MOLDS own-task Enabled probe " + ProbeId.ToString("N")), new XElement(ns + "URI", TaskPath)),
            new XElement(ns + "Triggers"),
            new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "MoldsOwnTaskProbe"), new XElement(ns + "UserId", AccountSid), new XElement(ns + "LogonType", "InteractiveToken"), new XElement(ns + "RunLevel", "LeastPrivilege"))),
            new XElement(ns + "Settings", new XElement(ns + "MultipleInstancesPolicy", "IgnoreNew"), new XElement(ns + "AllowStartOnDemand", "false"), new XElement(ns + "Enabled", "true"), new XElement(ns + "ExecutionTimeLimit", "PT1M")),
            new XElement(ns + "Actions", new XAttribute("Context", "MoldsOwnTaskProbe"), new XElement(ns + "Exec", new XElement(ns + "Command", ExecutablePath)))
        )).ToString(SaveOptions.DisableFormatting);
    }
}

internal sealed class OwnedTaskEnabledProbeFrame
{
    internal OwnedTaskEnabledProbeFrame(CompatibilityTelemetryTaskState state, string context)
    {
        State = state;
        TaskPath = state.TaskPath;
        // Throws when the state carries no Enabled value, so a frame always holds a definite
        // boolean.
        Enabled = state.Enabled ?? throw new InvalidDataException("The own-task Enabled scalar is missing.");
        ContextSha256 = context;
        XmlSha256 = OwnedTaskEnabledProbePlan.Hash(state.RegistrationXml);
        // XmlSha256 hashes the raw registration text, while this hashes the Xml of the definition
        // that CompatibilityTelemetryTaskDefinition.Read returns for it.
        DefinitionSha256 = OwnedTaskEnabledProbePlan.Hash(CompatibilityTelemetryTaskDefinition.Read(state.RegistrationXml).Xml);
    }

    public string TaskPath { get; }
    public bool Enabled { get; }
    public string XmlSha256 { get; }
    public string DefinitionSha256 { get; }
    public string ContextSha256 { get; }
    internal CompatibilityTelemetryTaskState State { get; }
}

internal sealed record OwnedTaskEnabledProbeDeleteObservation(
    bool Attempted,
    bool Acknowledged,
    int? ErrorCode,
    string? Rejection = null);

internal sealed record OwnedTaskEnabledProbeAbsenceObservation(
    bool Absent,
    int? ErrorCode,
    string? Failure = null);
