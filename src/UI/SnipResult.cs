/*
 * Carries what the snip window hands back: the captured image, its screen rectangle and the chosen
 * action.
 */
using System.Windows;

namespace GuluPet.UI;

public enum SnipAction { Cancel, Copy, Save, Pin, Gif, Scroll }

/// <summary>截图窗口返回的结果。</summary>
public class SnipResult
{
    public System.Windows.Media.Imaging.BitmapSource? Image;
    public Int32Rect Rect;
    public SnipAction Action;
}
