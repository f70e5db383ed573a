/*
 * Modal dialog that asks how to resolve one file conflict, binding the relative path and the PC
 * and Android descriptions through an anonymous data context. Every button sets DialogResult to
 * true, so the caller tells the outcomes apart through Choice, ApplyToAll and StopRequested.
 */
using System.Windows;

namespace EPSyncTools.Desktop;

public partial class ConflictDialog : Window
{
    public ConflictChoice Choice { get; private set; } = ConflictChoice.Skip;

    public ConflictDialog(string relativePath, string pcInfo, string androidInfo)
    {
        InitializeComponent();
        DataContext = new { RelativePath = relativePath, PcInfo = pcInfo, AndroidInfo = androidInfo };
    }

    public bool ApplyToAll => ApplyToAllCheck.IsChecked == true;

    public bool StopRequested { get; private set; }

    private void Overwrite_Click(object sender, RoutedEventArgs e)
    {
        Choice = ConflictChoice.Overwrite;
        DialogResult = true;
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        Choice = ConflictChoice.Skip;
        DialogResult = true;
        Close();
    }

    private void StopTransfer_Click(object sender, RoutedEventArgs e)
    {
        StopRequested = true;
        // Stopping also records Skip, so the conflicting file counts as skipped even when only
        // Choice is read.
        Choice = ConflictChoice.Skip;
        DialogResult = true;
        Close();
    }
}
