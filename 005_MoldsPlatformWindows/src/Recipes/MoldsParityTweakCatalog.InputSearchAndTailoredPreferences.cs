/*
 * Builds the catalog's Registry tweaks for input collection, search box, power throttling,
 * Settings online tips and tailored experiences. Current-user entries become a
 * CurrentUserRegistryPreferenceTweak over a CurrentUserRegistryPreferenceGroupStore, alongside a
 * MoldsRegistryBundleTweak built from the same key, value and DWORD triples. That bundle tweak is
 * reached only through two backup lambdas, which read legacy backups and recover their original
 * values. Power throttling and Settings tips return a MoldsRegistryBundleTweak over one
 * local-machine value, with optional injected I/O. Replacement seams must be supplied together or
 * not at all, and two helpers convert local-machine preference state to and from bundle state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;
namespace Molds.Platform.Windows.Recipes;

internal static partial class MoldsParityTweakCatalog
{
    /// <summary>
    /// Pairs a delegate that captures a bundle state with one that writes such a state back, so the
    /// two travel as one value.
    /// </summary>
    internal sealed record LegacyWriterIo(Func<MoldsRegistryBundleState> Capture,Action<MoldsRegistryBundleState> Restore);
    /// <summary>
    /// Sets the typing-insights targets through the shared input path; the classification sets
    /// Privacy, Experimental and VersionSensitive, and the decision is Advanced.
    /// </summary>
    private static ITweak CreateTypingInsights(CurrentUserRegistryPreferenceGroupStore store)=> CreateInputPreference(M(TypingInsightsId,"Disable Typing Insights","Sets the current-user typing-insights preference to off; collection behavior is not verified.",false)with{Classification=TweakClassification.Privacy|(TweakClassification.Experimental | TweakClassification.VersionSensitive),Decision=ProductDecision.Advanced,Evidence=new[]{"Historical reference Test14/14B observed InsightsEnabled=0 and an OFF deletion, not exact-original recovery.","Microsoft's historical typing-insights feature displays software-keyboard statistics; its documentation does not establish this Registry binding or a collection boundary. https://learn.microsoft.com/windows-insider/archive/new-in-rs5#typing-insights","The requested preference does not verify effective collection, current consumer eligibility or performance benefit."}},store,TypingInsightsTargets());
	/// <summary>
	/// Same shape as typing insights, but the evidence covers several inking and typing values, all
	/// read from InkCollectionTargets().
	/// </summary>
	private static ITweak CreateInkCollection(CurrentUserRegistryPreferenceGroupStore store)=> CreateInputPreference(M(InkCollectionId,"Disable Handwriting & Ink Collection","Sets selected inking and typing collection preferences to off; effective behavior depends on Windows.",false)with{Classification=TweakClassification.Privacy|(TweakClassification.Experimental | TweakClassification.VersionSensitive),Decision=ProductDecision.Advanced,Evidence=new[]{"Microsoft publishes the two current-user RestrictImplicit collection DWORD requests in Enterprise/Server guidance. https://learn.microsoft.com/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#1821-inking--typing","AcceptedPrivacyPolicy=0 is published for a loaded Default-profile hive in VDI guidance, not as a qualified current-user consumer contract. https://learn.microsoft.com/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration","Historical reference Test16/16B observed these three values and OFF deletion. Registry restoration does not prove recovery of personalized words or other derived data."}},store,InkCollectionTargets());
	private static ITweak CreateContactHarvesting(CurrentUserRegistryPreferenceGroupStore store)=> CreateInputPreference(M(ContactHarvestingId,"Disable Contact Harvesting","Sets the current-user contact-harvesting preference to off; effective behavior is not verified.",false)with{Classification=TweakClassification.Privacy|(TweakClassification.Experimental | TweakClassification.VersionSensitive),Decision=ProductDecision.Advanced,Evidence=new[]{"Microsoft publishes HarvestContacts=0 for a loaded Default-profile hive in VDI guidance. https://learn.microsoft.com/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration","Historical reference Test17/17B observed this request and OFF deletion, not exact-original recovery.","This current-user preference does not verify contact harvesting, policy precedence or restoration of previously trained personalization data."}},store,ContactHarvestingTargets());
	/// <summary>
	/// Each target's key path, value name and desired DWORD is copied into a CU entry, so the
	/// legacy bundle describes exactly the values the store manages. The bundle is never returned;
	/// it is reached only through the two backup lambdas. The three messages are passed in a fixed
	/// order: values match their requests, at least one differs, and values were requested.
	/// </summary>
	private static ITweak CreateInputPreference(TweakMetadata metadata,CurrentUserRegistryPreferenceGroupStore store,IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> targets){ var legacy=new MoldsRegistryBundleTweak(metadata,targets.Select(target=>CU(target.KeyPath,target.ValueName,target.DesiredDword)).ToArray(),null,false,null);return new CurrentUserRegistryPreferenceTweak(metadata,store,"The selected input preferences match their stored requests; effective behavior is not verified.","At least one selected input preference differs from its stored request; effective behavior is not verified.","The selected input preferences were requested; configuration verification is required.",null,null,null,backup=>legacy.ReadLegacyBackup(backup),null,backup=>legacy.CurrentUserLegacyOriginal(backup)); }
	/// <summary>
	/// Writes one local-machine value, PowerThrottlingOff = 1; io is forwarded unchanged, so a null
	/// io reaches the bundle tweak as null.
	/// </summary>
	internal static MoldsRegistryBundleTweak PowerThrottling(MoldsRegistryBundleIo? io = null) => new(M("molds.power.disable-power-throttling", "Disable Power Throttling", "Sets the global Power Throttling policy to Off. Background power use and heat can increase.", false) with
	{
		Decision = ProductDecision.Advanced,
		Classification = TweakClassification.VersionSensitive | (TweakClassification.Experimental | TweakClassification.VersionSensitive),
		Evidence = ["Microsoft documents the global PowerThrottlingTurnOff policy and PowerThrottlingOff Registry mapping.", "A stored policy value does not verify process/thread QoS or measured performance benefit.", "Background power use and thermal headroom depend on Windows, hardware and workload."]
	}, [LM(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1)], null, true, io);
	/// <summary>
	/// Selects the File Explorer suggestions policy variant; every seam is forwarded, so the
	/// all-or-nothing rule in SearchPreference applies here too.
	/// </summary>
	internal static ITweak SearchBoxSuggestions(Func<CurrentUserRegistryPreferenceState>? capture=null,Action<string,string,RegistryValueSnapshot>? writeValue=null,Action<string>? removeEmptyKey=null,Func<CurrentUserRegistryPreferenceContext>? readContext=null,Func<string>? qualificationReason=null) => SearchPreference(false,capture,writeValue,removeEmptyKey,readContext,qualificationReason);
	/// <summary>
	/// Selects the per-user dynamic search box variant, with the same seam rules as
	/// SearchBoxSuggestions.
	/// </summary>
	internal static ITweak DynamicSearchBox(Func<CurrentUserRegistryPreferenceState>? capture=null,Action<string,string,RegistryValueSnapshot>? writeValue=null,Action<string>? removeEmptyKey=null,Func<CurrentUserRegistryPreferenceContext>? readContext=null,Func<string>? qualificationReason=null) => SearchPreference(true,capture,writeValue,removeEmptyKey,readContext,qualificationReason);
	/// <summary>
	/// One builder serves both search tweaks; dynamicSearch chooses the key, value, desired DWORD,
	/// metadata, evidence and default qualification text.
	/// </summary>
	private static ITweak SearchPreference(bool dynamicSearch,Func<CurrentUserRegistryPreferenceState>? capture,Action<string,string,RegistryValueSnapshot>? writeValue,Action<string>? removeEmptyKey,Func<CurrentUserRegistryPreferenceContext>? readContext,Func<string>? qualificationReason)
	{
		// Collects the five optional seams so they can be checked as one group.
		object?[] replacementSeam={capture,writeValue,removeEmptyKey,readContext,qualificationReason};
		// Rejects a partial replacement. For example, passing only capture leaves four nulls, so
		// Any(non-null) and Any(null) are both true and this throws. All five null keeps the
		// defaults, and all five supplied replaces them.
		if(replacementSeam.Any(item=>item is not null)&&replacementSeam.Any(item=>item is null))throw new ArgumentException("Synthetic search qualification must replace the entire transport, context and admission together.");
		// The two variants write opposite DWORDs for the same "off" intent. The dynamic variant
		// sets an enable flag to 0; the suggestions variant sets a Disable policy value to 1.
		var path=dynamicSearch?@"Software\Microsoft\Windows\CurrentVersion\SearchSettings":@"SOFTWARE\Policies\Microsoft\Windows\Explorer";var name=dynamicSearch?"IsDynamicSearchBoxEnabled":"DisableSearchBoxSuggestions";var desired=dynamicSearch?0:1;
		// The store gets exactly one target, built from the path, name and desired value chosen
		// above, plus the caller's seams (all null or all supplied).
		var metadata=M(dynamicSearch?"molds.privacy.disable-dynamic-search":"molds.privacy.disable-search-suggestions",dynamicSearch?"Disable Dynamic Search Box":"Disable Search Box Suggestions",dynamicSearch?"Sets the user search-highlights preference to off. Effective search behavior and policy precedence are not verified.":"Disallows recent-query suggestions and history storage in File Explorer. Start, taskbar and web search are separate.",false)with{Classification=(dynamicSearch?TweakClassification.VersionSensitive:TweakClassification.SafeAndDocumented)|(TweakClassification.Experimental | TweakClassification.VersionSensitive),Decision=ProductDecision.Advanced,Evidence=dynamicSearch?new[]{"Historical request: HKCU SearchSettings / IsDynamicSearchBoxEnabled=0; the consumer is not established by that request.","The documented device policy EnableDynamicContentInWSB is a different resource, not an alias for this user preference. https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-search#allowsearchhighlights","Native consumer, policy precedence and exact contextual round-trip qualification remain pending; no performance improvement is established."}:new[]{"File Explorer user policy, not a documented universal Bing/Start/taskbar switch. https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-windowsexplorer#disablesearchboxsuggestions","CSP edition/update support does not by itself qualify the native Registry consumer on every Windows build.","Native applicability and exact contextual round-trip qualification remain pending; saved configuration is not a performance measurement."}};var store=new CurrentUserRegistryPreferenceGroupStore(new[]{new CurrentUserRegistryPreferenceTarget(path,name,desired)},capture,writeValue,removeEmptyKey,readContext);
		// A one-entry legacy bundle mirrors that single target, so old backups of this value can
		// still be read.
		var legacy=new MoldsRegistryBundleTweak(metadata,[CU(path,name,desired)],null,false,null);
		return new CurrentUserRegistryPreferenceTweak(metadata,store,"The selected user search configuration matches the request; effective consumer behavior is not verified.","The selected user search configuration is available; configuration does not establish a performance benefit.","The selected user search configuration was requested; verification is required.",null,null,null,backup=>legacy.ReadLegacyBackup(backup),qualificationReason??(()=>dynamicSearch?"This experimental user preference lacks qualified consumer, policy-precedence and native contextual recovery evidence. Changes are unavailable.":"Native File Explorer policy applicability and contextual recovery are not qualified for this Windows installation. Changes are unavailable."),backup=>legacy.CurrentUserLegacyOriginal(backup));
	}
	/// <summary>
	/// io and support form one seam pair; omitting both keeps production I/O and the platform
	/// support check.
	/// </summary>
	internal static MoldsRegistryBundleTweak SettingsOnlineTips(MoldsRegistryBundleIo? io = null, Func<TweakExecutionContext, string>? support = null)
	{
		// Throws when exactly one of io or support is null. Both null or both set passes.
		if((io is null)!=(support is null))throw new ArgumentException("The synthetic Settings policy must replace I/O and support together.");
		// Metadata is spelled out here instead of using M, so Reversibility.Simple and
		// RequiresRestart = false are set explicitly.
		return new(new()
		{
			Id="privacy.disable-settings-online-tips",
			Name="Disable Settings Online Tips (Settings only)",
			Description="Requests no online tips or help content in Settings. Effective content retrieval and performance are not verified; security and maintenance icons remain unchanged.",
			Decision=ProductDecision.Advanced,
			Classification=TweakClassification.SafeAndDocumented|(TweakClassification.Experimental | TweakClassification.VersionSensitive),
			Reversibility=Reversibility.Simple,
			RequiresRestart=false,
			Evidence=["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-settings#allowonlinetips","https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services","MOLDS positive singleton proposal, 2026-10-11: AllowOnlineTips DWORD 0 is a Settings-only configuration request, separate from HideSCAHealth.","The documented CSP floor is build 16299; this implementation retains its platform floor 19041. Reviewed edition support is not a direct-Registry Home prohibition.","Saved context and stored policy state do not establish resultant GP/MDM precedence, native consumer behavior or performance benefit. Exact existing-leaf recovery preserves typed values and absence."]
		},[LM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer","AllowOnlineTips",0)],support??(static _=>WindowsPrivacyFeaturePolicySupport.GetSettingsOnlineTipsUnavailableReason()),true,io);
	}
	/// <summary>
	/// Production entry point: the store gets the two targets and null for all four seams.
	/// </summary>
	internal static ITweak TailoredExperiences()=>CreateTailoredExperiences(new(TailoredExperiencesTargets(),null,null,null,null));
	/// <summary>
	/// Unlike the search tweaks, the testing entry point demands every seam, so a partial
	/// replacement cannot be expressed.
	/// </summary>
	internal static ITweak TailoredExperiencesForTesting(Func<CurrentUserRegistryPreferenceState> capture,Action<string,string,RegistryValueSnapshot> writeValue,Action<string> removeEmptyKey,Func<CurrentUserRegistryPreferenceContext> readContext)
	{
		// Each seam is checked separately, so the first null argument raises ArgumentNullException
		// naming that parameter.
		ArgumentNullException.ThrowIfNull(capture);ArgumentNullException.ThrowIfNull(writeValue);ArgumentNullException.ThrowIfNull(removeEmptyKey);ArgumentNullException.ThrowIfNull(readContext);
		return CreateTailoredExperiences(new(TailoredExperiencesTargets(),capture,writeValue,removeEmptyKey,readContext));
	}
	/// <summary>
	/// Returns a new two-entry array on each call: a user policy value set to 1 and a privacy
	/// preference value set to 0, both meaning off. The store and the legacy bundle therefore
	/// receive separate arrays with equal content.
	/// </summary>
	private static CurrentUserRegistryPreferenceTarget[] TailoredExperiencesTargets()=>new[]{new CurrentUserRegistryPreferenceTarget(@"SOFTWARE\Policies\Microsoft\Windows\CloudContent","DisableTailoredExperiencesWithDiagnosticData",1),new CurrentUserRegistryPreferenceTarget(@"Software\Microsoft\Windows\CurrentVersion\Privacy","TailoredExperiencesWithDiagnosticDataEnabled",0)};
	private static ITweak CreateTailoredExperiences(CurrentUserRegistryPreferenceGroupStore store)
	{
		// The legacy bundle is rebuilt from TailoredExperiencesTargets() rather than read back
		// from the store, and relies on both calls returning the same two targets.
		var metadata=M(TailoredExperiencesId,"Disable Tailored Experiences","Sets a user policy and preference against diagnostic-data personalization. Tips and offers may remain.",false)with{Classification=TweakClassification.Privacy|(TweakClassification.Experimental | TweakClassification.VersionSensitive)};var legacy=new MoldsRegistryBundleTweak(metadata,TailoredExperiencesTargets().Select(target=>CU(target.KeyPath,target.ValueName,target.DesiredDword)).ToArray(),null,false,null);
		// The qualification-reason argument is null here, while the search tweaks supply one.
		return new CurrentUserRegistryPreferenceTweak(metadata,store,"The selected user policy and preference match their stored requests; tailored content is not verified.","At least one selected user policy or preference differs from its stored request; tips and offers may remain.","The selected user policy and preference were requested; configuration verification is required.",null,null,null,backup=>legacy.ReadLegacyBackup(backup),null,backup=>legacy.CurrentUserLegacyOriginal(backup));
	}
	/// <summary>
	/// Fixed reason text; returns the same string on every call.
	/// </summary>
	internal static string OwnedAcceptanceScopeReason(){return "Owned acceptance scope.";}
	/// <summary>
	/// Fixed reason text for an edition that is marked unsupported; returns the same string on
	/// every call.
	/// </summary>
	internal static string SyntheticUnsupportedEditionReason(){return "Synthetic unsupported edition.";}
	/// <summary>
	/// Copies each key in order, tagging it with the LocalMachine hive and keeping its path,
	/// existed flag and each value's name and snapshot.
	/// </summary>
	internal static MoldsRegistryBundleState ToBundleState(LocalMachineRegistryPreferenceState state){return new([.. state.Keys.Select(item=>new MoldsRegistryKeyState(MoldsRegistryHive.LocalMachine,item.KeyPath,item.KeyExisted,[.. item.Values.Select(value=>new MoldsRegistryValueState(value.ValueName,value.Snapshot))]))]);}
	/// <summary>
	/// Reverses ToBundleState key by key and value by value; each key's hive is neither checked nor
	/// kept, because the local-machine state has no hive field.
	/// </summary>
	internal static LocalMachineRegistryPreferenceState ToLocalMachineState(MoldsRegistryBundleState state){return new LocalMachineRegistryPreferenceState([.. state.Keys.Select(item=>new LocalMachineRegistryKeyState(item.KeyPath,item.KeyExisted,[.. item.Values.Select(value=>new LocalMachineRegistryValueState(value.ValueName,value.Snapshot))]))]);}
}
