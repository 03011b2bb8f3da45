/*
 * One journaled change and the steps that undo it. Each step holds what was there before and what
 * Pulse wrote, so a revert puts back exactly the earlier state and the changed-back check can
 * compare what is there now with what Pulse set.
 */
using System.Text.Json.Serialization;
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

/// <summary>
/// A change Pulse made, as the journal keeps it. The journal hands out the same instance every
/// time and marks it reverted in place.
/// </summary>
public sealed class ChangeSet
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>"tweak", "restore", "startup", "display" or "game".</summary>
    public string Kind { get; init; } = "";

    public string RefId { get; init; } = "";

    /// <summary>English; the app translates it.</summary>
    public string Title { get; init; } = "";

    public DateTimeOffset AppliedAt { get; init; }

    /// <summary>Null while the change is held.</summary>
    [JsonInclude]
    public DateTimeOffset? RevertedAt { get; internal set; }

    [JsonIgnore]
    public bool IsActive => RevertedAt is null;

    /// <summary>In the order they were done; undone newest first.</summary>
    [JsonInclude]
    public IReadOnlyList<UndoStep> Steps { get; internal set; } = [];
}

/// <summary>One thing a change did, with what undoes it.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
[JsonDerivedType(typeof(RegistryUndo), "registry")]
[JsonDerivedType(typeof(RegistryPartUndo), "registry-part")]
[JsonDerivedType(typeof(CreatedKeyUndo), "created-key")]
[JsonDerivedType(typeof(ServiceUndo), "service")]
[JsonDerivedType(typeof(ActiveSchemeUndo), "active-plan")]
[JsonDerivedType(typeof(CreatedSchemeUndo), "created-plan")]
[JsonDerivedType(typeof(PowerValueUndo), "power-value")]
[JsonDerivedType(typeof(HibernateUndo), "hibernate")]
[JsonDerivedType(typeof(RefreshRateUndo), "refresh-rate")]
public abstract record UndoStep
{
    /// <summary>Writes what Pulse wrote (again).</summary>
    internal abstract void Redo(ISystem system);

    /// <summary>Puts back what was there before.</summary>
    internal abstract void Undo(ISystem system);

    /// <summary>Whether what Pulse wrote is still there.</summary>
    internal abstract bool Holds(ISystem system);
}

/// <summary>A registry value; a null Previous means it did not exist, so undo deletes it. Written null: Pulse deleted it.</summary>
public sealed record RegistryUndo(RegHive Hive, string Key, string Name, RegValue? Previous) : UndoStep
{
    public RegValue? Written { get; init; }

    internal override void Redo(ISystem system) => Put(system, Written);
    internal override void Undo(ISystem system) => Put(system, Previous);
    internal override bool Holds(ISystem system) => system.Registry.Get(Hive, Key, Name) == Written;

    private void Put(ISystem system, RegValue? value)
    {
        if (value is null) system.Registry.Delete(Hive, Key, Name);
        else system.Registry.Set(Hive, Key, Name, value);
    }
}

/// <summary>Some bits of one byte of a binary value; undo puts back only those bits.</summary>
public sealed record RegistryPartUndo(RegHive Hive, string Key, string Name, RegValue? Previous) : UndoStep
{
    public int Byte { get; init; }
    public int Mask { get; init; }
    public int Written { get; init; }

    internal override void Redo(ISystem system) => Put(system, Written);

    internal override void Undo(ISystem system)
    {
        if (Previous is null) system.Registry.Delete(Hive, Key, Name);
        else Put(system, Previous.AsBinary()[Byte] & Mask);
    }

    internal override bool Holds(ISystem system) =>
        system.Registry.Get(Hive, Key, Name)?.AsBinary() is { } bytes && bytes.Length > Byte && (bytes[Byte] & Mask) == Written;

    private void Put(ISystem system, int bits)
    {
        byte[] bytes = system.Registry.Get(Hive, Key, Name)?.AsBinary() ?? Previous?.AsBinary()
            ?? throw new InvalidOperationException($"{Name} is missing in {Key}.");
        bytes[Byte] = (byte)((bytes[Byte] & ~Mask) | (bits & Mask));
        system.Registry.Set(Hive, Key, Name, RegValue.FromBinary(bytes));
    }
}

/// <summary>A key Pulse created; undo deletes it once nothing under it holds a value, so later changes keep theirs.</summary>
public sealed record CreatedKeyUndo(RegHive Hive, string Key) : UndoStep
{
    internal override void Redo(ISystem system) => system.Registry.CreateKey(Hive, Key);

    internal override void Undo(ISystem system)
    {
        if (!HoldsValues(system.Registry, Key)) system.Registry.DeleteKey(Hive, Key);
    }

    internal override bool Holds(ISystem system) => system.Registry.KeyExists(Hive, Key);

    private bool HoldsValues(IRegistry registry, string key) =>
        registry.ValueNames(Hive, key).Count > 0 || registry.SubKeys(Hive, key).Any(sub => HoldsValues(registry, key + "\\" + sub));
}

public sealed record ServiceUndo(string Service, ServiceStart Previous) : UndoStep
{
    public ServiceStart Written { get; init; }

    internal override void Redo(ISystem system) => system.SetServiceStart(Service, Written);
    internal override void Undo(ISystem system) => system.SetServiceStart(Service, Previous);
    internal override bool Holds(ISystem system) => system.GetServiceStart(Service) is not { } now || now == Written;
}

/// <summary>The power plan that was active before.</summary>
public sealed record ActiveSchemeUndo(Guid Previous) : UndoStep
{
    public Guid Written { get; init; }

    internal override void Redo(ISystem system) => system.SetActiveScheme(Written);
    internal override void Undo(ISystem system) => system.SetActiveScheme(Previous);
    internal override bool Holds(ISystem system) => system.ActiveScheme == Written;
}

/// <summary>A power plan Pulse added as a copy of Source; undo deletes it.</summary>
public sealed record CreatedSchemeUndo(Guid Created) : UndoStep
{
    public Guid Source { get; init; }

    internal override void Redo(ISystem system) => system.DuplicateScheme(Source, Created);

    internal override void Undo(ISystem system)
    {
        if (system.Schemes.Contains(Created)) system.DeleteScheme(Created);
    }

    internal override bool Holds(ISystem system) => system.Schemes.Contains(Created);
}

/// <summary>One setting of one plan, plugged in (Ac) and on battery (Dc).</summary>
public sealed record PowerValueUndo(Guid Scheme, Guid Subgroup, Guid Setting, int PreviousAc) : UndoStep
{
    public int PreviousDc { get; init; }
    public int WrittenAc { get; init; }
    public int WrittenDc { get; init; }

    internal override void Redo(ISystem system) => system.SetPowerValue(Scheme, Subgroup, Setting, WrittenAc, WrittenDc);

    internal override void Undo(ISystem system)
    {
        // A plan deleted since has nothing left to put back.
        if (system.GetPowerValue(Scheme, Subgroup, Setting) is not null)
            system.SetPowerValue(Scheme, Subgroup, Setting, PreviousAc, PreviousDc);
    }

    internal override bool Holds(ISystem system) =>
        system.GetPowerValue(Scheme, Subgroup, Setting) is not { } v || v == (WrittenAc, WrittenDc);
}

public sealed record HibernateUndo(bool PreviousEnabled) : UndoStep
{
    public bool Written { get; init; }

    internal override void Redo(ISystem system) => system.SetHibernate(Written);
    internal override void Undo(ISystem system) => system.SetHibernate(PreviousEnabled);
    internal override bool Holds(ISystem system) => system.HibernateEnabled == Written;
}

/// <summary>A display's rate before; DeviceName is \\.\DISPLAYn.</summary>
public sealed record RefreshRateUndo(string DeviceName, int PreviousHz) : UndoStep
{
    public int WrittenHz { get; init; }

    internal override void Redo(ISystem system) => system.SetRefreshRate(DeviceName, WrittenHz);
    internal override void Undo(ISystem system) => system.SetRefreshRate(DeviceName, PreviousHz);

    // A display that is not connected now has not been changed back.
    internal override bool Holds(ISystem system) =>
        system.Displays.FirstOrDefault(d => d.DeviceName.Equals(DeviceName, StringComparison.OrdinalIgnoreCase)) is not { } d
        || d.CurrentHz == WrittenHz;
}
