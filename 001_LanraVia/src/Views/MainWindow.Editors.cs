using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.ViewModels;

namespace LanraVia.Views;

/// <summary>
/// Settings sections.
/// </summary>
public enum SettingsTab { General, Backup, Appearance, License, Profiles }
