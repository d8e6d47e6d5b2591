/*
 * A named shortcut to a folder path.
 */
namespace GuluPet.Core
{
    /// <summary>一个快捷文件夹。</summary>
    public class QuickFolder
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
