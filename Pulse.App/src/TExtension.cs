using System.Windows.Markup;
using Pulse.Core;

namespace Pulse.App;

/// <summary>Lets the views use the same translated wording as the code: <c>{local:T 'Revert everything'}</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension(string text) : MarkupExtension
{
    [ConstructorArgument("text")]
    public string Text { get; set; } = text;

    public override object ProvideValue(IServiceProvider services) => L.T(Text);
}
