/*
 * Pairs a MainWindow position record with the session number it belongs to.
 */
namespace BaselineSolver
{
    public class PosRecordWithSession
    {
        public MainWindow.PosRecord Record { get; set; }
        public int SessionNo { get; set; }
    }
}
