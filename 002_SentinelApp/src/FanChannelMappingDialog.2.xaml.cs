using System.Windows;
using Sentinel.Core.GameMode;

namespace Sentinel.App;

/// <summary>
/// Modal dialog that lets the user pick a custom label (free text) and an override of
/// the detected <see cref="FanChannelKind"/> for a single fan channel/pump.
///
/// The dialog never decides which hardware channel exists — the row is built from the
/// detected hardware. It only attaches a user mapping to that hardware channel and
/// persists it through <see cref="FanUserMappingStore"/> on save, or resets it on reset.
/// </summary>
public partial class FanChannelMappingDialog : Window
{
    private readonly IFanUserMappingStore _store;
    private readonly string _channelId;
    private readonly string _hardwareName;
    private readonly FanChannelKind? _existingRoleOverride;
    private readonly int _initialRoleIndex;

    /// <summary>
    /// True after Save or Reset, both of which write to the store; Cancel leaves it false.
    /// </summary>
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

        // The combo index is remembered so Save can tell whether the user actually changed the
        // role; any kind without its own item starts on index 4 (Unknown).
        _initialRoleIndex = MapKindToComboIndex(currentEffectiveKind);
        RoleCombo.SelectedIndex = _initialRoleIndex;
    }

    private void Save_Click(object sender, RoutedEventArgs eventArgs)
    {
        // When the role was left unchanged, keep the existing override so an override
        // the combobox did not show is never wiped.
        FanChannelKind? customKind = RoleCombo.SelectedIndex == _initialRoleIndex
            ? _existingRoleOverride
            : MapComboIndexToKind(RoleCombo.SelectedIndex);

        // A blank or whitespace-only name is stored as null rather than as an empty label;
        // otherwise the text is trimmed.
        var trimmed = string.IsNullOrWhiteSpace(NameInput.Text) ? null : NameInput.Text.Trim();
        var entry = new FanUserMappingEntry(
            _channelId,
            trimmed,
            customKind,
            _hardwareName,
            DateTime.UtcNow);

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

    /// <summary>
    /// Reset removes the stored mapping for this channel instead of saving an empty entry, and
    /// still reports a change so the caller reloads.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs eventArgs)
    {
        _store.Reset(_channelId);
        MappingChanged = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// These indexes must follow the item order in RoleCombo, where Unknown is 4 and Pump is 5;
    /// reordering the XAML items breaks both maps.
    /// </summary>
    private static int MapKindToComboIndex(FanChannelKind kind)
        => kind switch
        {
            FanChannelKind.Cpu => 0,
            FanChannelKind.Gpu => 1,
            FanChannelKind.Case => 2,
            FanChannelKind.Aio => 3,
            FanChannelKind.Pump => 5,
            _ => 4
        };

    /// <summary>
    /// An index outside 0–5, such as -1 with no selection, yields null, so no role override is
    /// stored.
    /// </summary>
    private static FanChannelKind? MapComboIndexToKind(int index)
        => index switch
        {
            0 => FanChannelKind.Cpu,
            1 => FanChannelKind.Gpu,
            2 => FanChannelKind.Case,
            3 => FanChannelKind.Aio,
            4 => FanChannelKind.Unknown,
            5 => FanChannelKind.Pump,
            _ => null
        };
}
