/*
 * Runs the first-start wizard in three pages: pick a skin and name the pet, optionally turn on
 * work mode, then finish. _step tracks the visible page. Next saves the current page's choices
 * before moving on. Finish runs from the last page or from Skip: it saves both choices again,
 * marks first run done, closes the window, and has the pet greet by name when bubbles are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GuluPet.Core;
using GuluPet.Pet;

namespace GuluPet.UI;

/// <summary>首启引导：挑皮肤并给宠物起名 → 可选工作模式 → 完成。</summary>
public partial class OnboardingWindow : Window
{
    private int _step = 1;
    private bool _workModeOn;   // 本窗口开过工作模式：回退后取消勾选要关回去
    /// <summary>
    /// Starts as the saved skin and is what CommitName writes back.
    /// </summary>
    private string _skinId;
    public OnboardingWindow()
    {
        InitializeComponent();
        Chrome.SetupFloating(this);
        Topmost = true;
        _skinId = App.Settings.Current.SkinId;
        NameBox.Text = App.Settings.Current.PetName;
        WorkModeChk.IsChecked = false;
        LoadCards();
        TryItButtonVisibility();
        // Centers on the primary screen once the window has loaded rather than in the constructor.
        Loaded += (_, _) => Chrome.CenterOnPrimary(this);
    }

    /// <summary>
    /// Item model for the skin list; SelectedVisibility shows the selection mark on the chosen card
    /// only.
    /// </summary>
    public class Card
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public System.Windows.Media.ImageSource? Preview { get; set; }
        public Visibility SelectedVisibility { get; set; }
    }

    private void LoadCards()
    {
        var cards = new System.Collections.Generic.List<Card>();
        foreach (var s in SkinLibrary.All())
        {
            // 头像取 idle 第一帧。
            System.Windows.Media.ImageSource? img = null;
            var idle = s.GetState("idle");
            // A skin without an idle state or frames gets a card with no preview image.
            if (idle != null && idle.Frames != null && idle.Frames.Length > 0)
                img = SpriteCache.Get(s, idle.Frames[0]);
            cards.Add(new Card
            {
                Id = s.Id,
                Name = s.Name,
                Preview = img,
                SelectedVisibility = s.Id == _skinId ? Visibility.Visible : Visibility.Collapsed,
            });
        }
        // Card has no change notification, so moving the selection means rebuilding the whole list
        // and assigning it again here.
        SkinList.ItemsSource = cards;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        var skin = SkinLibrary.Get(_skinId);
        // An unknown skin id leaves the big preview unchanged.
        if (skin == null) return;
        var idle = skin.GetState("idle");
        if (idle != null && idle.Frames != null && idle.Frames.Length > 0)
            BigPreview.Source = SpriteCache.Get(skin, idle.Frames[0]);
    }

    private void TryItButtonVisibility() { }

    private void Skin_Click(object sender, RoutedEventArgs e)
    {
        // The skin id comes from the clicked button's Tag; any other sender or an empty id is
        // ignored.
        if (sender is not Button b || b.Tag is not string id || string.IsNullOrEmpty(id)) return;
        _skinId = id;
        LoadCards();
        UpdatePreview();
        // 实时换皮，让人看到自己挑的是什么样。
        if (SkinLibrary.Get(id) != null) App.SwitchSkin(id);
    }

    private void ShowStep(int step)
    {
        _step = step;
        Step1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        // Progress dots: the current page uses the Accent brush, the others LineStrong.
        Dot1.Fill = (System.Windows.Media.Brush)FindResource(step == 1 ? "Accent" : "LineStrong");
        Dot2.Fill = (System.Windows.Media.Brush)FindResource(step == 2 ? "Accent" : "LineStrong");
        Dot3.Fill = (System.Windows.Media.Brush)FindResource(step == 3 ? "Accent" : "LineStrong");
        BackButton.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = step == 3 ? "完成，开始" : "下一步";
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 1) { CommitName(); ShowStep(2); }
        else if (_step == 2) { CommitWorkMode(); ShowStep(3); }
        else Finish();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Going back does not undo saved choices; CommitWorkMode handles a changed checkbox on the
        // next pass.
        if (_step > 1) ShowStep(_step - 1);
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => Finish();

    // 试一试：宠物已在桌面时才有意义 —— 令它活过来（happy + 一句冒泡）。
    private void TryIt_Click(object sender, RoutedEventArgs e)
    {
        if (App.Pet != null && App.Pet.IsVisible)
        {
            App.Pet.PlayState("happy", true);
            App.Pet.Say("", 3200);
        }
    }

    private void CommitName()
    {
        var n = (NameBox.Text ?? "").Trim();
        // A blank or whitespace name falls back to the default name.
        if (n.Length == 0) n = "咕噜";
        App.Settings.Update(c =>
        {
            c.PetName = n;
            c.SkinId = _skinId;
        });
    }

    private void CommitWorkMode()
    {
        // 默认不开，只有用户主动勾选才开；勾过又取消的关回去。
        if (WorkModeChk.IsChecked == true || _workModeOn)
        {
            _workModeOn = WorkModeChk.IsChecked == true;
            App.Settings.Update(c => c.WorkMode = _workModeOn);
            Bus.RaiseWorkModeChanged(_workModeOn);
        }
    }

    /// <summary>
    /// Saving again here keeps the name, skin and work mode choice when Skip is pressed on an early
    /// page.
    /// </summary>
    private void Finish()
    {
        CommitName();
        CommitWorkMode();
        App.Settings.Update(c => c.FirstRunDone = true);
        Close();
        if (App.Pet != null && App.Settings.Current.ShowBubbles)
            App.Pet.Say(App.Quotes.Greeting(App.Settings.Current.PetName), 4200);
    }
}
