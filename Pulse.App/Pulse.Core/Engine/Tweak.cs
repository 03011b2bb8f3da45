/*
 * A tweak as the catalog ships it: English name and description (the app translates them), where
 * it belongs, how much it does and risks, and the steps it takes over the platform. Presets name
 * tweaks by id.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

public enum Category { Power, Cpu, Gpu, Input, Background, Windows, Storage, Network }

public enum Impact { Low, Medium, High }

/// <summary>The lower-case name is the Optimize tab's key.</summary>
public enum Risk { Safe, Moderate, Advanced }

/// <summary>Unavailable: not for this PC. Inactive: off. Active: on, not by Pulse. Applied: on by Pulse. Partial: partly on.</summary>
public enum TweakState { Unavailable, Inactive, Active, Applied, Partial }

public enum DeviceScope { Any, Desktop, Laptop }

/// <summary>A tweak's live state; CanTurnOff false: Pulse cannot tell what off would be. Note says why, when the state alone does not.</summary>
public sealed record TweakStatus(Tweak Tweak, TweakState State, bool CanTurnOff, string? Note);

/// <summary>One fact a tweak looked at: what and where, what it found, and what it decided.</summary>
public sealed record TweakDetail(string Fact, string Found, string Decision);

public sealed record Preset(string Id, string Name, string Description, bool IsPro, DeviceScope Scope, IReadOnlyList<string> TweakIds);

public sealed class Tweak
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public Category Category { get; init; }
    public Impact Impact { get; init; }
    public Risk Risk { get; init; }
    public bool IsPro { get; init; }
    public TakesEffect TakesEffect { get; init; }

    /// <summary>Shown on laptops only.</summary>
    public string? LaptopNote { get; init; }

    /// <summary>Turns back on a protection that tweak scripts switch off; Inactive means the protection is off.</summary>
    public bool IsRepair { get; init; }

    public IReadOnlyList<TweakStep> Steps { get; init; } = [];

    /// <summary>Every fact the tweak looks at on this PC, and what it decided from each.</summary>
    public IReadOnlyList<TweakDetail> Describe(ISystem system) => [.. Steps.Select(s => s.Describe(system))];
}
