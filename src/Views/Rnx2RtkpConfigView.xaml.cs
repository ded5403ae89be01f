/*
 * Uses a new config view model as the DataContext and closes the window when RequestClose is
 * raised, passing the result on as DialogResult.
 */
using System.Windows;
using BaselineSolver.ViewModels;

namespace BaselineSolver.Views
{
    public partial class Rnx2RtkpConfigView : Window
    {
        public Rnx2RtkpConfigViewModel ViewModel { get; }

        public Rnx2RtkpConfigView()
        {
            InitializeComponent();
            ViewModel = new Rnx2RtkpConfigViewModel();
            DataContext = ViewModel;
            ViewModel.RequestClose += result =>
            {
                DialogResult = result;
                Close();
            };
        }
    }
}
