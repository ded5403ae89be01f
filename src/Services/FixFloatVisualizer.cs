/*
 * Opens a Fix/Float time-series window for a position file, passing it the path and the file name
 * without extension.
 */
namespace BaselineSolver.Services
{
/// <summary>
/// Fix/Float状態の可視化を行うクラス
/// </summary>
public class FixFloatVisualizer
{
    /// <summary>
    /// Fix/Floatの時系列グラフを表示
    /// </summary>
    public void ShowTimeSeries(string posFilePath)
    {
        new Views.FixFloatVisualizerWindow(posFilePath, System.IO.Path.GetFileNameWithoutExtension(posFilePath)).Show();
    }
}
}
