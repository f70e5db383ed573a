/*
 * Read-only dialog showing a transfer summary and its log lines, with the list bound directly to
 * the caller's collection.
 */
using System.Collections.Generic;
using System.Windows;

namespace EPSyncTools.Desktop;

public partial class TransferLogDialog : Window
{
    public TransferLogDialog(string summary, IReadOnlyList<string> lines)
    {
        InitializeComponent();
        SummaryText.Text = summary;
        LogLinesList.ItemsSource = lines;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
