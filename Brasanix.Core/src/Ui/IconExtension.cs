/*
 * Markup extension that returns the Geometry from BrasanixIcons.Of for Name, which can be given
 * positionally in XAML.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Brasanix.Core.Ui;

[MarkupExtensionReturnType(typeof(Geometry))]
public sealed class IconExtension : MarkupExtension
{
    public IconExtension() { }
    public IconExtension(string name) => Name = name;
    public string Name { get; set; }
    public override object ProvideValue(IServiceProvider serviceProvider) => BrasanixIcons.Of(Name);
}
