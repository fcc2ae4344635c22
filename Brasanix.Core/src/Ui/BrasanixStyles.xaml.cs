using System.Windows;

namespace Brasanix.Core.Ui;

/// <summary>Общие стили окон (Ico, IconBtn, CapBtn, CapClose, Ctx…, шрифты FUi и FMono).</summary>
public partial class BrasanixStyles : ResourceDictionary
{
    public BrasanixStyles() => InitializeComponent();
}
