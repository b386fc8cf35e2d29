/*
 * Adds the hardware pages to the shell view model. It works out which hardware sub-page is showing
 * from the selected rail item, builds the header pills and the Mem & Storage sub-area filter, and
 * manages the state shown when a GPU vendor is absent. GPU vendor presence is read from
 * SystemOverview; until inventory is detected, every vendor counts as present, so nothing is
 * gated. Most properties are computed without backing fields. OnSystemOverviewChangedForHardware
 * and OnNavigationChangedForHardware re-badge cards and rail items and raise the change
 * notifications. The three extra rail items are created lazily, and CurrentHardwareView matches
 * them by reference against those cached fields.
 */
using System.ComponentModel;
using System.Threading.Channels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Molds.Contracts.Presentation;
using Molds.Application;
using Molds.Core.Domain;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    // E-core-only settings: gated on a hybrid CPU via the required-vendor badge.
    public static IReadOnlySet<string> HybridCpuOnlyIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "molds.cpu.power-efficiency-mode",
        "molds.cpu.page-e-core-features",
        "molds.cpu.background-thread-boost-efficiency-cores",
    };

    /// <summary>
    /// True only when core classes were read, at least one physical core is counted, and neither a
    /// performance nor an efficiency count is present. A null topology or unread classes gives
    /// false, so hybrid-only cards are not badged while the CPU is unknown.
    /// </summary>
    public static bool IsUniformCpu(ProcessorTopologyProfile? topology)
        => topology is not null && topology.CoreClassesRead
           && topology.PhysicalCoreCount is > 0
           && topology.PerformanceCoreCount is null && topology.EfficiencyCoreCount is null;

    /// <summary>
    /// Each read maps every spec row through WithOverviewPowerPlan and returns a fresh list.
    /// </summary>
    public IReadOnlyList<OverviewSpecRowContract> OverviewSpecRows
        => [.. SystemOverview.SpecRows.Select(WithOverviewPowerPlan)];

    /// <summary>
    /// Counts the unmapped rows; this matches OverviewSpecRows because Select maps rows one to one.
    /// </summary>
    public bool HasOverviewSpecRows => SystemOverview.SpecRows.Count > 0;

    public IReadOnlyList<HardwarePillViewModel> HardwareHeaderPills
    {
        get
        {
            // Pills belong only to hardware pages; every other category gets an empty list.
            if (SelectedNavigation?.Category != UiCategory.Hardware)
            {
                return Array.Empty<HardwarePillViewModel>();
            }

            // The Intel view gives one pill per Intel adapter. The Inventory view, and any view
            // not listed, gets no pills.
            return CurrentHardwareView switch
            {
                HardwareView.Cpu => Pills(("\uE950", SystemOverview.CpuPill, "Processor")),
                HardwareView.MemoryStorage => Pills(
                    ("\uE964", SystemOverview.MemoryPill, "Memory"),
                    ("\uEDA2", SystemOverview.StoragePill, "System drive")),
                HardwareView.Intel => Pills(SystemOverview.GraphicsAdapters
                    .Where(adapter => adapter.Vendor == VendorIntel)
                    .Select(adapter => ("\uE7F4", adapter.Name, "Intel graphics"))
                    .ToArray()),
                _ => Array.Empty<HardwarePillViewModel>(),
            };
        }
    }

    public bool HasHardwareHeaderPills => HardwareHeaderPills.Count > 0;

    /// <summary>
    /// Drops entries whose text is null or whitespace before building view models. For example, an
    /// empty MemoryPill on the Mem &amp; Storage view leaves only the system drive pill.
    /// </summary>
    private static HardwarePillViewModel[] Pills(params (string Glyph, string Text, string Label)[] pills)
        => pills
            .Where(pill => !string.IsNullOrWhiteSpace(pill.Text))
            .Select(pill => new HardwarePillViewModel(pill.Glyph, pill.Text, pill.Label))
            .ToArray();

    /// <summary>
    /// The heading shows on every non-hardware page, and on the hardware Inventory view only.
    /// </summary>
    public bool ShowsProductAreaSectionHeading
        => SelectedNavigation?.Category != UiCategory.Hardware || CurrentHardwareView == HardwareView.Inventory;

    public bool ShowsDetectedHardwareCard => CurrentHardwareView == HardwareView.Inventory;

    /// <summary>
    /// Built once and cached, with this view model passed as each option's owner. Keys are fixed,
    /// and "all" takes its label from NotificationFilterAll.
    /// </summary>
    public IReadOnlyList<MemoryStorageSubAreaOption> MemoryStorageSubAreas
        => _memoryStorageSubAreas ??=
        [
            new MemoryStorageSubAreaOption("all", NotificationFilterAll, this),
            new MemoryStorageSubAreaOption("memory", "Memory", this),
            new MemoryStorageSubAreaOption("storage", "Storage", this),
            new MemoryStorageSubAreaOption("peripherals", "Peripherals", this),
        ];

    public string MemoryStorageSubArea => _memoryStorageSubArea;

    public bool ShowsMemoryStorageSubAreas
        => SelectedNavigation?.Category == UiCategory.Hardware && CurrentHardwareView == HardwareView.MemoryStorage;

    /// <summary>
    /// Accepts either an option object (its Key is used) or a raw string key. Any other parameter
    /// becomes null, which SelectMemoryStorageSubArea ignores.
    /// </summary>
    public ICommand SelectMemoryStorageSubAreaCommand
        => _selectMemoryStorageSubAreaCommand ??= new RelayCommand(parameter =>
            SelectMemoryStorageSubArea((parameter as MemoryStorageSubAreaOption)?.Key ?? parameter as string));

    public void SelectMemoryStorageSubArea(string? key)
    {
        // Unknown keys, and any call made while the Mem & Storage sub-area bar is hidden, leave
        // the state unchanged.
        if (key is not ("all" or "memory" or "storage" or "peripherals") || !ShowsMemoryStorageSubAreas)
        {
            return;
        }

        _memoryStorageSubArea = key;
        // Both "all" and "memory" map to the HardwareMemory section; "all" is told apart later
        // through ShowsAllMemoryStorageSections.
        var section = key switch
        {
            "storage" => ProductAreaSection.HardwareStorage,
            "peripherals" => ProductAreaSection.HardwarePeripherals,
            _ => ProductAreaSection.HardwareMemory,
        };

        // If that section exists and is not already selected, selection goes through the section
        // command.
        var target = CurrentProductAreaSections.FirstOrDefault(candidate => candidate.Section == section);
        // Otherwise the card view is refreshed and its properties raised directly. For example,
        // switching from "memory" to "all" keeps the same section, so only this refresh refilters
        // the cards.
        if (target is not null && !ReferenceEquals(SelectedProductAreaSection, target))
        {
            SelectProductAreaSectionCommand.Execute(target);
        }
        else
        {
            ProductAreaCardsView.Refresh();
            RaiseProductAreaViewProperties();
        }

        // Raised after the section change so each option's RaiseSelection sees the new key.
        OnPropertyChanged(nameof(MemoryStorageSubArea));
        foreach (var option in MemoryStorageSubAreas)
        {
            option.RaiseSelection();
        }
    }

    /// <summary>
    /// True only on the Mem &amp; Storage view with the "all" key selected.
    /// </summary>
    private bool ShowsAllMemoryStorageSections => ShowsMemoryStorageSubAreas && _memoryStorageSubArea == "all";

    private static bool IsMemoryStorageSection(ProductAreaSection? section)
        => section is ProductAreaSection.HardwareMemory or ProductAreaSection.HardwarePeripherals or ProductAreaSection.HardwareStorage;

    private bool IsGpuInventoryKnown => SystemOverview.IsDetected;

    /// <summary>
    /// Unknown inventory counts as present, so no vendor page or card is treated as absent before
    /// detection.
    /// </summary>
    private bool HasGpuVendor(string vendor)
        => !IsGpuInventoryKnown || SystemOverview.GraphicsAdapters.Any(adapter => adapter.Vendor == vendor);

    public bool IsNvidiaGpuPresent => HasGpuVendor(VendorNvidia);

    public bool IsAmdGpuPresent => HasGpuVendor(VendorAmd);

    public bool IsIntelGpuPresent => HasGpuVendor(VendorIntel);

    /// <summary>
    /// Only the Radeon and NVIDIA categories and the hardware Intel view can name an absent vendor;
    /// every other page gives null.
    /// </summary>
    public string? CurrentAbsentGpuVendor
        => SelectedNavigation?.Category switch
        {
            UiCategory.Radeon when !IsAmdGpuPresent => VendorAmd,
            UiCategory.Nvidia when !IsNvidiaGpuPresent => VendorNvidia,
            UiCategory.Hardware when CurrentHardwareView == HardwareView.Intel && !IsIntelGpuPresent => VendorIntel,
            _ => null,
        };

    public bool IsAbsentVendorPage => CurrentAbsentGpuVendor is not null;

    /// <summary>
    /// Without SmartVendorFiltering the page still counts as absent-vendor, so its tools are
    /// hidden, but no card replaces the catalog.
    /// </summary>
    public bool ShowsAbsentVendorCard => IsAbsentVendorPage && Account.SmartVendorFiltering;

    public bool ShowsVendorPageTools => !IsAbsentVendorPage;

    /// <summary>
    /// The catalog hides only while the absent-vendor card shows and the preview is collapsed.
    /// </summary>
    public bool ShowsVendorCatalogList => !ShowsAbsentVendorCard || IsVendorPreviewExpanded;

    public bool IsVendorPreviewExpanded
    {
        get => _isVendorPreviewExpanded;
        set
        {
            // ShowsVendorCatalogList depends on this flag, so it is raised only when SetProperty
            // reports a change.
            if (SetProperty(ref _isVendorPreviewExpanded, value))
            {
                OnPropertyChanged(nameof(ShowsVendorCatalogList));
            }
        }
    }

    public ICommand ToggleVendorPreviewCommand
        => _toggleVendorPreviewCommand ??= new RelayCommand(_ => IsVendorPreviewExpanded = !IsVendorPreviewExpanded);

    /// <summary>
    /// Full vendor name used in titles and preview labels; unknown or null vendors read "GPU".
    /// </summary>
    public static string VendorDisplayName(string? vendor)
        => vendor switch
        {
            VendorAmd => "AMD Radeon",
            VendorNvidia => "NVIDIA",
            VendorIntel => "Intel",
            _ => "GPU",
        };

    /// <summary>
    /// Shorter vendor name used in the subtitle and in the "Open … Settings" action captions.
    /// </summary>
    private static string VendorControlsName(string? vendor)
        => vendor switch
        {
            VendorAmd => "Radeon",
            VendorNvidia => "NVIDIA",
            VendorIntel => "Intel",
            _ => "GPU",
        };

    public string AbsentVendorTitle => "No " + VendorDisplayName(CurrentAbsentGpuVendor) + " GPU detected on this PC";

    public string AbsentVendorSubtitle
    {
        get
        {
            // Adapter names are de-duplicated ignoring case, so two adapters reporting the same
            // name appear once, and the names are joined with " · ".
            var adapterNames = SystemOverview.GraphicsAdapters
                .Select(adapter => adapter.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var detected = adapterNames.Length == 0
                ? "No graphics adapter was reported on this machine."
                : "Detected graphics on this machine: " + string.Join(" · ", adapterNames) + ".";
            return detected + " " + VendorControlsName(CurrentAbsentGpuVendor) + " controls are automatically disabled to protect your system.";
        }
    }

    public IReadOnlyList<VendorActionViewModel> AbsentVendorActions
    {
        get
        {
            var absent = CurrentAbsentGpuVendor;
            if (absent is null)
            {
                return Array.Empty<VendorActionViewModel>();
            }

            // Offers a jump to each other vendor that is actually detected, in the fixed order
            // NVIDIA, Intel, AMD. Unlike HasGpuVendor, unknown inventory yields no actions here.
            return
            [
                .. new[] { VendorNvidia, VendorIntel, VendorAmd }
                    .Where(vendor => vendor != absent && IsGpuInventoryKnown
                        && SystemOverview.GraphicsAdapters.Any(adapter => adapter.Vendor == vendor))
                    .Select(vendor => new VendorActionViewModel(
                        "Open " + VendorControlsName(vendor) + " Settings",
                        new RelayCommand(_ => OpenVendorPage(vendor)))),
            ];
        }
    }

    public string VendorPreviewLabel
    {
        get
        {
            // Counts the absent vendor's catalog; a count of 1 gives "1 setting" and any other
            // count adds "s".
            var count = VendorCatalogCount(CurrentAbsentGpuVendor);
            return $"Preview {VendorDisplayName(CurrentAbsentGpuVendor)} catalog ({count} setting{(count == 1 ? string.Empty : "s")} · Read-only on this PC)";
        }
    }

    /// <summary>
    /// AMD and NVIDIA counts apply the page filter with an empty search text; Intel counts cards in
    /// the IntelGraphics section. Any other vendor counts zero.
    /// </summary>
    private int VendorCatalogCount(string? vendor)
        => vendor switch
        {
            VendorAmd => Cards.Count(card => FilterCardFor(card, UiCategory.Radeon, string.Empty, true)),
            VendorNvidia => Cards.Count(card => FilterCardFor(card, UiCategory.Nvidia, string.Empty, true)),
            VendorIntel => Cards.Count(card => card.ProductAreaSection == ProductAreaSection.IntelGraphics),
            _ => 0,
        };

    /// <summary>
    /// Intel has its own rail item outside Navigation, so it is selected directly. Other vendors
    /// are looked up by category, and if none is found the selection stays as it is.
    /// </summary>
    private void OpenVendorPage(string vendor)
    {
        if (vendor == VendorIntel)
        {
            SelectedNavigation = IntelRailItem;
            return;
        }

        var category = vendor == VendorAmd ? UiCategory.Radeon : UiCategory.Nvidia;
        var item = Navigation?.FirstOrDefault(candidate => candidate.Category == category);
        if (item is not null)
        {
            SelectedNavigation = item;
        }
    }

    /// <summary>
    /// Checks run in this order: Windows release requirement, then hybrid CPU, then GPU vendor. The
    /// first label found wins. A missing system profile passes build 0.
    /// </summary>
    internal string? RequiredVendorLabelFor(TweakCardViewModel card)
    {
        var releaseLabel = WindowsReleaseScope.RequirementLabel(card.Id, _currentSystemProfile?.OperatingSystemVersion.Build ?? 0);
        if (releaseLabel is not null)
        {
            return releaseLabel;
        }

        if (HybridCpuOnlyIds.Contains(card.Id) && IsUniformCpu(_currentSystemProfile?.ProcessorTopology))
        {
            return RequiresHybridCpuLabel;
        }

        // With unknown GPU inventory no vendor label is given, though the release and CPU labels
        // above still apply.
        if (!IsGpuInventoryKnown)
        {
            return null;
        }

        if (card.AdamPageCategory == UiCategory.Radeon)
        {
            return IsAmdGpuPresent ? null : "Requires AMD Radeon GPU";
        }

        if (card.AdamPageCategory == UiCategory.Nvidia)
        {
            return IsNvidiaGpuPresent ? null : "Requires NVIDIA GPU";
        }

        // Intel cards are recognised by the id prefix or one specific power setting id, not by
        // page category.
        if (card.Id.StartsWith("molds.intel.", StringComparison.OrdinalIgnoreCase)
            || card.Id.Equals("molds.power.intel-graphics-max-performance-ac", StringComparison.OrdinalIgnoreCase))
        {
            return IsIntelGpuPresent ? null : "Requires Intel GPU";
        }

        return null;
    }

    private void ApplyVendorBadges()
    {
        foreach (var card in Cards)
        {
            // Every card's label is recomputed on each call, so a vendor that appears later clears
            // its earlier label.
            card.SetRequiredVendorLabel(RequiredVendorLabelFor(card));
        }
    }

    private void SyncRailVendorBadges()
    {
        if (Navigation is { } navigation)
        {
            foreach (var item in navigation)
            {
                // Categories other than NVIDIA and Radeon get their badge cleared to null on each
                // call.
                item.StatusBadge = item.Category switch
                {
                    UiCategory.Nvidia when !IsNvidiaGpuPresent => "Not detected",
                    UiCategory.Radeon when !IsAmdGpuPresent => "Not detected",
                    _ => null,
                };
            }
        }

        IntelRailItem.StatusBadge = IsIntelGpuPresent ? null : "Not detected";
    }

    /// <summary>
    /// Lists the computed properties that depend on the overview or the navigation. A new dependent
    /// property must be added here or the view will not refresh it.
    /// </summary>
    private void RaiseHardwareProperties()
    {
        OnPropertyChanged(nameof(OverviewSpecRows));
        OnPropertyChanged(nameof(HasOverviewSpecRows));
        OnPropertyChanged(nameof(HardwareHeaderPills));
        OnPropertyChanged(nameof(HasHardwareHeaderPills));
        OnPropertyChanged(nameof(ShowsDetectedHardwareCard));
        OnPropertyChanged(nameof(ShowsProductAreaSectionHeading));
        OnPropertyChanged(nameof(ShowsMemoryStorageSubAreas));
        OnPropertyChanged(nameof(IsNvidiaGpuPresent));
        OnPropertyChanged(nameof(IsAmdGpuPresent));
        OnPropertyChanged(nameof(IsIntelGpuPresent));
        OnPropertyChanged(nameof(CurrentAbsentGpuVendor));
        OnPropertyChanged(nameof(IsAbsentVendorPage));
        OnPropertyChanged(nameof(ShowsAbsentVendorCard));
        OnPropertyChanged(nameof(ShowsVendorPageTools));
        OnPropertyChanged(nameof(ShowsVendorCatalogList));
        OnPropertyChanged(nameof(AbsentVendorTitle));
        OnPropertyChanged(nameof(AbsentVendorSubtitle));
        OnPropertyChanged(nameof(AbsentVendorActions));
        OnPropertyChanged(nameof(VendorPreviewLabel));
    }

    /// <summary>
    /// Card and rail badges are updated before the notifications go out, so bindings read the new
    /// labels.
    /// </summary>
    private void OnSystemOverviewChangedForHardware()
    {
        ApplyVendorBadges();
        SyncRailVendorBadges();
        RaiseHardwareProperties();
        RefreshAccountMachine();
    }

    private void OnNavigationChangedForHardware()
    {
        // Every navigation resets the sub-area to "all" so a new page opens unfiltered.
        _memoryStorageSubArea = "all";
        OnPropertyChanged(nameof(MemoryStorageSubArea));
        // The options are only notified if they were ever created; this avoids building them here.
        if (_memoryStorageSubAreas is not null)
        {
            foreach (var option in _memoryStorageSubAreas)
            {
                option.RaiseSelection();
            }
        }

        // The vendor preview collapses on every navigation.
        IsVendorPreviewExpanded = false;
        RaiseHardwareProperties();
        if (IsAccountPage)
        {
            // Live account metrics refresh only when the new page is the account page.
            RefreshAccountLiveMetrics(0);
        }
    }

    /// <summary>
    /// Created on first read and then reused. CurrentHardwareView compares the selection against
    /// this cached field by reference.
    /// </summary>
    public NavigationItemViewModel IntelRailItem
        => _intelRailItem ??= HardwareRailItem(
            "hardware-intel",
            "Intel",
            "\uE7FB",
            "Intel graphics: panel power saving, self-refresh, MSI mode and the Intel graphics apps at sign-in. Each change applies to the Intel adapter only.");

    public NavigationItemViewModel CpuRailItem
        => _cpuRailItem ??= HardwareRailItem(
            "hardware-cpu",
            "CPU",
            "\uE950",
            "Your processor and its performance and latency controls: idle states, scheduling, power throttling and more.");

    public NavigationItemViewModel MemoryStorageRailItem
        => _memoryStorageRailItem ??= HardwareRailItem(
            "hardware-mem-storage",
            "Mem & Storage",
            "\uE964",
            "Memory, storage and input devices: the detected parts and the settings that tune them.");

    /// <summary>
    /// Matches the selection by reference against the cached rail items. A null selection, or any
    /// other item, gives Inventory.
    /// </summary>
    public HardwareView CurrentHardwareView
    {
        get
        {
            if (SelectedNavigation is null)
            {
                return HardwareView.Inventory;
            }

            if (ReferenceEquals(SelectedNavigation, _intelRailItem))
            {
                return HardwareView.Intel;
            }

            if (ReferenceEquals(SelectedNavigation, _cpuRailItem))
            {
                return HardwareView.Cpu;
            }

            if (ReferenceEquals(SelectedNavigation, _memoryStorageRailItem))
            {
                return HardwareView.MemoryStorage;
            }

            return HardwareView.Inventory;
        }
    }

    public bool IsIntelHardwareView => CurrentHardwareView == HardwareView.Intel;

    public bool ShowsGpuDiagnosticsContent => false;

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, the suite needs the GPU lab selected and either the
    /// Intel view, or the Inventory view with visible cards.
    /// </summary>
    public bool ShowsIntelGpuSuite
        => IsGpuLabSelected && (IsIntelHardwareView || CurrentHardwareView == HardwareView.Inventory && HasVisibleProductAreaCards);

    /// <summary>
    /// The Intel empty state is not shown on an absent-vendor page, where the absent-vendor card
    /// shows instead.
    /// </summary>
    public bool ShowsIntelGpuEmptyState => IsIntelHardwareView && !HasVisibleProductAreaCards && !IsAbsentVendorPage;

    /// <summary>
    /// Tabs need more than one section and are hidden on the Mem &amp; Storage view, where the
    /// sub-area options show instead.
    /// </summary>
    public bool ShowsProductAreaSectionTabs
        => CurrentProductAreaSections.Count > 1 && CurrentHardwareView != HardwareView.MemoryStorage;

    /// <summary>
    /// Items are created in the Hardware category and left out of the sidebar, so they appear only
    /// on the hardware rail.
    /// </summary>
    private static NavigationItemViewModel HardwareRailItem(string id, string title, string glyph, string description)
        => new(new NavigationItemContract
        {
            Id = id,
            Category = UiCategory.Hardware,
            Title = title,
            IconGlyph = glyph,
            Description = description,
            IsImplemented = true,
            ShowInSidebar = false,
        });

    /// <summary>
    /// The Inventory view, and any view not listed, accepts every section.
    /// </summary>
    private bool IsInCurrentHardwareView(ProductAreaSection section)
        => CurrentHardwareView switch
        {
            HardwareView.Intel => section == ProductAreaSection.IntelGraphics,
            HardwareView.Cpu => section == ProductAreaSection.HardwareCpu,
            HardwareView.MemoryStorage => section is ProductAreaSection.HardwareMemory or ProductAreaSection.HardwarePeripherals or ProductAreaSection.HardwareStorage,
            _ => true,
        };

    /// <summary>
    /// The CPU and Mem &amp; Storage items go just before the BIOS item, and Intel goes right
    /// after NVIDIA. When there is no such anchor, CPU and Mem &amp; Storage are appended at the
    /// end and Intel is put first.
    /// </summary>
    private NavigationItemViewModel[] ComposeHardwareRail(IReadOnlyList<NavigationItemViewModel> listed)
    {
        // Room for the listed items plus the three added rail items.
        var rail = new List<NavigationItemViewModel>(listed.Count + 3);
        foreach (var item in listed)
        {
            // Each BIOS item gets CPU and Mem & Storage just before it. For example, [NVIDIA,
            // Radeon, BIOS] becomes [NVIDIA, Intel, Radeon, CPU, Mem & Storage, BIOS].
            if (item.Category == UiCategory.Bios)
            {
                rail.Add(CpuRailItem);
                rail.Add(MemoryStorageRailItem);
            }

            rail.Add(item);
            if (item.Category == UiCategory.Nvidia)
            {
                rail.Add(IntelRailItem);
            }
        }

        // With no BIOS anchor, CPU and Mem & Storage go at the end.
        if (!rail.Contains(CpuRailItem))
        {
            rail.Add(CpuRailItem);
            rail.Add(MemoryStorageRailItem);
        }

        // With no NVIDIA anchor, Intel goes at index 0.
        if (!rail.Contains(IntelRailItem))
        {
            rail.Insert(0, IntelRailItem);
        }

        return rail.ToArray();
    }

    private void SyncHardwareRailHighlight()
    {
        // The NVIDIA item's IsSelected is set from whether it is the current selection, so its
        // highlight clears when another rail item is chosen.
        var nvidiaItem = Navigation?.FirstOrDefault(item => item.Category == UiCategory.Nvidia);
        if (nvidiaItem is not null)
        {
            nvidiaItem.IsSelected = ReferenceEquals(SelectedNavigation, nvidiaItem);
        }
    }

    /// <summary>
    /// Syncs the highlight first, then raises the properties derived from CurrentHardwareView.
    /// </summary>
    private void RaiseHardwareViewProperties()
    {
        SyncHardwareRailHighlight();
        OnPropertyChanged(nameof(CurrentHardwareView));
        OnPropertyChanged(nameof(IsIntelHardwareView));
        OnPropertyChanged(nameof(ShowsGpuDiagnosticsContent));
        OnPropertyChanged(nameof(ShowsIntelGpuSuite));
        OnPropertyChanged(nameof(ShowsIntelGpuEmptyState));
        OnPropertyChanged(nameof(ShowsProductAreaSectionTabs));
    }

    public ICommand OpenWorkspaceCommand { get; private set; }

    /// <summary>
    /// Maps a category to its workspace name; any category not listed falls into "Tune".
    /// </summary>
    public static string WorkspaceFor(UiCategory category)
        => category switch
        {
            UiCategory.Home or UiCategory.Overview => "Overview",
            UiCategory.Gaming or UiCategory.GameMode => "Play",
            UiCategory.Hardware or UiCategory.Nvidia or UiCategory.Radeon or UiCategory.Bios => "Hardware",
            UiCategory.Restore => "History",
            UiCategory.Account or UiCategory.Settings or UiCategory.Notifications => "Account",
            _ => "Tune",
        };

    /// <summary>
    /// Only the Cleanup and UsefulPrograms categories are tool areas.
    /// </summary>
    public static bool IsToolArea(UiCategory category)
        => category is UiCategory.Cleanup or UiCategory.UsefulPrograms;

    /// <summary>
    /// With no selection, the workspace name is worked out as for the Overview category.
    /// </summary>
    public string ActiveWorkspaceName => WorkspaceFor(SelectedNavigation?.Category ?? UiCategory.Overview);

    /// <summary>
    /// These three lists are read from the rail lists held by the result of EnsureRail.
    /// </summary>
    public IEnumerable<NavigationItemViewModel> ActiveWorkspaceNavigation => EnsureRail()._railAll;

    public IEnumerable<NavigationItemViewModel> ActiveWorkspacePrimaryNavigation => EnsureRail()._railPrimary;

    public IEnumerable<NavigationItemViewModel> ActiveWorkspaceToolNavigation => EnsureRail()._railTools;
}
