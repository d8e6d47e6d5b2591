/*
 * Checks the Chinese / English switch on the real I18n tables. The overloads that take the
 * language are used, since the one-argument forms read it from App.Settings, a WPF type that
 * plain Linux .NET cannot load.
 */
using GuluPet.Core;
using Xunit;

namespace GuluPet.Tests;

public class I18nTests
{
    [Fact]
    public void TextsFollowTheLanguage_AndUserTextStays()
    {
        Assert.Equal("设置…", I18n.T("menu.settings", false));
        Assert.Equal("Settings…", I18n.T("menu.settings", true));

        Assert.Equal("待办", I18n.Translate("待办", false));
        Assert.Equal("To-dos", I18n.Translate("待办", true));

        // 带数字的句子整句换成英文，数字保留
        var open = I18n.Translate("共 3 条未完成。", true);
        Assert.Contains("3", open);
        Assert.True(open.All(c => c < 128), open);

        // 表里没有的用户内容原样返回
        Assert.Equal("我的周报", I18n.Translate("我的周报", true));
    }
}
