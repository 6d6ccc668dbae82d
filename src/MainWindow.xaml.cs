/*
 * Code-behind for a confirmation window: Yes runs ConfigCleaner.CleanUp synchronously on the UI
 * thread and shows the matching resource message, while No and OK close the window and end the
 * process.
 */
using System.Windows;
using System;


namespace TouchDisplayLinkConnectivityImprovementTool
{
    /// <summary>
    /// メイン ウィンドウ
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Yesボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            var result = ConfigCleaner.CleanUp();

            switch (result)
            {
                case ConfigCleaner.CleanUpResult.Done:
                    this.MessageBox.Text = Properties.Resources.Message_Done;
                    break;
                case ConfigCleaner.CleanUpResult.NA:
                    this.MessageBox.Text = Properties.Resources.Message_NA;
                    break;
                case ConfigCleaner.CleanUpResult.Skipped:
                    this.MessageBox.Text = Properties.Resources.Message_Skipped;
                    break;
                case ConfigCleaner.CleanUpResult.Busy:
                    this.MessageBox.Text = Properties.Resources.Message_Busy;
                    break;
                // Failed, and any value not listed above, falls through to the failure message.
                default:
                    this.MessageBox.Text = Properties.Resources.Message_Failed;
                    break;
            }

            //YesNo状態でYesボタンを押した場合
            this.YesNoPanel.Visibility = System.Windows.Visibility.Collapsed;
            // The Yes/No panel is collapsed and the OK panel shown, so the cleanup can be started
            // only once per window.
            this.OkPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Noボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Environment.Exit(0) ends the process with exit code 0 right after Close, without
            // waiting for the normal application shutdown.
            Environment.Exit(0);
        }

        /// <summary>
        /// OKボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Environment.Exit(0);
        }

        /// <summary>
        /// Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial focus goes to No, so pressing Enter or Space before making a choice does not
            // start the cleanup.
            this.NoButton.Focus();
        }
    }
}
