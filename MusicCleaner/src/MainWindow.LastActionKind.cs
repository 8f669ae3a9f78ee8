/*
 * Declares a private enum inside MainWindow that names the kinds of last action.
 */
using System.Windows;

namespace MusicCleaner;

/// <summary>
/// Windows 主界面，负责状态编排、列表展示和用户交互。
/// </summary>
public partial class MainWindow : Window
{
    private enum LastActionKind
    {
        None,
        SingleAction,
        QuickRepair,
        Restore
    }
}
