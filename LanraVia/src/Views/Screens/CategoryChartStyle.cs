/*
 * Category chart display choices: bars, pie, or both together.
 */
using System.Windows;
using System.Windows.Controls;
using LanraVia.Core;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

public enum CategoryChartStyle
{
    Bars,
    Pie,
    Both,
}
