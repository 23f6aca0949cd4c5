using System.Windows.Markup;
using OpenTrack.Localization;

namespace OpenTrack.Windows.Views;

/// <summary>XAML's <see cref="L.T"/>: <c>{v:T 'Sign out'}</c> shows the text in the interface's language.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension(string english) : MarkupExtension
{
    /// <summary>
    /// The text is looked up once, when the XAML loads; a later change of language does not update
    /// it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(english);
}
