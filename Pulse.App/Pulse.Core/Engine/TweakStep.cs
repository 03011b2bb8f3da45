/*
 * The parts a tweak is made of, as the catalog data spells them: a registry value, some bits of a
 * binary value, a key, a service's start type, a power plan, a plan's value, hibernation, and the
 * displays' refresh rate. Each can tell whether it fits this PC and is on, turn itself on through
 * a recorder, and set what Windows has by default when that is known (HasDefault).
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ValueStep), "value")]
[JsonDerivedType(typeof(BitsStep), "bits")]
[JsonDerivedType(typeof(KeyStep), "key")]
[JsonDerivedType(typeof(ServiceStep), "service")]
[JsonDerivedType(typeof(PlanStep), "plan")]
[JsonDerivedType(typeof(PowerStep), "power")]
[JsonDerivedType(typeof(HibernateStep), "hibernate")]
[JsonDerivedType(typeof(RefreshStep), "refresh")]
public abstract class TweakStep
{
    /// <summary>Why the step does not fit this PC; null when it does.</summary>
    internal virtual string? Unfit(ISystem system) => null;

    /// <summary>
    /// The engine counts the steps for which this is true to pick a tweak's state: all of them
    /// means Active or Applied. Apply runs only the steps that are not on yet, and turning off a
    /// tweak Pulse did not apply runs SetDefault only on the steps that are on.
    /// </summary>
    internal abstract bool IsOn(ISystem system);

    /// <summary>
    /// The engine lets a tweak be turned off only when every one of its steps has a default. Most
    /// SetDefault overrides read Off with a null-forgiving access, so they depend on this check
    /// having passed.
    /// </summary>
    internal abstract bool HasDefault { get; }

    /// <summary>
    /// Each write goes through the recorder, so it becomes an undo step the engine can put back if
    /// a later step throws.
    /// </summary>
    internal abstract void Apply(ChangeRecorder rec);

    internal abstract void SetDefault(ChangeRecorder rec);

    internal abstract TweakDetail Describe(ISystem system);

    /// <summary>
    /// The decision text comes first from Unfit's reason. Failing that, it is "already as Pulse
    /// sets it" when the step is on, and otherwise what Pulse would set.
    /// </summary>
    protected TweakDetail Detail(ISystem system, string fact, string found, string wanted) =>
        new(fact, found, Unfit(system) ?? (IsOn(system) ? L.T("Already as Pulse sets it.") : L.F($"Pulse sets {wanted}.")));

    /// <summary>
    /// Only two hives are named, so any hive other than CurrentUser is shown under
    /// HKEY_LOCAL_MACHINE.
    /// </summary>
    protected static string PathOf(RegHive hive, string key) =>
        (hive == RegHive.CurrentUser ? "HKEY_CURRENT_USER\\" : "HKEY_LOCAL_MACHINE\\") + key;
}

/// <summary>A step on one registry value.</summary>
public abstract class RegistryStep : TweakStep
{
    public RegHive Hive { get; init; }
    public string Key { get; init; } = "";
    /// <summary>
    /// An empty name stands for the key's default value, which Describe shows as "(Default)".
    /// </summary>
    public string Name { get; init; } = "";
}

/// <summary>A registry value. In the data "on" and "off" are the value's text or a number, null for no value; no "off": the default is unknown.</summary>
public sealed class ValueStep : RegistryStep
{
    public RegKind Kind { get; init; }
    /// <summary>
    /// These stay raw JSON until Value turns them into registry data of type Kind.
    /// </summary>
    public JsonElement On { get; init; }
    public JsonElement Off { get; init; }

    /// <summary>Windows treats a missing value as on (Game Mode, for one).</summary>
    public bool AbsentIsOn { get; init; }

    /// <summary>
    /// JSON null means no value. A string is used as written. Anything else, such as the number 1,
    /// becomes its raw text "1" under Kind.
    /// </summary>
    private RegValue? Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => new RegValue(Kind, e.GetString()!),
        _ => new RegValue(Kind, e.GetRawText()),
    };

    /// <summary>
    /// The values are compared as records. A missing value counts as on when AbsentIsOn is set, and
    /// also when On is itself null, because null equals null.
    /// </summary>
    internal override bool IsOn(ISystem system) =>
        system.Registry.Get(Hive, Key, Name) is var now && (now == Value(On) || now is null && AbsentIsOn);
    /// <summary>
    /// When "off" is absent from the data, the element keeps the Undefined kind. An explicit null
    /// is still a known default, namely no value.
    /// </summary>
    internal override bool HasDefault => Off.ValueKind != JsonValueKind.Undefined;
    internal override void Apply(ChangeRecorder rec) => rec.SetValue(Hive, Key, Name, Value(On));
    internal override void SetDefault(ChangeRecorder rec) => rec.SetValue(Hive, Key, Name, Value(Off));

    internal override TweakDetail Describe(ISystem system) => Detail(system,
        L.F($"{(Name.Length == 0 ? "(Default)" : Name)} in {PathOf(Hive, Key)}"),
        system.Registry.Get(Hive, Key, Name)?.Data ?? L.T("not set"),
        Value(On)?.Data ?? L.T("no value"));
}

/// <summary>The bits under Mask of byte Byte of a binary value.</summary>
public sealed class BitsStep : RegistryStep
{
    public int Byte { get; init; }
    public int Mask { get; init; }
    public int On { get; init; }
    public int? Off { get; init; }

    private byte[]? Bytes(ISystem system)
    {
        // Only binary values are read. A FormatException from the conversion is treated the same
        // as no value.
        try { return system.Registry.Get(Hive, Key, Name) is { Kind: RegKind.Binary } v ? v.AsBinary() : null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The step fits only when the value is binary and long enough to hold the byte. For example,
    /// Byte 4 needs at least five bytes.
    /// </summary>
    internal override string? Unfit(ISystem system) =>
        Bytes(system) is { } b && b.Length > Byte ? null : L.F($"Windows has no {Name} value here.");

    /// <summary>
    /// Only the masked bits are compared. With Mask 0x30 and On 0x10, the byte 0x5A gives 0x5A
    /// &amp; 0x30 = 0x10, so the step is on.
    /// </summary>
    internal override bool IsOn(ISystem system) => Bytes(system) is { } b && b.Length > Byte && (b[Byte] & Mask) == On;
    internal override bool HasDefault => Off is not null;
    internal override void Apply(ChangeRecorder rec) => rec.SetBits(Hive, Key, Name, Byte, Mask, On);
    internal override void SetDefault(ChangeRecorder rec) => rec.SetBits(Hive, Key, Name, Byte, Mask, Off!.Value);

    internal override TweakDetail Describe(ISystem system) => Detail(system,
        L.F($"Bits {Mask:X2} of byte {Byte} of {Name} in {PathOf(Hive, Key)}"),
        Bytes(system) is { } b && b.Length > Byte ? (b[Byte] & Mask).ToString("X2") : L.T("not set"),
        On.ToString("X2"));
}

/// <summary>A key that has to exist; Windows' default is that Top (or the key itself) does not.</summary>
public sealed class KeyStep : TweakStep
{
    public RegHive Hive { get; init; }
    public string Key { get; init; } = "";
    /// <summary>
    /// When Top is set, it is the key deleted on default, and everything under it goes with it.
    /// </summary>
    public string? Top { get; init; }

    /// <summary>
    /// Only the key's existence is checked, not what it holds.
    /// </summary>
    internal override bool IsOn(ISystem system) => system.Registry.KeyExists(Hive, Key);
    internal override bool HasDefault => true;
    internal override void Apply(ChangeRecorder rec) => rec.CreateKey(Hive, Key);
    internal override void SetDefault(ChangeRecorder rec) => rec.DeleteKey(Hive, Top ?? Key);

    internal override TweakDetail Describe(ISystem system) => Detail(system, PathOf(Hive, Key),
        system.Registry.KeyExists(Hive, Key) ? L.T("exists") : L.T("does not exist"), L.T("the key"));
}

public sealed class ServiceStep : TweakStep
{
    public string Service { get; init; } = "";
    public ServiceStart On { get; init; }
    public ServiceStart? Off { get; init; }

    /// <summary>
    /// A null start type is taken to mean the service is not installed.
    /// </summary>
    internal override string? Unfit(ISystem system) =>
        system.GetServiceStart(Service) is null ? L.F($"The {Service} service is not installed.") : null;

    internal override bool IsOn(ISystem system) => system.GetServiceStart(Service) == On;
    internal override bool HasDefault => Off is not null;
    internal override void Apply(ChangeRecorder rec) => rec.SetServiceStart(Service, On);
    internal override void SetDefault(ChangeRecorder rec) => rec.SetServiceStart(Service, Off!.Value);

    internal override TweakDetail Describe(ISystem system) => Detail(system, L.F($"How the {Service} service starts"),
        system.GetServiceStart(Service)?.ToString() ?? L.T("not installed"), On.ToString());
}

/// <summary>The active power plan; a plan Windows hides (Ultimate Performance) is copied under Copy first.</summary>
public sealed class PlanStep : TweakStep
{
    public Guid Plan { get; init; }
    public Guid? Copy { get; init; }
    public Guid? Off { get; init; }

    /// <summary>
    /// With a Copy GUID the step fits even when the plan is hidden, since Apply can duplicate it.
    /// </summary>
    internal override string? Unfit(ISystem system) =>
        Copy is null && !system.Schemes.Contains(Plan) ? L.T("This PC does not offer the power plan.") : null;

    /// <summary>
    /// Either the plan itself or its copy being active counts as on.
    /// </summary>
    internal override bool IsOn(ISystem system) => system.ActiveScheme is var now && (now == Plan || now == Copy);
    internal override bool HasDefault => Off is not null;

    internal override void Apply(ChangeRecorder rec)
    {
        IReadOnlyList<Guid> plans = rec.System.Schemes;
        // There are three cases. If the plan is listed, or there is no Copy, the plan is activated
        // directly. Otherwise the copy is made only if it is not already there, so a second apply
        // reuses it, and the copy is then activated.
        if (plans.Contains(Plan) || Copy is not { } copy)
        {
            rec.SetActiveScheme(Plan);
            return;
        }
        if (!plans.Contains(copy)) rec.DuplicateScheme(Plan, copy);
        rec.SetActiveScheme(copy);
    }

    internal override void SetDefault(ChangeRecorder rec) => rec.SetActiveScheme(Off!.Value);

    internal override TweakDetail Describe(ISystem system) =>
        Detail(system, L.T("Active power plan"), system.ActiveScheme.ToString(), Plan.ToString());
}

/// <summary>A value of the active plan; a side left null is not changed.</summary>
public sealed class PowerStep : TweakStep
{
    public Guid Subgroup { get; init; }
    public Guid Setting { get; init; }
    public int? Ac { get; init; }
    public int? Dc { get; init; }
    public int? OffAc { get; init; }
    public int? OffDc { get; init; }

    /// <summary>
    /// This reads the plugged-in and battery values of the plan that is active now. Null means the
    /// plan has no such setting.
    /// </summary>
    private (int Ac, int Dc)? Now(ISystem system) => system.GetPowerValue(system.ActiveScheme, Subgroup, Setting);

    internal override string? Unfit(ISystem system) =>
        Now(system) is null ? L.T("The power plan in use has no such setting.") : null;

    /// <summary>
    /// A side left null is ignored. For example, Ac 0 with Dc null is on when the current values
    /// are (0, 5).
    /// </summary>
    internal override bool IsOn(ISystem system) =>
        Now(system) is { } v && (Ac is null || v.Ac == Ac) && (Dc is null || v.Dc == Dc);

    /// <summary>
    /// Only a side this step changes needs a known default.
    /// </summary>
    internal override bool HasDefault => (Ac is null || OffAc is not null) && (Dc is null || OffDc is not null);

    internal override void Apply(ChangeRecorder rec) => Write(rec, Ac, Dc);
    internal override void SetDefault(ChangeRecorder rec) => Write(rec, OffAc, OffDc);

    private void Write(ChangeRecorder rec, int? ac, int? dc)
    {
        // Both sides are always written, but a null side keeps its current value. For example, ac
        // 100 and dc null over (50, 20) writes (100, 20). The null-forgiving read relies on Unfit
        // having found the setting.
        Guid plan = rec.System.ActiveScheme;
        (int Ac, int Dc) now = Now(rec.System)!.Value;
        rec.SetPowerValue(plan, Subgroup, Setting, ac ?? now.Ac, dc ?? now.Dc);
    }

    internal override TweakDetail Describe(ISystem system) => Detail(system, L.F($"Power setting {Setting}"),
        Now(system) is { } v ? L.F($"{v.Ac} plugged in, {v.Dc} on battery") : L.T("not set"),
        L.F($"{(Ac?.ToString() ?? "-")} plugged in, {(Dc?.ToString() ?? "-")} on battery"));
}

public sealed class HibernateStep : TweakStep
{
    public bool On { get; init; }
    public bool? Off { get; init; }

    /// <summary>
    /// Only the wanted on-or-off flag is compared with what Windows reports.
    /// </summary>
    internal override bool IsOn(ISystem system) => system.HibernateEnabled == On;
    internal override bool HasDefault => Off is not null;
    internal override void Apply(ChangeRecorder rec) => rec.SetHibernate(On);
    internal override void SetDefault(ChangeRecorder rec) => rec.SetHibernate(Off!.Value);

    internal override TweakDetail Describe(ISystem system) => Detail(system, L.T("Hibernation"),
        system.HibernateEnabled ? L.T("on") : L.T("off"), On ? L.T("on") : L.T("off"));
}

/// <summary>Every display at the highest rate its current mode offers; the default is unknown.</summary>
public sealed class RefreshStep : TweakStep
{
    /// <summary>
    /// The step fits only when at least one display offers two or more rates, because otherwise
    /// there is nothing higher to choose.
    /// </summary>
    internal override string? Unfit(ISystem system) =>
        system.Displays is { Count: > 0 } all
            ? all.All(d => d.SupportedHz.Count < 2) ? L.T("Each display offers one refresh rate.") : null
            : L.T("No display was found.");

    /// <summary>
    /// A display with no listed rates counts as on, and so does an empty display list.
    /// </summary>
    internal override bool IsOn(ISystem system) => system.Displays.All(d => d.SupportedHz.Count == 0 || d.CurrentHz == d.SupportedHz.Max());
    internal override bool HasDefault => false;

    internal override void Apply(ChangeRecorder rec)
    {
        // Only displays below their top rate are changed. For example, one at 60 Hz that offers
        // 60, 120 and 144 is set to 144, while one already at its top rate leaves no undo step.
        foreach (DisplayInfo d in rec.System.Displays.Where(d => d.SupportedHz.Count > 0 && d.CurrentHz != d.SupportedHz.Max()))
            rec.SetRefreshRate(d.DeviceName, d.SupportedHz.Max());
    }

    /// <summary>
    /// HasDefault is false, so the engine reports the tweak as one it cannot turn off and never
    /// reaches this method.
    /// </summary>
    internal override void SetDefault(ChangeRecorder rec) => throw new InvalidOperationException("The default refresh rate is unknown.");

    /// <summary>
    /// For a display with no listed rates, the wanted rate shown is its current rate.
    /// </summary>
    internal override TweakDetail Describe(ISystem system) => Detail(system, L.T("Refresh rate of each display"),
        string.Join(", ", system.Displays.Select(d => $"{d.DeviceName} {d.CurrentHz} Hz")),
        string.Join(", ", system.Displays.Select(d => $"{d.DeviceName} {(d.SupportedHz.Count > 0 ? d.SupportedHz.Max() : d.CurrentHz)} Hz")));
}
