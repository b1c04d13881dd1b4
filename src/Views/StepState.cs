/*
 * Lists the three states a step can report: running, done or failed.
 */
using System.Windows;
using System.Windows.Controls;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace ValdeVo.Views;

public enum StepState
{
    Running,
    Done,
    Failed,
}
