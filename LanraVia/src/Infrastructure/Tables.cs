/*
 * Marks DataGrid column headers as numeric when their column sorts by an amount field, so styles
 * can react to the Numeric attached property. Setting WatchesColumn to true on a header checks its
 * column at once and again each time the header loads. Elements that are not column headers are
 * ignored.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace LanraVia.Infrastructure;

/// <summary>
/// Attached table-grid helpers.
/// </summary>
public static class Tables
{
    /// <summary>
    /// Match is exact and case-sensitive against SortMemberPath, so a column sorted by "Amount" is
    /// numeric but one sorted by "amount" is not.
    /// </summary>
    private static readonly HashSet<string> AmountPaths = ["SignedAmount", "Amount"];

    /// <summary>Numeric attached property.</summary>
    public static readonly DependencyProperty NumericProperty = DependencyProperty.RegisterAttached(
        "Numeric", typeof(bool), typeof(Tables), new PropertyMetadata(false));
    public static bool GetNumeric(DependencyObject element) => (bool)element.GetValue(NumericProperty);
    public static void SetNumeric(DependencyObject element, bool value) => element.SetValue(NumericProperty, value);

    /// <summary>Opt-in attached property that marks amount column headers as numeric.</summary>
    public static readonly DependencyProperty WatchesColumnProperty = DependencyProperty.RegisterAttached(
        "WatchesColumn", typeof(bool), typeof(Tables),
        new PropertyMetadata(false, OnWatchesColumnChanged));
    public static bool GetWatchesColumn(DependencyObject element) => (bool)element.GetValue(WatchesColumnProperty);
    public static void SetWatchesColumn(DependencyObject element, bool value) => element.SetValue(WatchesColumnProperty, value);

    private static void OnWatchesColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGridColumnHeader header)
            return;
        // Detaching first means setting true twice never adds two handlers, and setting false
        // leaves none.
        header.Loaded -= Header_Loaded;
        if ((bool)e.NewValue)
        {
            header.Loaded += Header_Loaded;
            Update(header);
        }
    }

    private static void Header_Loaded(object sender, RoutedEventArgs e) => Update((DataGridColumnHeader)sender);

    private static void Update(DataGridColumnHeader header)
    {
        // A header without a column, or a column without a sort path, gives null and is marked
        // non-numeric.
        var path = header.Column?.SortMemberPath;
        SetNumeric(header, path != null && AmountPaths.Contains(path));
    }
}
