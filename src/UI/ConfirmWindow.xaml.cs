/*
 * Draws its own modal confirm dialog. Ask builds the window, shows it with ShowDialog and returns
 * true only when OK set DialogResult to true. Closing by any other route gives false. Any
 * exception is logged and also treated as not confirmed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GuluPet.Core;

namespace GuluPet.UI;

/// <summary>应用内自绘的确认对话框（取代系统 MessageBox）。用 Ask 弹模态，返回是否确认。</summary>
public partial class ConfirmWindow : Window
{
    public ConfirmWindow(string title, string message, string okText, bool danger)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = okText;
        if (danger)
        {
            OkButton.Style = (Style)FindResource("DangerBtn");
            // MinWidth is set again after the style swap so the danger button keeps the same
            // minimum width as Cancel.
            OkButton.MinWidth = 82;
        }

        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        OkButton.Click += (_, _) => { DialogResult = true; Close(); };

        Loaded += (_, _) =>
        {
            try { Activate(); } catch { /* ignore */ }
            // Centring runs after Loaded so the SizeToContent height is known.
            Chrome.CenterNearPet(this);
        };
    }

    /// <summary>弹出一个模态确认框，返回是否点了确认。</summary>
    public static bool Ask(string title, string message, string okText = "确定", bool danger = false)
    {
        // ShowDialog returns a nullable bool, so both null and false count as not confirmed.
        try { return new ConfirmWindow(title, message, okText, danger).ShowDialog() == true; }
        catch (Exception ex) { Log.Warn("确认框失败: " + ex.Message); return false; }
    }
}
