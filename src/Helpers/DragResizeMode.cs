namespace FenlaRex.Helpers;

/// <summary>缩放把手方向（与 MainWindow 的 DragMode 八个缩放值一一对应）。</summary>
public enum DragResizeMode
{
    /// <summary>
    /// Members run clockwise from the top-left corner.
    /// </summary>
    ResizeNW,
    ResizeN,
    ResizeNE,
    ResizeE,
    ResizeSE,
    ResizeS,
    ResizeSW,
    ResizeW,
}
