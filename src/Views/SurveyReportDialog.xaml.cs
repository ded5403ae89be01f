/*
 * Gathers the header fields for a survey report. OK requires a non-blank project name and survey
 * area; if either is blank, it warns and focuses the first blank field. Otherwise it copies
 * trimmed copies of all fields into read-only properties and closes with DialogResult true. Cancel
 * closes with false and leaves the properties null, so callers should read them only after a true
 * result.
 */
using System.Windows;

namespace BaselineSolver.Views
{
    public partial class SurveyReportDialog : Window
    {
        public string ProjectName { get; private set; }
        public string SurveyArea { get; private set; }
        public string Contractor { get; private set; }
        public string Surveyor { get; private set; }
        public string GnssReceiver { get; private set; }
        public string ReceiverSerialNo { get; private set; }
        public string Antenna { get; private set; }
        public string AntennaSerialNo { get; private set; }
        public string ReferencePointName { get; private set; }
        public string Notes { get; private set; }

        public SurveyReportDialog()
        {
            // The text boxes exist only after InitializeComponent, so the defaults must be set
            // after it.
            InitializeComponent();
            
            // デフォルト値
            TxtGnssReceiver.Text = "u-blox ZED-F9P";
            TxtAntenna.Text = "マルチGNSSアンテナ";
            TxtReferencePointName.Text = "VRS基準局";
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // 必須項目の検証
            if (string.IsNullOrWhiteSpace(TxtProjectName.Text))
            {
                MessageBox.Show("事業名を入力してください", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtProjectName.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtSurveyArea.Text))
            {
                MessageBox.Show("測量地域を入力してください", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtSurveyArea.Focus();
                return;
            }

            // 値を保存
            ProjectName = TxtProjectName.Text.Trim();
            SurveyArea = TxtSurveyArea.Text.Trim();
            Contractor = TxtContractor.Text.Trim();
            Surveyor = TxtSurveyor.Text.Trim();
            GnssReceiver = TxtGnssReceiver.Text.Trim();
            ReceiverSerialNo = TxtReceiverSerialNo.Text.Trim();
            Antenna = TxtAntenna.Text.Trim();
            AntennaSerialNo = TxtAntennaSerialNo.Text.Trim();
            ReferencePointName = TxtReferencePointName.Text.Trim();
            Notes = TxtNotes.Text.Trim();

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
