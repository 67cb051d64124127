using System.Windows;
using System.Windows.Controls;

namespace LanraVia.Controls;

/// <summary>A rounded, bordered surface for a group of related content.</summary>
public class Card : Border
{
    public Card()
    {
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(16);
        // Resource references follow later theme brush changes.
        SetResourceReference(BackgroundProperty, "CardBrush");
        SetResourceReference(BorderBrushProperty, "SeparatorBrush");
    }
}
