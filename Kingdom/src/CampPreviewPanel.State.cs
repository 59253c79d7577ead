using System;
using System.Collections.Generic;
using Godot;
using Kingdom.Shared;

/// <summary>
/// Two-step panel for scouting / attacking / rallying a tile selected on
/// the world map.
/// </summary>
public partial class CampPreviewPanel : Panel
{
    /// <summary>
    /// Slider, spin box and label maps are keyed by troop type, one entry per input row.
    /// </summary>
    private readonly Dictionary<TroopType, HSlider> _troopSliders = new();
    private readonly Dictionary<TroopType, SpinBox> _troopSpinBoxes = new();
    private readonly Dictionary<TroopType, Label> _troopAvailLabels = new();

    // Slot display order for the grouping table.
    private static readonly string[] SlotOrderLabels = { "Front-1", "Front-2", "Back-1", "Back-2" };

    // Troop types rendered as input rows.
    private static readonly TroopType[] AllTroopTypes =
    {
        TroopType.Spearmen,
        TroopType.Scout,
        TroopType.Bowmen,
        TroopType.Cavalry,
        TroopType.Mages,
    };

    /// <summary>
    /// Step of the two-step flow, starting at 1.
    /// </summary>
    private int _currentStep = 1;
    /// <summary>
    /// Empty Guid and -1 target id both mean no scout request is pending.
    /// </summary>
    private Guid _scoutRequestId = Guid.Empty;
    private int _scoutTargetId = -1;
    /// <summary>
    /// Same sentinels as the scout pair: empty Guid and -1 mean no attack is pending.
    /// </summary>
    private Guid _attackRequestId = Guid.Empty;
    private int _attackTargetId = -1;

    // _groups is the local snapshot of the player's Starwarden groups;
    // _selectedGroupIndex points into it (-1 = no group selected).
    private List<StarwardenGroupDto> _groups = new();
    private int _selectedGroupIndex = -1;
}
