/*
 * Shows one fan channel's hardware name, custom name and role, and writes the user's choice to an
 * IFanUserMappingStore, which is a new FanUserMappingStore when none is passed. The constructor
 * fills the controls and records the combo index of the effective role. Save compares the current
 * selection against that index, so an untouched role keeps the existing override, while Reset
 * clears the channel's entry in the store. Save and Reset set MappingChanged and a true
 * DialogResult; Cancel sets a false one.
 */
using System;
using System.Windows;
using Sentinel.App.Localization;
using Sentinel.Core.GameMode;

namespace Sentinel.App;

/// <summary>
/// Modal dialog that lets the user rename a channel and override its
/// detected role. Saving or resetting closes the dialog with a true result.
/// </summary>
public partial class FanChannelMappingDialog : Window
{
    private readonly IFanUserMappingStore _store;
    private readonly string _channelId;
    private readonly string _hardwareName;
    /// <summary>
    /// Override that was present when the dialog opened, possibly null; Save writes it back
    /// unchanged while the combo still shows _initialRoleIndex.
    /// </summary>
    private readonly FanChannelKind? _existingRoleOverride;
    private readonly int _initialRoleIndex;

    public bool MappingChanged { get; private set; }

    public FanChannelMappingDialog(
        string channelId,
        string hardwareName,
        string? currentCustomName,
        FanChannelKind currentEffectiveKind,
        FanChannelKind? existingRoleOverride,
        IFanUserMappingStore? store = null)
    {
        InitializeComponent();
        _store = store ?? new FanUserMappingStore();
        _channelId = channelId;
        _hardwareName = hardwareName;
        _existingRoleOverride = existingRoleOverride;

        HardwareNameText.Text = hardwareName;
        NameInput.Text = currentCustomName ?? string.Empty;
        _initialRoleIndex = MapKindToComboIndex(currentEffectiveKind);
        RoleCombo.SelectedIndex = _initialRoleIndex;
    }

    private void Save_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Example: a detected Gpu with no override opens at index 2. Saving with 2 still selected
        // keeps KindOverride null, so detection stays in charge. Picking index 1 instead stores
        // Pump as an explicit override.
        var selectedRole = RoleCombo.SelectedIndex == _initialRoleIndex
            ? _existingRoleOverride
            : MapComboIndexToKind(RoleCombo.SelectedIndex);

        // Empty or whitespace-only input becomes null rather than an empty name; any other input
        // is trimmed.
        var trimmedName = string.IsNullOrWhiteSpace(NameInput.Text) ? null : NameInput.Text.Trim();
        var entry = new FanUserMappingEntry(
            ChannelId: _channelId,
            CustomName: trimmedName,
            KindOverride: selectedRole,
            HardwareName: _hardwareName,
            LastSeenUtc: DateTime.UtcNow);
        _store.Save(entry);
        MappingChanged = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs)
    {
        DialogResult = false;
        Close();
    }

    private void Reset_Click(object sender, RoutedEventArgs eventArgs)
    {
        _store.Reset(_channelId);
        MappingChanged = true;
        DialogResult = true;
        Close();
    }

    // Combo contents order: Cpu, Pump, Gpu, Intake, Exhaust, Unknown.
    private static int MapKindToComboIndex(FanChannelKind kind) => kind switch
    {
        FanChannelKind.Cpu => 0,
        FanChannelKind.Pump => 1,
        FanChannelKind.Gpu => 2,
        FanChannelKind.Intake => 3,
        FanChannelKind.Exhaust => 4,
        // Unknown sits last in the combo so it lands at 5.
        FanChannelKind.Unknown => 5,
        _ => 4,
    };

    /// <summary>
    /// Inverse of MapKindToComboIndex; an index outside 0 to 5, such as -1 when nothing is
    /// selected, yields a null override.
    /// </summary>
    private static FanChannelKind? MapComboIndexToKind(int index) => index switch
    {
        0 => FanChannelKind.Cpu,
        1 => FanChannelKind.Pump,
        2 => FanChannelKind.Gpu,
        3 => FanChannelKind.Intake,
        4 => FanChannelKind.Exhaust,
        5 => FanChannelKind.Unknown,
        _ => null,
    };
}
