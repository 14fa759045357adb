/*
 * Lets the user edit formatting options and shows a live preview by formatting a fixed sample in
 * InputBox on every change. The constructor fills the indent list before applying the options, so
 * a stored size of 1–8 can be matched. The ready flag is cleared while Apply sets controls in
 * code, so the change handlers those assignments fire skip previewing. Save writes the options
 * through the shared store and closes the dialog. Reset only reloads default values into the
 * controls and saves nothing.
 */
using SqlFormatter.Core;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SqlFormatter.Ssms
{
    public partial class SettingsWindow : Window
    {
        private readonly SettingsStore store;
        private readonly SqlFormattingService formatter = new();
        private bool ready;

        public SettingsWindow(FormattingOptions options, SettingsStore store)
        {
            this.store = store;
            InitializeComponent();

            for (var i = 1; i <= 8; i++)
            {
                IndentBox.Items.Add(i);
            }

            // The sample puts IF/BEGIN/ELSE, CASE, several columns, AND and a batch-ending
            // statement on one line, so most rules visibly change the preview.
            InputBox.Text = "-- Блоки и ветки CASE"
                + "\r\nif @Status=1 begin select c.Id,c.Name,case when c.IsActive=1 then N'Активен' else N'Отключён' end as StatusName from dbo.Customers c where c.Id>0 and c.IsActive=1; end else select N'Нет данных' as Message;";
            Apply(options);
            ready = true;
            Preview();
        }

        private void Apply(FormattingOptions options)
        {
            ready = false;
            // The cast relies on the case box items being in the same order as the KeywordCase
            // values.
            CaseBox.SelectedIndex = (int)options.KeywordCase;
            // If IndentSize is not one of 1–8, no item matches, and ReadOptions then falls back to
            // 4.
            IndentBox.SelectedItem = options.IndentSize;
            // Tabs are item 1 and spaces item 0 of the indent type box.
            IndentTypeBox.SelectedIndex = options.UseTabs ? 1 : 0;
            // Called directly because IndentTypeChanged returns early while ready is false.
            UpdateIndentControls();
            ClausesBox.IsChecked = options.NewLineBeforeClauses;
            ColumnsBox.IsChecked = options.OneColumnPerLine;
            LogicalBox.IsChecked = options.NewLineBeforeLogicalOperators;
            CommasBox.IsChecked = options.LeadingCommas;
            BatchesBox.IsChecked = options.BlankLineBetweenBatches;
            ready = true;
        }

        private FormattingOptions ReadOptions() => new()
        {
            KeywordCase = (KeywordCase)CaseBox.SelectedIndex,
            IndentSize = IndentBox.SelectedItem is int size ? size : 4,
            UseTabs = IndentTypeBox.SelectedIndex == 1,
            NewLineBeforeClauses = ClausesBox.IsChecked == true,
            OneColumnPerLine = ColumnsBox.IsChecked == true,
            NewLineBeforeLogicalOperators = LogicalBox.IsChecked == true,
            LeadingCommas = CommasBox.IsChecked == true,
            BlankLineBetweenBatches = BatchesBox.IsChecked == true
        };

        private void RuleChanged(object sender, RoutedEventArgs e)
        {
            if (ready) Preview();
        }

        private void IndentTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ready) return;
            UpdateIndentControls();
            Preview();
        }

        private void UpdateIndentControls()
        {
            bool usesTabs = IndentTypeBox.SelectedIndex == 1;
            IndentBox.IsEnabled = !usesTabs;
            IndentSizeLabel.IsEnabled = !usesTabs;
            TabsHint.Visibility = usesTabs ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PreviewChanged(object sender, TextChangedEventArgs e)
        {
            if (ready) Preview();
        }

        private void Preview()
        {
            try
            {
                // A formatting error clears the output and shows the message, so the preview never
                // shows stale output.
                OutputBox.Text = formatter.Format(InputBox.Text, ReadOptions());
                ErrorText.Text = "";
            }
            catch (Exception ex)
            {
                OutputBox.Text = "";
                ErrorText.Text = ex.Message;
            }
        }

        private void ResetClick(object sender, RoutedEventArgs e)
        {
            // Defaults come from a new FormattingOptions, and they reach the store only if Save is
            // clicked afterwards.
            Apply(new FormattingOptions());
            Preview();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                store.Save(ReadOptions());
                // Setting DialogResult closes the dialog. When saving fails, the window stays open
                // with the error shown.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Не удалось сохранить настройки: " + ex.Message;
            }
        }
    }
}
